/*
 * Purchase order edit and cancel requests, each pinned to an expected version.
 */
namespace Evsaria.Core;

public sealed record EditPurchaseOrder(Guid Id, int ExpectedVersion, IReadOnlyList<NewPurchaseOrderLine> Lines);
public sealed record CancelPurchaseOrder(Guid Id, int ExpectedVersion, string? Reason = null);
