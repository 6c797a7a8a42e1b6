/*
 * Declares private immutable records nested in Commerce that carry recap chain data: invoices pair
 * recap info with a sale, graphs gather orders and recaps, and scope plans combine into a build.
 */
using System;
using System.Collections.Generic;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed record RecapScopeEdit(IReadOnlyList<BasketLine>? Lines, IReadOnlyList<ChainDeliveryPlan>? Deliveries);
    /// <summary>
    /// Evidence is typed as object, so any value fits, and record equality compares it through its
    /// own Equals.
    /// </summary>
    private sealed record RecapChainInvoice(RecapInfo Info, Sale Sale, object Evidence);
    private sealed record RecapChainGraph(string Kind, Guid SourceId, Guid CustomerId, IReadOnlyList<ChainGraph> Orders, IReadOnlyList<RecapChainInvoice> Recaps, string Snapshot);
    /// <summary>
    /// Close defaults to false, so callers set it only when needed.
    /// </summary>
    private sealed record RecapScopePlan(ChainGraph Graph, SalesChainEdit? Request, SalesChainPlan Plan, bool Close = false);
    private sealed record RecapChainBuild(RecapChainGraph Graph, IReadOnlyList<RecapScopePlan> Scopes, SalesChainPlan Plan);
    private sealed record RecapMember(Guid OrderId, Guid DeliveryId, Guid ProductId, long QuantityMilli, SaleLine Line);
    private sealed partial record StampAdjustmentPlan(long BaseDelta, long Amount, string Version);
}
