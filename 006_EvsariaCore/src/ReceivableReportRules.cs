/*
 * Turns sales with their schedule balances into debt invoices and groups them per customer into a
 * receivable report with totals. Invoice checks that the sale and the balance match. Build rejects
 * duplicates, drops invoices with nothing due, sorts invoices and customers, and sums amounts
 * through Sum. Sum, like Validate, requires non-negative parts that add up to the amount due.
 * Inconsistencies throw RuleException with status 409, while overflowing checked sums throw
 * OverflowException.
 */
namespace Evsaria.Core;

public sealed record CustomerDebt(
    Customer Customer,
    IReadOnlyList<DebtInvoice> Invoices,
    DebtAmounts Amounts);

public sealed record ReceivableReport(
    DateOnly EvaluationOn,
    IReadOnlyList<CustomerDebt> Customers,
    DebtAmounts Amounts,
    int InvoiceCount);

public static class ReceivableReportRules
{
    public static DebtInvoice Invoice(Sale sale, CustomerScheduleBalance balance)
    {
        // Rejects a balance whose id or status differs from the sale's, and any sale without a
        // customer.
        if (sale.Id != balance.SaleId || sale.Status != balance.SaleStatus ||
            sale.CustomerId is null)
            throw new RuleException("INVALID_RECEIVABLE_REPORT",
                "Facture et solde incohérents. / الفاتورة والرصيد غير متناسقين.", 409);
        var amounts = new DebtAmounts(balance.DueMinor, balance.OverdueMinor,
            balance.DueTodayMinor, balance.FutureMinor, balance.UnscheduledMinor);
        Validate(amounts);
        // The next due date is the earliest among instalments still owing; Min over nullable dates
        // yields null when none remain.
        return new DebtInvoice(sale.Id, sale.Number, sale.PostedAt, amounts,
            balance.Instalments.Where(i => i.DueMinor > 0).Select(i => (DateOnly?)i.DueOn).Min());
    }

    public static ReceivableReport Build(
        DateOnly day,
        IEnumerable<(Customer Customer, IReadOnlyList<DebtInvoice> Invoices)> accounts)
    {
        var customers = new List<CustomerDebt>();
        var seenCustomers = new HashSet<Guid>();
        var seenInvoices = new HashSet<Guid>();
        foreach (var (customer, raw) in accounts)
        {
            // Duplicate checks run before the zero-due filter, so a repeated customer or invoice
            // fails even when nothing is due on it.
            if (!seenCustomers.Add(customer.Id))
                throw new RuleException("INVALID_RECEIVABLE_REPORT", "Client en double. / زبون مكرر.", 409);
            foreach (var invoice in raw)
            {
                if (!seenInvoices.Add(invoice.SaleId))
                    throw new RuleException("INVALID_RECEIVABLE_REPORT",
                        "Facture en double. / فاتورة مكررة.", 409);
                Validate(invoice.Amounts);
            }

            // Most overdue comes first, then the nearest next due date with missing dates last,
            // then posting time, then id so that ties sort deterministically.
            var invoices = raw.Where(i => i.Amounts.DueMinor > 0)
                .OrderByDescending(i => i.Amounts.OverdueMinor)
                .ThenBy(i => i.NextDueOn ?? DateOnly.MaxValue)
                .ThenBy(i => i.PostedAt)
                .ThenBy(i => i.SaleId).ToArray();
            if (invoices.Length > 0)
                customers.Add(new CustomerDebt(customer, invoices,
                    Sum(invoices.Select(i => i.Amounts))));
        }

        // Customers are ordered by overdue amount, then total due, both descending, then by
        // ordinal code and id.
        var result = customers
            .OrderByDescending(c => c.Amounts.OverdueMinor)
            .ThenByDescending(c => c.Amounts.DueMinor)
            .ThenBy(c => c.Customer.Code, StringComparer.Ordinal)
            .ThenBy(c => c.Customer.Id).ToArray();
        return new ReceivableReport(day, result,
            Sum(result.Select(c => c.Amounts)),
            result.Sum(c => c.Invoices.Count));
    }

    private static DebtAmounts Sum(IEnumerable<DebtAmounts> values)
    {
        long due = 0, overdue = 0, today = 0, future = 0, missing = 0;
        foreach (var value in values)
        {
            Validate(value);
            due = checked(due + value.DueMinor);
            overdue = checked(overdue + value.OverdueMinor);
            today = checked(today + value.DueTodayMinor);
            future = checked(future + value.FutureMinor);
            missing = checked(missing + value.UnscheduledMinor);
        }
        return new DebtAmounts(due, overdue, today, future, missing);
    }

    private static void Validate(DebtAmounts a)
    {
        // Example: due 1000 passes with overdue 300, today 200, future 500 and unscheduled 0; any
        // split summing to 900 throws.
        if (a.DueMinor < 0 || a.OverdueMinor < 0 || a.DueTodayMinor < 0 ||
            a.FutureMinor < 0 || a.UnscheduledMinor < 0 ||
            a.DueMinor != checked(a.OverdueMinor + a.DueTodayMinor + a.FutureMinor + a.UnscheduledMinor))
            throw new RuleException("INVALID_RECEIVABLE_REPORT",
                "Répartition du solde incohérente. / توزيع الرصيد غير متناسق.", 409);
    }
}
