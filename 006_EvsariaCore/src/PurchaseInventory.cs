namespace Evsaria.Core;

/// <summary>Where an article comes from: entered here (Local) or brought by a supplier's API.</summary>
public enum ProductSource { Local, Api }

/// <summary>The document an inventory posting belongs to.</summary>
public enum DocumentType { PurchaseOrder }

/// <summary>A quantity received against one order line (the line of the product), in thousandths.</summary>
public sealed record OrderedQuantity(Guid OrderLineId, long QuantityMilli);

/// <summary>One stock line of an inventory command; Mad is its value in minor units.</summary>
public sealed record InventoryLine(
    Guid ProductId, Guid WarehouseId, DocumentType DocumentType, Guid DocumentId, long QuantityMilli,
    long Mad = 0, Guid? SourceLineId = null);

/// <summary>An inventory command: the stock lines one document puts in, at one time.</summary>
public sealed record InventoryCommand(
    Guid Id, Guid CompanyId, Guid FinancialYearId, string Action, string? Note,
    DateTimeOffset At, DateTimeOffset RecordedAt, IReadOnlyList<InventoryLine> Lines);

/// <summary>One line to post; the idempotency key names it within its document.</summary>
public sealed record InventoryLineInput(
    Guid ProductId, Guid WarehouseId, long QuantityMilli, string? IdempotencyKey = null, Guid? SourceLineId = null);

/// <summary>Stock lines to post for one document.</summary>
public sealed record PostInventory(
    DocumentType DocumentType, Guid DocumentId, Guid FinancialYearId, IReadOnlyList<InventoryLineInput> Lines);

/// <summary>What a posting put in stock, as receipt lines.</summary>
public sealed record InventoryPosting(Guid DocumentId, IReadOnlyList<ReceiptLine> Lines);

/// <summary>
/// Decimals of a partial quantity: a received quantity may not carry more decimals than the ordered
/// one, so 5 ordered takes whole units ("integer") and 2.5 ordered at most one decimal ("decimals").
/// </summary>
public sealed class PartialQuantityRules(Func<string, RuleException> invalid)
{
    static int Decimals(long milli) => milli % 1000 == 0 ? 0 : milli % 100 == 0 ? 1 : milli % 10 == 0 ? 2 : 3;

    public void Check(long orderedMilli, long receivedMilli)
    {
        var allowed = Decimals(orderedMilli);
        if (Decimals(receivedMilli) > allowed) throw invalid(allowed == 0 ? "integer" : "decimals");
    }
}

public static partial class PurchaseRules
{
    /// <summary>
    /// Lines of a receipt against its order: 1 to 100 lines, each a quantity of an ordered product
    /// with no more decimals than ordered. Several lines of one product are allowed (they add up).
    /// </summary>
    public static void Receive(PurchaseOrder order, IReadOnlyList<ReceiptLine> lines, PartialQuantityRules quantity)
    {
        if (lines is null || lines.Count is < 1 or > 100) throw new RuleException("INVALID_LINES", "Réception invalide. / استلام غير صالح.");
        foreach (var l in lines)
        {
            Rules.Quantity(l.ReceivedMilli);
            var ol = order.Lines.SingleOrDefault(x => x.ProductId == l.ProductId)
                ?? throw new RuleException("PRODUCT_NOT_ORDERED", "Article absent de la commande. / المادة غير موجودة في الطلبية.");
            quantity.Check(ol.OrderedMilli, l.ReceivedMilli);
        }
    }
}
