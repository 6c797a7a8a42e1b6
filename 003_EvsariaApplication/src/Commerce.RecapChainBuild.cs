/*
 * Builds one combined correction plan for a chain of sales documents that includes grouped
 * invoices. The request is first checked against the loaded graph, and each grouped invoice is
 * checked against current pricing and stamp rules. Each order in the chain is then planned on its
 * own, either as a closing plan or as a chain plan. Finally, each grouped invoice's new totals and
 * payment split are added, and the per-order plans are summed into one plan whose hash covers the
 * whole request.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    async Task<RecapChainBuild> RecapChainAsync(IUnitOfWork tx, Scope scope, SalesChainEdit request, RecapChainGraph g, CancellationToken ct)
    {
        ChainRights(scope, request);
        var main = MainRecapScope(g);
        // Any mismatch with the graph throws ChainChanged. This includes a stale snapshot, another
        // customer, a nonzero received amount, or a linked quote set that differs. Linked quote
        // ids are sorted before comparing, so their order in the request does not matter.
        if (request.Snapshot != g.Snapshot || request.Document is null || request.Document.Lines is null ||
            request.Document.Id == Guid.Empty || request.Document.CustomerId != g.CustomerId || request.Document.ReceivedMinor != 0 ||
            request.QuoteId != main.Quote?.Id || request.LinkedQuoteIds is null ||
            !request.LinkedQuoteIds.Order().SequenceEqual(ComponentQuotes(g)))
            throw ChainChanged();
        SalesCancellationRules.Reason(request.Reason);
        var issued = IssueDate(request.Document.Issue);
        foreach (var recap in g.Recaps)
        {
            // A grouped invoice with no pricing mode counts as "ht". It must match the current
            // document pricing mode.
            var mode = recap.Sale.PricingMode ?? "ht";
            if (mode != DocMode(await DocPricingAsync(tx, ct))) throw ChainRefused("Le mode de prix HT/TTC a changé depuis une facture regroupée.", "تغير نمط السعر خارج الرسم أو بالرسم منذ فاتورة مجمعة.");
            var fiscal = await FiscalContextAsync(tx, recap.Sale.PostedAt, null, ct);
            var current = await FiscalContextAsync(tx, issued, null, ct);
            // The stamp context at the invoice's posting time and at the new issue date are
            // compared by hash. Any difference refuses the chain.
            if (ChainHash(fiscal.Stamp) != ChainHash(current.Stamp)) throw ChainRefused("Le barème du timbre a changé depuis une facture regroupée.", "تغير سلم الطابع منذ فاتورة مجمعة.");
        }
        // Only an Invoice chain gets per-order line edits, keyed by order id. Every other kind
        // leaves this null.
        var edits = g.Kind == "Invoice" ? await RecapLineScopesAsync(tx, scope, g, request, ct) : null;
        var plans = new List<RecapScopePlan>();
        foreach (var item in g.Orders)
        {
            // The main order takes the request's own kind and lines, except in an Invoice chain.
            // There every order, the main one included, is handled as a plain "Order".
            var main2 = item.Order.Id == main.Order.Id && g.Kind != "Invoice";
            IReadOnlyList<BasketLine> lines; IReadOnlyList<ChainDeliveryPlan>? deliveries = null;
            if (edits is not null) { var edit = edits[item.Order.Id]; lines = edit.Lines; deliveries = edit.Deliveries; }
            else if (main2) lines = request.Document.Lines;
            else
            {
                var backups = new List<BasketLine>();
                // Other orders keep their current lines, rebuilt one at a time at their existing
                // quantity.
                foreach (var l in item.Order.Lines) { var backup = backups; backup.Add(await ChainBasketAsync(tx, l, l.QuantityMilli, ct)); }
                lines = backups;
            }
            var chainKind = main2 ? g.Kind : "Order";
            var sourceId = main2 ? g.SourceId : item.Order.Id;
            // Each order gets its own document id derived from the request id. Only the main scope
            // keeps the reference, the payment mode and the issue number.
            var nested = request.Document with
            {
                Id = ChainScopeId(request.Document.Id, item.Order.Id),
                Kind = chainKind,
                Lines = lines,
                Reference = main2 ? request.Document.Reference : null,
                PaymentMode = main2 ? request.Document.PaymentMode : null,
                Issue = main2 ? request.Document.Issue : request.Document.Issue is null ? null : request.Document.Issue with { Number = null }
            };
            // The main scope reloads its graph for its own kind and source. Other orders reuse the
            // graph item already loaded.
            var child = main2 ? await ChainGraphAsync(tx, scope, chainKind, sourceId, ct, true) : item;
            var nestedEdit = new SalesChainEdit(
                chainKind,
                sourceId,
                child.Snapshot,
                item.Quote?.Id,
                nested,
                request.Reason,
                main2 && g.Kind == "Quote" ? request.ValidUntil : null,
                null,
                null,
                null,
                deliveries);
            // An order left with no lines is planned as closed (flag true). Otherwise it gets a
            // normal chain plan. Either way, the plan's hash is copied back into the nested edit.
            if (lines.Count == 0)
            {
                var closed = await ClosedRecapScopePlanAsync(tx, child, nestedEdit, ct);
                plans.Add(new RecapScopePlan(child, nestedEdit with { PlanHash = closed.PlanHash }, closed, true));
            }
            else
            {
                var chained = await ChainPlanAsync(tx, scope, child, nestedEdit, ct);
                plans.Add(new RecapScopePlan(child, nestedEdit with { PlanHash = chained.PlanHash }, chained, false));
            }
        }
        var changes = plans.SelectMany(s => s.Plan.Changes).ToList();
        var edited = new HashSet<Guid>();
        foreach (var recap in g.Recaps)
        {
            // Delivery ids from earlier grouped invoices are gathered in edited and passed to each
            // later RecapPlannedLines call.
            var lines = RecapPlannedLines(g, plans, recap.Info, edited);
            var net = lines.Sum(l => l.TotalMinor);
            var paid = (await tx.PaymentsAsync(recap.Sale.Id, ct)).Sum(p => p.AmountMinor);
            // Payments are split against the new net total. Example: paid 1200 with net 1000 gives
            // 1000 reallocated and 200 credit. Paid 500 with net 1000 gives 500 reallocated and 0
            // credit.
            changes.Add(new ChainDocumentChange("Invoice", recap.Sale.Id, recap.Sale.Number, recap.Sale.Totals.TotalMinor, net, paid, Math.Min(paid, net), Math.Max(0, paid - net)));
            foreach (var delivery in recap.Info.Deliveries) edited.Add(delivery.DeliveryId);
        }
        var correctionDay = CashDayRules.Day(issued);
        // Only posted grouped invoices whose cash day differs from the issue day are recorded as
        // periods.
        var recapPeriods = g.Recaps.Where(r => r.Sale.Status == "Posted" && CashDayRules.Day(r.Sale.PostedAt) != correctionDay).Select(r => new ChainRecapPeriod(r.Sale.Id, r.Sale.Number, CashDayRules.BusinessDate(r.Sale.PostedAt), r.Sale.Totals.TotalMinor)).ToArray();
        // OverrideCreditLimit is forced to false, so that flag never changes the hash.
        var identity = new { g.Snapshot, Document = request.Document with { OverrideCreditLimit = false }, request.SourceLineEdits, request.ValidUntil, request.Reason, Plans = plans.Select(p => p.Plan.PlanHash).ToArray(), Changes = changes, RecapPeriods = recapPeriods };
        var hash = ChainHash(identity);
        // This needs at least one order in the graph. Order lines and pricing mode come from the
        // first plan only.
        var first = plans[0].Plan;
        var pricedLines = plans.SelectMany(p => p.Plan.PricedOrderLines).ToArray();
        var rates = TaxSummary.Rates(pricedLines);
        var plan = new SalesChainPlan(
            g.Snapshot,
            hash,
            first.OrderLines,
            plans.SelectMany(p => p.Plan.Deliveries).ToArray(),
            changes,
            changes.Sum(c => c.PaidMinor), changes.Sum(c => c.ReallocatedMinor), changes.Sum(c => c.CreditMinor),
            plans.Sum(p => p.Plan.OrderedBeforeMilli), plans.Sum(p => p.Plan.OrderedAfterMilli),
            plans.Sum(p => p.Plan.DeliveredBeforeMilli), plans.Sum(p => p.Plan.DeliveredAfterMilli),
            pricedLines,
            new QuoteTotals(plans.Sum(p => p.Plan.OrderTotals.NetMinor), plans.Sum(p => p.Plan.OrderTotals.TaxMinor), plans.Sum(p => p.Plan.OrderTotals.TotalMinor), rates),
            first.PricingMode, RecapPeriods: null,
            ContainerAllocations: null);
        // Container allocations are merged from all plans, with a null list counted as empty.
        return new RecapChainBuild(g, plans, plan with { RecapPeriods = recapPeriods, ContainerAllocations = plans.SelectMany(p => p.Plan.ContainerAllocations ?? Array.Empty<ContainerMovement>()).ToArray() });
    }
}
