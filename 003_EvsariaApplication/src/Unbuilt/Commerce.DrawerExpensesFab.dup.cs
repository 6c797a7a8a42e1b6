// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.DrawerExpensesFab.cs (built copy: RecapChainGraphAsync in Commerce.RecapChainGraph.cs):19
    /// <summary>La chaîne complète d’un document d’avant-vente : le devis, les commandes générées (scopes distincts) et la facture de recap.</summary>
    private async Task<RecapChainGraph> RecapChainGraphAsync(IUnitOfWork tx, Scope scope, string kind, Guid id, CancellationToken ct)
    {
        // The hub is the id the rest of the chain is read from, used below as the quote id. A
        // quote id is used as is, an order id resolves to that order's Id, and any other kind is
        // first checked by DeliveryRules and then taken from the delivery's CustomerOrderId.
        Guid hub;
        if (kind == "Quote")
        {
            hub = id;
        }
        else if (kind == "Order")
        {
            hub = (await OrderAsync(tx, id, ct, locked: false, scope: scope)).Id;
        }
        else
        {
            DeliveryRules.Validate(kind);
            hub = (await DeliveryAsync(tx, id, ct, locked: false, scope: scope)).CustomerOrderId;
        }
        // A missing quote throws QUOTE_NOT_FOUND before any order is read.
        CustomerQuote quote = await tx.QuoteByIdAsync(hub, ct) ?? throw CommerceFail.E("QUOTE_NOT_FOUND", "Devis introuvable");
        IReadOnlyList<CustomerOrder> all = await tx.OrdersByQuoteAsync(hub, ct);
        // When no order is linked to the quote, one order is loaded under a chain scope built from
        // scope.Id and the hub, with quoteId set, so this path always yields at least one order.
        IReadOnlyList<CustomerOrder> orders = all.Count > 0 ? all : [await OrderAsync(tx, hub, ct, locked: false, scope: ChainScopeId(scope.Id, hub), quoteId: quote.Id)];
        List<ChainGraph> graphs = [];
        foreach (CustomerOrder order in orders)
        {
            // Each ChainGraph bundles one order with its deliveries, delivery invoices and
            // invoices, all read through the same unit of work.
            graphs.Add(new(order, await tx.DeliveriesByOrderAsync(order.Id, ct), await tx.DeliveryInvoicesOfOrderAsync(order.Id, ct), await tx.InvoicesByOrderAsync(order.Id, ct)));
        }
        IReadOnlyList<RecapInfo> recaps = await tx.RecapsOfQuoteAsync(quote.Id, ct);
        IReadOnlyList<Sale> invoices = await tx.SalesByQuoteAsync(quote.Id, ct);
        List<RecapChainInvoice> chain = [];
        foreach (Sale invoice in invoices)
        {
            // Single requires exactly one recap info per invoice and exactly one RecapOp per
            // invoice kind; none or several throws InvalidOperationException.
            RecapInfo info = recaps.Single(r => r.InvoiceId == invoice.Id);
            RecapOp closed = RecapRules.All.Single(o => o.Kind == invoice.Kind);
            IReadOnlyList<CustomerePayment> payments = await tx.CustomerePaymentsBySaleAsync(invoice, ct);
            // Only a deposit invoice takes an advance, its first payment; every other kind gets
            // null.
            CustomerePayment? advance = invoice.Kind == RecapRules.DepositKind ? payments.FirstOrDefault() : null;
            // The fourth value flips the rest by the closing op's sign: Sign 1 with RestMinor 500
            // gives -500. For a deposit the fifth value is its negated applied total, otherwise
            // RestMinor. Deposits are also passed the chain list being built, holding the invoices
            // added before them; other kinds get an empty list.
            chain.Add(new(invoice, info, payments, closed.Sign * -invoice.RestMinor, invoice.Kind == RecapRules.DepositKind ? -RecapRules.AppliedTotal(invoice) : advance is { } a ? -a.AmountMinor : invoice.RestMinor, invoice.Kind == RecapRules.DepositKind ? chain : []));
        }
        return new(kind, id, quote, graphs, chain);
    }

    // from Commerce.DrawerExpensesFab.cs (recap chain build on another model; built copy: RecapChainAsync in Commerce.RecapChainBuild.cs):49
    private async Task<RecapChainBuild> BuildRecapChainAsync(IUnitOfWork tx, Scope scope, RecapChainGraph g, SalesChainEdit request, CancellationToken ct)
    {
        DateOnly today = CashDayRules.Day(clock.GetUtcNow());
        ChainGraph main = MainRecapScope(g);
        // An edited quote keeps the stored Id, Number and CreatedOn, so only its other fields can
        // change.
        CustomerQuote quote = request.Quote is null ? main.Quote! : request.Quote with { Id = main.Quote!.Id, Number = main.Quote.Number, CreatedOn = main.Quote.CreatedOn };
        // If the edited quote's expiry measure at today exceeds the stored quote's measure at its
        // creation date, QUOTE_EXPIRY_NOT_EXTENDABLE is thrown.
        if (quote.Expired(today) > quote.Expired(main.Quote!.CreatedOn)) throw CommerceFail.E("QUOTE_EXPIRY_NOT_EXTENDABLE", "Prolongation du prix non autorisée");
        // An order must be kept if it has a delivery that is not cancelled or a paid invoice. Each
        // such order needs a request entry whose Existing matches its id, or
        // DELIVERY_SCOPE_RETAINED is thrown.
        IReadOnlyList<CustomerOrder> retained = [.. g.Orders.Where(o => o.Deliveries.Any(d => d.Status != "Cancelled") || o.Invoices.Any(s => s.Status == OrderRules.Paid)).Select(o => request.Orders.FirstOrDefault(x => x.Existing == o.Order.Id) ?? throw CommerceFail.E("DELIVERY_SCOPE_RETAINED", "Toutes les commandes avec ventilation ou réglement sont nécessaires"))];
        // Two kept orders that resolve to the same request entry are rejected.
        if (retained.Select(x => x.Existing).Distinct().Count() != retained.Count) throw CommerceFail.E("ORDER_RETAINED_DUPLICATE", "1 commande à l’origine par scope");
        // Single inside ToDictionary makes a second delivery recap for the same RecapId throw.
        Dictionary<Guid, DeliveryRecap> movements = request.Deliveries.GroupBy(m => m.RecapId).ToDictionary(x => x.Key, x => x.Single());
        InvoiceMovement[][] components = new InvoiceMovement[g.Recaps.Count][];
        for (int i = 0; i < g.Recaps.Count; i++)
        {
            RecapChainInvoice item = g.Recaps[i];
            // The indexer throws KeyNotFoundException if the request has no entry for this
            // invoice.
            DeliveryRecap mine = movements[item.Sale.Id];
            // The indexes are sorted, so taken[0] is the lowest. An empty selection fails on the
            // next line.
            int[] taken = mine.SourceLines.OrderBy(x => x).ToArray();
            SaleLine firstTaken = item.Sale.Lines[taken[0]];
            // Exactly one recorded movement must have indexes equal to the sorted selection.
            InvoiceMovement hit = item.Info.Movements.Single(m => m.Indexes.Select(ix => item.Sale.Lines[ix].ProductId).Distinct().Order().SequenceEqual(taken.Select(ix => firstTaken.ProductId).Distinct().Order()) && m.Indexes.SequenceEqual(taken.OrderBy(ix => ix)));
            // Components are the movements whose group key is a child of the matched key. For key
            // "A", "A:1" and "A:2" are kept and "AB:1" is not; the ordinal comparison avoids
            // culture rules.
            components[i] = RecapRules.Movements(item.Sale).Where(o => o.LogicalLine.GroupKey.StartsWith(hit.LogicalLine.GroupKey + ":", StringComparison.Ordinal)).ToArray();
        }
        // Par commande : ce qui reste en attente plus ce qui est rattaché à un des recaps + intersection exacte avec les quantités réellement prises.
        foreach (var orderGroup in g.Recaps.Zip(components).SelectMany(c => c.Second.Select(o => new { Order = c.First.Sale.CustomerOrderId, Taken = new DocumentGroupUnit(o.Line, o.Quantity) })).GroupBy(x => x.Order))
        {
            CustomerOrder order = g.Orders.Single(o => o.Order.Id == orderGroup.Key).Order;
            // Expected is the order's sale groups minus the groups the recaps took, matched with
            // DocumentGroupUnitComparer.
            DocumentGroupUnit[] expected = (await tx.SaleGroupsByOrderAsync(order.Id, ct)).Except(orderGroup.Select(x => x.Taken), DocumentGroupUnitComparer.Instance).ToArray();
            // What is left must equal, in the same order, what RecapRules.Complete yields for the
            // order.
            if (!expected.SequenceEqual(RecapRules.Complete(order.Sale, order.Documents, order.Groups), DocumentGroupUnitComparer.Instance)) throw CommerceFail.E("TAKEN_GROUPS_MISMATCH", "Les éléments facturés ne correspondent pas aux groupes réellement pris");
            // Quantities are summed per taken group. The checked addition throws OverflowException
            // instead of wrapping.
            Dictionary<DocumentGroupUnit, long> plan = orderGroup.GroupBy(x => x.Taken, DocumentGroupUnitComparer.Instance).ToDictionary(x => x.Key, x => x.Aggregate(0L, (s, v) => checked(s + v.Taken.Quantity)), DocumentGroupUnitComparer.Instance);
            // The check fails if any group total is zero or less, if a taken group is not in
            // expected, or if the totals passed through Sequence differ from the order's group
            // line quantities in order.
            if (orderGroup.Any(x => plan[x.Taken] <= 0) || plan.Keys.Any(size => !expected.Contains(size, DocumentGroupUnitComparer.Instance)) || !plan.Select(x => x.Value).Sequence().SequenceEqual(order.Groups.Select(x => x.Logical.Line.Quantity))) throw CommerceFail.E("TAKEN_GROUPS_INVALID", "Chaque élément pris doit rester entier et complet en une fois");
        }
        // Pre-sale stock is computed only when the snapshot has no quote document and some
        // delivery has no CommandeId; otherwise it stays null.
        string? preSaleStock = !g.Snapshot.Documents.OfType<CustomerQuote>().Any() && g.Orders.SelectMany(o => o.Deliveries).Any(d => d.CommandeId is null)
            ? SaleRules.PlanAndAllocate(main.Quote!.Sale, g.Recaps.Select(r => r.Sale), await tx.AllPricingRulesAsync(ct))?.Stock
            : null;
        // Each consumed invoice is priced again from its own lines and settlement. Any difference
        // from the stored invoice throws CONSUMED_TOTALS_MISMATCH.
        for (int ii = 0; ii < g.Recaps.Count; ii++)
        {
            RecapChainInvoice item = g.Recaps[ii];
            Sale consumed = item.Sale;
            if (recomputed(new SaleIssueRequest(null, consumed.Lines.Select(l => new CartLineRequest(l.ProductId, l.Quantity, l.PriceKind, l.CustomUnitPriceMinor, l.ProvidedTariffName, l.DiscountBps)).ToArray(), consumed.Settlement.Method, consumed.Settlement.PaidMinor, consumed.Settlement.AccountId, consumed.Customerer.CustomereceiverId, consumed.SaleDate, consumed.SalesAgentId, consumed.Comment, consumed.DiscountNeedsAdmin)) != consumed) throw CommerceFail.E("CONSUMED_TOTALS_MISMATCH", "Une facture déjà validée ne peut pas changer de montants : utilisez un avoir.");
        }
        // Backfill applies only when the graph was built from a quote.
        bool backfill = g.Kind == "Quote";
        // The recompute prices against the main quote's sale with customer kind 0 when no receiver
        // id is given and 1 otherwise, capped by request.MaxDiscountPercent.
        Sale? recomputed(SaleIssueRequest x) => SaleRules.Recompute(main.Quote!.Sale with { Customerer = new() { Kind = x.CustomereceiverId is null ? 0 : 1, CustomereceiverId = x.CustomereceiverId } }, x, request.MaxDiscountPercent);
        Snapshot s = g.Snapshot;
        for (int it = 0; it < g.Recaps.Count; it++)
        {
            RecapChainInvoice item = g.Recaps[it];
            if (backfill)
            {
                // The quote and each new order (Existing null) take the current invoice's
                // customer, while existing orders keep theirs. The matching sale is priced again,
                // and a null result throws TOTALS_RECOMPUTE_FAILED.
                s = s with { Quotes = [s.Quotes[0] with { Sale = main.Quote!.Sale with { Customerer = new() { Kind = item.Sale.Customerer.Kind, CustomereceiverId = item.Sale.Customerer.CustomereceiverId } } }], Orders = [.. s.Orders.Select((order, oi) => order with { Sale = g.Orders[oi].Order.Sale with { Customerer = new() { Kind = order.Existing is null ? item.Sale.Customerer.Kind : g.Orders[oi].Order.Sale.Customerer.Kind, CustomereceiverId = order.Existing is null ? item.Sale.Customerer.CustomereceiverId : g.Orders[oi].Order.Sale.Customerer.CustomereceiverId } } })], Sales = [.. s.Sales.Select(x => x == item.Sale ? recomputed(new(null, [new(x.ProductId, x.Weighed?.Quantity ?? x.Quantity, x.PriceKind, x.CustomUnitPriceMinor, x.ProvidedTariffName, x.DiscountBps)], x.Settlement.Method, x.Settlement.PaidMinor, x.Settlement.AccountId, x.Customerer.CustomereceiverId, x.SaleDate, x.SalesAgentId, x.Comment, x.DiscountNeedsAdmin)) ?? throw CommerceFail.E("TOTALS_RECOMPUTE_FAILED", "Totaux non recalculables") : x)] };
            }
            else
            {
                // A deposit is reset to an empty settlement that keeps its Indexes and has no
                // movements; other kinds go through RECAP.Recompute.
                s = s with { Sales = [.. s.Sales.Select(x => x == item.Sale ? (item.Sale.Kind == RecapRules.DepositKind ? item.Sale with { Settlement = Settlement.Empty with { Indexes = item.Sale.Settlement.Indexes }, Movements = [] } : Evsaria.Core.RECAP.Recompute(item.Sale)) : x)] };
                // Each line folds in the components with the same product, unit, price, tax and
                // discount. It keeps its identity and tariff fields but takes quantity and amount
                // from the last match; a line with no match is unchanged.
                SaleLine[] line = item.Sale.Lines.Select(l => components[it].Where(m => m.Line.ProductId == l.ProductId && m.Line.Unit == l.Unit && m.Line.PriceMinor == l.PriceMinor && m.Line.TaxBps == l.TaxBps && m.Line.TaxCode == l.TaxCode && m.Line.DiscountBps == l.DiscountBps).Select(m => m.Line with { Quantity = m.Quantity, AmountMinor = RecapRules.AmountOf(m.Line.Unit, m.Quantity, m.Line.PriceMinor) }).Aggregate(l, (a, m) => m with { ProductId = a.ProductId, Unit = a.Unit, PriceMinor = a.PriceMinor, TaxBps = a.TaxBps, TaxCode = a.TaxCode, DiscountBps = a.DiscountBps, TariffName = a.TariffName, Replaces = a.Replaces, ChainScopeKey = l.ChainScopeKey, LogicalLine = l.LogicalLine with { Line = m, Reason = a.LogicalLine.Reason }, ManualTariffName = a.ManualTariffName, SystemTariffName = a.SystemTariffName, DefaultTariffName = a.DefaultTariffName, FromSystemTariff = a.FromSystemTariff, FromTariffRule = a.FromTariffRule, RuleDestination = a.RuleDestination, Promotion = a.Promotion })).ToArray();
                s = s with { Sales = [.. s.Sales.Select((x, i) => x == item.Sale ? Evsaria.Core.RECAP.Recompute(item.Sale with { Lines = line, Movements = RecapRules.Movements(item.Sale) with { AmountMinor = RecapRules.Movements(item.Sale).AmountMinor } }) ?? throw CommerceFail.E("TOTALS_RECOMPUTE_FAILED", "Totaux non recalculables") : x)] };
            }
            // Both branches end with one more recompute of the matching sale, and a null result
            // throws TOTALS_RECOMPUTE_FAILED.
            s = s with { Sales = [.. s.Sales.Select((x, i) => x == item.Sale ? Evsaria.Core.RECAP.Recompute(x) ?? throw CommerceFail.E("TOTALS_RECOMPUTE_FAILED", "Totaux non recalculables") : x)] };
        }
        // There is one plan per recap, in the order of g.Recaps.
        ComponentPlan[] plans = [.. g.Recaps.Select((v, ii) => new ComponentPlan(v.Sale, components[ii], null, false))];
        // The flag is set when any order is new, or any order or recap sale needs admin discount
        // approval or has a gift mode other than None.
        return new(quote, main.Quote!.Snapshot["quote"]!.Deserialize<QuoteState>(Wire.Json)!.Status, [.. g.Recaps.Select(v => v.Sale)], s, request.MaxDiscountPercent, [.. retained], [.. request.Deliveries], plans, request.Orders.Except(retained).ToArray(), request.NewOrders, g.Orders.Any(o => o.Existing is null) || g.Orders.Select(o => o.Order.Sale).Concat(g.Recaps.Select(r => r.Sale)).Any(x => x.DiscountNeedsAdmin || x.GiftMode != RecapRules.None), preSaleStock);
    }
}
