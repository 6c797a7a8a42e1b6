/*
 * Validates supplier credit notes against an invoice's unsettled amount and totals a supplier's
 * invoiced, paid and credited amounts into an amount due. It also declares the request and return
 * records used when posting credits and returns. Credit does not look up earlier credits itself:
 * the caller must pass in the sum already credited on that invoice.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record PostSupplierCredit(Guid InvoiceId,int ExpectedVersion,string Number,long AmountMinor,string Reason);
public sealed record SupplierBalance(Guid SupplierId,long InvoicedMinor,long CreditedMinor,long PaidMinor,long DueMinor);

public static class SupplierCreditRules
{
    public static SupplierCredit Credit(Guid id,PostSupplierCredit r,SupplierInvoice invoice,DateTimeOffset at,long priorCredits)
    {
        // An empty id, a request aimed at another invoice or a stale expected version are all
        // reported as the same 409 conflict.
        if(id==Guid.Empty || r.InvoiceId!=invoice.Id || r.ExpectedVersion!=invoice.Version) throw new RuleException("VERSION_CONFLICT","La facture fournisseur a changé. / تغيرت فاتورة المورد.",409);
        Rules.Money(r.AmountMinor);
        if(r.AmountMinor<=0) throw new RuleException("INVALID_MONEY","Le montant de l’avoir doit être positif. / يجب أن يكون مبلغ الإشعار الدائن موجبا.",422);
        // Example: total 10000, paid 4000, prior credits 3000 leaves 3000, so a 3500 credit is
        // rejected and 3000 is accepted.
        var outstanding=invoice.TotalMinor-invoice.PaidMinor-priorCredits;
        if(r.AmountMinor>outstanding) throw new RuleException("OVER_CREDIT","L’avoir dépasse le solde non réglé de la facture. / الإشعار الدائن يتجاوز الرصيد غير المسدد من الفاتورة.",409);
        return new(id,invoice.SupplierId,invoice.Id,Rules.Text(r.Number,"Numéro d’avoir",80),at,r.AmountMinor,Rules.Text(r.Reason,"Motif de l’avoir",240));
    }
    public static SupplierBalance Balance(Guid supplier,IEnumerable<SupplierInvoice> invoices,IEnumerable<SupplierPayment> payments,IEnumerable<SupplierCredit> credits)
    {
        // Cancelled invoices drop out of the invoiced total; payments and credits are summed with
        // no status filter.
        var invoiced=invoices.Where(x=>x.SupplierId==supplier && x.Status!="Cancelled").Sum(x=>x.TotalMinor);
        var paid=payments.Where(x=>x.SupplierId==supplier).Sum(x=>x.AmountMinor);
        var credited=credits.Where(x=>x.SupplierId==supplier).Sum(x=>x.AmountMinor);
        // The subtraction throws OverflowException instead of wrapping, and a negative result is
        // rejected just below.
        var due=checked(invoiced-paid-credited);
        if(due<0) throw new RuleException("SUPPLIER_BALANCE_INVALID","Solde fournisseur incohérent. / رصيد المورد غير متناسق.",422);
        return new(supplier,invoiced,credited,paid,due);
    }
}

/// <summary>
/// A zero retention allocation is left out of the serialized JSON.
/// </summary>
public sealed record SupplierReturnLine(Guid ProductId,long QuantityMilli,[property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] long RetentionAllocatedMilli=0);
public sealed record SupplierReturn(Guid Id,Guid SupplierId,Guid PurchaseReceiptId,string Reference,DateTimeOffset At,string Reason,IReadOnlyList<SupplierReturnLine> Lines,[property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DocCancel? Cancel=null,[property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] Guid? ReversalOf=null)
{
    /// <summary>Set once the return's quantities have left the stock, while it is being posted; not stored.</summary>
    [JsonIgnore] public bool StockMovementsEnabled { get; init; }
}
public sealed record PostSupplierReturn(Guid PurchaseReceiptId,string Reference,string Reason,IReadOnlyList<SupplierReturnLine> Lines);
