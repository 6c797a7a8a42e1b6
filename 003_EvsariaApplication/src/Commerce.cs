/*
 * Closes whole sales chains (quote, order, deliveries) for recap-invoice corrections, and maps
 * recap invoice lines back to the delivery lines they cover. A plan is built first, carrying the
 * chain snapshot and a hash. Applying the plan reloads the chain and stops with ChainChanged if
 * the snapshot moved. It then reverses each delivery, closes the order, cancels the quote and
 * stores one correction record with a link per document. Helpers split credits into chunks,
 * allocate quantities in proportion to weights and reprice planned deliveries into recap lines.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core; namespace Evsaria.Application;
public sealed partial class Commerce {
    /// <summary>
    /// Builds a plan that closes the whole chain. Each delivery's stock-tracked lines are first
    /// checked as a container correction that takes them back with nothing added. Every document is
    /// then recorded with its current total and zero amounts for the other fields.
    /// </summary>
    private static async Task<SalesChainPlan> ClosedRecapScopePlanAsync(IUnitOfWork tx, ChainGraph g, SalesChainEdit request, CancellationToken ct) {
        foreach (var d in g.Deliveries) {
            await ValidateContainerCorrectionAsync(tx, d.Id,
                d.Lines.Where(l => l.TrackStock).Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli)).ToArray(),
                Array.Empty<DeliveryQuantity>(), ct);
        }
        var changes = new List<ChainDocumentChange>();
        if (g.Quote is { } q) changes.Add(new("Quote", q.Id, q.Number, q.Totals.TotalMinor, 0, 0, 0, 0));
        changes.Add(new("Order", g.Order.Id, g.Order.Number, g.Order.Totals.TotalMinor, 0, 0, 0, 0));
        foreach (var d in g.Deliveries) {
            // Each delivery's total is priced from the order alone, with no earlier sales passed
            // in.
            var price = CustomerInvoiceRules.Price(g.Order, d, Array.Empty<Sale>(), 0);
            changes.Add(new("Delivery", d.Id, d.Number, price.Totals.TotalMinor, 0, 0, 0, 0));
        }
        var deliveryPlans = g.Deliveries.Select(d => new ChainDeliveryPlan(d.Id, d.Number, Array.Empty<DeliveryQuantity>()))
            .ToArray();
        // OverrideCreditLimit is forced to false before hashing, so that flag never changes the
        // plan hash.
        var h = ChainHash(new { g.Snapshot, Document = request.Document with { OverrideCreditLimit = false }, request.Reason,
            Deliveries = deliveryPlans, Changes = changes });
        // The plan has no basket or sale lines and all-zero totals. Its only nonzero figures are
        // the summed order quantity and the summed delivered quantity.
        return new(g.Snapshot, h, Array.Empty<BasketLine>(), deliveryPlans, changes,
            0, 0, 0, g.Order.Lines.Sum(l => l.QuantityMilli), 0,
            g.Deliveries.Sum(d => d.Lines.Sum(l => l.QuantityMilli)), 0, Array.Empty<SaleLine>(),
            new(0, 0, 0, Array.Empty<TaxRateTotal>()), g.Order.PricingMode);
    }

    private async Task<SalesChainCorrection> CloseRecapScopeCoreAsync(
        IUnitOfWork tx, Scope scope, Guid id, RecapScopePlan plan,
        IReadOnlyList<DocumentCreditRef> credits, CancellationToken ct) {
        // The chain is reloaded here, and any difference from the planned snapshot aborts the
        // close before anything is written.
        var graph = await ChainGraphAsync(tx, scope, plan.Graph.Kind, plan.Graph.SourceId, ct, true);
        if (graph.Snapshot != plan.Graph.Snapshot) throw ChainChanged();
        ChainRights(scope, graph.Quote?.Id);
        var reason = SalesCancellationRules.Reason(plan.Request.Reason);
        var at = _timeProvider.GetUtcNow();
        var links = new List<DocumentCorrectionLink>();
        foreach (var d in graph.Deliveries) {
            // A delivery that already has an invoice number is reversed by receiving its
            // stock-tracked quantities as a customer return and cancelling its regularizations. A
            // delivery with no invoice number is cancelled directly.
            if (await tx.DeliveryInvoiceNumberAsync(d.Id, graph.Order.Id, ct) is not null) {
                var returned = d.Lines.Where(l => l.TrackStock)
                    .Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli))
                    .ToArray();
                // If the delivery has no stock-tracked lines, the return is skipped, but its
                // regularizations are still cancelled.
                if (returned.Length != 0)
                    await ReceiveReturnInTxAsync(tx, scope,
                        new ReceiveCustomerReturn(d.Id, d.Number, reason, returned, null), ct, null);
                await CancelRegularizationsAsync(tx, scope, d.Id, d.Number, ct);
            }
            else await CancelCustomerDeliveryCoreAsync(tx, scope, new CancelCustomerDelivery(d.Id, reason, true), ct);
            links.Add(new DocumentCorrectionLink("DeliveryClosed", d.Id, d.Number, Guid.Empty, "", null, null, at, reason, 0, 0, credits));
        }
        var order = await tx.CustomerOrderAsync(graph.Order.Id, true, ct);
        // The update passes the version it read as the expected version and stores that version
        // plus one.
        await tx.UpdateCustomerOrderAsync(order with {
            Status = "Closed", CloseReason = reason, Version = order.Version + 1
        }, order.Version, ct);
        links.Add(new("OrderClosed", order.Id, order.Number, Guid.Empty, "", null, null, at, reason, 0, 0, credits));
        if (graph.Quote is { } quote) {
            await tx.UpdateQuoteAsync(quote with {
                Status = "Cancelled", CancellationReason = reason, ChainClosed = true, Version = quote.Version + 1
            }, quote.Version, ct);
            links.Add(new("QuoteClosed", quote.Id, quote.Number, Guid.Empty, "", null, null, at, reason, 0, 0, credits));
        }
        // One correction record holds every closed-document link and the plan, and is stored
        // through AddDocumentChainAsync.
        var result = new SalesChainCorrection(id, "Order", graph.Order.Id, graph.Order.Number,
            Guid.Empty, "", Guid.Empty, null, links, plan.Plan, at, scope.UserId, reason, "None");
        await tx.AddDocumentChainAsync(result, ct);
        return result;
    }

    private async Task<IReadOnlyList<CustomerCredit>> FullRecapCreditsAsync(
        IUnitOfWork tx, Scope scope, Sale sale, string reason, CancellationToken ct) {
        // Tracks the quantity still to credit for each product, summed across all sale lines for
        // that product.
        var remaining = sale.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.QuantityMilli));
        var result = new List<CustomerCredit>();
        long total = 0;
        while (remaining.Any(p => p.Value > 0)) {
            // Each credit takes at most 100 products, in product-id order, and each quantity is
            // capped at Rules.MaxQuantity. A product above the cap stays positive and goes into a
            // later credit. For example, 250 products give credits of 100, 100 and 50.
            var chunk = remaining.Where(p => p.Value > 0).OrderBy(p => p.Key).Take(100)
                .Select(p => new DeliveryQuantity(p.Key, Math.Min(p.Value, Rules.MaxQuantity)))
                .ToArray();
            // The first credit reuses the sale number. Later credits cut the number to 65
            // characters and add " / 2", " / 3" and so on.
            var number = result.Count == 0 ? sale.Number : sale.Number[..Math.Min(65, sale.Number.Length)] + " / " + (result.Count + 1);
            var credit = await PostCustomerCreditCoreAsync(tx, scope,
                new PostCustomerCredit(sale.Id, total, number, reason, chunk, false), ct);
            result.Add(credit);
            // Checked arithmetic throws on overflow instead of wrapping.
            total = checked(total + credit.TotalMinor);
            foreach (var line in chunk) remaining[line.ProductId] -= line.QuantityMilli;
        }
        // Les lignes avoir sont regroupées par produit : on doit retrouver
        // exactement le total TTC signé de la facture corrigée.
        if (total != sale.Totals.TotalMinor) throw ChainChanged();
        return result;
    }

    /// <summary>
    /// Groups delivery lines by recap sale line index. Each delivery line goes to the single recap
    /// line that SameRecapGroup matches with its original order line. If no line matches,
    /// ChainChanged is thrown. A missing order or delivery makes Single throw.
    /// </summary>
    private static Dictionary<int, List<RecapMember>> RecapMembers(RecapChainGraph g, RecapChainInvoice recap) {
        var groups = Enumerable.Range(0, recap.Sale.Lines.Count).ToDictionary(i => i, _ => new List<RecapMember>());
        foreach (var recapDelivery in recap.Info.Deliveries) {
            var order = g.Orders.Single(o => o.Order.Id == recapDelivery.OrderId);
            var delivery = order.Deliveries.Single(x => x.Id == recapDelivery.DeliveryId);
            foreach (var line in delivery.Lines) {
                var original = order.Order.Lines.Single(l => l.ProductId == line.ProductId);
                var group = Enumerable.Range(0, recap.Sale.Lines.Count)
                    .SingleOrDefault(i => SameRecapGroup(recap.Sale.Lines[i], original), -1);
                if (group < 0) throw ChainChanged();
                groups[group].Add(new RecapMember(order.Order.Id, delivery.Id, line.ProductId, line.QuantityMilli, original));
            }
        }
        // Each group's delivered quantities must add up exactly to its recap line's quantity.
        if (groups.Any(g => g.Value.Sum(m => m.QuantityMilli) != recap.Sale.Lines[g.Key].QuantityMilli)) throw ChainChanged();
        return groups;
    }

    /// <summary>
    /// Only members whose order line has DiscountBps of zero add to the group discount. Each one
    /// adds its line's DiscountMinor, scaled by the member's quantity against the line's quantity.
    /// </summary>
    private static long GroupDiscount(IEnumerable<RecapMember> members)
        => members.Where(m => m.Line.DiscountBps == 0)
            .Sum(m => Scale(m.Line.DiscountMinor, m.QuantityMilli, m.Line.QuantityMilli));

    /// <summary>
    /// Splits total in proportion to weights by largest remainder. Example: total 10 and weights
    /// [1,1,1] give floors of 3 each, which leaves 1 extra. All remainders are equal, so the lowest
    /// index wins and the result is [4,3,3]. Zero weights accept only a zero total.
    /// </summary>
    private static long[] AllocateChainQuantity(long total, IReadOnlyList<long> weights) {
        if (total < 0 || weights.Any(w => w < 0)) throw ChainChanged();
        long basis = weights.Sum();
        if (basis == 0) {
            if (total != 0) throw ChainChanged();
            return weights.Select(_ => 0L).ToArray();
        }
        // Decimal arithmetic keeps total times weight from overflowing a long before the division.
        var result = weights.Select(w => (long)((decimal)total * w / basis)).ToArray();
        int extra = checked((int)(total - result.Sum()));
        foreach (var i in Enumerable.Range(0, weights.Count).OrderByDescending(i => (decimal)total * weights[i] % basis).ThenBy(i => i).Take(extra)) result[i]++;
        return result;
    }

    /// <summary>
    /// Reprices only the scopes that are not being closed. The order is rebuilt from the plan's
    /// priced lines and totals with status "Ordered". Deliveries that are in used, or have no
    /// planned lines, are skipped.
    /// </summary>
    private static IReadOnlyList<Evsaria.Core.SaleLine> RecapPlannedLines(
        RecapChainGraph g, IReadOnlyList<RecapScopePlan> scopes, RecapInfo recap,
        IReadOnlySet<Guid> used) {
        var closedRecaps = new List<(Guid Id, IReadOnlyList<SaleLine> Lines)>();
        foreach (var plan in scopes.Where(s => !s.Close)) {
            var order = plan.Graph.Order with {
                Lines = plan.Plan.PricedOrderLines,
                Totals = plan.Plan.OrderTotals,
                Status = "Ordered"
            };
            var sales = new List<Sale>();
            foreach (var delivery in plan.Graph.Deliveries) {
                if (used.Contains(delivery.Id)) continue;
                var quantities = plan.Plan.Deliveries.Single(d => d.SourceId == delivery.Id);
                if (quantities.Lines.Count == 0) continue;
                var d = delivery with {
                    Lines = quantities.Lines.Select(q => {
                        var l = order.Lines.Single(x => x.ProductId == q.ProductId);
                        return new CustomerDeliveryLine(l.ProductId, l.Reference, l.Name, l.Unit, q.QuantityMilli,
                            l.TrackStock);
                    }).ToArray()
                };
                // Each priced delivery is added to sales, so later deliveries are priced against
                // the earlier ones.
                var price = CustomerInvoiceRules.Price(order, d, sales, 0);
                sales.Add(new Sale(delivery.Id, Guid.Empty, "", delivery.DeliveredAt, order.CustomerName, "Posted",
                    price.Lines, price.Totals, null, null, CustomerId: order.CustomerId,
                    CustomerOrderId: order.Id, CustomerDeliveryId: delivery.Id));
                closedRecaps.Add((delivery.Id, price.Lines));
            }
        }
        // Only deliveries listed in the recap are passed on, priced with the recap sale's pricing
        // mode, or "ht" when it has none.
        var usedIds = recap.Deliveries.Select(d => d.DeliveryId).ToHashSet();
        return PriceRecapLines(closedRecaps.Where(r => usedIds.Contains(r.Id)).SelectMany(r => r.Lines),
            g.Recaps.Single(r => r.Sale.Id == recap.SaleId).Sale.PricingMode ?? "ht").Lines;
    }
}
