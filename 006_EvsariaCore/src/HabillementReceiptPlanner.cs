/*
 * Turns receipt lines into stock document lines. Each line's model key, colour index and size are
 * resolved through explicit cell mappings to a product. Quantities are summed per product in
 * thousandths. Each total is then checked against that product's current state and balance before
 * a line is built. Any invalid input throws a RuleException carrying French and Arabic text, so no
 * partial result is returned.
 */
namespace Evsaria.Core;
internal static class HabillementReceiptPlanner
{
    internal const int MaxLines = 5000;
    /// <summary>
    /// Joins the French and Arabic messages with a slash. Code defaults to HA_RECEIPT_INVALID with
    /// status 422; callers override it with 409 for mapping conflicts and STOCK_LIMIT for limits.
    /// </summary>
    static RuleException Invalid(string fr, string ar, string code = "HA_RECEIPT_INVALID", int status = 422)
        => new(code, fr + " / " + ar, status);
    internal static IReadOnlyList<StockDocumentLine> Plan(
        IReadOnlyList<HaReceiptLine> lines, IReadOnlyList<HaReceiptCell> cells,
        IReadOnlyDictionary<Guid, StockPlanningState> states)
    {
        if (lines is null || lines.Count is < 1 or > MaxLines || lines.Any(x => x is null))
            throw Invalid("Lignes de réception absentes ou trop nombreuses.",
                "أسطر الاستلام مفقودة أو كثيرة جدا.");
        if (cells is null || states is null || cells.Any(x => x is null))
            throw Invalid("Correspondances de réception incomplètes.",
                "مطابقات الاستلام ناقصة.");
        // map resolves a (model, colour, size) key to a product, and reverse rejects a product
        // reached by two keys, so each product receives lines from exactly one cell.
        var map = new Dictionary<(string m, int c, string s), Guid>();
        var reverse = new Dictionary<Guid, (string m, int c, string s)>();
        foreach (var cell in cells!)
        {
            var key = (cell.ModelKey, cell.ColorIndex, cell.Size);
            if (string.IsNullOrWhiteSpace(cell.ModelKey) || cell.ColorIndex < 0 ||
                string.IsNullOrWhiteSpace(cell.Size) || cell.ProductId == Guid.Empty ||
                !map.TryAdd(key, cell.ProductId) || reverse.ContainsKey(cell.ProductId))
                throw Invalid("Une correspondance de réception est ambiguë ou répétée.",
                    "إحدى مطابقات الاستلام ملتبسة أو مكررة.");
            reverse.Add(cell.ProductId, key);
        }
        var grouped = new Dictionary<Guid, long>();
        foreach (var line in lines!)
        {
            if (string.IsNullOrWhiteSpace(line.ModelKey) || line.ColorIndex < 0 ||
                string.IsNullOrWhiteSpace(line.Size) || line.Quantity is < 1 or > 999)
                throw Invalid("Une ligne de réception doit contenir de 1 à 999 pièces entières.",
                    "يجب أن يحتوي سطر الاستلام على عدد صحيح من 1 إلى 999 قطعة.");
            // A well-formed line whose key has no cell is reported as a conflict (409) rather than
            // as malformed input.
            if (!map.TryGetValue((line.ModelKey, line.ColorIndex, line.Size), out var productId))
                throw Invalid("Une ligne n'a pas de correspondance explicite.",
                    "أحد الأسطر ليست له مطابقة صريحة.",
                    "HA_RECEIPT_INCOMPATIBLE", 409);
            // Quantities are kept in thousandths: lines of 3 and 4 pieces for the same product
            // give 3000 then 7000. checked makes a long overflow throw instead of wrapping.
            var next = checked(grouped.GetValueOrDefault(productId) + (long)line.Quantity * 1000L);
            if (next > Rules.MaxQuantity)
                throw Invalid("La quantité reçue dépasse la limite du stock.", "الكمية المستلمة تتجاوز حد المخزون.",
                    "STOCK_LIMIT", 422);
            grouped[productId] = next;
        }
        var result = new List<StockDocumentLine>();
        // Ordering by product id makes the output order independent of the input order.
        foreach (var pair in grouped.OrderBy(static x => x.Key))
        {
            if (!states.TryGetValue(pair.Key, out var state) || state is null || state.Product is null ||
                state.Balance is null || state.Product.Id != pair.Key || state.Product.Version < 1 ||
                state.Product.Archived || !state.Product.TrackStock || state.Product.Unit != "pièce")
                throw Invalid("Un article de réception est absent, archivé ou incompatible.",
                    "إحدى مواد الاستلام مفقودة أو مؤرشفة أو غير متوافقة.",
                    "HA_RECEIPT_INCOMPATIBLE", 409);
            var balance = state.Balance;
            // The current balance must be whole pieces (a multiple of 1000), lie within 0 and
            // Rules.MaxQuantity, and have a revision inside the accepted range.
            if (balance.QuantityMilli < 0 || balance.QuantityMilli > Rules.MaxQuantity ||
                balance.QuantityMilli % 1000 != 0 || balance.Revision < 0 || balance.Revision >= 9000000000000000L)
                throw Invalid("Le stock courant contient une fraction ou une valeur incompatible.",
                    "المخزون الحالي يحتوي على جزء من قطعة أو قيمة غير متوافقة.",
                    "HA_RECEIPT_INCOMPATIBLE", 409);
            // after is the new balance handed to StockRules.Line; for example, a balance of 5000
            // plus 7000 received gives 12000, which is 12 pieces.
            var after = checked(balance.QuantityMilli + pair.Value);
            if (after > Rules.MaxQuantity)
                throw Invalid("Le stock résultant dépasse sa limite.", "المخزون الناتج يتجاوز حده.",
                    "STOCK_LIMIT", 422);
            result.Add(StockRules.Line(state.Product, balance, after));
        }
        return result;
    }
}
