/*
 * Runs a manufacturing order held as a JSON object through planning, a bill-of-materials snapshot,
 * raw-material consumption and costing. OfPlan validates the request and writes the normalized
 * plan fields. OfSnapAsync copies the bill's output size, lines and operations into "snap".
 * OfNeeds, OfConsume and OfCostAsync read only that snapshot, so the snapshot must exist first and
 * later edits to the bill do not change the order. Consumption entries accumulate in "cons", and
 * the history goes to a capped "events" array.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce {
static decimal OfQty(JsonElement d, string k, string label, bool positive) {
    // يقرأ كمية بحتة : ثلاث منازل عشرية، موجبة في الجديد.
    decimal q = Jr.Num(d, k, label, positive ? 0.001m : 0, 1_000_000_000, true);
    // Rejects anything finer than thousandths, so 1.2345 fails with 422 while 1.234 passes.
    if (q != Math.Round(q, 3))
        throw OfErr(label + " : 3 décimales au plus. / " + label + ": 3 أرقام عشرية على الأكثر.", 422);
    if (positive && q <= 0)
        throw OfErr(label + " : doit être positive. / " + label + ": يجب أن تكون موجبة.");
    return q;
}
static DateOnly OfDate(string s, string label) {
    // The pattern requires exactly four, two and two digits before the exact parse, so "2024-1-5"
    // is refused.
    if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$")
        || !DateOnly.TryParseExact(s, "yyyy-MM-dd", out DateOnly day))
        throw OfErr(label + " : date invalide. / " + label + ": تاريخ غير صالح.");
    return day;
}
static string OfLot(JsonElement d, string k, bool req) {
    // Input is upper-cased before the check, so lower-case numbers are accepted and stored in
    // capitals.
    string v = Jr.Str(d, k, "Lot", 40, req).ToUpperInvariant();
    if (v.Length == 0) return "";
    // The first character must be a letter or digit, and the whole number may have at most 40
    // characters.
    if (!System.Text.RegularExpressions.Regex.IsMatch(v, @"\A[A-Z0-9][A-Z0-9 ._/-]{0,39}\z"))
        throw new RuleException("INVALID_LOT_NUMBER", "Numéro de lot : lettres, chiffres, espace, point, tiret, barre ou souligné. / رقم الحصة: حروف، أرقام، فراغ، نقطة، شرطة، خط مائل أو خط سفلي.", 422);
    return v;
}
static void OfEv(System.Text.Json.Nodes.JsonObject o, DateTimeOffset at, string who, string k, System.Text.Json.Nodes.JsonObject p) {
    var ev = o["events"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
    o["events"] = ev;
    // Appends the event, then drops the oldest entries so that at most 300 are kept.
    ev.Add(new System.Text.Json.Nodes.JsonObject { ["at"] = Iso(at), ["by"] = who, ["k"] = k, ["p"] = p });
    while (ev.Count > 300) ev.RemoveAt(0);
}
/// <summary>
/// With product set, the bill must exist and must make a stock-tracked product. Its id, the article
/// and a positive quantity are stored. The dates, priority and origin are always validated and
/// written.
/// </summary>
async Task OfPlan(IUnitOfWork tx, System.Text.Json.Nodes.JsonObject o, JsonElement d, DateOnly today, bool product, System.Threading.CancellationToken ct) {
    if (product) {
        if (!Guid.TryParse(Jr.Str(d, "bom", "Nomenclature", 40, true), out Guid bid))
            throw OfErr("Nomenclature invalide. / التركيبة غير صالحة.");
        JsonElement b = (await DocAsync<TdItem>(tx, "prod.bom", bid, false, ct)
            ?? throw new RuleException("BOM_NOT_FOUND", "Nomenclature introuvable. / التركيبة غير موجودة.", 404)).Data;
        if (!Guid.TryParse(Jr.Get(b, "art")?.GetString(), out Guid aid)
            || await tx.ProductAsync(aid, false, ct) is not { TrackStock: true })
            throw new RuleException("ARTICLE_NOT_FOUND", "Produit fabriqué introuvable. / المنتج المصنع غير موجود.", 404);
        o["bom"] = bid.ToString();
        o["art"] = aid.ToString();
        o["qty"] = OfQty(d, "qty", "Quantité", positive: true);
    }
    DateOnly day = OfDate(Jr.Str(d, "start", "Début", 10, true), "Début");
    DateOnly end = OfDate(Jr.Str(d, "end", "Fin", 10, true), "Fin");
    if (end < day) throw OfErr("La fin doit suivre le début. / يجب أن تكون النهاية بعد البداية.", 422);
    o["start"] = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    o["end"] = end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    o["prio"] = Jr.In(d, "prio", "Priorité", OfPrio);
    string fk = Jr.Str(d, "forKind", "Origine", 10, false);
    // The origin kind is empty or one of cmd, devis or of. A non-empty origin id must be a GUID.
    if (fk is not ("" or "cmd" or "devis" or "of")) throw OfErr("Origine inconnue. / المصدر غير معروف.");
    string fid = Jr.Str(d, "forId", "Origine", 40, false);
    if (fid.Length > 0 && !Guid.TryParse(fid, out _)) throw OfErr("Origine invalide. / المصدر غير صالح.");
    o["for"] = Jr.Str(d, "for", "Origine", 60, false);
    o["forKind"] = fk;
    o["forId"] = fid;
}
/// <summary>
/// The bill is reloaded by its stored id and must still make the stored article (409 otherwise) and
/// have at least one component before it is copied.
/// </summary>
async Task OfSnapAsync(IUnitOfWork tx, System.Text.Json.Nodes.JsonObject o, System.Threading.CancellationToken ct) {
    TdItem bom = await DocAsync<TdItem>(tx, "prod.bom", Guid.Parse(S(o, "bom")), false, ct)
        ?? throw new RuleException("BOM_NOT_FOUND", "Nomenclature introuvable. / التركيبة غير موجودة.", 404);
    if (Jr.Get(bom.Data, "art")?.GetString() != S(o, "art")) throw new RuleException("BOM_CHANGED", "La nomenclature ne fabrique plus ce produit : modifiez l'OF. / التركيبة لم تعد تصنع هذا المنتج: عدّل أمر التصنيع.", 409);
    var lines = Jr.Arr(bom.Data, "lines", "Composants", 0, 100);
    if (lines.GetArrayLength() == 0) throw new RuleException("BOM_EMPTY", "La nomenclature n'a aucun composant. / التركيبة ليس فيها أي مكون.", 409);
    o["snap"] = new System.Text.Json.Nodes.JsonObject {
        ["out"] = Jr.Num(bom.Data, "out", "Lot", 0.001m, 1_000_000_000, true),
        ["label"] = Jr.Get(bom.Data, "label")?.GetString() ?? "",
        ["lines"] = System.Text.Json.Nodes.JsonNode.Parse(lines.GetRawText())!,
        ["ops"] = System.Text.Json.Nodes.JsonNode.Parse(Jr.Arr(bom.Data, "ops", "Gamme", 0, 30).GetRawText())!,
    };
}
/// <summary>
/// Without a snapshot the order counts as not launched and 409 is raised.
/// </summary>
static Dictionary<Guid, decimal> OfNeeds(System.Text.Json.Nodes.JsonObject o) {
    var snap = o["snap"] as System.Text.Json.Nodes.JsonObject
        ?? throw new RuleException("OF_STATE", "Lancez d'abord l'OF. / أطلق أمر التصنيع أولا.", 409);
    decimal outQ = N(snap, "out");
    // Needs follow the larger of the planned quantity and produced plus scrap, so overproduction
    // raises requirements.
    decimal target = Math.Max(N(o, "qty"), N(o, "produced") + N(o, "scrap"));
    var map = new Dictionary<Guid, decimal>();
    var lines = snap["lines"] as System.Text.Json.Nodes.JsonArray ?? [];
    foreach (var l in lines.OfType<System.Text.Json.Nodes.JsonObject>()) {
        if (!Guid.TryParse(S(l, "art"), out Guid a)) continue;
        // A line needs qty × (1 + loss%) per batch of "out" units, scaled to the target. For
        // example, qty 2, loss 5, target 30 and out 10 give 6.3.
        decimal per = N(l, "qty") * (1 + N(l, "loss") / 100) * target / outQ;
        // The value is first rounded to six decimals to remove noise, then raised to the next
        // thousandth: 0.1234567 becomes 0.123457 and then 0.124.
        map[a] = Math.Ceiling(Math.Round(per * 1_000_000) / 1000) / 1000;
    }
    return map;
}
/// <summary>
/// Totals the quantities already issued per article across every consumption entry.
/// </summary>
static Dictionary<Guid, decimal> OfConsumed(System.Text.Json.Nodes.JsonObject o) {
    var cons = o["cons"] as System.Text.Json.Nodes.JsonArray ?? [];
    return cons.OfType<System.Text.Json.Nodes.JsonObject>()
        .GroupBy(c => Guid.Parse(S(c, "art"))).ToDictionary(g => g.Key, g => g.Sum(c => N(c, "qty")));
}
/// <summary>
/// Validates every requested line before any stock moves. It then issues each article up to its
/// remaining need, records the entries and updates the consumed flag, the status and the history.
/// </summary>
async Task OfConsume(IUnitOfWork tx, System.Text.Json.Nodes.JsonObject o, JsonElement d, Guid ofId, Guid mv, DateTimeOffset at, string who, System.Threading.CancellationToken ct) {
    Dictionary<Guid, decimal> needs = OfNeeds(o), done = OfConsumed(o);
    var seen = new HashSet<Guid>();
    var cons = o["cons"] as System.Text.Json.Nodes.JsonArray ?? [];
    o["cons"] = cons;
    int n = 0;
    var miss = new System.Text.Json.Nodes.JsonArray();
    var lines = Jr.Arr(d, "lines", "Matières", 0, 100).EnumerateArray()
        .Select(x => { Jr.Obj(x, "Matière");
            // Each article must be a GUID, appear once and belong to the snapshot's components.
            if (!Guid.TryParse(Jr.Str(x, "art", "Matière", 40, true), out Guid a) || !seen.Add(a) || !needs.ContainsKey(a))
                throw OfErr("Matière absente de la nomenclature de l'OF, ou en double. / مادة أولية غير موجودة في قائمة مكونات أمر التصنيع، أو مكررة.");
            return (a, qty: OfQty(x, "qty", "Quantité sortie", positive: false));
        }).OrderBy(x => x.a).ToArray();
    foreach (var (a, v) in lines) {
        // The remaining need never goes below zero, even when issues already exceed the need.
        decimal left = Math.Max(0, needs[a] - done.GetValueOrDefault(a));
        // The 0.0005 tolerance is half a thousandth, which absorbs rounding in stored decimals.
        if (v > left + 0.0005m) throw new RuleException("OVER_CONSUMPTION", "Quantité supérieure au reste à sortir pour cette matière. / الكمية أكبر من الباقي للإخراج لهذه المادة الأولية.", 409);
        Product p = await tx.ProductAsync(a, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Une matière est introuvable. / إحدى المواد الأولية غير موجودة.", 404);
        if (!p.TrackStock) throw new RuleException("COMPONENT_SERVICE", "Un service ne se consomme pas. / الخدمة لا تُستهلك.", 409);
        // Zero lines still land here, so a skipped component is reported as missing.
        if (v < left - 0.0005m) miss.Add(p.Name); // أقل من الخطة : يُقال للمراقب، ولا يُمنع
        if (v <= 0) continue;
        // Stock goes down by the issued quantity, tagged with the movement and order ids.
        await tx.AdjustStockAsync(new(Guid.NewGuid(), p.Id, mv, "ProductionConsumption", -Milli(v), at, ofId), ct);
        // Cost is the product's minor-unit cost divided by 100 at the time of issue. It is kept
        // per entry for costing.
        cons.Add(new System.Text.Json.Nodes.JsonObject { ["art"] = p.Id.ToString(), ["qty"] = v, ["need"] = left, ["cost"] = (decimal)p.CostMinor / 100m, ["at"] = Iso(at) });
        n++;
        done[a] = done.GetValueOrDefault(a) + v;
    }
    // True only when every component's issued total reaches its need within the tolerance.
    o["consumed"] = needs.All(x => done.GetValueOrDefault(x.Key) >= x.Value - 0.0005m);
    // Only the first real issue moves a launched order into progress.
    if (n > 0 && S(o, "status") == "lance") o["status"] = "encours";
    OfEv(o, at, who, "consumed", new System.Text.Json.Nodes.JsonObject { ["n"] = n, ["miss"] = miss });
}
/// <summary>
/// Returns actual material and labour for the quantity made, the unit cost, the standard unit cost,
/// the variance percentage, whether planned figures were used, and a standard based on issue costs.
/// </summary>
async Task<OfCost> OfCostAsync(IUnitOfWork tx, System.Text.Json.Nodes.JsonObject o, CancellationToken ct) {
    var snap = o["snap"] as System.Text.Json.Nodes.JsonObject
        ?? throw new RuleException("OF_STATE", "Lancez d'abord l'OF. / أطلق أمر التصنيع أولا.", 409);
    decimal outQ = N(snap, "out");
    var byId = (await DocsAsync<TdItem>(tx, "prod.postes", ct))
        .ToDictionary(x => x.Id.ToString(), x => Jr.Get(x.Data, "cost") is JsonElement c && c.TryGetDecimal(out decimal cc) ? cc : 0m);
    var buy = new Dictionary<Guid, decimal>();
    // Memoizes the last purchase cost per article, so each article is fetched once per call.
    async Task<decimal> lastBuy(Guid a) => buy.TryGetValue(a, out decimal v) ? v : buy[a] = await tx.LastUnitCostAsync(a, ct);
    var lines = (snap["lines"] as System.Text.Json.Nodes.JsonArray ?? []).OfType<System.Text.Json.Nodes.JsonObject>().ToArray();
    var ops = (snap["ops"] as System.Text.Json.Nodes.JsonArray ?? []).OfType<System.Text.Json.Nodes.JsonObject>().ToArray();
    // Operation minutes per batch ("min" on workstation "wc", as the bill stores them) are divided by 60
    // to apply the hourly workstation cost; unknown workstations cost zero.
    decimal moBatch = ops.Sum(o2 => N(o2, "min") / 60m * byId.GetValueOrDefault(S(o2, "wc")));
    decimal matBatch = 0;
    // آخر سعر شراء وحده (عرض)، وكلفة الحركات (قيد الدفتر).
    var matEntry = 0m;
    var consAll = o["cons"] as System.Text.Json.Nodes.JsonArray ?? [];
    var cons = consAll.OfType<System.Text.Json.Nodes.JsonObject>().ToArray();
    foreach (var l in lines) {
        if (!Guid.TryParse(S(l, "art"), out Guid a)) continue;
        decimal need = N(l, "qty") * (1 + N(l, "loss") / 100);
        decimal unit = await lastBuy(a);
        matBatch += need * unit; // الوصفة وحدها = كلفة هذه الدفعة
        var mv = cons.Where(c => S(c, "art") == a.ToString()).ToArray();
        decimal mq = mv.Sum(c => N(c, "qty"));
        // Uses the quantity-weighted average cost of this article's issues. The last purchase cost
        // is used only when nothing was issued.
        matEntry += need * (mq > 0 ? mv.Sum(c => N(c, "qty") * N(c, "cost")) / mq : unit);
    }
    decimal h = N(o, "produced") + N(o, "scrap");
    // Before any output, costing falls back to the planned quantity.
    if (h <= 0) h = N(o, "qty");
    decimal share = h / outQ;
    var entries = o["cons"] as System.Text.Json.Nodes.JsonArray ?? [];
    var real = entries.OfType<System.Text.Json.Nodes.JsonObject>().ToArray();
    bool planned = real.Length == 0;
    // When nothing has been issued, material is the recipe cost scaled by batches, otherwise the
    // sum of the issued quantity times its cost.
    decimal matUsed = planned ? matBatch * share : real.Sum(c => N(c, "qty") * N(c, "cost")); // مستهلك فعلاً
    decimal moAuto = moBatch * share;
    decimal produced = N(o, "produced");
    // The cost per good unit spreads material and labour over produced units only, so scrap raises
    // it.
    decimal each = produced > 0 ? (matUsed + moAuto) / produced : 0;
    decimal st = (matBatch + moBatch) / outQ;
    // Variance is (each − st) / st × 100: a standard of 5 and an actual of 5.5 give 10. It is 0
    // when either value is not positive.
    return new(matUsed, moAuto, each, st, st > 0 && each > 0 ? (each - st) / st * 100 : 0, planned, (matEntry + moBatch) / outQ);
}
}
