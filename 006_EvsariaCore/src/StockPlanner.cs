/*
 * Turns stock requests into StockPlans: Adjustment applies one receipt or issue to a single
 * balance, and Inventory sets each counted product's quantity to the counted value. Both check the
 * request, then each product and balance through StockRules, and build document lines with
 * StockRules.Line. Any failed check throws RuleException, so a plan is returned only when every
 * line passed.
 */
using static Evsaria.Core.WarehouseRules;

namespace Evsaria.Core;

public sealed record StockPlan(string Kind, string Reason, IReadOnlyList<StockDocumentLine> Lines);
public sealed record StockPlanningState(Product Product, StockBalance Balance);

public static class StockPlanner
{
    /// <summary>
    /// Runs the StockRules checks on id, version, revision and quantity, then rejects a balance
    /// whose revision has already reached StockRules.MaxRevision.
    /// </summary>
    private static void ValidateState(Product p, StockBalance b)
    {
        StockRules.Review(p.Id, p.Version, b.Revision); StockRules.Count(b.QuantityMilli);
        if (b.Revision >= StockRules.MaxRevision) throw new RuleException("STOCK_REVISION_LIMIT", "La limite de révision du stock est atteinte. / تم بلوغ حد مراجعات المخزون.", 422);
    }
    public static StockPlan Adjustment(Product p, StockBalance before, AdjustPhysicalStock request)
    {
        if (request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        StockRules.Review(request.ProductId, request.ExpectedProductVersion, request.ExpectedRevision);
        if (p.Id != request.ProductId) throw new RuleException("ARTICLE_NOT_FOUND", "Article différent du relevé. / مادة مختلفة عن الكشف.", 404);
        ValidateState(p, before);
        StockRules.Match(p, before, request.ExpectedProductVersion, request.ExpectedRevision);
        Rules.Quantity(request.QuantityMilli); var why = Rules.Text(request.Reason, "Motif", 240);
        if (!Enum.IsDefined(request.Direction)) throw new RuleException("INVALID_DIRECTION", "Entrée ou sortie requise. / الدخول أو الخروج مطلوب.", 422);
        // Checked arithmetic throws on overflow, and any defined direction other than Receipt
        // subtracts; for example, 5000 milli in stock minus an issue of 7000 gives -2000 and
        // INSUFFICIENT_STOCK.
        long q = checked(before.QuantityMilli + (request.Direction == StockDirection.Receipt ? request.QuantityMilli : -request.QuantityMilli));
        if (q < 0) throw new RuleException("INSUFFICIENT_STOCK", "La sortie dépasse le stock disponible. / الخروج يتجاوز المخزون المتوفر.", 409);
        if (q > 1_000_000_000) throw new RuleException("STOCK_LIMIT", "Le stock résultant dépasse les limites du laboratoire. / المخزون الناتج يتجاوز الحدود المسموحة.", 422);
        // Kind is the direction's enum name.
        return new StockPlan(request.Direction.ToString(), why, [StockRules.Line(p, before, q)]);
    }
    public static StockPlan Inventory(IReadOnlyDictionary<Guid, StockPlanningState> states, PostStockCount request)
    {
        if (request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        var why = Rules.Text(request.Reason, "Motif du comptage", 240);
        if (request.Lines is null || request.Lines.Count < 1 || request.Lines.Count > 50 || request.Lines.Any(x => x is null)) throw new RuleException("INVALID_COUNT_LINES", "De 1 à 50 lignes comptées sont requises. / مطلوب من 1 إلى 50 سطرا معدودا.", 422);
        // Duplicate product ids are refused because each product yields exactly one line.
        if (request.Lines.Select(x => x.ProductId).Distinct().Count() != request.Lines.Count) throw new RuleException("DUPLICATE_COUNT_LINE", "Article répété dans le comptage. / مادة مكررة في العد.", 422);
        var lines = new List<StockDocumentLine>();
        // Lines are processed and emitted in ascending ProductId order, whatever the request
        // order.
        foreach (var row in request.Lines.OrderBy(x => x.ProductId))
        {
            StockRules.Review(row.ProductId, row.ExpectedProductVersion, row.ExpectedRevision); StockRules.Count(row.CountedMilli);
            // The state must exist under the row's id and hold that same product; otherwise the
            // request fails with 404.
            if (!states.TryGetValue(row.ProductId, out var state) || state.Product.Id != row.ProductId) throw new RuleException("ARTICLE_NOT_FOUND", "Article du comptage absent du relevé. / مادة العد غير موجودة في الكشف.", 404);
            ValidateState(state.Product, state.Balance);
            StockRules.Match(state.Product, state.Balance, row.ExpectedProductVersion, row.ExpectedRevision);
            // The counted quantity becomes the line's new quantity, not a delta.
            lines.Add(StockRules.Line(state.Product, state.Balance, row.CountedMilli));
        }
        return new StockPlan("Inventory", why, lines);
    }
}
