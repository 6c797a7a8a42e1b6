using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// The Wholesale bundle: per-customer credit ceilings, the customer's due balance with an aging summary,
/// the cash desk's layout, and its last-sale recall.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>One customer's position on the wholesale desk: the ceiling, the due balance with its aging,
    /// and the last sale's lines. The last sale is visible to any session that may open a sale; ceiling,
    /// balance and aging need the credit-read right.</summary>
    public async Task<WholesaleCustomer> WholesaleCustomerAsync(Scope scope, Guid customerId, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleCreate);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (await tx.CustomerAsync(customerId, ct) is null) throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        var credit = await tx.CreditLimitAsync(customerId, ct);
        var rows = new List<Receivable>();
        Sale? last = null;
        foreach (var summary in await tx.CustomerSalesAsync(customerId, ct))
        {
            var sale = await tx.SaleAsync(summary.Id, false, ct);
            // The latest non-cancelled sale becomes the recall, though cancelled sales still enter
            // the receivable rows.
            if (sale.Status != nameof(SaleStatus.Cancelled) && (last is null || sale.PostedAt > last.PostedAt)) last = sale;
            var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
            var credited = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
            rows.Add(new Receivable(sale.Id, sale.Number, sale.Totals.TotalMinor, paid,
                CustomerCreditRules.Due(sale, paid, credited), sale.Status, credited, 0, sale.PostedAt));
        }
        var record = last is null ? null : new LastSale(last.Id, last.Number, last.PostedAt,
            last.Lines.Select(l => new LastSaleLine(l.ProductId, l.QuantityMilli, l.TariffName, l.Reference, l.Name)).ToArray());
        // Without the credit-read right, the ceiling, balance and aging are blanked, while the
        // last sale and the version are still returned.
        if (!scope.Can(Permission.CustomerCreditRead))
            return new WholesaleCustomer(customerId, null, 0, new AgingBuckets(0, 0, 0, 0), [], record, credit?.Version ?? 0);
        // Only sales with a positive due reach the aging and the open list, but the total sums
        // every row, so a negative due lowers it.
        var open = rows.Where(r => r.DueMinor > 0).OrderBy(r => r.PostedAt).ToArray(); // oldest due first
        return new WholesaleCustomer(customerId, credit?.LimitMinor, rows.Sum(r => r.DueMinor),
            WholesaleRules.Aging(open, _timeProvider.GetUtcNow()), open, record, credit?.Version ?? 0);
    }

    /// <summary>Set or clear a customer's credit ceiling. Optimistic on the row's version, under the
    /// receivables lock so a ceiling can't slip between a sale's check and its insert. A ceiling below
    /// the current due is accepted.</summary>
    public Task<CreditLimit> SetCreditLimitAsync(Scope scope, Guid commandId, SetCreditLimit request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.CustomerCreditSet, commandId, "customer.credit-limit", request, async tx =>
        {
            if (!await tx.WholesaleReadyAsync(ct))
                throw new RuleException("MODULE_NOT_INSTALLED", "Plafonds de crédit non installés sur ce serveur. / أسقف الدين غير مثبتة على هذا الخادم.", 409);
            // The walk-in customer cannot be given a ceiling.
            if (WalkInRules.Is(await tx.CustomerAsync(request.CustomerId, ct) ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404)))
                throw WalkInRules.ReadOnly();
            // This is the same per-customer lock a sale takes, so the ceiling cannot change
            // between a sale's check and its insert.
            await tx.LockAsync("customer-receivables:" + request.CustomerId, ct);
            var current = await tx.CreditLimitAsync(request.CustomerId, ct);
            var next = new CreditLimit(request.CustomerId, WholesaleRules.Limit(request.LimitMinor), (current?.Version ?? 0) + 1, _timeProvider.GetUtcNow(), scope.UserId);
            // The save is conditioned on the version that was read. The first ceiling for a
            // customer is saved against version 0 and becomes version 1.
            await tx.SaveCreditLimitAsync(next, current?.Version ?? 0, ct);
            return (next, request.CustomerId);
        }, ct);

    /// <summary>The cash desk's layout target: the poste's own override when it has one, else the store
    /// default, else the activity's default layout; the layouts in use ride along.</summary>
    public async Task<PosLayoutView> PosLayoutAsync(Scope scope, string poste, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleCreate);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var activity = CaisseRules.DefaultLayout((await tx.ModuleSettingsAsync(ct)).Activity);
        var saved = (await tx.PosLayoutsAsync(ct)).ToDictionary(x => x.Key, x => WholesaleRules.Read(x.Value));
        // The store default is kept under the key "*".
        var store = saved.TryGetValue("*", out var d) ? d : activity;
        // An empty poste always takes the store default.
        var layout = poste.Length > 0 && saved.TryGetValue(poste, out var own) ? own : store;
        // The two classic layouts, the defaults and every saved layout are offered; any other
        // layout is filtered out.
        var keep = new HashSet<string>(new[] { "classique", "classique-gros", activity, store, layout }.Concat(saved.Values));
        return new PosLayoutView(poste, layout, store, WholesaleRules.Layouts.Where(l => keep.Contains(l.Key)).ToArray());
    }
}
