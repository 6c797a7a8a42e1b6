/*
 * Validates trade-document changes. It parses delivery-note lines, checks model colour lists,
 * freezes sales and arrivals tied to recalled lots, and runs the after-rules for each change kind
 * from Td3AfterAsync. Small JSON readers (Nm, Nz, Sx, Tr, V, Items, Lit) return defaults for
 * absent values, so the rule methods can compare before and after snapshots without null checks.
 * Every failure throws a RuleException that carries a code, a French/Arabic message and a status
 * (400, 409 or 422). Rules that need stored data read it through the IUnitOfWork, and
 * PsyBalanceAsync is loaded only once a new check actually needs it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// A null document yields an empty list, but a present document must hold a "lines" array. Each
    /// line is an array of at least four slots: name, colour (HaInt), sku and quantity (1–999).
    /// Name and sku take the string content, or the raw JSON text for any other kind, so the number
    /// 42 becomes "42".
    /// </summary>
    private static List<HaLine> HaLines(JsonElement? d, bool transfer)
    {
        var lines = new List<HaLine>();
        if (d is not { } body) { return lines; }
        var raw = Jr.Get(body, "lines");
        if (raw is not { ValueKind: JsonValueKind.Array })
            throw new RuleException("INVALID_VALUE", "Lignes du bon manquantes. / أسطر الوصل ناقصة.", 422);
        foreach (var ln in raw.Value.EnumerateArray())
        {
            if (ln.ValueKind != JsonValueKind.Array || ln.GetArrayLength() < 4)
                throw new RuleException("INVALID_VALUE", "Ligne du bon illisible. / سطر الوصل غير مقروء.", 422);
            var name = ln[0].ValueKind == JsonValueKind.String ? ln[0].GetString()! : ln[0].GetRawText();
            var dim = HaInt(ln[1], "Coloris");
            var sku = ln[2].ValueKind == JsonValueKind.String ? ln[2].GetString()! : ln[2].GetRawText();
            var qty = HaInt(ln[3], "Quantité");
            if (qty is < 1 or > 999)
                throw new RuleException("INVALID_QUANTITY",
                    "Quantité d’une ligne : entier de 1 à 999. / كمية السطر: عدد صحيح من 1 إلى 999.", 422);
            int? recv = null;
            // The received quantity is read only for transfers. A missing or null fifth slot
            // leaves recv null, which stays distinct from an explicit 0.
            if (transfer && ln.GetArrayLength() > 4 && ln[4].ValueKind != JsonValueKind.Null)
            {
                recv = HaInt(ln[4], "Quantité reçue");
                if (recv is < 0 or > 999)
                    throw new RuleException("INVALID_QUANTITY",
                        "Quantité reçue : entier de 0 à 999. / الكمية المستلمة: عدد صحيح من 0 إلى 999.", 422);
            }
            lines.Add(new HaLine(name, dim, sku, qty, recv));
        }
        return lines;
    }

    /// <summary>
    /// The name is required, up to 80 characters. "colors" is optional, but when present it must be
    /// an array no longer than ArchivePageSize. Each entry must be an array of at least three
    /// slots, with strings in slots 0 and 2, and slot 2 must be a hex shade such as "#1A2b3C".
    /// </summary>
    private static void HaModelCheck(JsonElement e)
    {
        Jr.Str(e, "name", "Modèle", 80, true);
        if (Jr.Get(e, "colors") is { } cols)
        {
            if (cols.ValueKind != JsonValueKind.Array || cols.GetArrayLength() > ArchivePageSize)
                throw new RuleException("INVALID_VALUE", "Coloris : liste de 20 au plus. / الألوان: قائمة من 20 على الأكثر.", 422);
            foreach (var cl in cols.EnumerateArray())
            {
                if (cl.ValueKind != JsonValueKind.Array || cl.GetArrayLength() < 3
                    || cl[0].ValueKind != JsonValueKind.String || cl[2].ValueKind != JsonValueKind.String)
                    throw new RuleException("INVALID_VALUE", "Coloris illisible. / اللون غير مقروء.", 422);
                if (!Regex.IsMatch(cl[2].GetString()!, "^#[0-9a-fA-F]{6}$"))
                    throw new RuleException("INVALID_COLOR", "Teinte d’un coloris : format #RRGGBB. / درجة اللون: الصيغة #RRGGBB.", 422);
            }
        }
    }

    /// <summary>
    /// Collects the lots of recalls whose status is "ouvert" and returns at once when there are
    /// none. Only changes that carry a Before snapshot are examined, in both the sales branch and
    /// the arrivals branch.
    /// </summary>
    private static async Task AlRulesAsync(IUnitOfWork tx, List<TdChange> changes, CancellationToken ct)
    {
        var recalled = (await DocsAsync<TdItem>(tx, "al.recalls", ct)).Select(x => x.Data)
            .Where(r => HaS(r, "status") == "ouvert").Select(r => HaS(r, "lot")).ToHashSet();
        if (recalled.Count == 0) { return; }
        foreach (var c in changes)
        {
            if (c.Kind == "al.tsales" && c.Before is { } sold)
            {
                var lot = HaS(sold, "lot");
                var newLot = c.After is { } resold ? HaS(resold, "lot") : null;
                // A tracked sale on a recalled lot is frozen. Deleting it (After null) is refused,
                // and so is any edit that makes the HaStrip forms differ. Saving an identical copy
                // passes.
                if (recalled.Contains(lot)
                    && (c.After == null || HaStrip(sold, Array.Empty<string>()) != HaStrip(c.After.Value, Array.Empty<string>())))
                    throw new RuleException("LOT_RECALLED", $"Lot {lot} en rappel : ses ventes tracées sont figées. / الحصة {lot} مسحوبة: مبيعاتها المتتبعة مجمدة.", 409);
                // Moving a sale from lot A to a recalled lot B is refused. The newLot != lot test
                // leaves the same-lot case to the check above.
                if (newLot != null && newLot != lot && recalled.Contains(newLot))
                    throw new RuleException("LOT_RECALLED", $"Lot {newLot} en rappel : aucune vente ne peut y être affectée. / الحصة {newLot} مسحوبة: لا يمكن إسناد أي بيع إليها.", 409);
            }
            if (c.Kind == "al.arrivals" && c.Before is { } arrived)
            {
                var lot = HaS(arrived, "lot");
                // Only arrivals that are already blocked are guarded here. An unblocked arrival on
                // a recalled lot is not forced into a blocked state by this rule.
                if (recalled.Contains(lot) && Blocked(arrived))
                {
                    // An update is allowed only if the arrival is still blocked afterwards.
                    // Deleting it, or clearing its block, is refused until the recall closes.
                    if (c.After is { } next && Blocked(next)) continue;
                    throw new RuleException("LOT_RECALLED", $"Lot {lot} : rappel en cours, il reste bloqué jusqu’à la clôture. / الحصة {lot}: السحب جار، تبقى محظورة حتى الإقفال.", 409);
                }
            }
        }
    }

    private static RuleException RuleError(string code, string msg, int status = 409) => new(code, msg, status);

    /// <summary>
    /// True when d has at most two decimals. For 12.34, ×100 gives 1234, which equals its floor.
    /// For 12.345, ×100 gives 1234.5, whose floor is 1234, so the check fails.
    /// </summary>
    private static bool Cents(decimal d) => d * 100m == Math.Floor(d * 100m);

    /// <summary>
    /// Jr.Num enforces presence and the min–max range, then the cents check rejects extra decimals
    /// with status 400.
    /// </summary>
    private static decimal Money(JsonElement e, string k, string label, decimal min, decimal max, bool req = true)
    {
        var v = Jr.Num(e, k, label, min, max, req);
        if (!Cents(v))
            throw RuleError("INVALID_AMOUNT", label + " : centimes au plus (deux décimales). / " + label + ": سنتيمات على الأكثر (رقمان بعد الفاصلة).", 400);
        return v;
    }

    /// <summary>
    /// Jr.Num checks the range, and the floor comparison then rejects fractions such as 2.5 before
    /// the cast to int.
    /// </summary>
    private static int Int(JsonElement e, string k, string label, int min, int max, bool req = true)
    {
        var v = Jr.Num(e, k, label, min, max, req);
        if (v != Math.Floor(v))
            throw RuleError("INVALID_VALUE", label + " : nombre entier attendu. / " + label + ": يجب إدخال عدد صحيح.", 400);
        return (int)v;
    }

    /// <summary>
    /// Yields null when the document or the key is missing, when the value is not a JSON number, or
    /// when the number does not fit a decimal (TryGetDecimal fails). Nz turns that null into 0.
    /// </summary>
    private static decimal? Nm(JsonElement? e, string k)
        => e is { } o && Jr.Get(o, k) is { ValueKind: JsonValueKind.Number } n && n.TryGetDecimal(out var v) ? v : null;

    private static decimal Nz(JsonElement? e, string k) => Nm(e, k) ?? 0m;

    private static string Sx(JsonElement? e, string k) => e is { } o ? HaS(o, k) : "";

    private static bool Tr(JsonElement? e, string k) => e is { } o && Jr.Get(o, k) is { ValueKind: JsonValueKind.True };

    /// <summary>
    /// An absent document canonicalises to "null", so present and absent values can be compared as
    /// plain strings.
    /// </summary>
    private static string Cn(JsonElement? e) => e is { } o ? TdCanon(o) : "null";

    /// <summary>
    /// Single-value documents keep their content under "v", as SingleVAsync also reads.
    /// </summary>
    private static JsonElement? V(JsonElement? d) => d is { } o ? Jr.Get(o, "v") : null;

    /// <summary>
    /// Anything that is not an array, including null, becomes an empty list, so callers can index
    /// and count without guarding.
    /// </summary>
    private static List<JsonElement> Items(JsonElement? a)
        => a is { ValueKind: JsonValueKind.Array } arr ? arr.EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>
    /// Strings give their content and null gives "". Every other kind keeps its raw JSON text, so
    /// true gives "true" and 3.50 keeps "3.50".
    /// </summary>
    private static string Lit(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString()!,
        JsonValueKind.Null => "",
        _ => v.GetRawText(),
    };

    /// <summary>
    /// A string longer than 10 characters that parses is read as UTC when it has no offset, shifted
    /// to UTC plus one hour, and then formatted as a day, so 23:30 UTC falls on the next day.
    /// Shorter strings are returned unchanged, and long strings that do not parse are cut to their
    /// first 10 characters.
    /// </summary>
    private static string DayOf(string iso)
    {
        if (iso.Length > 10 && DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var at))
            return at.ToUniversalTime().AddHours(1).ToString("yyyy-MM-dd", Inv);
        return iso.Length < 10 ? iso : iso.Substring(0, 10);
    }

    /// <summary>
    /// Requires a string of up to 40 characters that parses as a date or time. The parsed value
    /// itself is discarded.
    /// </summary>
    private static void Iso(JsonElement e, string k, string label)
    {
        if (!DateTimeOffset.TryParse(Jr.Str(e, k, label, 40, true), Inv, DateTimeStyles.AssumeUniversal, out _))
            throw RuleError("INVALID_VALUE", label + " : date invalide. / " + label + ": تاريخ غير صالح.", 400);
    }

    private static IEnumerable<TdChange> Of(List<TdChange> c, string kind) => c.Where(x => x.Kind == kind);

    private static async Task<List<JsonElement>> AllAsync(IUnitOfWork tx, string kind, CancellationToken ct = default)
        => (await DocsAsync<TdItem>(tx, kind, ct)).Select(x => x.Data).ToList();

    /// <summary>
    /// Looks up the document stored under SingleId and returns null when it is absent, otherwise
    /// its "v" property.
    /// </summary>
    private static async Task<JsonElement?> SingleVAsync(IUnitOfWork tx, string kind, CancellationToken ct)
    {
        var doc = await DocAsync<TdItem>(tx, kind, SingleId, false, ct);
        return doc is null ? null : Jr.Get(doc.Data, "v");
    }

    /// <summary>
    /// Each rule group runs only when the batch holds a change of a matching kind. They run in this
    /// fixed order, and the first rule that throws aborts the rest. today is computed once and is
    /// used only by the furniture rule.
    /// </summary>
    private async Task Td3AfterAsync(IUnitOfWork tx, Scope scope, List<TdChange> ch, CancellationToken ct)
    {
        var today = Today();
        if (ch.Any(c => c.Kind == "sa.psyChecks")) await SaPsyRulesAsync(tx, scope, ch, ct);
        if (ch.Any(c => c.Kind == "sa.ordo")) await SaOrdoPsyRulesAsync(tx, ch, ct);
        if (ch.Any(c => c.Kind is "sa.claims" or "sa.bords")) await SaClaimRulesAsync(tx, ch, ct);
        if (ch.Any(c => c.Kind is "sa.retours" or "sa.lots")) await SaReturnRulesAsync(tx, ch, ct);
        if (ch.Any(c => c.Kind == "sa.jobs")) SaJobRules(scope, ch);
        if (ch.Any(c => c.Kind is "sp.goldBuys" or "sp.goldStock" or "sp.fontes")) SpGoldRules(scope, ch);
        if (ch.Any(c => c.Kind == "sp.deliveries")) await SpDeliveryRulesAsync(tx, ch, ct);
        if (ch.Any(c => c.Kind is "sp.articles" or "sp.schoolOrders")) await SpSchoolRulesAsync(tx, scope, ch, ct);
        if (ch.Any(c => c.Kind == "sp.furniture")) SpFurnitureRules(scope, ch, today);
        if (ch.Any(c => c.Kind == "rs.tickets")) await RsTicketRulesAsync(tx, scope, ch, ct);
        if (ch.Any(c => c.Kind is "rs.ingredients" or "rs.receptions" or "rs.invHist")) RsStockRules(ch);
        if (ch.Any(c => c.Kind is "rs.prepStock" or "rs.lots")) RsPrepRules(ch);
    }

    /// <summary>
    /// The note must be an object with a date, an author and a text of at most 800 characters. The
    /// text must be at least 5 characters long, and that length is counted without trimming.
    /// </summary>
    private static void SaNote(JsonElement x)
    {
        if (x.ValueKind != JsonValueKind.Object)
            throw RuleError("INVALID_NOTE", "Annotation : date, auteur et texte attendus. / الملاحظة: التاريخ والكاتب والنص مطلوبة.", 400);
        Jr.Str(x, "date", "Date de l’annotation", 40, true);
        Jr.Str(x, "by", "Auteur de l’annotation", 80, true);
        if (Jr.Str(x, "text", "Annotation", 800, true).Length < 5)
            throw RuleError("INVALID_NOTE", "Annotation trop courte (5 caractères au moins). / الملاحظة قصيرة جدا (5 أحرف على الأقل).", 400);
    }

    /// <summary>
    /// The quantity is an integer within ±100000. For report, in and out it must be positive, while
    /// adj may take either sign but not zero. The condition reads as (directed &amp;&amp; qty &lt;=
    /// 0) || (adj &amp;&amp; qty == 0).
    /// </summary>
    private static void SaMove(JsonElement m)
    {
        Jr.Obj(m, "Mouvement");
        Jr.Str(m, "date", "Date du mouvement", 40, true);
        Jr.Str(m, "prod", "Produit", ArchivePageSize, true);
        var type = Jr.In(m, "type", "Nature du mouvement", new[] { "report", "in", "out", "adj" });
        Jr.Str(m, "ref", "Référence", 160, true);
        var qty = Int(m, "qty", "Quantité", -100000, 100000);
        var directed = type is "in" or "out" or "report";
        if (directed && qty <= 0 || type == "adj" && qty == 0)
            throw RuleError("INVALID_QUANTITY", "Mouvement : quantité entière non nulle (positive pour une entrée ou une sortie). / الحركة: كمية صحيحة غير معدومة (موجبة للدخول أو الخروج).", 400);
    }

    /// <summary>
    /// Adds up the quantities for one product, subtracting only "out" moves. With in 10, out 3 and
    /// adj −2 the balance is 5. Entries without a numeric qty count as 0.
    /// </summary>
    private static decimal SaBal(IEnumerable<JsonElement> moves, string prod)
        => moves.Where(m => HaS(m, "prod") == prod)
            .Sum(m => HaS(m, "type") == "out" ? -Nz(m, "qty") : Nz(m, "qty"));

    /// <summary>
    /// The check list is append-only. Every existing entry must stay at its index with an identical
    /// canonical form, and only the appended entries are validated.
    /// </summary>
    private static async Task SaPsyRulesAsync(IUnitOfWork tx, Scope scope, List<TdChange> ch, CancellationToken ct)
    {
        Dictionary<string, decimal>? balance = null;
        foreach (var c in Of(ch, "sa.psyChecks"))
        {
            var before = Items(V(c.Before));
            var after = Items(V(c.After));
            // The index after[i] is safe because the count comparison short-circuits first
            // whenever after is shorter.
            if (after.Count < before.Count || before.Where((x, i) => TdCanon(x) != TdCanon(after[i])).Any())
                throw RuleError("PSY_CHECK_LOCKED", "Contrôles physiques : un contrôle inscrit ne se modifie ni ne se supprime. / المراقبة الفعلية: المراقبة المسجلة لا تعدل ولا تحذف.", 409);
            foreach (var f in after.Skip(before.Count))
            {
                Jr.Obj(f, "Contrôle");
                Jr.Str(f, "date", "Date du contrôle", 40, true);
                var prod = Jr.Str(f, "prod", "Produit", ArchivePageSize, true);
                var theo = Int(f, "theo", "Solde théorique", -100000, 100000);
                // A count that differs from the theoretical balance needs a note of at least 5
                // characters after trimming, for example counted 8 against theo 10.
                if (Int(f, "counted", "Quantité comptée", 0, 100000) != theo && HaS(f, "note").Trim().Length < 5)
                    throw RuleError("NOTE_REQUIRED", "Écart constaté : observation obligatoire. / فارق ملاحظ: الملاحظة إجبارية.", 400);
                // The server balance is loaded once, when the first new entry appears, and is then
                // reused for every change in the batch. A product missing from it counts as 0.
                balance ??= await PsyBalanceAsync(tx, ct);
                if (!TdImport && theo != balance.GetValueOrDefault(prod))
                    throw RuleError("PSY_CHECK_THEO", "Contrôle : le solde théorique ne correspond pas au registre du serveur (autre poste entre-temps ?) — rechargez et recomptez. / المراقبة: الرصيد النظري لا يطابق سجل الخادم (جهاز آخر في الأثناء؟) — أعد التحميل وأعد العد.", 409);
            }
        }
    }

    /// <summary>
    /// The status is one of four values, and "rejet" also requires a reason that is not blank. The
    /// total must be in cents, between 0.01 and 10000000.
    /// </summary>
    private static void SaClaimShape(JsonElement e)
    {
        Jr.Str(e, "id", "N° de facture", ArchivePageSize, true);
        Jr.In(e, "org", "Organisme", SaOrgs);
        Jr.Num(e, "rate", "Taux", 0m, 100m, true);
        Money(e, "total", "Montant", 0.01m, 10000000m);
        Jr.Date(e, "date", "Date", true);
        var status = Jr.In(e, "status", "Statut", new[] { "a_envoyer", "envoye", "paye", "rejet" });
        Jr.Str(e, "chifa", "N° d’assuré", ArchivePageSize, false);
        Jr.Str(e, "patient", "Assuré", 80, false);
        if (status == "rejet" && HaS(e, "reason").Trim().Length == 0)
            throw RuleError("INVALID_VALUE", "Rejet : motif obligatoire. / الرفض: السبب إجباري.", 400);
    }

    private static void SaCardShape(JsonElement e)
    {
        // The id must consist of digits only, 8 to 20 of them.
        if (!Regex.IsMatch(Jr.Str(e, "id", "N° Chifa", ArchivePageSize, true), "^\\d{8,20}$"))
            throw RuleError("INVALID_VALUE", "N° Chifa : 8 à 20 chiffres. / رقم الشفاء: من 8 إلى 20 رقما.", 400);
        Jr.Str(e, "name", "Assuré", 80, true);
        Jr.Str(e, "ar", "Assuré", 80, false);
        Jr.In(e, "org", "Organisme", SaOrgs);
        Jr.Num(e, "rate", "Taux", 0m, 100m, true);
    }

    /// <summary>
    /// The amount is checked only when present. The payment date is required only for status
    /// "paye", and it may not fall before the sending date.
    /// </summary>
    private static void SaBordShape(JsonElement e)
    {
        Jr.Str(e, "id", "N° de bordereau", 30, true);
        Jr.In(e, "org", "Organisme", SaOrgs);
        var status = Jr.In(e, "status", "Statut", new[] { "envoye", "paye" });
        var sent = Jr.Date(e, "date", "Date d’envoi", true);
        Jr.Date(e, "from", "Début de période", true);
        Jr.Date(e, "to", "Fin de période", true);
        if (Has(e, "amount"))
            Money(e, "amount", "Montant viré", 0m, 1000000000m);
        if (status == "paye" && Jr.Date(e, "paid", "Date de paiement", true) < sent)
            throw RuleError("INVALID_DATE", "Paiement antérieur à l’envoi. / الدفع قبل الإرسال.", 400);
    }
}
