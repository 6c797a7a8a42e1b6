namespace Evsaria.Core;

/// <summary>A new lot the supplier brought, to be opened on collection.</summary>
public sealed record ReceiptLot(
    Guid Id,
    Guid ProductId,
    string Number,
    DateOnly? ExpiryDate,
    long QuantityMilli,
    string? Note = null);

/// <summary>Collection at once: open the lots, then post the receipt that admits them.</summary>
public sealed record ReceivePurchaseWithLots(
    PostPurchaseReceipt Receipt,
    IReadOnlyList<ReceiptLot> Lots);

/// <summary>A receipt with the lots it carries.</summary>
public sealed record ReceiptWithLots(
    Guid Id,
    PurchaseReceipt Receipt,
    IReadOnlyList<Lot> Lots);
