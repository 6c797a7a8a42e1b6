namespace Evsaria.Core;

/// <summary>
/// Quantity is in thousandths of a unit and cost in minor currency units, the same scales the
/// product uses.
/// </summary>
public sealed record PurchaseDocumentLine(Guid ProductId, long QuantityMilli, long UnitCostMinor, int TaxBps,
    string? LotNumber = null, DateOnly? ExpiryDate = null);

/// <summary>Everything a bon de commande, a bon de réception or a vendor invoice needs to be created.</summary>
public sealed record NewPurchaseDocument(Guid Id, string Kind, Guid SupplierId, IReadOnlyList<PurchaseDocumentLine> Lines,
    string? Reference = null, string? InvoiceNumber = null, DateTimeOffset? InvoiceDate = null,
    DateTimeOffset? DueDate = null, DateOnly? ExpectedOn = null, long StampMinor = 0);
