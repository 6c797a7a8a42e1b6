/*
 * Reissues a chain of recap invoices after the orders and deliveries behind them are corrected,
 * all on one commerce transaction. The plan is rebuilt and must match the hash the caller
 * approved. Every old recap is then fully credited, and each order scope is corrected or closed.
 * Each recap that still has deliveries is recreated over the replacement deliveries, with totals
 * and reallocated payments checked against the plan, and any mismatch throws the chain-changed
 * error. The collected links form one correction record, which is stored before credit-limit
 * checks run on the new invoices.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// The nested scope corrections get freshly generated command ids, while commandId identifies
    /// only the combined record.
    /// </summary>
    private async Task<SalesChainCorrection> CorrectRecapChainCoreAsync(ICommerceTransaction tx, AccessScope scope, Guid commandId,
        SalesChainEdit request, RecapChainGraph graph, CancellationToken ct)
    {
        // Fails with status 409 when document-chain support is not ready, before anything is
        // written.
        if (!await tx.DocumentChainsReadyAsync(ct))
            throw new RuleException("DOCUMENT_TRANSFERS_NOT_INSTALLED", "Correction liée non installée. / التصحيح المرتبط غير مثبت.", 409);
        var build = await BuildRecapChainAsync(tx, scope, graph, request, ct);
        // The plan is recomputed from current data, so a hash that differs from the request's
        // means the chain changed since it was previewed.
        if (build.Plan.PlanHash != request.PlanHash) throw ChainChanged();
        string reason = SalesCancellationRules.Reason(request.Reason);
        DateTimeOffset at = _timeProvider.GetUtcNow();
        // Every old recap is credited before any scope is touched, keyed by sale id so the scope
        // loop and the invoice loop can reuse those credits.
        Dictionary<Guid, IReadOnlyList<CustomerCredit>> credits = [];
        foreach (RecapChainInvoice old in graph.Recaps)
            credits.Add(old.Sale.Id, await FullRecapCreditsAsync(tx, scope, old.Sale, reason, ct));
        // Named checkpoints mark each stage boundary here and after the scopes, invoices and
        // links.
        _faults.Hit("after-recap-chain-credits");
        List<SalesChainCorrection> scopeChanges = [];
        List<DocumentCorrectionLink> customerLinks = [];
        foreach (var plan in build.Scopes)
        {
            // Gathers credits from every recap holding at least one delivery of this scope's
            // order, so a recap spanning two orders contributes its credits to both scopes.
            var mainCredits = graph.Recaps.Where(r => r.Info.Deliveries.Any(d => d.OrderId == plan.Graph.Order.Id))
                .SelectMany(r => credits.GetValueOrDefault(r.Sale.Id) ?? []).Select(c => new DocumentCreditRef(c.Id, c.Number, c.SaleId, c.TotalMinor)).ToArray();
            SalesChainCorrection actual = plan.Close
                ? await CloseRecapScopeCoreAsync(tx, scope, Guid.NewGuid(), plan, mainCredits, ct)
                : await CorrectSalesChainCoreAsync(tx, scope, Guid.NewGuid(), plan.Request, ct, true);
            scopeChanges.Add(actual);
            customerLinks.AddRange(actual.Links);
        }
        _faults.Hit("after-recap-chain-scopes");
        // ToDictionary throws if two delivery links share a source delivery.
        var deliveryReplacements = customerLinks.Where(l => l.Kind == "Delivery").ToDictionary(l => l.SourceId, l => l.ReplacementId);
        foreach (RecapChainInvoice old in graph.Recaps)
        {
            // Deliveries with no replacement are dropped, so a recap whose deliveries were all
            // closed yields an empty array and no new invoice.
            Guid[] deliveries = [.. old.Info.Deliveries.Where(d => deliveryReplacements.ContainsKey(d.DeliveryId)).Select(d => deliveryReplacements[d.DeliveryId])];
            Sale? replacement = null;
            // Single throws unless the plan holds exactly one change for this invoice.
            var sourceChange = build.Plan.Changes.Single(x => x.Kind == "Invoice" && x.Id == old.Sale.Id);
            if (deliveries.Length > 0)
            {
                List<DateOnly> days = [];
                foreach (Guid id in deliveries) days.Add(CashDayRules.Day((await tx.CustomerDeliveryAsync(id, ct)).DeliveredAt));
                // Any earlier payment forces "Mixed"; otherwise only the targeted recap takes the
                // requested mode, and the others keep their planned one.
                string? paymentMode = sourceChange.PaidMinor > 0 ? "Mixed" : graph.Kind == "Invoice" && graph.SourceId == old.Sale.Id
                    ? request.Document.PaymentMode ?? old.Sale.PlannedPayment : old.Sale.PlannedPayment;
                // Only the targeted recap keeps the requested issue number; other replacements get
                // a null number.
                DocumentIssue? issue = request.Document.Issue is null ? null
                    : request.Document.Issue with { Number = graph.Kind == "Invoice" && graph.SourceId == old.Sale.Id ? request.Document.Issue.Number : null };
                // The period runs from the earliest to the latest delivery day, for example
                // deliveries on the 3rd and 7th give 3rd to 7th.
                replacement = await CreateRecapCoreAsync(tx, scope, new CreateRecap(graph.CustomerId, days.Min(), days.Max(), deliveries, 0, paymentMode),
                    ct, false, false, issue);
                // Deliveries already covered by recaps earlier in the list are excluded, so a
                // shared delivery is billed once.
                IReadOnlyList<SaleLine> lines = RecapPlannedLines(graph, build.Scopes, old.Info,
                    graph.Recaps.TakeWhile(r => r.Sale.Id != old.Sale.Id).SelectMany(r => r.Info.Deliveries).Select(d => d.DeliveryId).ToHashSet());
                Sale frozen = await FreezeFiscalNaturesAsync(tx, replacement with { Lines = lines }, ct);
                // Lines are sorted by their hash before comparing, so line order does not matter.
                if (replacement.Totals.TotalMinor != sourceChange.AfterMinor
                    || ChainHash(replacement.Lines.OrderBy(ChainHash, StringComparer.Ordinal).ToArray())
                        != ChainHash(frozen.Lines.OrderBy(ChainHash, StringComparer.Ordinal).ToArray())) throw ChainChanged();
            }
            else if (sourceChange.AfterMinor != 0) throw ChainChanged();
            long reallocated = replacement is null ? 0 : await TransferDocumentPaymentAsync(tx, scope, old.Sale, replacement, ct);
            if (reallocated != sourceChange.ReallocatedMinor) throw ChainChanged();
            var oldCredits = credits[old.Sale.Id];
            // The first credit becomes the replacement when the recap is closed; indexing throws
            // if the recap received no credits.
            CustomerCredit converted = oldCredits[0];
            IReadOnlyList<DocumentCreditRef> returnedCredits = [.. oldCredits.Select(c => new DocumentCreditRef(c.Id, c.Number, c.SaleId, c.TotalMinor))];
            customerLinks.Add(new(replacement is null ? "InvoiceClosed" : "Invoice", old.Sale.Id, old.Sale.Number,
                replacement?.Id ?? converted.Id, replacement?.Number ?? converted.Number, converted.Id, converted.Number,
                at, reason, reallocated,
                Math.Max(0, (await tx.PaymentsAsync(old.Sale.Id, ct)).Sum(p => p.AmountMinor)), returnedCredits));
        }
        _faults.Hit("after-recap-chain-invoices");
        // Rejects the result if one source received different replacements in separate links.
        if (customerLinks.GroupBy(l => (l.Kind, l.SourceId)).Any(g => g.Select(l => l.ReplacementId).Distinct().Count() > 1)) throw ChainChanged();
        // Prefers the targeted recap's own link (reissued or closed) as the headline link, otherwise
        // the first issued invoice, otherwise a closing link; more than one closing match throws.
        DocumentCorrectionLink main = customerLinks.FirstOrDefault(l => l.Kind is "Invoice" or "InvoiceClosed" && l.SourceId == graph.SourceId)
            ?? customerLinks.FirstOrDefault(l => l.Kind == "Invoice")
            ?? customerLinks.SingleOrDefault(l => l.Kind is "InvoiceClosed" or "DeliveryClosed" or "None") ?? throw ChainChanged();
        ChainGraph mainScope = MainRecapScope(graph);
        // scopeChanges follow build.Scopes one for one: the main scope's correction names the new order and quote.
        SalesChainCorrection source = scopeChanges[build.Scopes.Select(s => s.Graph.Order.Id).ToList().IndexOf(mainScope.Order.Id)];
        // A closed headline invoice gives "Credit", an empty replacement id gives "None", a closed
        // delivery gives "Order", and anything else takes the graph's kind.
        string replacementKind = main.Kind == "InvoiceClosed" ? "Credit"
            : main.ReplacementId == Guid.Empty ? "None" : main.Kind == "DeliveryClosed" ? "Order" : graph.Kind;
        SalesChainCorrection result = new(commandId, graph.Kind, graph.SourceId, main.SourceNumber,
            main.ReplacementId, main.ReplacementNumber, source.OrderId, source.QuoteId, customerLinks,
            build.Plan, at, scope.UserId, reason, replacementKind);
        await tx.AddDocumentChainAsync(result, ct);
        _faults.Hit("after-recap-chain-links");
        // Credit-limit checks run once per reissued invoice, after the record is written, and
        // honour the request's override flag.
        foreach (DocumentCorrectionLink link in customerLinks.Where(l => l.Kind == "Invoice"))
            await CreditCheckAsync(tx, scope, await tx.SaleAsync(link.ReplacementId, false, ct), request.Document.OverrideCreditLimit, ct);
        return result;
    }
}
