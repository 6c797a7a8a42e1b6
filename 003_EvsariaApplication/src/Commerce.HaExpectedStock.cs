/*
 * Static helpers for the commerce class: import error lines, overlap and intersection tests, open
 * purchase documents, CSV cell escaping, shortage messages, and the expected stock tally.
 * ExpectReceipt and ExpectTransfer read a document's status, shop and lines, and push signed
 * quantities through Expect into one dictionary keyed by model, shop, Ci and size index. SizeIndex
 * resolves a size string to its position in the model's grid. The sign argument lets a caller add
 * a document's effect with 1 or take it back with -1.
 */
using System.Globalization;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Counts the error and records it under the cleaned code, falling back to the cleaned name,
    /// then to an empty string.
    /// </summary>
    static void ImportError(PartnerImportRow r, string m, ref int errors, List<ImportLine> lines)
    {
        errors++;
        lines.Add(new ImportLine(r.Line, ImportRules.Clean(r.Code) ?? ImportRules.Clean(r.Name) ?? "", "Erreur", m, null));
    }

    /// <summary>
    /// Uses ordinal string comparison, so the result is right only when ordinal order matches the
    /// values' real order. Both bounds are inclusive, so a row ending exactly on start still
    /// overlaps.
    /// </summary>
    internal static bool Overlaps(ProductionPlanningRow r, string start, string end) =>
        string.CompareOrdinal(r.Start, end) <= 0 && string.CompareOrdinal(r.End, start) >= 0;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so these are three separate cases, one for each document
    /// kind.
    /// </summary>
    internal static bool IsOpen(PurchaseDocumentRow r) =>
        r.Kind == "Invoice" && r.DueMinor > 0
        || r.Kind == "Order" && r.ToReceive
        || r.Kind == "Receipt" && r.ToInvoice && r.Status != "Cancelled";

    static long PortionDelta(long v, long before, long after, long fullMilli) =>
        Portion(v, after, fullMilli) - Portion(v, before, fullMilli);

    static string ShortageList(IEnumerable<(Product Product, StockBalance Balance, long Held, long Wanted, long Missing, bool Pinned)> miss) =>
        string.Join(", ", miss.Select(s =>
            $"« {s.Product.Name} » ({StockOverrideRules.Qty(s.Held, s.Product.Unit)} en stock, {StockOverrideRules.Qty(s.Wanted, s.Product.Unit)} demandé)"));

    /// <summary>
    /// Same as ShortageList but with Arabic wording and the Arabic comma as separator.
    /// </summary>
    static string ShortageListAr(IEnumerable<(Product Product, StockBalance Balance, long Held, long Wanted, long Missing, bool Pinned)> miss) =>
        string.Join("، ", miss.Select(s =>
            $"« {s.Product.Name} » ({StockOverrideRules.Qty(s.Held, s.Product.Unit)} في المخزون، {StockOverrideRules.Qty(s.Wanted, s.Product.Unit)} مطلوبة)"));

    /// <summary>
    /// Every shortage is emitted with false as its last field, whatever Pinned holds.
    /// </summary>
    static object ShortageResult(bool canConfirm, bool pins,
        IEnumerable<(Product Product, StockBalance Balance, long Held, long Wanted, long Missing, bool Pinned)> miss,
        string mode, string fingerprint) =>
        new
        {
            shortages = miss.Select(s => new StockShortage(s.Product.Id, s.Product.Reference, s.Product.Name, s.Product.Unit,
                s.Held, s.Wanted, s.Missing, false)).ToArray(),
            canConfirm,
            pins,
            mode,
            fingerprint,
        };

    internal static string CsvCell(string s)
    {
        // A semicolon becomes a comma so the value cannot split a semicolon-separated row, and
        // line breaks and tabs become spaces so the row stays on one line.
        s = s.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        // A leading =, +, - or @ gets an apostrophe so spreadsheets read the cell as text and not
        // as a formula. For example, "-5" becomes "'-5".
        return s.Length > 0 && "=+-@".Contains(s[0]) ? "'" + s : s;
    }

    /// <summary>
    /// Returns -1 when s is not in ElRules.Ticket.
    /// </summary>
    internal static int TicketIndex(string s) => Array.IndexOf(ElRules.Ticket, s);

    /// <summary>
    /// Keeps up to ten decimals, drops trailing zeros and always uses a dot, so 1.50m gives "1.5".
    /// </summary>
    internal static string Dec(decimal x) => x.ToString("0.##########", CultureInfo.InvariantCulture);

    internal static string TdAt(TdItem x) => Jr.Get(x.Data, "at")?.GetString() ?? "";

    double OpWeight(TdOp o)
    {
        // A legacy kind weighs 0.5 and the other kind weighs 1. Any other kind weighs 2 if its Td
        // entry is Single, otherwise 0.
        if (o.Kind == PsyOpsK || o.Kind == PsyLegacyK)
            return o.Kind == PsyLegacyK ? 0.5 : 1d;
        return Td[o.Kind].Single ? 2 : 0;
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge do not intersect. With a
    /// at x 0 and width 10 and b at x 10, 10 &lt; 0 + 10 is false.
    /// </summary>
    internal static bool Intersects(decimal ax, decimal ay, decimal aw, decimal ah, decimal bx, decimal by, decimal bw, decimal bh) =>
        ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah;

    internal static string Text(JsonElement x, string k) => Jr.Get(x, k) is { } v ? Lit(v).Trim() : "";

    static int SizeIndex(string mid, string size, IReadOnlyDictionary<string, JsonElement> models,
        IReadOnlyDictionary<string, string[]> grids)
    {
        if (!models.TryGetValue(mid, out var model))
            throw new RuleException("INVALID_LINE", "Modèle inconnu dans une ligne : rechargez la page. / موديل غير معروف في أحد الأسطر: أعد تحميل الصفحة.", 409);
        // A model whose grid is missing searches an empty array, gets -1 and fails as an unknown
        // size.
        var index = Array.IndexOf(grids.TryGetValue(HaS(model, "grid"), out var grid) ? grid : [], size);
        if (index < 0)
            throw new RuleException("INVALID_LINE", "Taille inconnue dans une ligne. / مقاس غير معروف في أحد الأسطر.", 422);
        return index;
    }

    static void Expect(string mid, string shop, int ci, int si, int q, Dictionary<(string, string, int, int), int> expected)
    {
        var key = (mid, shop, ci, si);
        // A missing key starts at 0. Totals can go negative, because transfers subtract.
        expected[key] = expected.GetValueOrDefault(key) + q;
    }

    static void ExpectReceipt(JsonElement? d, int sign, IReadOnlyDictionary<string, JsonElement> models,
        IReadOnlyDictionary<string, string[]> grids, Dictionary<(string, string, int, int), int> expected)
    {
        // Only receipts with status "recu" change expected stock.
        if (d is not { } b || HaS(b, "status") != "recu") return;
        var shop = HaS(b, "shop");
        foreach (var l in HaLines(b, false))
            Expect(l.Model, shop, l.Ci, SizeIndex(l.Model, l.Size, models, grids), sign * l.Q, expected);
    }

    static void ExpectTransfer(JsonElement? d, int sign, IReadOnlyDictionary<string, JsonElement> models,
        IReadOnlyDictionary<string, string[]> grids, Dictionary<(string, string, int, int), int> expected)
    {
        if (d is not { } b) return;
        var status = HaS(b, "status");
        // Once a transfer is sent, in transit or received, its sent quantity leaves the source
        // shop.
        if (status is not ("envoye" or "transit" or "recu")) return;
        var from = HaS(b, "from");
        var to = HaS(b, "to");
        var lines = HaLines(b, true);
        foreach (var l in lines)
            Expect(l.Model, from, l.Ci, SizeIndex(l.Model, l.Size, models, grids), -sign * l.Q, expected);
        if (status != "recu") return;
        foreach (var l in lines)
            Expect(l.Model, to, l.Ci, SizeIndex(l.Model, l.Size, models, grids), sign * (l.Recv ?? l.Q), expected);
        var closed = Jr.Get(b, "closed") is { ValueKind: JsonValueKind.True };
        var decision = Jr.Get(b, "gap") is { ValueKind: JsonValueKind.Object } gap ? HaS(gap, "decision") : "";
        // For a closed transfer with a "retour" decision and an overall shortfall, each line's
        // missing quantity goes back to the source. With Q 10 and Recv 8, the source nets -10 + 2
        // = -8 and the destination gets +8.
        if (closed && decision == "retour" && lines.Sum(l => (l.Recv ?? l.Q) - l.Q) < 0)
            foreach (var l in lines)
                Expect(l.Model, from, l.Ci, SizeIndex(l.Model, l.Size, models, grids), sign * (l.Q - (l.Recv ?? l.Q)), expected);
    }

    internal static int Sold(JsonElement x) =>
        Jr.Get(x, "sold") is { ValueKind: JsonValueKind.Number } v && v.TryGetDecimal(out var n) ? (int)n : 0;

    internal static bool Blocked(JsonElement x) => Jr.Get(x, "blocked") is { ValueKind: JsonValueKind.True };

    internal static IEnumerable<string> SaleRefs(JsonElement t)
    {
        var payments = Jr.Get(t, "ord") is { } ord ? Jr.Get(ord, "payments") : null;
        // Sale references are trimmed and upper-cased, empty ones are dropped, and duplicates are
        // removed.
        return Items(payments).Select(x => HaS(x, "sale").Trim().ToUpperInvariant()).Where(x => x.Length > 0).Distinct();
    }

    internal static string Stripped(JsonElement x) => HaStrip(x, RsSrvFig);

    static void AddIdentifier(string kind, string value, string context, List<Identifier> identifiers)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // A blank value returns before this line, so the entry for that context stays. Otherwise
        // the old entry for the context is removed, and the new value is added only if no
        // identifier of the same kind has an equal normalized value.
        identifiers.RemoveAll(i => i.Context == context);
        if (!identifiers.Any(i => i.Kind == kind && Rules.Normalize(i.Value) == Rules.Normalize(value)))
            identifiers.Add(new Identifier(kind, value.Trim(), context));
    }

    sealed record CatalogueCommandResult(string Kind, Guid UserId, Guid Id, int Version, bool Applied);
    sealed record LotMeta(Guid LotId, int MarkdownPct, DateOnly? ReceivedOn);

    sealed partial record ChainGraph(string Kind, Guid SourceId, Quote? Quote, CustomerOrder? Order,
        CustomerDelivery[] Deliveries, Sale[] Invoices, string Snapshot);
}
