/*
 * Records that carry purchase orders, their lines and goods receipts between callers,
 * PurchaseRules and JSON. PostPurchaseReceipt is the receipt request, checked against a stored
 * order and its version. PurchaseReceipt is the posted result and can carry cost changes.
 */
namespace Evsaria.Core;

public sealed record NewPurchaseOrder(Guid Id, Guid SupplierId, IReadOnlyList<NewPurchaseOrderLine> Lines, DateOnly? ExpectedOn = null);
/// <summary>
/// ValidateOrder requires TaxBps between 0 and 10000, and passes QuantityMilli and UnitCostMinor
/// through the Rules quantity and money checks.
/// </summary>
public sealed record NewPurchaseOrderLine(Guid ProductId, long QuantityMilli, long UnitCostMinor, int TaxBps);
public sealed record ReceiptLine(Guid ProductId, long ReceivedMilli, long UnitCostMinor);
/// <summary>
/// Costs is left out of the JSON when it is null, so a receipt with no cost changes serializes
/// without that property.
/// </summary>
public sealed record PurchaseReceipt(
    Guid Id,
    Guid PurchaseOrderId,
    Guid SupplierId,
    DateTimeOffset ReceivedAt,
    string? Reference,
    IReadOnlyList<ReceiptLine> Lines,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<CostChange>? Costs = null);
/// <summary>
/// ExpectedOrderVersion must equal the stored order's Version, or ValidateReceipt rejects the
/// request with status 409 before it checks any line.
/// </summary>
public sealed record PostPurchaseReceipt(Guid PurchaseOrderId, int ExpectedOrderVersion, string? Reference, IReadOnlyList<ReceiptLine> Lines)
{
    /// <summary>Receipt id, warehouse and financial year of the inventory posting (Commerce.ReceivePurchaseAsync); left out of the JSON when unset.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public Guid Id { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public Guid WarehouseId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public Guid FinancialYearId { get; init; }
}
