/*
 * Immutable records that carry a request's identifier and expected version, along with quote and
 * order payloads, for request commands.
 */
namespace Evsaria.Core;

/// <summary>
/// UnitCostMinor is nullable, so a quote line can exist without a cost.
/// </summary>
public sealed record QuoteLine(Guid ProductId, long? UnitCostMinor, int TaxBps);

public sealed record RequestOrder(
    Guid PurchaseOrderId, string Number, Guid SupplierId, string SupplierName, int Lines);

public sealed record RequestQuotes(
    Guid RequestId, int ExpectedVersion, IReadOnlyList<Guid> SupplierIds);

public sealed record RecordQuote(
    Guid RequestId, int ExpectedVersion, Guid SupplierId, bool Declined,
    string? Reference, DateOnly? ValidUntil, int? DelayDays, string? Note,
    IReadOnlyList<QuoteLine> Lines);

public sealed record LineChoice(Guid ProductId, Guid SupplierId);

/// <summary>
/// Each choice pairs one product with one supplier.
/// </summary>
public sealed record OrderFromQuotes(
    Guid RequestId, int ExpectedVersion, IReadOnlyList<LineChoice> Choices);
