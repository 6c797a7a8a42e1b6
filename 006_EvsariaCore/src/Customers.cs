/*
 * Customer records and single-payment rules: a receivable summarises one sale's total, paid, due,
 * credited and refundable amounts, and CustomerRules creates customers from checked code and name
 * text and tests a payment against what a sale still owes.
 */
namespace Evsaria.Core;
public sealed record Receivable(Guid SaleId, string Number, long TotalMinor, long PaidMinor, long DueMinor,
    string Status, long CreditedMinor = 0, long RefundableMinor = 0, DateTimeOffset PostedAt = default);
public sealed record CustomerAccount(Customer Customer, IReadOnlyList<Receivable> Sales, long DueMinor, long RefundableMinor = 0);
public static class CustomerRules
{
    public static Customer Create(NewCustomer r)
    {
        if (r.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant client requis. / معرف الزبون مطلوب.", 422);
        return new Customer(r.Id, Rules.Text(r.Code, "Code client", 80), Rules.Text(r.Name, "Nom client", 160));
    }
    /// <summary>
    /// Cancelled sales owe nothing; otherwise due is total minus paid, e.g. 5000 − 3000 = 2000, and
    /// checked makes overflow throw rather than wrap.
    /// </summary>
    public static long Due(Sale sale, long paid) => sale.Status == "Cancelled" ? 0 : checked(sale.Totals.TotalMinor - paid);
    public static void Payment(Sale sale, long paid, ReceiveCustomerPayment r)
    {
        Rules.Money(r.AmountMinor);
        if (r.AmountMinor == 0) throw new RuleException("INVALID_MONEY", "Montant strictement positif requis. / مطلوب مبلغ أكبر من الصفر.", 422);
        if (r.Method is not ("Cash" or "Transfer" or "Cheque")) throw new RuleException("INVALID_METHOD", "Mode de règlement inconnu. / طريقة التسديد غير معروفة.", 422);
        if (sale.Status != "Posted") throw new RuleException("SALE_CLOSED", "Vente annulée. / البيع ملغى.", 409);
        if (sale.CustomerId is null) throw new RuleException("CUSTOMER_ACCOUNT_REQUIRED", "Fiche client requise. / بطاقة الزبون مطلوبة.", 422);
        // Runs after the status and customer checks: with 2000 due, a 2500 payment fails with 409
        // OVERPAYMENT while exactly 2000 passes.
        if (r.AmountMinor > Due(sale, paid)) throw new RuleException("OVERPAYMENT", "Le règlement dépasse le reste dû. / التسديد يتجاوز الباقي المستحق.", 409);
    }
}
