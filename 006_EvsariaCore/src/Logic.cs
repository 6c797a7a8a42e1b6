/*
 * Validates corrections of customer payments against a sale's payment ledger, and computes invoice
 * due dates from free-text payment conditions. Check is the entry point for a reversal request: it
 * runs ValidateLedger over the existing payments and reversals, then refuses non-receipts, repeat
 * reversals, backdated corrections and sales with refunds. It then passes the resulting paid total
 * to CustomerScheduleRules.Balance and returns the receipt to reverse. DueOn reads a day count
 * from the conditions and falls back to the company's default term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Evsaria.Core;

/// <summary>
/// Id doubles as the Id of the corrective payment row, while PaymentId points at the receipt being
/// reversed; ValidateLedger checks both links.
/// </summary>
public sealed record CustomerPaymentReversal(Guid Id, Guid SaleId, Guid PaymentId, string Number, string Reason, DateTimeOffset At, Guid ReversedBy, long AmountMinor, string Method);

public static class PaymentReversalRules
{
    public static void ValidateLedger(Sale sale, IReadOnlyList<Payment> payments, IReadOnlyList<CustomerPaymentReversal> reversals)
    {
        void Require(bool ok) { if (!ok) throw new RuleException("PAYMENT_INTEGRITY", "Le journal des corrections de règlements est incohérent. / سجل تصحيحات التسديدات غير متناسق.", 409); }
        Require(payments.Select(x => x.Id).Distinct().Count() == payments.Count && payments.All(x => x.SaleId == sale.Id));
        // Requiring distinct PaymentIds means a receipt can carry at most one reversal.
        Require(reversals.Select(x => x.Id).Distinct().Count() == reversals.Count && reversals.Select(x => x.PaymentId).Distinct().Count() == reversals.Count);
        foreach (var r in reversals)
        {
            var source = payments.SingleOrDefault(x => x.Id == r.PaymentId); var corrective = payments.SingleOrDefault(x => x.Id == r.Id);
            // Each reversal must mirror its receipt exactly: a Cash receipt of 5000 needs a
            // corrective "PaymentReversal" of -5000 stamped with the reversal's own At.
            Require(r.Id != Guid.Empty && r.ReversedBy != Guid.Empty && r.SaleId == sale.Id && r.AmountMinor > 0 && !string.IsNullOrWhiteSpace(r.Number) && !string.IsNullOrWhiteSpace(r.Reason) && r.Reason.Length <= 240 && source != null && source.Kind is "Cash" or "Transfer" or "Cheque"
                && source.AmountMinor == r.AmountMinor && source.Kind == r.Method && r.At >= source.At && corrective != null && corrective.Kind == "PaymentReversal" && corrective.AmountMinor == -r.AmountMinor && corrective.At == r.At);
        }
        // Any "PaymentReversal" row without a matching reversal record makes the ledger
        // inconsistent.
        Require(payments.Where(x => x.Kind == "PaymentReversal").All(x => reversals.Any(r => r.Id == x.Id)));
    }

    public static Payment Check(Sale sale, ReverseCustomerPayment request, IReadOnlyList<Payment> payments, IReadOnlyList<CustomerPaymentReversal> reversals, CustomerSchedule? schedule, long credited, DateTimeOffset at)
    {
        if (request.SaleId != sale.Id || request.PaymentId == Guid.Empty) throw new RuleException("INVALID_ID", "Facture et règlement requis. / الفاتورة والتسديد مطلوبان.", 422);
        Rules.Text(request.Reason, "Motif de correction", 240);
        if (sale.Status != "Posted") throw new RuleException("SALE_CLOSED", "Une facture annulée ne permet plus de corriger un règlement. / الفاتورة الملغاة لا تسمح بتصحيح تسديد.", 409);
        if (sale.CustomerId is null) throw new RuleException("CUSTOMER_ACCOUNT_REQUIRED", "Une fiche client est requise. / بطاقة الزبون مطلوبة.", 422);
        // Ledger integrity is checked first, so a corrupt history fails with PAYMENT_INTEGRITY
        // before any request-specific error.
        ValidateLedger(sale, payments, reversals);
        var target = payments.SingleOrDefault(x => x.Id == request.PaymentId) ?? throw new RuleException("PAYMENT_NOT_FOUND", "Règlement introuvable pour cette facture. / التسديد غير موجود لهذه الفاتورة.", 404);
        if (target.AmountMinor <= 0 || target.Kind is not ("Cash" or "Transfer" or "Cheque")) throw new RuleException("PAYMENT_NOT_RECEIPT", "Seul un encaissement peut être corrigé. / يمكن تصحيح التحصيل فقط.", 409);
        if (reversals.Any(x => x.PaymentId == target.Id)) throw new RuleException("PAYMENT_REVERSED", "Ce règlement est déjà corrigé. / هذا التسديد مصحح من قبل.", 409);
        if (at < target.At) throw new RuleException("INVALID_DATE", "La correction ne peut pas précéder le règlement. / لا يمكن أن يسبق التصحيح التسديد.", 422);
        if (payments.Any(x => x.Kind is "Refund" or "CreditRefund")) throw new RuleException("PAYMENT_HAS_REFUNDS", "Un remboursement existe : cette correction nécessite un traitement distinct. / يوجد استرداد: هذا التصحيح يحتاج إلى معالجة منفصلة.", 409);
        // Example: payments of 3000 and 2000 total 5000, so reversing the 2000 leaves 3000;
        // checked turns long overflow into an OverflowException.
        var resultingPaid = checked(payments.Sum(x => x.AmountMinor) - target.AmountMinor);
        if (resultingPaid < 0) throw new RuleException("PAYMENT_INTEGRITY", "Le solde encaissé deviendrait négatif. / سيصبح الرصيد المحصل سالبا.", 409);
        // With a schedule, the paid total may not drop below what was already paid when the
        // schedule was created.
        if (schedule != null && resultingPaid < schedule.PaidAtCreationMinor) throw new RuleException("PAYMENT_IN_SCHEDULE", "Ce règlement fait partie du solde initial de l’échéancier. Sa correction nécessite un nouvel accord. / هذا التسديد جزء من الرصيد الأولي لجدول الاستحقاق. تصحيحه يحتاج إلى اتفاق جديد.", 409);
        // Called only for its checks against the new paid total; nothing from it is used here.
        CustomerScheduleRules.Balance(sale, resultingPaid, schedule, DateOnly.FromDateTime(at.UtcDateTime), credited);
        return target;
    }
}
public static class PaymentTermsRules
{
    /// <summary>
    /// Matches one to three digits followed by "j", "jour" or "jours", such as "45 jours".
    /// </summary>
    static readonly Regex Days = new(@"(\d{1,3})\s*(?:jours?|j)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    public static DateOnly DueOn(DateOnly invoiceDate, string? conditions, int companyDays)
    {
        if (!string.IsNullOrWhiteSpace(conditions))
        {
            var normalized = conditions.ToLowerInvariant();
            var match = Days.Match(normalized);
            // Counts above 365, or conditions with no match, fall through to the company default.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var chosen) && chosen <= 365)
            {
                var due = invoiceDate.AddDays(chosen);
                // "fin de mois" moves the computed date to the last day of its month, so 30 days
                // added to an invoice date then lands on that month's final day.
                if (normalized.Contains("fin de mois")) due = new DateOnly(due.Year, due.Month, DateTime.DaysInMonth(due.Year, due.Month));
                return due;
            }
        }
        // Negative company days are clamped to zero, so the due date is never before the invoice
        // date.
        return invoiceDate.AddDays(Math.Max(0, companyDays));
    }
}

/// <summary>
/// Rates are in basis points, so 900 means 9% and 2500 means 25%.
/// </summary>
public sealed record PayrollSettings(int EmployeeCnasBps = 900, int EmployerCnasBps = 2500, int SocialFundBps = 50, int Version = 0, DateTimeOffset? UpdatedAt = null, int IepBpsPerYear = 0, int IepMaxYears = 25, bool SickLeavePaid = false);
public sealed record PayLine(string Kind, string Label, long AmountMinor);
