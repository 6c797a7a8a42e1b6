/*
 * Checks and creates instalment schedules for a customer's posted sale, then works out how the
 * schedule's remaining principal splits across instalments from the current paid and credited
 * totals. Both paths start from ValidDue, which rejects inconsistent ledger totals before asking
 * CustomerCreditRules for the amount due. Balance re-runs Create on the figures stored when the
 * schedule was made, so a stored schedule must still pass the rules for a new one. Failures are
 * thrown as RuleException with a code, a two-language message and a status number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Evsaria.Core;

public static class CustomerScheduleRules {
    public static CustomerSchedule Create(Sale sale, long paid, CreateCustomerSchedule request, DateTimeOffset at, long credited=0) {
        if (request.SaleId==Guid.Empty || request.SaleId!=sale.Id) throw new RuleException ("INVALID_ID","Facture requise. / الفاتورة مطلوبة.",422);
        if (sale.Status!="Posted") throw new RuleException("SALE_CLOSED","Vente annulée. / البيع ملغى.",409);
        if (sale.CustomerId is null) throw new RuleException("CUSTOMER_ACCOUNT_REQUIRED","Fiche client requise. / بطاقة الزبون مطلوبة.",422);
        // A due of zero means nothing is left to schedule.
        long due=ValidDue(sale,paid,credited); if (due==0) throw new RuleException("SALE_SETTLED","La facture est déjà réglée. / الفاتورة مسددة من قبل.",409);
        // The caller must send the due it was shown; if payments or credits changed it since, the
        // request is refused rather than scheduling a stale amount.
        if (request.ExpectedDueMinor!=due) throw new RuleException("BALANCE_CHANGED","Le solde a changé. Rechargez la facture. / تغير الرصيد. أعد تحميل الفاتورة.",409);
        if (request.Instalments is null || request.Instalments.Count<1 || request.Instalments.Count>120) throw new RuleException("INVALID_INSTALMENTS","Entre 1 et 120 échéances sont requises. / مطلوب بين 1 و120 استحقاقا.",422);
        // Dates are compared against the UTC calendar date of posting, so a sale posted late in
        // local time may fall on the next UTC day.
        var floor=DateOnly.FromDateTime(sale.PostedAt.UtcDateTime); DateOnly? previous=null; long total=0;
        foreach(var item in request.Instalments) {
            if (item is null || item.DueOn<floor || (previous is not null && item.DueOn<=previous.Value)) throw new RuleException("INVALID_DUE_DATE","Dates distinctes, croissantes et postérieures ou égales à la date UTC de la facture requises. / مطلوب تواريخ مختلفة ومتصاعدة، بعد تاريخ الفاتورة (UTC) أو مساوية له.",422);
            Rules.Money(item.AmountMinor); if(item.AmountMinor==0) throw new RuleException("INVALID_MONEY","Chaque échéance doit être positive. / يجب أن يكون كل استحقاق موجبا.",422);
            // Checked addition throws an overflow exception instead of wrapping, so a huge total
            // cannot wrap round to match the due.
            total=checked(total+item.AmountMinor); previous=item.DueOn;
        }
        if (total!=due) throw new RuleException("SCHEDULE_TOTAL_MISMATCH","Le total des échéances doit correspondre exactement au solde restant. / يجب أن يساوي مجموع الاستحقاقات الرصيد المتبقي تماما.",422);
        return new CustomerSchedule(sale.Id,sale.CustomerId.Value,at,paid,due,request.Instalments.ToArray(),credited);
    }
    public static CustomerScheduleBalance Balance(Sale sale,long paid,CustomerSchedule? schedule,DateOnly evaluationOn,long credited=0) {
        long full=ValidDue(sale,paid,credited);
        if (schedule is null) return new CustomerScheduleBalance(sale.Id,sale.Status,evaluationOn,false,full,0,0,0,full,Array.Empty<InstalmentBalance>());
        // Forcing Status to Posted lets a cancelled sale's schedule be checked too; PrincipalMinor
        // stands in as the expected due, so the stored principal must equal the due computed from
        // the creation-time ledger.
        var replay=Create(sale with{Status="Posted"},schedule.PaidAtCreationMinor,new CreateCustomerSchedule(schedule.SaleId,schedule.PrincipalMinor,schedule.Instalments),schedule.CreatedAt,schedule.CreditedAtCreationMinor);
        // Outside cancellation, credits may never drop below their creation value, and paid may
        // drop only by as much as credits rose since creation.
        if(replay.CustomerId!=schedule.CustomerId || ((credited<schedule.CreditedAtCreationMinor || (paid<schedule.PaidAtCreationMinor && schedule.PaidAtCreationMinor-paid>credited-schedule.CreditedAtCreationMinor)) && sale.Status!="Cancelled")) throw new RuleException("INVALID_SCHEDULE_LEDGER","L’échéancier et le journal ne concordent pas. / جدول الاستحقاق والسجل غير متطابقين.",409);
        long paidPrincipal=sale.Status=="Cancelled"?0:Math.Min(schedule.PrincipalMinor,Math.Max(0,checked(paid-schedule.PaidAtCreationMinor)));
        // Credits since creation first cover any fall in payments; only the rest reduces
        // principal. Payments fill instalments from the front, so the unpaid part is the tail.
        // Walking backward, slot is each instalment's unpaid share. Example: instalments 100, 100,
        // 100, 150 paid and 60 credited since creation give credits 0, 0, 60 and dues 0, 50, 40.
        long creditedPrincipal=sale.Status=="Cancelled"?0:Math.Min(schedule.PrincipalMinor-paidPrincipal,Math.Max(0,credited-schedule.CreditedAtCreationMinor-Math.Max(0,schedule.PaidAtCreationMinor-paid))); long[] creditAlloc=new long[schedule.Instalments.Count]; long creditRemaining=schedule.PrincipalMinor-paidPrincipal;
        for(int i=creditAlloc.Length-1;i>=0;i--) { long slot=Math.Min(creditRemaining,schedule.Instalments[i].AmountMinor);creditRemaining-=slot;creditAlloc[i]=Math.Min(slot,creditedPrincipal);creditedPrincipal-=creditAlloc[i]; }
        int allocation=0; var rows=new List<InstalmentBalance>(); long overdue=0,today=0,future=0;
        foreach (var item in schedule.Instalments) {
            long itemPaid=Math.Min(paidPrincipal,item.AmountMinor); paidPrincipal-=itemPaid;
            long itemCredited=creditAlloc[allocation++];
            long itemDue=sale.Status=="Cancelled"?0:item.AmountMinor-itemPaid-itemCredited;
            // A fully covered row reads Credited if any credit reached it, otherwise Paid.
            string status=sale.Status=="Cancelled"?"Cancelled":itemDue==0?itemCredited>0?"Credited":"Paid":item.DueOn<evaluationOn?"Overdue":item.DueOn==evaluationOn?"DueToday":"Future";
            rows.Add(new InstalmentBalance(item.DueOn,item.AmountMinor,itemPaid,itemDue,sale.Status=="Cancelled"?item.AmountMinor:0,status,itemCredited));
            if(item.DueOn<evaluationOn)overdue=checked(overdue+itemDue);else if(item.DueOn==evaluationOn)today=checked(today+itemDue);else future=checked(future+itemDue);
        }
        // The date buckets must add back to the invoice due, or the schedule and ledger disagree.
        if(paidPrincipal!=0 || checked(overdue+today+future)!=full) throw new RuleException("INVALID_SCHEDULE_LEDGER","Le solde de l’échéancier ne correspond pas à la facture. / رصيد جدول الاستحقاق لا يطابق الفاتورة.",409);
        return new CustomerScheduleBalance(sale.Id,sale.Status,evaluationOn,true,full,overdue,today,future,0,rows);
    }
    /// <summary>
    /// Cancelled sales must have no payments; both totals must lie between zero and the sale total.
    /// </summary>
    static long ValidDue(Sale sale,long paid,long credited) { if(credited<0||credited>sale.Totals.TotalMinor||sale.Status is not("Posted" or "Cancelled")||paid<0||paid>sale.Totals.TotalMinor||(sale.Status=="Cancelled"&&paid!=0)) throw new RuleException("INVALID_SCHEDULE_LEDGER","Journal de règlements incohérent. / سجل التسديدات غير متناسق.",409); return CustomerCreditRules.Due(sale,paid,credited); }
}
/// <summary>
/// Inputs for one statement invoice; PaymentReversals is optional and defaults to null.
/// </summary>
public sealed record CustomerStatementSource(Sale Sale,IReadOnlyList<Payment> Payments,IReadOnlyList<CustomerCredit> Credits,IReadOnlyList<CustomerCreditReversal> Reversals,IReadOnlyList<CustomerPaymentReversal>? PaymentReversals=null);
/// <summary>
/// Same lists plus the computed paid, credited, due and refundable amounts; PaymentReversals is
/// left out of JSON output when null.
/// </summary>
public sealed record CustomerStatementInvoice(Sale Sale,IReadOnlyList<Payment> Payments,IReadOnlyList<CustomerCredit> Credits,IReadOnlyList<CustomerCreditReversal> Reversals,long PaidMinor,long CreditedMinor,long DueMinor,long RefundableMinor,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<CustomerPaymentReversal>? PaymentReversals=null);
