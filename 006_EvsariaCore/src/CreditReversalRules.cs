/*
 * Validates a request to reverse one customer credit on a posted sale, returning that credit or
 * throwing a RuleException with a code, a bilingual message and a 422 or 409 status. Checks run in
 * a fixed order, so the first failing rule decides the error.
 */
namespace Evsaria.Core;

public sealed record ReverseCustomerCredit(
    Guid SaleId,Guid CreditId,long ExpectedCreditedMinor,string Reason,bool WithReturn=false);

public sealed record CustomerCreditReversal(
    Guid Id,Guid SaleId,Guid CreditId,string Number,long AmountMinor,string Reason,
    DateTimeOffset At,Guid ReversedBy,Guid LastIssuedCreditId,int ScheduleVersion);

public static class CreditReversalRules
{
    public static CustomerCredit Check(Sale sale,ReverseCustomerCredit request,
        IReadOnlyList<CustomerCredit> active,bool hasRefunds,CustomerSchedule? plan,DateTimeOffset at)
    {
        if(request.SaleId!=sale.Id||request.CreditId==Guid.Empty)
            throw new RuleException("INVALID_ID","Vente et avoir requis. / البيع والإشعار الدائن مطلوبان.",422);
        if(sale.Status!="Posted")
            throw new RuleException("SALE_CLOSED","Vente annulée. / البيع ملغى.",409);
        Rules.Text(request.Reason,"Motif de l’extourne",240);
        // Each active credit must match this sale and customer, and no credit id may appear twice.
        if(active.Any(c=>c.SaleId!=sale.Id||c.CustomerId!=sale.CustomerId)
            ||active.Select(c=>c.Id).Distinct().Count()!=active.Count)
            throw new RuleException("CREDIT_INTEGRITY","Historique d’avoirs incohérent. / سجل الإشعارات الدائنة غير متناسق.",409);
        var credit=active.SingleOrDefault(c=>c.Id==request.CreditId)
            ??throw new RuleException("CREDIT_NOT_ACTIVE","Avoir absent ou déjà extourné. / الإشعار الدائن غير موجود أو ملغى من قبل.",409);
        // The summed total works as a concurrency check: with active credits of 500 and 300 the
        // caller must send 800, so a stale 700 throws.
        long credited=active.Sum(c=>c.TotalMinor);
        if(credited!=request.ExpectedCreditedMinor)
            throw new RuleException("CREDIT_CHANGED","Les avoirs ont changé. Rechargez la vente. / تغيرت الإشعارات الدائنة. أعد تحميل البيع.",409);
        // The credit was found in the list above, so the list is not empty here; only its final
        // entry may be reversed.
        if(active[^1].Id!=credit.Id)
            throw new RuleException("CREDIT_NOT_LAST","Seul le dernier avoir actif peut être extourné. / يمكن إلغاء آخر إشعار دائن نشط فقط.",409);
        if(hasRefunds)throw new RuleException("CREDIT_HAS_REFUNDS",
            "Cette vente possède des remboursements. L’extourne est bloquée. / لهذا البيع عمليات إرجاع مبالغ. الإلغاء ممنوع.",409);
        // With 800 credited, reversing a 300 credit leaves 500; a plan created when 600 was
        // credited would lose its base, so this throws.
        if(plan is not null&&credited-credit.TotalMinor<plan.CreditedAtCreationMinor)
            throw new RuleException("CREDIT_IN_SCHEDULE","L’échéancier en cours repose sur cet avoir. / جدول الاستحقاق الحالي مبني على هذا الإشعار الدائن.",409);
        if(at<credit.At)
            throw new RuleException("INVALID_DATE","L’extourne ne peut précéder l’avoir. / لا يمكن أن يسبق الإلغاء الإشعار الدائن.",422);
        return credit;
    }
}
