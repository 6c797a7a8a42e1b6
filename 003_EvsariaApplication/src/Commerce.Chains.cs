/*
 * Corrects a whole sales chain (optional quote, order, deliveries and invoices) in one unit of
 * work by cancelling or reversing each existing document and issuing replacements that match a
 * previously computed plan. The chain graph and plan are rebuilt from the database, and the plan
 * hash must match the one the caller saw. Invoices are credited first, then stock is returned or
 * deliveries cancelled, the order is closed, and the quote, order, deliveries and invoices are
 * re-created in that order so each can reference the one before it. Every replaced document gets a
 * correction link, and the links are stored together as one chain correction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;
public sealed partial class Commerce
{
    /// <summary>
    /// Returns the stored correction. Any mismatch between what is created and what the plan priced
    /// throws ChainChanged, so nothing is left half-corrected if the unit of work is not committed.
    /// linkedRecap is only forwarded to the graph lookup.
    /// </summary>
    private async Task<SalesChainCorrection> CorrectSalesChainCoreAsync(
        IUnitOfWork tx, Scope scope, Guid commandId, SalesChainEdit request, CancellationToken ct,
        bool linkedRecap = false)
    {
        // Without the chain storage the correction links could not be saved, so the request is
        // refused with 409 before anything is read or written.
        if (!await tx.DocumentChainsReadyAsync(ct))
        {
            throw new RuleException(
                "DOCUMENT_TRANSFERS_NOT_INSTALLED",
                "Correction liée non installée. / التصحيح المرتبط غير مثبت.",
                409);
        }
        var graph = await ChainGraphAsync(tx, scope, request.Kind, request.SourceId, ct, linkedRecap);
        var plan = await ChainPlanAsync(tx, scope, graph, request, ct);
        // Each replacement is issued on the request's date; only the document being corrected takes its number.
        DocumentIssue? CorrectionIssue(string kind) => request.Document.Issue is not { } issue ? null
            : issue with { Number = kind == graph.Kind ? issue.Number : null };
        // The plan is recomputed from current data; a different hash means a document in the chain
        // changed after the caller previewed the plan.
        if (plan.PlanHash != request.PlanHash) throw ChainChanged();
        _faults.Hit("after-chain-plan");
        var reason = SalesCancellationRules.Reason(request.Reason);
        var now = _clock.GetUtcNow();
        var links = new List<DocumentCorrectionLink>();
        var credits = new Dictionary<Guid, CustomerCredit>();
        // A null KeepNumbers counts as false.
        var keep = request.KeepNumbers == true;
        var renumbered = new Dictionary<Guid, string>();
        string? orderNumber = null;
        if (keep)
        {
            // In keep mode the originals give up their numbers to the replacements. The locks on
            // the number sequences are taken before any number is drawn, and the quote sequence is
            // locked only when the chain has a quote.
            await RequireKeepChainAsync(tx, scope, graph, request, ct);
            if (graph.Quote is not null)
            {
                await tx.LockAsync("commercial-number:DV", ct);
            }
            await tx.LockAsync("commercial-number:CC", ct);
            // Open deliveries are renumbered in delivery date order, then by id, so the freed
            // numbers follow a stable sequence across retries.
            // The graph holds only the order's active deliveries (PgUnit's CustomerDeliveriesAsync).
            foreach (var delivery in graph.Deliveries
                .OrderBy(d => d.DeliveredAt)
                .ThenBy(d => d.Id))
            {
                // Each open delivery receives a fresh number from the ANN sequence, which frees
                // its old number. The renumbered map records the delivery id and its new number so
                // that later steps can tell which deliveries gave up a number.
                var freed = await CustomerNumberAsync(tx, "ANN", now, ct);
                await tx.RenumberCustomerDeliveryAsync(delivery.Id, delivery.Number, freed, ct);
                renumbered[delivery.Id] = freed;
                await tx.AuditAsync(
                    $"document.number.freed:BL:{delivery.Number}->{freed} | {reason}",
                    delivery.Id, ct);
            }
            // orderNumber stays null unless keep is set, and later steps use it as the flag that
            // the order was renumbered.
            orderNumber = await CustomerNumberAsync(tx, "ANN", now, ct);
            await tx.AuditAsync(
                $"document.number.freed:CC:{graph.Order.Number}->{orderNumber} | {reason}",
                graph.Order.Id, ct);
        }
        // Avoir par facture, même une facture issue d'un BL.
        foreach (var sale in graph.Invoices)
        {
            // One credit per invoice covers its full quantities. Lines of the same product are
            // merged first: two lines of product P at 1000 and 500 milli become one line of 1500.
            var credit = await PostCustomerCreditCoreAsync(tx, scope, new PostCustomerCredit(
                sale.Id, ExpectedCreditedMinor: 0, sale.Number, Reason: reason,
                Lines: sale.Lines
                    .GroupBy(l => l.ProductId)
                    .Select(l => new DeliveryQuantity(l.Key, l.Sum(x => x.QuantityMilli)))
                    .ToArray()), ct);
            credits.Add(sale.Id, credit);
        }
        _faults.Hit("after-chain-credits");
        // Stock rendu : produits suivis de chaque BL du lot.
        foreach (var delivery in graph.Deliveries)
        {
            // Only stock-tracked lines produce stock movements; the others are still handled by
            // the container correction below.
            var lines = delivery.Lines.Where(l => l.TrackStock)
                .Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli)).ToArray();
            var invoice = await tx.DeliveryInvoiceNumberAsync(delivery.Id, graph.Order.Id, ct);
            // A delivery that is already invoiced is treated as a customer return, and one that is
            // not invoiced is treated as a cancellation.
            var kind = invoice is null ? "Cancellation" : "CustomerReturn";
            await PrepareContainerCorrectionAsync(
                tx, delivery.Id, lines,
                plan.Deliveries.Single(p => p.SourceId == delivery.Id).Lines,
                kind, ct);
            // The invoice number is read again after the container step. Invoiced deliveries are
            // not cancelled. Their tracked stock comes back through a return receipt, skipped when
            // there are no tracked lines, and their regularizations are cancelled.
            if (await tx.DeliveryInvoiceNumberAsync(delivery.Id, graph.Order.Id, ct) is not null)
            {
                if (lines.Length > 0)
                {
                    await ReceiveReturnInTxAsync(tx, scope, new ReceiveCustomerReturn(
                        delivery.Id, delivery.Number, reason, lines), ct);
                }
                await CancelRegularizationsAsync(
                    tx, scope, delivery.Id, delivery.Number, ct);
                continue;
            }
            // Deliveries that are not invoiced are cancelled outright.
            await CancelCustomerDeliveryCoreAsync(tx, scope, new CancelCustomerDelivery(
                delivery.Id, reason, true), ct);
        }
        // The order is reloaded to get its current version for the optimistic update. If it was
        // renumbered, it takes the ANN number and keeps its former number in OriginalNumber.
        var order = await tx.CustomerOrderAsync(graph.Order.Id, true, ct);
        await tx.UpdateCustomerOrderAsync(order with
        {
            Status = "Closed",
            CloseReason = reason,
            Version = order.Version + 1,
            Number = orderNumber ?? order.Number,
            OriginalNumber = orderNumber is null ? order.OriginalNumber : order.Number
        }, order.Version, ct);
        _faults.Hit("after-chain-stock");
        Quote? replacementQuote = null;
        if (graph.Quote is { } oldQuote)
        {
            // Validity falls back to the old date while it is still in the future, otherwise to
            // now plus 30 days.
            var validUntil = request.ValidUntil
                ?? (oldQuote.ValidUntil > now ? oldQuote.ValidUntil : now.AddDays(30));
            replacementQuote = await CreateQuoteCoreAsync(tx, scope, new NewQuote(
                Guid.NewGuid(), oldQuote.CustomerId, validUntil,
                plan.OrderLines,
                PaymentMode: request.Document.PaymentMode ?? oldQuote.PaymentMode,
                ReplacesQuoteId: oldQuote.Id, ReplacesVersion: oldQuote.Version,
                Issue: CorrectionIssue("Quote"),
                KeepNumber: keep ? true : null,
                KeepNumberReason: keep ? reason : null), ct, authorizedPrevious: oldQuote);
            // Lines, totals and pricing mode of the new quote are hashed and compared with the
            // plan's priced lines, so a price that differs from the preview aborts the whole
            // correction.
            if (ChainHash(new
                {
                    replacementQuote.Lines,
                    replacementQuote.Totals,
                    replacementQuote.PricingMode
                })
                != ChainHash(new
                {
                    Lines = plan.PricedOrderLines,
                    Totals = plan.OrderTotals,
                    PricingMode = plan.PricingMode
                }))
            {
                throw ChainChanged();
            }
            links.Add(new DocumentCorrectionLink(
                "Quote", oldQuote.Id, keep ? (replacementQuote.ReplacesNumber ?? oldQuote.Number) : oldQuote.Number,
                replacementQuote.Id, replacementQuote.Number,
                null, null, now, reason, 0, 0));
        }
        // When the order was renumbered, its former number is passed so the replacement order can
        // reuse it.
        var replacementOrder = await CreateOrderCoreAsync(tx, scope, new NewCustomerOrder(
            request.Document.Id, graph.Order.CustomerId,
            plan.OrderLines, request.Document.PaymentMode ?? graph.Order.PaymentMode,
            Issue: CorrectionIssue("Order")), ct,
            orderNumber is null ? null : graph.Order.Number);
        // Same plan check as for the quote, applied to the replacement order.
        if (ChainHash(new
            {
                replacementOrder.Lines,
                replacementOrder.Totals,
                replacementOrder.PricingMode
            })
            != ChainHash(new
            {
                Lines = plan.PricedOrderLines,
                Totals = plan.OrderTotals,
                PricingMode = plan.PricingMode
            }))
        {
            throw ChainChanged();
        }
        if (replacementQuote is not null)
        {
            // The order and the quote point at each other. The order is saved first and reloaded
            // so the chain continues from its latest version, then the quote is marked Ordered.
            await tx.UpdateCustomerOrderAsync(
                replacementOrder with
                {
                    QuoteId = replacementQuote.Id,
                    Version = replacementOrder.Version + 1
                },
                replacementOrder.Version, ct);
            replacementOrder = await tx.CustomerOrderAsync(replacementOrder.Id, true, ct);
            await tx.UpdateQuoteAsync(replacementQuote with
            {
                Status = "Ordered",
                OrderId = replacementOrder.Id,
                Version = replacementQuote.Version + 1
            }, replacementQuote.Version, ct);
        }
        links.Add(new DocumentCorrectionLink(
            "Order", graph.Order.Id, orderNumber ?? graph.Order.Number,
            replacementOrder.Id, replacementOrder.Number,
            null, null, now, reason, 0, 0));
        var deliveryReplacement = new Dictionary<Guid, CustomerDelivery>();
        // The delivery being corrected is either the source itself or, for an invoice, the
        // delivery it was billed from. Any other kind has no current delivery.
        var currentDelivery = graph.Kind switch
        {
            "Delivery" => (Guid?)graph.SourceId,
            "Invoice" => graph.Invoices.Single(s => s.Id == graph.SourceId).CustomerDeliveryId,
            _ => (Guid?)null
        };
        // Only planned deliveries that still have lines are re-created. The order is reloaded on
        // each pass because every delivery raises its version.
        foreach (var currentLine in plan.Deliveries.Where(
            p => p.Lines.Count > 0))
        {
            var source = graph.Deliveries.Single(
                d => d.Id == currentLine.SourceId);
            var replacementOrderLatest = await tx.CustomerOrderAsync(
                    replacementOrder.Id, true, ct);
            var sameSource = source.Id == currentDelivery;
            string? reference;
            if (sameSource)
            {
                // The request's reference applies only to the delivery being corrected; other
                // deliveries keep their own.
                reference = request.Document.Reference ?? source.Reference;
            }
            else
            {
                reference = source.Reference;
            }
            // Only the corrected delivery takes the requested issue number; others get the issue
            // date alone. When the source was renumbered, its old number is handed over for reuse.
            var created = await DeliverCoreAsync(tx, scope,
                new DeliverCustomerOrder(
                    replacementOrder.Id, replacementOrderLatest.Version,
                    reference,
                    currentLine.Lines), ct,
                    false,
                    graph.Kind == "Delivery" && graph.SourceId == source.Id
                        ? CorrectionIssue("Delivery") : CorrectionIssue(""),
                    source.Id,
                    null,
                    renumbered.ContainsKey(source.Id) ? source.Number : null
            );
            
            // This pairs with PrepareContainerCorrectionAsync above, and runs once the replacement
            // delivery exists.
            tx.CompleteContainerCorrection(source.Id);
            _faults.Hit("after-container-correction-carried");
            deliveryReplacement.Add(source.Id, created);
            links.Add(new DocumentCorrectionLink(
                "Delivery", source.Id,
                renumbered.GetValueOrDefault(source.Id) ?? source.Number,
                created.Id, created.Number, null, null, now, reason, 0, 0));
        }
        // BL with no remaining line close at creation, once the order lines
        // they carried are on the replacement order.
        foreach (var empty in plan.Deliveries.Where(p => p.Lines.Count == 0))
        {
            var source = graph.Deliveries.Single(d => d.Id == empty.SourceId);
            // A closed delivery links to the replacement order, because that order now carries its
            // lines.
            links.Add(new DocumentCorrectionLink(
                "DeliveryClosed", source.Id, source.Number,
                replacementOrder.Id, replacementOrder.Number,
                null, null, now, reason, 0, 0));
        }
        _faults.Hit("after-chain-deliveries");

        foreach (var source in graph.Invoices)
        {
            var credit = credits[source.Id];
            var change = plan.Changes.Single(c => c.Id == source.Id);
            // An invoice that was partly paid is re-issued with the Mixed payment mode.
            var payment = change.PaidMinor > 0 ? "Mixed" : request.Document.PaymentMode ?? source.PlannedPayment;
            Sale? replacement = null;
            // An invoice billed from a delivery is re-issued only if that delivery was re-created.
            // Otherwise replacement stays null and the invoice ends as InvoiceClosed.
            if (source.CustomerDeliveryId is Guid customerDeliveryId)
            {
                if (deliveryReplacement.TryGetValue(customerDeliveryId, out var replacementDelivery))
                {
                    replacement = await InvoiceDeliveryCoreAsync(tx, scope,
                        new InvoiceCustomerDelivery(
                            replacementDelivery.Id, ReceivedMinor: 0,
                            OverrideCreditLimit: false, PaymentMode: payment), ct,
                            graph.Kind == "Invoice" && graph.SourceId == source.Id ?
                            CorrectionIssue("Invoice") : CorrectionIssue(""));
                }
            }
            else
            {
                var replacementOrderLatest =
                    await tx.CustomerOrderAsync(replacementOrder.Id, true, ct);
                replacement = await InvoiceOrderCoreAsync(tx, scope,
                    new InvoiceCustomerOrder(
                        replacementOrder.Id, replacementOrderLatest.Version, 0,
                        OverrideCreditLimit: false, PaymentMode: payment), ct,
                        graph.Kind == "Invoice" && graph.SourceId == source.Id ?
                        CorrectionIssue("Invoice") : CorrectionIssue(""));
            }
            // The new total must equal the plan's AfterMinor for this invoice.
            if (replacement is not null && replacement.Totals.TotalMinor != change.AfterMinor)
                throw ChainChanged();
            // Payments move only onto a replacement invoice. A closed invoice records zero
            // received.
            var receivedMinor = replacement is null
                ? 0
                : await TransferDocumentPaymentAsync(tx, scope, source, replacement, ct);
            // A closed invoice uses the credit as its replacement. The last value is the sum of
            // payments on the source, floored at 0.
            links.Add(new DocumentCorrectionLink(
                replacement is null ? "InvoiceClosed" : "Invoice",
                source.Id, source.Number,
                replacement?.Id ?? credit.Id, replacement?.Number ?? credit.Number,
                credit.Id, credit.Number,
                now, reason, receivedMinor,
                Math.Max(0, (await tx.PaymentsAsync(source.Id, ct))
                    .Sum(p => p.AmountMinor))));
        }
        // The caller's own document is chosen first by kind and id. Failing that, any link on that
        // id is used, such as InvoiceClosed for an invoice or DeliveryClosed for a delivery. If
        // there is no match, or more than one, the correction fails.
        var applied = links.SingleOrDefault(l => l.Kind == graph.Kind && l.SourceId == graph.SourceId)
            ?? links.SingleOrDefault(l => l.SourceId == graph.SourceId)
            ?? throw ChainChanged();
        var correction = new SalesChainCorrection(
            commandId, graph.Kind, graph.SourceId,
            applied.SourceNumber, applied.ReplacementId, applied.ReplacementNumber,
            replacementOrder.Id, replacementQuote?.Id,
            links, plan, now, scope.UserId, reason,
            applied.Kind == "InvoiceClosed" ? "Credit" :
            applied.Kind == "DeliveryClosed" ? "Order" : graph.Kind);
        await tx.AddDocumentChainAsync(correction, ct);
        _faults.Hit("after-chain-links");
        // Credit limits are checked on each replacement invoice only after the whole chain is
        // recorded. The request's override applies at this point.
        foreach (var link in links.Where(l => l.Kind == "Invoice"))
        {
            var replacementInvoice = await tx.SaleAsync(link.ReplacementId, false, ct);
            await CreditCheckAsync(tx, scope, replacementInvoice,
                request.Document.OverrideCreditLimit, ct);
        }
        return correction;
    }
}
