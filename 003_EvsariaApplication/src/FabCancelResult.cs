/*
 * Groups a cancellation outcome: the order, its refund payment, any further refunds and an
 * optional Dedit sale.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Refunds and Dedit default to null when the caller omits them.
/// </summary>
public sealed record FabCancelResult(FabOrder Order, FabPayment Refund,
    IReadOnlyList<FabPayment>? Refunds = null, Sale? Dedit = null);
