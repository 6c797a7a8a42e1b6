/*
 * Records for undoing or correcting a posted purchase receipt, and the reversal result listing the
 * lots withdrawn and each product's cost before and after.
 */
namespace Evsaria.Core;

public sealed record ReversePurchaseReceipt(Guid ReceiptId, string Reason);
/// <summary>
/// Lots is optional and defaults to null.
/// </summary>
public sealed record CorrectPurchaseReceipt(Guid ReceiptId, string Reason, PostPurchaseReceipt Receipt, IReadOnlyList<ReceiptLot>? Lots = null);

public sealed record ReversedLot(Guid LotId, Guid ProductId, string Number, long QuantityMilli);
public sealed record CostChange(Guid ProductId, long BeforeMinor, long AfterMinor);

public sealed record PurchaseReceiptReversal(
    Guid Id,
    PurchaseReceipt Receipt,
    string OrderNumber,
    string SupplierName,
    string Reason,
    DateTimeOffset At,
    Guid By,
    IReadOnlyList<ReversedLot> Lots,
    IReadOnlyList<CostChange> Costs);
