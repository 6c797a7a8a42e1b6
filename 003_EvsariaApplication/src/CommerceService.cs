/*
 * Keeps a monthly register of psychotropic products: one document per month holds its opening
 * balance and its moves, and one meta document holds the running balance per product, the move
 * counts, the latest date and the list of months. Readers use the meta when it exists and
 * otherwise fall back to the older single legacy list. Writers first call PsyLoadAsync, which
 * turns the legacy list into month documents on first use. They then work on a PsyState that
 * caches month documents, per-month sid indexes and the set of changed months. TdBackdate checks
 * dates supplied by the client for backdated entries.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Registre mensuel des substances psychotropes — sa.psyMonth (un document par mois) + sa.psyMeta
    // (document unique : solde, compteurs, dernière date) + sa.psyMoves (legacy). Quantité signée selon le type.
    private static Guid PsyMonthId(string m)
        => new(MD5.HashData(Encoding.UTF8.GetBytes("sa.psyMonth|" + m)));
    /// <summary>
    /// Keeps the first seven characters of the day, yyyy-MM. Ordinal sorting of these keys matches
    /// calendar order.
    /// </summary>
    private static string PsyMonthOf(string iso) => DayOf(iso)[..7];
    /// <summary>
    /// Parses the node's raw JSON text. A null node or a non-numeric one, including a quoted
    /// string, gives 0.
    /// </summary>
    private static decimal Dn(JsonNode? n)
        => n is not null && decimal.TryParse(n.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    private static string Sn(JsonNode? n) => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : "";
    /// <summary>
    /// Any type other than "out" counts as an entry, so its quantity is added.
    /// </summary>
    private static decimal PsySigned(JsonNode m) => Sn(m["type"]) == "out" ? -Dn(m["qty"]) : Dn(m["qty"]);
    /// <summary>
    /// Produces a fixed-width UTC form with milliseconds, so that ordinal string comparison in
    /// TdBackdate follows time order.
    /// </summary>
    private static string IsoNorm(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    // Lecture : {"v":[…]} concaténant les mensuels triés par mois ; sans méta, le legacy tel quel.
    private static async Task<IReadOnlyList<TdItem>> PsyReadAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // With no meta the register has not been migrated yet, and the legacy documents are
        // returned as they are.
        var meta = await DocAsync<TdItem>(tx, PsyMetaK, SingleId, false, ct);
        if (meta is null) return await DocsAsync<TdItem>(tx, PsyLegacyK, ct);
        var sb = new StringBuilder("{\"v\":[");
        bool first = true;
        // Months are concatenated in ascending "m" order, so moves come out month by month in
        // stored order.
        foreach (var d in (await DocsAsync<TdItem>(tx, PsyMonthK, ct)).OrderBy(x => HaS(x.Data, "m"), StringComparer.Ordinal))
            if (Jr.Get(d.Data, "moves") is { ValueKind: JsonValueKind.Array } mv)
                foreach (var m in mv.EnumerateArray()) { if (!first) sb.Append(','); sb.Append(m.GetRawText()); first = false; }
        sb.Append("]}");
        // Clone is needed because the parsed document is disposed when the method returns. The
        // meta version is returned so callers see one versioned register.
        using var j = JsonDocument.Parse(sb.ToString());
        return [new TdItem(SingleId, meta.Version, j.RootElement.Clone())];
    }

    // Balance du registre — méta OU legacy. {produit: qty signée cumulée}.
    private static async Task<Dictionary<string, decimal>> PsyBalanceAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // The meta balance is already cumulative. Summing over the legacy list is only the
        // fallback.
        var m = await DocAsync<TdItem>(tx, PsyMetaK, SingleId, false, ct);
        if (m is not null && Jr.Get(m.Data, "bal") is { ValueKind: JsonValueKind.Object } bal)
            return bal.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetDecimal());
        var r = new Dictionary<string, decimal>();
        foreach (var x in Items(await SingleVAsync(tx, PsyLegacyK, ct)))
        {
            var p = HaS(x, "prod");
            // For example, in 10 then 3 out for one product gives 7.
            r[p] = r.GetValueOrDefault(p) + (HaS(x, "type") == "out" ? -Nz(x, "qty") : Nz(x, "qty"));
        }
        return r;
    }

    // État d'ÉCRITURE : charge la méta, sinon matérialise les mensuels depuis le legacy.
    private static async Task<PsyState> PsyLoadAsync(IUnitOfWork tx, CancellationToken ct)
    {
        var st = new PsyState();
        var meta = await DocAsync<TdItem>(tx, PsyMetaK, SingleId, true, ct);
        // The meta is re-parsed into a mutable JsonObject so that edits do not touch the read-only
        // element.
        if (meta is not null) { st.Meta = JsonNode.Parse(meta.Data.GetRawText())!.AsObject(); st.MetaVer = meta.Version; return st; }
        var lg = await DocAsync<TdItem>(tx, PsyLegacyK, SingleId, false, ct);
        // Migration runs here on the first write, even when the legacy list is empty. In that case
        // it stores an empty meta, so later loads take the branch above.
        await PsyBuildAsync(tx, st, Items(lg is null ? null : Jr.Get(lg.Data, "v")), "L", ct);
        return st;
    }

    // Construit mensuels + méta depuis des mouvements (migration ou import).
    private static async Task PsyBuildAsync(IUnitOfWork tx, PsyState st, List<JsonElement> moves, string pfx, CancellationToken ct)
    {
        var bal = new JsonObject(); var cnt = new JsonObject(); string last = "";
        var months = new JsonArray();
        // Each move keeps its index in the whole input list. Grouping is by month and groups are
        // processed in ascending order, so each month's balance follows the earlier months.
        foreach (var byMonth in moves.Select((m, i) => (m, i)).GroupBy(x => PsyMonthOf(HaS(x.m, "date"))).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            if (byMonth.Key.Length != 7) throw RuleError("PSY_MIGRATION", "Registre des psychotropes : mouvement sans date valide, répartition impossible. / سجل المؤثرات العقلية: حركة بدون تاريخ صالح، لا يمكن التوزيع.", 409);
            // The open value is a deep copy of the running balance taken before this month's
            // moves. Later additions to bal therefore do not change it.
            var arr = new JsonArray(); var open = JsonNode.Parse(bal.ToJsonString())!;
            foreach (var (m, i) in byMonth)
            {
                var o = JsonNode.Parse(m.GetRawText())!.AsObject();
                // The index is global, not per month. For example, the fourth legacy move (i=3)
                // gets "yyyyMM-L000003", and moves that already carry a sid keep it.
                if (!o.ContainsKey("sid")) o["sid"] = byMonth.Key.Replace("-", "") + "-" + pfx + i.ToString("000000", CultureInfo.InvariantCulture);
                string p = HaS(m, "prod");
                bal[p] = Dn(bal[p]) + PsySigned(o);
                cnt[p] = Dn(cnt[p]) + 1;
                // last ends as the greatest date string seen, in ordinal order.
                if (string.CompareOrdinal(HaS(m, "date"), last) > 0) last = HaS(m, "date");
                arr.Add(o);
            }
            var doc = new JsonObject { ["m"] = byMonth.Key, ["open"] = open, ["moves"] = arr };
            var id = PsyMonthId(byMonth.Key);
            // Month documents and the meta are written at version 1 because they are being created
            // here.
            await tx.SaveTradeDocAsync(PsyMonthK, id, 1, JsonSerializer.Serialize(new TdItem(id, 1, TdEl(doc)), Wire.Json), 0, ct);
            st.Months[byMonth.Key] = (doc, 1); months.Add(byMonth.Key);
        }
        st.Meta = new JsonObject { ["bal"] = bal, ["cnt"] = cnt, ["last"] = last, ["months"] = months, ["from"] = pfx == "L" ? "migration" : "reprise", ["at"] = Cx.NowIso };
        await tx.SaveTradeDocAsync(PsyMetaK, SingleId, 1, JsonSerializer.Serialize(new TdItem(SingleId, 1, TdEl(st.Meta!)), Wire.Json), 0, ct);
        st.MetaVer = 1;
    }

    // Import : refusé si le registre existe déjà (méta ou legacy) ; chaque mouvement est validé puis réparti par mois.
    private static async Task PsyImportAsync(IUnitOfWork tx, JsonElement data, CancellationToken ct)
    {
        // Import may only create the register. A meta or any legacy move blocks it with a 409.
        if (await DocAsync<TdItem>(tx, PsyMetaK, SingleId, true, ct) is not null || Items(await SingleVAsync(tx, PsyLegacyK, ct)).Count > 0)
            throw RuleError("IMPORT_CREATE_ONLY", "Reprise : le registre des psychotropes existe déjà — il ne se réécrit pas. / الاسترجاع: سجل المؤثرات العقلية موجود مسبقا — لا يعاد كتابته.", 409);
        var moves = Items(V(data));
        // Every move is checked before PsyBuildAsync runs, so one invalid move stops the import
        // before anything is written.
        foreach (var x in moves) SaMove(x);
        await PsyBuildAsync(tx, new PsyState(), moves, "I", ct);
    }

    // Sous-doc d'un mois (mis en mémoire). Absent : erreur, ou si create, mois vide ouvert au solde courant.
    private static async Task<JsonObject> PsyMonthAsync(IUnitOfWork tx, PsyState st, string m, bool create, CancellationToken ct)
    {
        // A month already in the cache is reused, so one request never loads the same month twice.
        if (st.Months.TryGetValue(m, out var m0)) return m0.Item1;
        var d = await DocAsync<TdItem>(tx, PsyMonthK, PsyMonthId(m), true, ct);
        if (d is null)
        {
            if (!create) throw RuleError("PSY_NOT_FOUND", "Registre : mouvement introuvable — rechargez la page. / السجل: الحركة غير موجودة — أعد تحميل الصفحة.", 404);
            // A new month opens at the current balance and is cached with version 0, meaning it
            // has not been stored yet.
            var doc = new JsonObject { ["m"] = m, ["open"] = JsonNode.Parse(st.Bal.ToJsonString())!, ["moves"] = new JsonArray() };
            st.Months[m] = (doc, 0);
            // Liste des mois tenue triée (ordinal, AAAA-MM) et mise à jour sur place.
            var ms = st.Ms.Select(Sn).Append(m).Distinct().OrderBy(z => z, StringComparer.Ordinal).ToList();
            st.Ms.Clear();
            foreach (var x in ms) st.Ms.Add(x);
            return doc;
        }
        // A stored month is cached with its version, presumably for the later save.
        var obj = JsonNode.Parse(d.Data.GetRawText())!.AsObject();
        st.Months[m] = (obj, d.Version);
        return obj;
    }

    // Localise un mouvement dans le mensuel de son sid (AAAAMM + suffixe) — jamais de scan global.
    private static async Task<JsonObject> PsyFindAsync(IUnitOfWork tx, PsyState st, string sid, CancellationToken ct)
    {
        // A sid must start with yyyyMM followed by a dash, for example "yyyyMM-L000003". Anything
        // shorter is reported as not found instead of failing on substring access.
        if (sid.Length < 8 || sid[6] != '-') throw RuleError("PSY_NOT_FOUND", "Registre : mouvement introuvable — rechargez la page. / السجل: الحركة غير موجودة — أعد تحميل الصفحة.", 404);
        string m = sid[..4] + "-" + sid.Substring(4, 2);
        if (!st.Index.TryGetValue(m, out var ix))
        {
            // Passing create=false means a sid that points to a missing month gives a 404.
            var doc = await PsyMonthAsync(tx, st, m, false, ct);
            ix = new Dictionary<string, JsonObject>();
            foreach (var x in (JsonArray)doc["moves"]!)
                if (x is JsonObject o) { var s = Sn(o["sid"]); if (s.Length > 0) ix[s] = o; }
            st.Index[m] = ix;
        }
        // The returned object is the live node inside the cached month document, so changing it
        // changes the document. It does not mark the month dirty.
        return ix.TryGetValue(sid, out var mv) ? mv
            : throw RuleError("PSY_NOT_FOUND", "Registre : mouvement introuvable — rechargez la page. / السجل: الحركة غير موجودة — أعد تحميل الصفحة.", 404);
    }

    /// <summary>
    /// Adds a move to a month and marks that month as changed. The index is only updated if it was
    /// already built; otherwise PsyFindAsync builds it later from the document, which now includes
    /// the move.
    /// </summary>
    private static void PsyAppend(PsyState st, JsonObject doc, JsonObject move)
    {
        ((JsonArray)doc["moves"]!).Add(move);
        string m = Sn(doc["m"]);
        st.Dirty.Add(m);
        if (st.Index.TryGetValue(m, out var ix)) ix[Sn(move["sid"])] = move;
    }

    /// <summary>
    /// New sids use twelve hex characters from a fresh Guid instead of the "L"/"I" counter. The
    /// first seven characters still give PsyFindAsync the month.
    /// </summary>
    private static string PsyNewSid(string iso) => PsyMonthOf(iso).Replace("-", "") + "-" + Guid.NewGuid().ToString("N")[..12];

    // Date d'une pièce antidatée : réservée au responsable, 7 jours au plus, jamais avant la dernière
    // inscription du registre (409 BACKDATE_ORDER), motif de 5 caractères au moins.
    private static string TdBackdate(string? client, Scope scope, DateOnly today, string last, string label, string motif)
    {
        string now = Cx.NowIso;
        string c = (client ?? "").Trim();
        // An empty value or today's day means now. Any time the client sent for today is ignored.
        if (c.Length == 0) return now;
        string d = DayOf(c), td = today.ToString("yyyy-MM-dd", Inv);
        if (d == td) return now;
        // A date alone is read as noon at UTC+1. Full timestamps without an offset are taken as
        // UTC.
        if (!DateTimeOffset.TryParse(c.Length == 10 ? c + "T12:00:00+01:00" : c, Inv, DateTimeStyles.AssumeUniversal, out var n))
            throw RuleError("INVALID_DATE", label + " : date invalide. / " + label + ": تاريخ غير صالح.", 400);
        if (string.CompareOrdinal(d, td) > 0) throw RuleError("INVALID_DATE", label + " : date future interdite. / " + label + ": التاريخ المستقبلي ممنوع.", 400);
        // The role is checked only after the date is known to be valid and not in the future. A
        // non-responsable who sends a future date therefore gets 400, not 403.
        if (scope.Role != Role.Responsable) throw RuleError("BACKDATE_FORBIDDEN", label + " : antidater un registre légal est réservé au responsable. / " + label + ": التسجيل بتاريخ سابق في سجل قانوني من صلاحية المسؤول.", 403);
        // The bound is inclusive: a date exactly seven days back is still accepted.
        if (string.CompareOrdinal(d, today.AddDays(-7).ToString("yyyy-MM-dd", Inv)) < 0)
            throw RuleError("BACKDATE_WINDOW", label + " : on n’antidate pas de plus de 7 jours. / " + label + ": لا يسجل بتاريخ سابق بأكثر من 7 أيام.", 400);
        string iso = IsoNorm(n);
        // The message shows the last entry cut to minutes, with the T replaced by a space.
        if (!string.IsNullOrEmpty(last) && string.CompareOrdinal(iso, last) < 0)
            throw RuleError("BACKDATE_ORDER", $"{label} : jamais avant la dernière inscription du registre ({last[..Math.Min(16, last.Length)].Replace('T', ' ')}). / {label}: لا يسبق أبدا آخر تسجيل في السجل ({last[..Math.Min(16, last.Length)].Replace('T', ' ')}).", 409);
        if ((motif ?? "").Trim().Length < 5)
            throw RuleError("NOTE_REQUIRED", label + " antidaté : motif obligatoire (5 caractères au moins). / " + label + " بتاريخ سابق: السبب إجباري (5 أحرف على الأقل).", 400);
        return iso;
    }
}
