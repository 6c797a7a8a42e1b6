/*
 * Builds a customer's account statement from per-sale ledgers and applies customer-level edits and
 * discount checks, throwing RuleException with a code, a bilingual message and an HTTP-style
 * status on any breach. Build sorts sales chronologically, validates each sale's payments, credit
 * notes and reversals as one consistent ledger, and derives per-invoice and overall totals.
 * CustomerTariffRules updates a customer under optimistic versioning. DiscountRules checks that a
 * discount is either a percentage or a fixed amount, computes discounted amounts, and gates price,
 * tax-code and discount overrides on the caller's permissions.
 */
using System.Text;

namespace Evsaria.Core;

/// <summary>
/// All amounts are in minor currency units; InvoicedMinor counts only posted sales, while the other
/// totals add up every invoice, including cancelled ones.
/// </summary>
public sealed record CustomerStatement(
    Customer Customer,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<CustomerStatementInvoice> Invoices,
    long InvoicedMinor,
    long PaidMinor,
    long CreditedMinor,
    long DueMinor,
    long RefundableMinor);

public static class CustomerStatementRules
{
    public static CustomerStatement Build(
        Customer customer,
        IReadOnlyList<CustomerStatementSource> sources,
        DateTimeOffset generatedAt)
    {
        // Every integrity failure becomes one STATEMENT_INTEGRITY 409, so callers see a single
        // error whichever check failed.
        void Require(bool valid)
        {
            if (!valid)
                throw new RuleException(
                    "STATEMENT_INTEGRITY",
                    "Les écritures du relevé client sont incohérentes. / قيود كشف حساب الزبون غير متناسقة.",
                    409);
        }

        // Duplicate sale ids across sources are rejected, so each sale appears once on the
        // statement.
        Require(
            customer.Id != Guid.Empty && sources
            .Select(x => x.Sale.Id)
            .Distinct()
            .Count() == sources.Count);
        var invoices = new List<CustomerStatementInvoice>();
        // The sale number and then the id break ties between sales with the same PostedAt, so the
        // invoice order is stable across calls.
        foreach (var source in sources
            .OrderBy(x => x.Sale.PostedAt)
            .ThenBy(x => x.Sale.Number, DocumentNumberOrder.Instance)
            .ThenBy(x => x.Sale.Id))
        {
            var sale = source.Sale;
            // A null reversal list is treated as empty; the output later stores null again when
            // the list is empty.
            var reversals = source.PaymentReversals ?? [];
            // Any rule failure in the payment-reversal ledger is turned into the statement's
            // generic integrity error.
            try { PaymentReversalRules.ValidateLedger(sale, source.Payments, reversals); }
            catch (RuleException) { Require(false); }
            var payments = source.Payments.OrderBy(x => x.At).ThenBy(x => x.Id).ToArray();
            var credits = source.Credits.OrderBy(x => x.At).ThenBy(x => x.Number, DocumentNumberOrder.Instance).ToArray();
            var creditReversals = source.Reversals.OrderBy(x => x.At)
                .ThenBy(x => x.Number, DocumentNumberOrder.Instance).ToArray();
            Require(
                sale.CustomerId == customer.Id &&
                sale.Status is "Posted" or "Cancelled" &&
                sale.Totals.TotalMinor >= 0);
            // The amount's sign must match the payment kind: CreditTransfer may be either sign but
            // not zero, receipts must be positive, and refunds or reversals must be negative.
            Require(
                payments.Select(x => x.Id).Distinct().Count() == payments.Length &&
                payments.All(x =>
                    x.Id != Guid.Empty &&
                    x.SaleId == sale.Id &&
                    (x.Kind == "CreditTransfer" && x.AmountMinor != 0 ||
                     x.Kind is "Cash" or "Transfer" or "Cheque" or "Voucher" or "Advance" && x.AmountMinor > 0 ||
                     x.Kind is "Refund" or "CreditRefund" or "PaymentReversal" && x.AmountMinor < 0)));
            Require(
                credits.Select(x => x.Id).Distinct().Count() == credits.Length &&
                credits.All(x =>
                    x.SaleId == sale.Id &&
                    x.CustomerId == customer.Id &&
                    x.TotalMinor >= 0));
            // Each credit may be reversed at most once, which the distinct CreditId count
            // enforces.
            Require(
                creditReversals.Select(x => x.Id).Distinct().Count() == creditReversals.Length &&
                creditReversals.Select(x => x.CreditId).Distinct().Count() == creditReversals.Length);
            // A reversal must cancel the whole credit, so its amount must equal that credit's
            // total.
            foreach (var reversal in creditReversals)
                Require(reversal.SaleId == sale.Id &&
                    credits.Any(x => x.Id == reversal.CreditId && x.TotalMinor == reversal.AmountMinor));
            var reversed = creditReversals.Select(x => x.CreditId).ToHashSet();
            // Reversed credits drop out of the credited total but remain listed on the invoice.
            var creditedMinor = credits.Where(x => !reversed.Contains(x.Id)).Sum(x => x.TotalMinor);
            // Paid is the net sum, so refunds and reversals (negative) reduce it, and it must stay
            // between 0 and the sale total.
            var paidMinor = payments.Sum(x => x.AmountMinor);
            Require(
                paidMinor >= 0 &&
                paidMinor <= sale.Totals.TotalMinor &&
                creditedMinor <= sale.Totals.TotalMinor);
            // A cancelled sale must net to zero paid and have no credit notes at all, even
            // reversed ones.
            if (sale.Status == "Cancelled")
                Require(paidMinor == 0 && credits.Length == 0);
            else
            {
                Require(payments.All(x => x.Kind != "Refund"));
                // Credit refunds may return only the overpayment: for example, with total 1000,
                // positive payments 800 and credited 300, the excess is 100, so credit refunds may
                // total at most 100.
                Require(
                    -payments.Where(x => x.Kind == "CreditRefund").Sum(x => x.AmountMinor) <=
                        Math.Max(0, payments.Where(x => x.AmountMinor > 0 || x.Kind == "PaymentReversal").Sum(x => x.AmountMinor) +
                                     creditedMinor - sale.Totals.TotalMinor));
            }

            invoices.Add(new CustomerStatementInvoice(
                sale,
                payments,
                credits,
                creditReversals,
                paidMinor,
                creditedMinor,
                CustomerCreditRules.Due(sale, paidMinor, creditedMinor),
                CustomerCreditRules.Refundable(sale, paidMinor, creditedMinor),
                reversals.Count == 0 ? null : reversals.ToArray()));
        }

        // Invoiced excludes cancelled sales, but paid, credited, due and refundable sum all
        // invoices.
        return new CustomerStatement(
            customer,
            generatedAt,
            invoices.ToArray(),
            invoices.Where(x => x.Sale.Status == "Posted").Sum(x => x.Sale.Totals.TotalMinor),
            invoices.Sum(x => x.PaidMinor),
            invoices.Sum(x => x.CreditedMinor),
            invoices.Sum(x => x.DueMinor),
            invoices.Sum(x => x.RefundableMinor));
    }
}

/// <summary>
/// ExpectedVersion must match the stored customer version for the edit to apply.
/// </summary>
public sealed record EditCustomerTariff(
    Guid Id,
    int ExpectedVersion,
    string? PreferredTariffName);

public static class CustomerTariffRules
{
    /// <summary>
    /// A blank tariff name clears the preference; otherwise the name is NFKC-normalized and passed
    /// to Rules.Text with an 80-character limit, and the version is bumped by one.
    /// </summary>
    public static Customer Apply(Customer original, EditCustomerTariff request)
    {
        if (request is null || request.Id == Guid.Empty || request.Id != original.Id || request.ExpectedVersion < 0)
            throw new RuleException("INVALID_ID", "Client ou version invalide. / الزبون أو النسخة غير صالحة.", 422);
        if (original.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "La fiche client a changé. Rechargez-la. / تغيرت بطاقة الزبون. أعد تحميلها.", 409);
        // Refusing at int.MaxValue stops the version increment from overflowing.
        if (original.Version == int.MaxValue)
            throw new RuleException("VERSION_LIMIT", "Limite de version atteinte. / تم بلوغ حد النسخ.", 409);
        var tariff = string.IsNullOrWhiteSpace(request.PreferredTariffName)
            ? null
            : Rules.Text(request.PreferredTariffName.Normalize(NormalizationForm.FormKC), "Tarif habituel", 80);
        return original with { Version = original.Version + 1, PreferredTariffName = tariff };
    }
}

public static class DiscountRules
{
    /// <summary>
    /// The rate is in basis points, so 10000 is 100 %.
    /// </summary>
    public static void Rate(int bps)
    {
        if (bps < 0 || bps > 10000)
            throw new RuleException(
                "INVALID_DISCOUNT",
                "La remise doit être comprise entre 0 et 100 %, avec deux décimales au maximum. / يجب أن يكون التخفيض بين 0 و100 %، برقمين بعد الفاصلة على الأكثر.",
                422);
    }

    /// <summary>
    /// A line may carry a percentage or a fixed amount but not both; with no discount the reason
    /// must be blank and null is returned, otherwise the reason goes through Rules.Text with a
    /// 240-character limit.
    /// </summary>
    public static string? Reason(int bps, long amountMinor, string? reason)
    {
        Rate(bps);
        Rules.Money(amountMinor);
        if (bps > 0 && amountMinor > 0)
            throw new RuleException("INVALID_DISCOUNT", "Choisissez une remise en pourcentage ou en montant, pas les deux. / اختر تخفيضا بالنسبة المئوية أو بالمبلغ، وليس الاثنين معا.", 422);
        if (bps == 0 && amountMinor == 0)
        {
            if (!string.IsNullOrWhiteSpace(reason))
                throw new RuleException("INVALID_DISCOUNT", "Une ligne sans remise ne doit pas conserver un motif de remise. / السطر بدون تخفيض لا يجب أن يحتفظ بسبب التخفيض.", 422);
            return null;
        }
        return Rules.Text(reason, "Motif de la remise", 240);
    }

    public static void ValidateBasket(int bps, long amountMinor, string? reason) =>
        Reason(bps, amountMinor, reason);

    /// <summary>
    /// A fixed amount must not exceed the subtotal; a percentage is computed as subtotal × bps /
    /// 10000 and rounded, e.g. subtotal 2500 at 1250 bps gives 312.5 before Rules.Round.
    /// </summary>
    public static long Amount(long subtotal, int bps, long amountMinor, string? reason)
    {
        Reason(bps, amountMinor, reason);
        if (amountMinor > 0 && amountMinor > subtotal)
            throw new RuleException("INVALID_DISCOUNT", "La remise dépasse le sous-total du panier. / التخفيض يتجاوز المجموع الفرعي للسلة.", 422);
        var result = bps > 0
            ? Rules.Round(subtotal * (decimal)bps / 10000m)
            : amountMinor;
        if (result > subtotal)
            throw new RuleException("INVALID_DISCOUNT", "La remise dépasse le sous-total du panier. / التخفيض يتجاوز المجموع الفرعي للسلة.", 422);
        return result;
    }

    public static long Net(long price, long quantity, int bps)
    {
        Rules.Money(price); Rules.Quantity(quantity); Rate(bps);
        // The divisor 10,000,000 removes the 10000 basis-point scale and a further factor of 1000
        // from price × quantity; for example, price 1500, quantity 2000 and 1000 bps give 1500 ×
        // 2000 × 9000 / 10,000,000 = 2700.
        var result = Rules.Round(price * (decimal)quantity * (10000 - bps) / 10000000m);
        Rules.Money(result);
        return result;
    }

    public static void AuthorizePrice(Scope scope, IReadOnlyList<BasketLine> lines)
    {
        // A positive PriceMinor on any line is a price override and needs the discount permission.
        if (lines.Any(l => l.PriceMinor > 0) && !scope.Can(Permission.ApplyDiscount))
            throw new RuleException("PRICE_FORBIDDEN", "Modifier le prix de vente est réservé aux comptes qui ont le droit de faire des remises. / تعديل سعر البيع مخصص للحسابات التي لها صلاحية منح التخفيضات.", 403);
        // The error Details name the missing ManageFiscal permission.
        if (lines.Any(l => l.TaxCode is not null) && !scope.Can(Permission.ManageFiscal))
            throw new RuleException("FORBIDDEN", "Forcer le code TVA d’une ligne est réservé aux comptes qui ont le droit « Fiscalité ». / فرض رمز الرسم على القيمة المضافة لسطر مخصص للحسابات التي لها صلاحية « الجباية ».", 403)
            {
                Details = new[] { nameof(Permission.ManageFiscal) }
            };
    }

    public static void Authorize(
        Scope scope,
        IReadOnlyList<BasketLine> lines,
        int basketBps = 0,
        long basketMinor = 0)
    {
        AuthorizePrice(scope, lines);
        // Automatic packaging discounts do not count as a customer discount, so they need no
        // approval.
        var customerDiscount = lines.Any(l => (l.DiscountBps != 0 || l.DiscountMinor != 0) &&
            !PackagingRules.IsAutomatic(l)) ||
            basketBps != 0 || basketMinor != 0;
        if (!customerDiscount)
            return;
        // Only a FORBIDDEN refusal is translated into DISCOUNT_FORBIDDEN; other exceptions from
        // Demand propagate unchanged.
        try { scope.Demand(Permission.ApplyDiscount); }
        catch (RuleException exception) when (exception.Code == "FORBIDDEN")
        {
            throw new RuleException(
                "DISCOUNT_FORBIDDEN",
                "Un responsable doit valider un panier comportant une remise. / يجب أن يؤكد المسؤول سلة فيها تخفيض.",
                403);
        }
    }
}
