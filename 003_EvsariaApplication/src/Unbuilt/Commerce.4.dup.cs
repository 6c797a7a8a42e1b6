// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it (missing: BoTicketOfAsync):52
    public async Task<BoTicket> BoTicketAsync(Scope scope, string number, CancellationToken ct = default)
    {
        scope.Demand(Permission.AgendaRead); scope.Demand(Permission.CaisseRead);
        var normalized = Rules.Normalize(Rules.Text(number, "Numéro de ticket", 80));
        await using var tx = await coj.BeginReadAsync(scope, ct);
        var sale = (await tx.PosSalesAsync(normalized, ct)).FirstOrDefault()
            ?? throw new RuleException("TICKET_NOT_FOUND", "Ticket introuvable. / التذكرة غير موجودة.", 404);
        return await BoTicketOfAsync(tx, sale, ct);
    }

    // from dead code: nothing calls it (calls 'status' as a method; BoReturnsData built nowhere):12
    public async Task<BoReturnsData> BoReturnsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.AgendaRead); scope.Demand(Permission.CaisseRead);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        var now = cok.GetUtcNow();
        // The window ends a day ahead of now so credits stamped slightly ahead of this clock are
        // still listed.
        var credits = await tx.BoCreditsAsync(now.AddDays(-120), now.AddDays(1), ct);
        var avoirs = new System.Collections.Generic.List<BoAvoir>();
        foreach (var group in credits.GroupBy(r => r.Credit.SaleId))
        {
            var sale = await tx.SaleAsync(group.Key, false, ct);
            if (sale is null) continue;
            var payments = await tx.PaymentsAsync(sale.Id, ct);
            var paid = payments.Sum(p => p.AmountMinor);
            var active = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
            var refunds = await tx.CustomerRefundsAsync(sale.Id, ct);
            // Voucher refunds are left out of the refunded total; only money returned by other
            // methods counts.
            var refunded = refunds.Where(r => r.Method != "Voucher").Sum(r => r.AmountMinor);
            var refundable = CustomerCreditRules.Refundable(sale, paid, active.Sum(c => c.TotalMinor));
            var (status, balances) = (BoCaisseRules.Statuses(active, refundable, refunded),
                VoucherRules.Balances(active, sale.Status == "Posted" ? refundable : 0, refunds));
            // Payments are read a second time here and this later list feeds the cash ceiling.
            payments = await tx.PaymentsAsync(sale.Id, ct);
            var cashCap = VoucherRules.CashRefundable(payments, refunds);
            // Credits whose reference matches a return number are flagged as tied to a stock
            // return; the match ignores case.
            var used = (await tx.PosReturnsAsync(sale.Id, ct)).Select(r => r.Number).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            foreach (var (credit, number, customer) in group)
                avoirs.Add(new BoAvoir(credit.Id, credit.Number, credit.At, sale.Id, number, sale.CustomerId,
                    customer, credit.Reason, used.Contains(credit.Reference), credit.TotalMinor, status(credit.Id),
                    credit.Lines, refundable, refunded, balances.GetValueOrDefault(credit.Id), cashCap));
        }
        var sales30 = await tx.BoSalesTotalAsync(now.AddDays(-30), now.AddDays(1), ct);
        var tickets = (await tx.PosSalesAsync(null, ct)).Where(s => s.Status == "Posted")
            .Take(25).Select(s => new BoTicketRef(s.Id, s.Number, s.Totals.TotalMinor, s.PostedAt, s.CustomerName)).ToArray();
        return new BoReturnsData(avoirs.OrderBy(a => a.At).ToArray(), sales30, tickets);
    }
}
