/*
 * Builds a preview of a sales-chain correction without saving anything. It checks the edit against
 * the loaded chain and rebuilds the basket around the delivery in scope. It reprices the order,
 * then spreads each new line quantity over the existing deliveries. It reprices deliveries and
 * invoices, splitting each invoice's payments into a retained part and a credit part. It returns
 * these figures with a hash over every input and result, so a later apply step can detect that the
 * preview no longer matches.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<SalesChainPlan> PreviewSalesChainModificationAsync(IUnitOfWork tx, AccessScope scope, ChainGraph chain, SalesChainEdit request, CancellationToken ct)
    {
        // Every mismatch with the loaded chain (customer, quote, snapshot), or a document that
        // already records a received amount, is reported as a changed chain rather than as a
        // validation error.
        if (request.Document is null || request.Document.Id == Guid.Empty || request.Document.ReceivedMinor != 0 || request.Document.CustomerId != chain.Order.CustomerId || request.QuoteId != chain.Quote?.Id || request.Snapshot != chain.Snapshot) throw ChainChanged();
        if (request.Document.ContainerPreferences is { Count: > 0 }) throw ContainerRules.PreferenceInvalid();
        SalesCancellationRules.Reason(request.Reason);
        DiscountRules.AuthorizePrice(scope, request.Document.Lines);
        // The correction context is read with forUpdate false, so the preview takes no update
        // lock.
        await RequireCorrectionContextAsync(tx, chain.Order.Lines, chain.Order.PricingMode, chain.Order.CustomerId, ct, forUpdate: false);
        foreach (var invoice in chain.Invoices)
        {
            // The stamp scale at the invoice's posting date is compared with the scale at the new
            // issue date by hash, so any difference between the two contexts refuses the
            // correction.
            var quoted = await FiscalContextAsync(tx, invoice.PostedAt, null, ct);
            var current = await FiscalContextAsync(tx, IssueDate(request.Document.Issue), null, ct);
            if (ChainHash(quoted.Stamp) != ChainHash(current.Stamp)) throw ChainRefused("Le barème du timbre a changé : cette reprise demande une vérification fiscale.", "تغير سلم الطابع: تتطلب هذه المعالجة تحققا جبائيا.");
        }

        // The delivery in scope is the source itself for a delivery, the invoice's linked delivery
        // for an invoice, and null otherwise, in which case the request lines replace the basket
        // whole.
        var scopeDeliveryId = chain.Kind == "Delivery" ? chain.SourceId : chain.Kind == "Invoice" ? chain.Invoices.Single(i => i.Id == chain.SourceId).CustomerDeliveryId : null;
        var alreadyDelivered = scopeDeliveryId is { } scopeId ? chain.Deliveries.Single(d => d.Id == scopeId).Lines.Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli)).ToArray() : [];
        var lines = new List<BasketLine>();
        if (scopeDeliveryId is null) lines.AddRange(request.Document.Lines);
        else
        {
            var add = request.Document.Lines.ToDictionary(l => l.ProductId);
            foreach (var productId in chain.Order.Lines.Select(l => l.ProductId).Concat(add.Keys).Distinct())
            {
                var orderLine = chain.Order.Lines.SingleOrDefault(l => l.ProductId == productId);
                var delivered = alreadyDelivered.SingleOrDefault(l => l.ProductId == productId)?.QuantityMilli ?? 0;
                var replacement = add.GetValueOrDefault(productId);
                // New basket quantity is order minus what the scoped delivery held plus its
                // replacement. For example, ordered 10, delivered 4 and replaced by 6 gives 12; a
                // result of zero or less drops the product.
                var quantity = checked((orderLine?.QuantityMilli ?? 0) - delivered + (replacement?.QuantityMilli ?? 0));
                if (quantity <= 0) continue;
                // Products taken from the request keep their percentage discount but have a
                // fixed-amount discount rescaled to the new quantity. When there is no
                // replacement, the product must have come from the order lines, so orderLine is
                // set.
                lines.Add(replacement is null ? await ChainBasketAsync(tx, orderLine!, quantity, ct) : replacement with { QuantityMilli = quantity, DiscountMinor = replacement.DiscountBps == 0 ? Scale(replacement.DiscountMinor, quantity, replacement.QuantityMilli) : 0 });
            }
        }
        var draft = Rules.Draft(new SaveDraft(request.Document.Id, 0, chain.Order.CustomerName, lines, chain.Order.CustomerId), null);
        var (orderLines, totals) = await OrderPriceAsync(tx, draft, false, ct, IssueDate(request.Document.Issue));
        // Quantities are split below against the original order's lines and deliveries, while
        // targets come from the repriced order.
        var order = chain.Order with { Lines = orderLines, Totals = new QuoteTotals(totals.NetMinor, totals.TaxMinor, totals.TotalMinor, totals.Rates), Status = "Ordered" };
        var qtyMaps = chain.Deliveries.ToDictionary(d => d.Id, _ => new Dictionary<Guid, long>());
        foreach (var line in order.Lines)
        {
            long target;
            // With a scoped delivery, that delivery takes the requested quantities and every other
            // delivery keeps its stored ones.
            if (scopeDeliveryId is { } selectedId)
            {
                foreach (var delivery in chain.Deliveries)
                {
                    var stored = delivery.Id == selectedId ? request.Document.Lines.SingleOrDefault(l => l.ProductId == line.ProductId)?.QuantityMilli ?? 0 : delivery.Lines.SingleOrDefault(l => l.ProductId == line.ProductId)?.QuantityMilli ?? 0;
                    if (stored > 0) qtyMaps[delivery.Id][line.ProductId] = stored;
                }
                continue;
            }
            var ids = chain.Deliveries.Select(d => (id: d.Id, qty: d.Lines.SingleOrDefault(l => l.ProductId == line.ProductId)?.QuantityMilli ?? 0)).Where(x => x.qty > 0).ToArray();
            var delivered = ids.Sum(x => x.qty);
            var orderQty = chain.Order.Lines.SingleOrDefault(l => l.ProductId == line.ProductId)?.QuantityMilli ?? 0;
            // A fully delivered product takes the whole new quantity; otherwise deliveries never
            // receive more than they already held.
            target = delivered == orderQty && orderQty > 0 ? line.QuantityMilli : Math.Min(delivered, line.QuantityMilli);
            if (delivered == 0)
            {
                // An undelivered product is placed on the last delivery only when the original
                // order was marked Delivered.
                if (chain.Deliveries.Length > 0 && chain.Order.Status == "Delivered") qtyMaps[chain.Deliveries[^1].Id][line.ProductId] = line.QuantityMilli;
                continue;
            }
            long allocated = 0;
            // Largest-remainder split in proportion to what each delivery held. For target 10 over
            // three deliveries of 1 each, every share floors to 3 with remainder 1, and the single
            // leftover unit goes to the lowest id, giving 4, 3 and 3.
            var parts = ids.Select(x => (x.id, value: (long)((decimal)target * x.qty / delivered), rest: (decimal)target * x.qty % delivered)).ToArray();
            foreach (var part in parts) { qtyMaps[part.id][line.ProductId] = part.value; allocated += part.value; }
            foreach (var part in parts.OrderByDescending(x => x.rest).ThenBy(x => x.id).Take(checked((int)(target - allocated)))) qtyMaps[part.id][line.ProductId]++;
        }
        var plans = chain.Deliveries.Select(d => new ChainDeliveryPlan(d.Id, d.Number, qtyMaps[d.Id].Select(q => new DeliveryQuantity(q.Key, q.Value)).ToArray())).ToArray();
        if (request.OverrideDeliveries is not null)
        {
            // An override must name each existing delivery exactly once, and it is then reordered
            // to follow the chain's delivery order.
            if (request.OverrideDeliveries.Count != chain.Deliveries.Length || request.OverrideDeliveries.Select(p => p.SourceId).Distinct().Count() != request.OverrideDeliveries.Count || request.OverrideDeliveries.Any(p => chain.Deliveries.All(d => d.Id != p.SourceId))) throw ChainChanged();
            plans = chain.Deliveries.Select(d => request.OverrideDeliveries.Single(p => p.SourceId == d.Id)).ToArray();
        }
        // Each delivery takes the plan's positive quantities for it, on the lines of the repriced
        // order (a product the order does not hold keeps only its id, which the delivery check refuses).
        CustomerDelivery ReplacementDelivery(CustomerDelivery d) => d with { Lines = plans.Single(p => p.SourceId == d.Id).Lines.Where(x => x.QuantityMilli > 0).Select(x => order.Lines.FirstOrDefault(l => l.ProductId == x.ProductId) is { } l ? new CustomerDeliveryLine(l.ProductId, l.Reference, l.Name, l.Unit, x.QuantityMilli, l.TrackStock) : new CustomerDeliveryLine(x.ProductId, null, "", "", x.QuantityMilli, false)).ToArray() };
        // Deliveries left with no lines are dropped before the order is checked against them.
        CustomerOrderRules.Delivered(order, chain.Deliveries.Select(ReplacementDelivery).Where(d => d.Lines.Count > 0).ToArray());
        var containerPlans = new List<ContainerMovement>();
        foreach (var delivery in chain.Deliveries)
        {
            var selected = plans.Single(p => p.SourceId == delivery.Id);
            // Only deliveries whose container check returns a positive count contribute their
            // allocated container movements.
            if ((await ValidateContainerCorrectionAsync(tx, delivery.Id, delivery.Lines.Where(l => l.TrackStock).Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli)).ToArray(), selected.Lines, ct)).Count <= 0) continue;
            var movements = (await tx.ContainerSourceAsync([delivery.Id], ct)).Where(x => ContainerRules.Allocated(x) > 0);
            containerPlans.AddRange(movements);
        }
        var changes = new List<ChainDocumentChange>();
        if (chain.Quote is not null) changes.Add(new("Quote", chain.Quote.Id, chain.Quote.Number, chain.Quote.Totals.TotalMinor, order.Totals.TotalMinor, 0, 0, 0));
        changes.Add(new("Order", chain.Order.Id, chain.Order.Number, chain.Order.Totals.TotalMinor, order.Totals.TotalMinor, 0, 0, 0));
        foreach (var d in chain.Deliveries)
        {
            var replacement = ReplacementDelivery(d);
            // Each delivery's current total is priced on the original order, and its new total on
            // the repriced order, or zero when it is emptied.
            var current = Evsaria.Core.CustomerInvoiceRules.Price(chain.Order, d, [], 0).Item2.TotalMinor;
            var modified = replacement.Lines.Count > 0 ? Evsaria.Core.CustomerInvoiceRules.Price(order, replacement, [], 0).Item2.TotalMinor : 0;
            changes.Add(new("Delivery", d.Id, d.Number, current, modified, 0, 0, 0));
        }
        var invoices = new List<Sale>();
        foreach (var invoice in chain.Invoices)
        {
            long target = 0;
            IReadOnlyList<SaleLine> invoiceLines = [];
            Evsaria.Core.Totals? invoiceTotals = null;
            if (invoice.CustomerDeliveryId is { } did)
            {
                var d = ReplacementDelivery(chain.Deliveries.Single(d => d.Id == did));
                if (d.Lines.Count > 0)
                {
                    (invoiceLines, invoiceTotals) = Evsaria.Core.CustomerInvoiceRules.Price(order, d, invoices, 0);
                    target = invoiceTotals.TotalMinor;
                }
            }
            else
            {
                (invoiceLines, invoiceTotals) = Evsaria.Core.CustomerInvoiceRules.PriceOrder(order, order.Version, invoices, 0);
                target = invoiceTotals.TotalMinor;
            }
            // An invoice whose delivery ends up empty keeps target zero and is left out of the
            // list passed to later invoices.
            if (invoiceTotals is not null) invoices.Add(invoice with { Lines = invoiceLines, Totals = invoiceTotals });
            var paid = (await tx.PaymentsAsync(invoice.Id, ct)).Sum(p => p.AmountMinor);
            // Payments above the new total become credit. For example, paid 500 against a target
            // of 300 retains 300 and credits 200.
            var retained = Math.Min(paid, target);
            changes.Add(new("Invoice", invoice.Id, invoice.Number, invoice.Totals.TotalMinor, target, paid, retained, paid - retained));
        }
        // OverrideCreditLimit is cleared before hashing, so that flag never changes the hash.
        var hash = ChainHash(new { chain.Snapshot, document = request.Document with { OverrideCreditLimit = false }, request.ValidUntil, request.Reason, order.Lines, order.Totals, plans, changes, containerPlans });
        // Quantity figures compare the original and repriced order lines, and the stored
        // deliveries with the planned ones.
        return new(chain.Snapshot, hash, lines, plans, changes, changes.Where(c => c.Kind == "Invoice").Sum(c => c.PaidMinor), changes.Sum(c => c.ReallocatedMinor), changes.Sum(c => c.CreditMinor), chain.Order.Lines.Sum(l => l.QuantityMilli), order.Lines.Sum(l => l.QuantityMilli), chain.Deliveries.Sum(d => d.Lines.Sum(l => l.QuantityMilli)), plans.Sum(d => d.Lines.Sum(l => l.QuantityMilli)), order.Lines, order.Totals, order.PricingMode, ContainerAllocations: containerPlans);
    }
}
