/*
 * Immutable records for supplier purchase drafts: lines, the versioned draft, save and delete
 * requests that carry the version the caller last read, and the save result.
 */
namespace Evsaria.Core;

public sealed record BoReceipt(PurchaseReceipt Receipt, string OrderNumber, string SupplierName, long ValueMinor);

/// <summary>
/// Quantity and unit cost are both whole integers, not decimals.
/// </summary>
public sealed record BoPurchaseDraftLine(Guid ProductId, long QuantityMilli, long UnitCostMinor);

/// <summary>La commande fournisseur en préparation.</summary>
public sealed record BoPurchaseDraft(
    Guid Id, int Version, string Number, Guid SupplierId, DateOnly Date, DateOnly? ExpectedOn,
    IReadOnlyList<BoPurchaseDraftLine> Lines, DateTimeOffset UpdatedAt, Guid UpdatedBy);

/// <summary>
/// Send is a bare flag beside the draft fields.
/// </summary>
public sealed record SaveBoPurchaseDraft(
    Guid Id, int ExpectedVersion, Guid SupplierId, DateOnly Date, DateOnly? ExpectedOn,
    IReadOnlyList<BoPurchaseDraftLine> Lines, bool Send);

/// <summary>Résultat de l'enregistrement : la préparation à jour + l'ordre confirmé créé.</summary>
public sealed record BoPurchaseSaved(BoPurchaseDraft? Draft, PurchaseOrder Order);

/// <summary>
/// Deleting needs only the draft's id and expected version.
/// </summary>
public sealed record DeleteBoPurchaseDraft(Guid Id, int ExpectedVersion);
