/*
 * Builds a back-office ticket view of a sale from its payments, customer credits, returns and
 * refunds, all read through the given unit of work. Payment totals feed the voucher rules to label
 * how the sale was paid, and reversed returns are dropped before returned quantities and return
 * identities are worked out.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    internal static async Task<BoTicket> TicketReturnAsync(
        IUnitOfWork tx, Core.Sale sale, CancellationToken ct)
    {
        IReadOnlyList<Core.Payment> payments = await tx.PaymentsAsync(sale.Id, ct);
        // Only positive payments that are neither reversals nor later receipts count; for example,
        // Cash 500 plus Voucher 300 gives 800.
        long settled = payments
            .Where(p => p.AmountMinor > 0 && !p.SettlementReversal
                && !p.SettlementLaterReceipt
                && p.Kind is "Cash" or "Transfer" or "Cheque" or "Voucher" or "Advance" or "CreditTransfer")
            .Sum(p => p.AmountMinor);
        // Voucher and Advance are left out here, so this is the kind of the largest direct
        // payment, or null if there is none.
        string? direct = payments
            .Where(p => p.AmountMinor > 0 && !p.SettlementReversal
                && !p.SettlementLaterReceipt
                && p.Kind is "Cash" or "Transfer" or "Cheque" or "CreditTransfer")
            .OrderByDescending(p => p.AmountMinor)
            .FirstOrDefault()?.Kind;
        string salePay = Core.VoucherRules.SalePay(settled, sale.Totals.TotalMinor, direct, sale.VoucherMinor);
        IReadOnlyList<Core.CustomerCredit> credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
        // Keys are distinct product ids, so several lines for one product share a single summed
        // total.
        var creditedByLine = sale.Lines.Select(l => l.ProductId).Distinct().ToDictionary(
            id => id,
            id => credits.SelectMany(c => c.Lines).Where(l => l.ProductId == id).Sum(l => l.QuantityMilli));
        IReadOnlyList<Core.PosReturn> allReturns = await tx.PosReturnsAsync(sale.Id, ct);
        IReadOnlyList<Core.PosReturnReversal> reversals = await tx.PosReturnReversalsAsync(sale.Id, ct);
        // With no reversals, the rule call is skipped and every return stays active.
        IReadOnlyList<Core.PosReturn> activeReturns = reversals.Count == 0
            ? allReturns
            : Core.PosReturnReversalRules.Active(sale, allReturns, reversals);
        var returnedByLine = sale.Lines.Select(l => l.ProductId).Distinct().ToDictionary(
            id => id,
            id => activeReturns.SelectMany(r => r.Lines).Where(l => l.ProductId == id).Sum(l => l.QuantityMilli));
        // The paid total sums every payment, including negatives and reversals, unlike the settled
        // total.
        return new BoTicket(sale, salePay, credits.Sum(c => c.TotalMinor),
            creditedByLine, returnedByLine, payments.Sum(p => p.AmountMinor),
            Core.VoucherRules.CashRefundable(payments,
                await tx.CustomerRefundsAsync(sale.Id, ct)))
        {
            ReturnIdentities = await TicketReturnIdentityOptionsAsync(
                tx, sale, activeReturns, ct),
        };
    }
}
