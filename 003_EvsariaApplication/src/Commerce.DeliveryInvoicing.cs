/*
 * Invoices a delivered customer order inside one unit of work. It checks the customer's mentions
 * and the issue clock, takes an invoice number and saves a posted draft. It then resolves the
 * fiscal context and settles walk-in rules, cash received and stamp duty on the totals. The sale
 * is frozen with its fiscal data, planned, saved, chained and checked for below-cost lines;
 * payment and stamp-duty records are added last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<Sale> InvoiceDeliveryAsync(
        IUnitOfWork tx, CustomerOrder order, DocumentIssue issue, IReadOnlyList<SaleLine> lines,
        string? mode, long received, Totals totals, Guid? deliveryId, bool serialsAtIssue, Scope scope,
        CancellationToken ct)
    {
        await RequireMentionsAsync(tx, order.CustomerId, ct);
        DateTimeOffset at = IssueDate(issue);
        await RequireIssueClockAsync(tx, at, issue, ct);
        // The number comes through nested callbacks, so the invoice sequence is reached only if
        // the outer numbering calls invoke them.
        string number = await IssueNumberAsync(tx, "F", issue, () => NumberAsync(tx, "F", at, () => NextInvoiceNumberAsync(tx, at, ct), ct), ct);
        // The draft mirrors each line's product and quantity with a factor of 1; it is saved first
        // so the sale can carry draft.Id.
        var draft = new Draft(Guid.NewGuid(), 1, "Posted", order.CustomerName,
            lines.Select(l => new BasketLine(l.ProductId, l.QuantityMilli, 1, null, 0, null, 0L, null, null, null)).ToArray(),
            order.CustomerId, null, 0, 0L, null, 0);
        await tx.SaveDraftAsync(draft, ct);
        long stampDuty = 0;
        bool stamped = false;
        FiscalContext fiscal = await FiscalContextAsync(tx, at, order.CustomerId, ct);
        RequireNoVatOrder(fiscal, lines, order);
        bool franchise = lines.Any(l => l.TaxCode == "FRANCHISE");
        // Any franchise line needs an attestation that is valid on the invoice date, else the call
        // fails with a 409 rule error.
        if (franchise && fiscal.FranchiseNote == null)
            throw new RuleException("CB-05", "Les lignes de cette commande sont en franchise de TVA, mais l’attestation du client n’est plus valide à la date de la facture : mettez à jour l’attestation dans sa fiche avant de facturer. / أسطر هذه الطلبية معفاة من الرسم على القيمة المضافة، لكن شهادة الزبون لم تعد صالحة في تاريخ الفاتورة: حدّث الشهادة في بطاقته قبل الفوترة.", 409)
            {
                Details = new { CustomerId = order.CustomerId },
            };
        // When no line is franchise the note is cleared, so it is not frozen into the sale.
        fiscal = fiscal with { FranchiseNote = franchise ? fiscal.FranchiseNote : null };

        bool walkIn = await WalkInAsync(tx, order.CustomerId, ct);
        string? directPayment = null;
        if (walkIn)
        {
            string m = mode ?? order.PaymentMode;
            if (m == "Credit") throw WalkInRules.CreditRefused();
            // Card is recorded as "Transfer"; these modes pay the full total directly, so cash
            // received alongside them is refused.
            if (m is "Cheque" or "Transfer" or "Card")
            {
                if (received > 0) throw WalkInRules.CreditRefused();
                directPayment = m == "Cheque" ? "Cheque" : "Transfer";
            }
            else
            {
                (bool stampApplies, _) = await StampPolicyAsync(tx, ct);
                // Due is the total plus stamp duty when the policy applies; checked arithmetic
                // throws on overflow. With received 0 the customer is taken to pay exactly the
                // amount due, so change is 0.
                long due = checked(totals.TotalMinor + (stampApplies ? StampDutyRules.Compute(totals.TotalMinor, fiscal.Stamp) : 0L));
                if (received == 0) received = due;
                else if (received < due) throw WalkInRules.CreditRefused();
                totals = totals with
                {
                    ReceivedMinor = received,
                    AppliedMinor = totals.TotalMinor,
                    ChangeMinor = received - due,
                    DueMinor = 0,
                };
                mode = "Cash";
            }
        }

        // Stamp settlement runs only when cash was received and the stamp policy applies; it
        // splits received into applied amount, duty and change.
        bool settleStamp = received > 0;
        if (settleStamp)
            (settleStamp, _) = await StampPolicyAsync(tx, ct);
        if (settleStamp)
        {
            stamped = true;
            (long applied, long duty, long change) = StampDutyRules.Settle(totals.TotalMinor, received, fiscal.Stamp);
            totals = totals with
            {
                AppliedMinor = applied,
                ChangeMinor = change,
                DueMinor = totals.TotalMinor - applied,
            };
            stampDuty = duty;
        }

        var sale = new Sale(Guid.NewGuid(), draft.Id, number, at, order.CustomerName, "Posted", lines, totals,
            null, null, order.CustomerId, null, order.Id, deliveryId, order.PricingMode, null, stampDuty, null,
            0L, 0L, 0L, 0L, 0L, null, null, null, null, null, null, 0L, null, null, 0L, 0L, null, 0L, null, 0,
            null, serialsAtIssue);
        sale = await FreezeFiscalNaturesAsync(tx, Freeze(sale, fiscal), ct);
        // The last argument tells the planner whether the mode was given explicitly or set to
        // "Cash" above.
        sale = await PlanPaymentAsync(tx, sale, mode ?? order.PaymentMode, received, fiscal, ct, mode != null);
        await tx.SaveSaleAsync(sale, ct);
        _faults.Hit("after-delivery-invoice");
        await ChainSaleAsync(tx, "facture", sale, ct);
        await BelowCostAsync(tx, scope, lines, sale.Number, sale.CustomerName, true, ct);

        Guid paymentId = Guid.NewGuid();
        // The applied amount is always stored as a "Cash" payment; its id is reused by the
        // stamp-duty record below.
        if (totals.AppliedMinor > 0)
            await tx.AddPaymentAsync(new Payment(paymentId, sale.Id, totals.AppliedMinor, "Cash", at,
                null, 0L, null, null, null, false, false), ct);
        await CashCeilingAsync(tx, scope, totals.AppliedMinor, "Facture", sale.Number, sale.CustomerName, ct);
        if (stamped && totals.AppliedMinor > 0)
            await tx.AddStampDutyAsync(new StampDuty(Guid.NewGuid(), sale.Id, paymentId, at,
                totals.AppliedMinor, stampDuty, "Invoice", fiscal.StampVersion), ct);
        // A walk-in cheque, transfer or card pays the whole sale total as a separate payment.
        if (directPayment != null)
            await tx.AddPaymentAsync(new Payment(Guid.NewGuid(), sale.Id, sale.Totals.TotalMinor, directPayment, at,
                null, 0L, null, null, null, false, false), ct);
        _faults.Hit("after-delivery-invoice-payment");
        return sale;
    }
}
