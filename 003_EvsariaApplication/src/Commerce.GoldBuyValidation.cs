/*
 * Validates documents before they are saved, and stamps some of them: gold purchases by the gram,
 * school list orders, and pharmacy sale lookups. A gold purchase has its fields checked first. A
 * new entry then gets a sequence number, a possibly backdated date and an author stamp. An
 * existing entry may only be cancelled or rectified, and its number, date, author and earlier
 * rectifications are frozen. For a school order in a preparation status, the "taken" map is
 * recomputed from held quantities. Rule failures are thrown as RuleError with a code.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // ----- commerce : or (شراء الذهب بالغرام — سجل قابل للمراجعة) -----

    static decimal GoldTotal(decimal w, decimal p) => Math.Round(w * p, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns either e unchanged or a rebuilt node carrying server-assigned values. Which one
    /// depends on whether a stored entry exists for id and on the TdImport mode.
    /// </summary>
    static async Task<JsonElement> SpGoldBuyScoped(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope)
    {
        Jr.Obj(e, "Document");
        Int(e, "n", "N° du registre", 1, 999999999, true);
        Iso(e, "date", "Date");
        Jr.Str(e, "name", "Vendeur", 80, true);
        // Spaces are removed before the ID number is matched, so a grouped entry like "12 345 678"
        // is tested as one run of digits.
        if (!IdNoRx.IsMatch(HaS(e, "idNo").Replace(" ", "")))
            throw RuleError("ID_REQUIRED", "N° de pièce d’identité du vendeur obligatoire (6 à 18 caractères) : registre anti-recel. / رقم وثيقة هوية البائع إجباري (من 6 إلى 18 حرفا): سجل مكافحة إخفاء المسروقات.");
        if (Jr.Get(e, "titre") is not { } ti || Array.IndexOf(GoldT, Lit(ti)) < 0)
            throw RuleError("INVALID_VALUE", "Titre : 18, 21 ou 24 carats. / العيار: 18 أو 21 أو 24 قيراط.");
        var weight = Money(e, "weight", "Poids", new decimal(0.01), 2000, true);
        var ppg = Money(e, "ppg", "Prix au gramme", 1, 1000000, true);
        // The client-sent total must equal the recomputed one exactly, so a stale total from an
        // edited weight or price is rejected.
        if (Money(e, "total", "Total", 0, 2000000000, true) != GoldTotal(weight, ppg))
            throw RuleError("TOTAL_CHANGED", $"Total différent de poids × prix au gramme arrondi au dinar ({GoldTotal(weight, ppg).ToString("0", Inv)} DA). / المجموع مختلف عن الوزن × سعر الغرام مقربا إلى الدينار ({GoldTotal(weight, ppg).ToString("0", Inv)} دج).");

        // Builds a mutable copy so the number, date and stamps can be written in while e stays
        // intact for the remaining checks.
        var node = JsonNode.Parse(e.GetRawText())!.AsObject();

        var old = await DocAsync<TdItem>(tx, "sp.goldBuys", id, false, default);
        if (old == null)
        {
            // In import mode a new entry keeps its own number and date and gets no stamp; only the
            // register date is checked.
            if (TdImport)
            {
                CheckRegisterDate(HaS(e, "date"));
                return e; // استيراد دفعة
            }
            if (Has(e, "cancelled") || Items(Jr.Get(e, "rect")).Count > 0)
                throw RuleError("REGISTER_LOCKED", "Nouvelle inscription : ni rectification ni annulation à la création. / تسجيل جديد: لا تصحيح ولا إلغاء عند الإنشاء.");
            var gh = await AllAsync(tx, "sp.goldRates");
            var day = d.ToString("yyyy-MM-dd", Inv);
            // Dates are yyyy-MM-dd strings, so ordinal comparison sorts them chronologically. The
            // result is the latest rate on or before d. If there is none, the default element is
            // not an Object, r1 becomes 0 and the 5% check is skipped.
            var ref1 = gh.Where(x => string.CompareOrdinal(HaS(x, "date"), day) <= 0).OrderBy(x => HaS(x, "date"), StringComparer.Ordinal).LastOrDefault();
            var r1 = ref1.ValueKind == JsonValueKind.Object ? Nz(ref1, "k" + Lit(ti)) : 0;
            // Example: with a rate of 8000, the allowed band is ±400. A price of 8450 is 450 away,
            // so a note of at least 5 non-blank characters is required.
            if (r1 > 0 && Math.Abs(ppg - r1) > r1 * new decimal(0.05) && HaS(e, "note").Trim().Length < 5)
                throw RuleError("NOTE_REQUIRED", $"Prix au gramme écarté de plus de 5 % du cours du jour ({r1.ToString("0.##", Inv)} DA) : motif obligatoire (5 caractères au moins). / سعر الغرام يبتعد بأكثر من 5 % عن سعر اليوم ({r1.ToString("0.##", Inv)} دج): السبب إجباري (5 أحرف على الأقل).");
            var user = await TdUserAsync(tx, scope);
            // last stays null when the entry's day is today. Otherwise it is the greatest date
            // among existing purchases, or "" if there are none, and it is handed to TdBackdate.
            var last = d.ToString("yyyy-MM-dd", Inv) == DayOf(HaS(e, "date")) ? null : (await AllAsync(tx, "sp.goldBuys")).Select(x => HaS(x, "date")).DefaultIfEmpty("").Max(StringComparer.Ordinal);
            // The number is always assigned server-side, overriding any n the client sent.
            node["n"] = await TdNextAsync(tx, "sp.goldBuys", "n");
            var date = TdBackdate(HaS(e, "date"), scope, d, last, "Achat d’or", HaS(e, "motif"));
            node["date"] = date;
            CheckRegisterDate(date);
            TdStamp(node, scope, user);
            return TdEl(node);
        }

        var cur = old.Data;
        // This check runs against the stored date, not the incoming one.
        CheckRegisterDate(HaS(cur, "date"));
        if (Has(cur, "cancelled"))
            throw RuleError("REGISTER_LOCKED", "Inscription annulée : elle reste au registre telle quelle. / التسجيل الملغى: يبقى في السجل كما هو.", 409);
        // Each of these keys must match the stored value after Cn, including when both are absent.
        foreach (var kk in new[] { "n", "date", "by", "at", "uid" })
            if (Cn(Jr.Get(cur, kk)) != Cn(Jr.Get(e, kk)))
                throw RuleError("REGISTER_LOCKED", "Registre : n°, date et auteur d’une inscription ne se modifient pas. / السجل: رقم التسجيل وتاريخه وكاتبه لا تعدل.", 409);

        if (Has(e, "cancelled"))
        {
            if (Jr.Get(e, "cancelled") is not { } cn || HaS(cn, "motif").Trim().Length < 5)
                throw RuleError("NOTE_REQUIRED", "Annulation : motif obligatoire (5 caractères au moins). / الإلغاء: السبب إجباري (5 أحرف على الأقل).");
            // With cancelled removed from both sides, the document must be otherwise identical to
            // the stored one.
            if (HaStrip(cur, new[] { "cancelled" }) != HaStrip(e, new[] { "cancelled" }))
                throw RuleError("REGISTER_LOCKED", "Annulation : l’inscription reste inchangée. / الإلغاء: يبقى التسجيل دون تغيير.", 409);
            if (!TdImport && node["cancelled"] is JsonObject jo) { TdStamp(jo, scope, await TdUserAsync(tx, scope)); return TdEl(node); }
            return e;
        }

        // Collects the fields in GoldK whose values differ from the stored entry.
        var chg = GoldK.Where(f => Cn(Jr.Get(cur, f)) != Cn(Jr.Get(e, f))).ToList();
        var oldR = Items(Jr.Get(cur, "rect"));
        var newR = Items(Jr.Get(e, "rect"));
        // Stored rectifications must survive as an unchanged prefix: same ch, motif, by and at at
        // each index. New ones may only be appended.
        if (newR.Count < oldR.Count || oldR.Where((r, i) => Cn(Jr.Get(newR[i], "ch")) != Cn(Jr.Get(r, "ch")) || Cn(Jr.Get(newR[i], "motif")) != Cn(Jr.Get(r, "motif")) || Cn(Jr.Get(newR[i], "by")) != Cn(Jr.Get(r, "by")) || Cn(Jr.Get(newR[i], "at")) != Cn(Jr.Get(r, "at"))).Any())
            throw RuleError("REGISTER_LOCKED", "Registre : l’historique des rectifications ne se modifie pas. / السجل: تاريخ التصحيحات لا يعدل.", 409);
        if (chg.Count > 0)
        {
            // One save with changes must add exactly one rectification, never zero or two.
            if (newR.Count != oldR.Count + 1)
                throw RuleError("RECT_REQUIRED", "Rectification : chaque changement est tracé (motif, valeur d’origine). / التصحيح: كل تغيير متتبع (السبب، القيمة الأصلية).");
            var last = newR[^1];
            if (last.ValueKind != JsonValueKind.Object || HaS(last, "motif").Trim().Length < 5)
                throw RuleError("NOTE_REQUIRED", "Rectification : motif obligatoire. / التصحيح: السبب إجباري.");
            // Keeps only ch entries that are arrays of at least 3 items, keyed by their first
            // item. A repeated field name makes ToDictionary throw.
            var ch = Items(Jr.Get(last, "ch")).Where(x => x.ValueKind == JsonValueKind.Array && x.GetArrayLength() >= 3).ToDictionary(x => Lit(x[0]), x => x);
            foreach (var f in chg)
                if (!ch.TryGetValue(f, out var oj) || Lit(oj[1]).Trim() != FieldValue(cur, f))
                    throw RuleError("RECT_REQUIRED", "Rectification : champ modifié sans trace de sa valeur d’origine. / التصحيح: حقل معدل بدون أثر لقيمته الأصلية.");
        }
        else if (newR.Count != oldR.Count)
            throw RuleError("RECT_REQUIRED", "Rectification sans changement. / تصحيح بدون تغيير.");
        // The total may only differ when a GoldK field changed through a rectification that passed
        // the checks above.
        if (Cn(Jr.Get(cur, "total")) != Cn(Jr.Get(e, "total")) && chg.Count == 0)
            throw RuleError("REGISTER_LOCKED", "Total : il suit le poids et le prix au gramme (rectification tracée). / المجموع: يتبع الوزن وسعر الغرام (تصحيح متتبع).", 409);
        // Once photo is truthy, a save that clears it is refused.
        if (Tr(cur, "photo") && !Tr(e, "photo"))
            throw RuleError("REGISTER_LOCKED", "Photo jointe : elle ne se retire pas. / الصورة المرفقة: لا تسحب.", 409);

        // Only the newly appended rectification gets the author stamp; earlier ones are already
        // frozen.
        if (!TdImport && newR.Count == oldR.Count + 1 && node["rect"] is JsonArray ra && ra[^1] is JsonObject rj)
        { TdStamp(rj, scope, await TdUserAsync(tx, scope)); return TdEl(node); }
        return e;
    }

    /// <summary>
    /// Reads only the numeric members of the "taken" object. A null document, or a missing or
    /// non-object "taken", gives an empty map.
    /// </summary>
    static Dictionary<string, decimal> Taken(JsonElement? o)
    {
        var tk = new Dictionary<string, decimal>();
        if (o is { } k && Jr.Get(k, "taken") is { ValueKind: JsonValueKind.Object } tt)
            foreach (var p in tt.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) tk[p.Name] = p.Value.GetDecimal();
        return tk;
    }

    static async Task<JsonElement> SpSchoolOrderValidate(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id)
    {
        Jr.Obj(e, "Document");
        // The size limit is measured on the raw JSON text before any shape checks.
        if (e.GetRawText().Length > 200000)
            throw new RuleException("TOO_LARGE", "Document trop volumineux. / الوثيقة كبيرة جدا.", 422);
        SpSchoolOrderShape(e);

        var st = HaS(e, "status");
        // These three statuses mean stock has been set aside for the order.
        bool prep = st is "prete" or "incomplete" or "retiree";

        var node = JsonNode.Parse(e.GetRawText())!.AsObject();
        var cur = await DocAsync<TdItem>(tx, "sp.schoolOrders", id, false, default);
        if (cur == null)
        {
            // Outside import, a new order must start as "recue". A preparation status, and so an
            // empty "taken", can only occur through import.
            if (!TdImport && st != "recue")
                throw RuleError("ORDER_STATUS", "Nouvelle commande de liste : statut « reçue » (la préparation sort ensuite le stock). / طلبية قائمة جديدة: الحالة « مستلمة » (التحضير يخرج المخزون بعد ذلك).");
            // Any client-sent "taken" is discarded, so the map is always computed here.
            node.Remove("taken");
            if (prep) node["taken"] = new JsonObject();
            return TdEl(node);
        }
        node.Remove("taken");
        if (!prep) return TdEl(node);
        // If two lists share an id, the first one found wins.
        var byId = (await AllAsync(tx, "sp.lists")).GroupBy(x => HaS(x, "id")).ToDictionary(g => g.Key, g => g.First());
        var now = SpHeld(e, byId);
        var was = HaS(cur.Data, "status") is "prete" or "incomplete" or "retiree";
        var tk = was ? Taken(cur.Data) : new Dictionary<string, decimal>();
        // Adds the change in held quantities to the previous map. Example: taken a=3, previously
        // held 3, now held 5, gives 3 + 5 − 3 = 5.
        if (was)
        {
            var ot = SpHeld(cur.Data, byId);
            foreach (var k in now.Keys.Union(ot.Keys))
                tk[k] = tk.GetValueOrDefault(k) + now.GetValueOrDefault(k) - ot.GetValueOrDefault(k);
        }
        else tk = now;
        var o = new JsonObject();
        // Zero entries are dropped and keys are sorted ordinally, so the stored map is stable.
        foreach (var (k, v) in tk.Where(x => x.Value != 0).OrderBy(x => x.Key, StringComparer.Ordinal)) o[k] = v;
        node["taken"] = o;
        return TdEl(node);
    }

    // ----- commerce : pharmacie -----

    // الهوية تشتق من رقم البيع
    static Guid SaPendingId(string sale) => new(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("sa.pending|" + sale.ToUpperInvariant())));

    static async Task<Sale> SaSaleAsync(IUnitOfWork tx, string number, CancellationToken ct)
    {
        // A null number becomes "" and then fails the pattern check.
        var n = (number ?? "").Trim();
        if (!SaleNoRx.IsMatch(n))
            throw RuleError("INVALID_SALE", "Délivrance : n° de vente invalide. / الصرف: رقم البيع غير صالح.");
        Sale? s = null;
        // A store that throws NotSupportedException for this lookup is reported as "sale not
        // found".
        try { s = (await tx.PosSalesAsync(n.ToUpperInvariant(), ct)).FirstOrDefault(); }
        catch (NotSupportedException) { }
        if (s == null)
            throw RuleError("SALE_NOT_FOUND", "Délivrance : vente introuvable dans ce magasin. / الصرف: البيع غير موجود في هذا المحل.", 404);
        if (s.Status == "Cancelled")
            throw RuleError("SALE_CANCELLED", "Délivrance : vente annulée. / الصرف: البيع ملغى.", 409);
        return s;
    }
}
