/*
 * Turns a fabrication order into a posted invoice inside the caller's unit of work. The job is
 * stored as a new single-use product, a one-line draft for it is priced with the customer's fiscal
 * context, and the order's advance, an optional non-cash part and cash are then applied against
 * the total in that order. Every refusal except the final credit check happens after the product
 * is added but before the draft and sale are saved. After the sale is saved, payments and any
 * stamp-duty record are linked to its id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Invoices a fabrication order: the job is minted as a one-off flat-rate product
    /// (<c>forfait</c>) and sold through the same tax and price paths as any other sale.
    /// The advance already paid on the order, a non-cash part and cash settle the total;
    /// whatever is left is checked against the customer's credit.
    /// </summary>
    private async Task<Sale> InvoiceFabricationAsync(IUnitOfWork tx, Scope scope, FabOrder o, Customer customer,
        string name, long price, long costMinor, long cashMinor, long otherMinor, string otherMethod,
        bool overrideCredit, DateTimeOffset at, CancellationToken ct)
    {
        // A walk-in customer changes the name printed on the document and may not leave any
        // balance unpaid.
        var walkIn = WalkInRules.Is(customer);
        await RequireMentionsAsync(tx, o.CustomerId, ct);
        await RequireClockAsync(tx, at, ct);
        var fiscal = await FiscalContextAsync(tx, at, o.CustomerId, ct);

        // The reference is "LIB-" plus the first eight hex characters of a fresh GUID,
        // upper-cased, so each invoice gets its own product.
        var product = new Product(Guid.NewGuid(),
            "LIB-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
            name, "forfait", false, price, costMinor, o.TaxBps, 1, Array.Empty<Identifier>(),
            new ProductClassification(FabFamily, null, null, null),
            null, null, false, null, null, null, null, null);
        await tx.AddProductAsync(product, ct);

        var customerName = walkIn ? WalkInRules.DocumentName(o.CustomerName, o.Phone) : customer.Name;
        // A dictionary holding only the minted product is passed through ApplyFiscal, so the
        // shared pricing path prices it under this customer's fiscal context.
        var products = ApplyFiscal(new Dictionary<Guid, Product> { [product.Id] = product }, fiscal, o.CustomerId);
        var draft = new Draft(Guid.NewGuid(), 1, "Posted", customerName,
            [new BasketLine(product.Id, 1000L, 1, null, 0, null, 0L, null, null, null)],
            o.CustomerId, null, 0, 0L, null, 0);

        var (lines, totals) = Rules.Price(draft, products, 0L, 0L, false, NoReg, true, true, fiscal);
        RequireNoVat(fiscal, lines);

        // The advance is clamped to the range from zero to the total. For example, a total of
        // 50000 with PaidMinor of 60000 gives an advance of 50000 and a remaining balance of 0.
        var advance = Math.Min(Math.Max(0L, o.PaidMinor), totals.TotalMinor);
        var remaining = totals.TotalMinor - advance;

        string otherKind = null;
        // The non-cash part may not be cash and may not exceed the balance after the advance. For
        // example, with 30000 remaining, a card amount of 35000 is refused with status 409.
        if (otherMinor > 0)
        {
            otherKind = FabricationRules.Method(otherMethod);
            if (otherKind == "Cash")
                throw new RuleException("INVALID_PAYMENT_METHOD",
                    "Part non espèces : chèque, virement ou carte. / الجزء غير النقدي: صك أو تحويل أو بطاقة.", 422);
            if (otherMinor > remaining)
                throw new RuleException("NON_CASH_OVERPAYMENT",
                    "La part payée par carte, virement ou chèque ne peut pas dépasser le reste à payer. / الجزء المدفوع بالبطاقة أو التحويل أو الصك لا يمكن أن يتجاوز الباقي.", 409);
        }

        var (stamped, _) = await StampPolicyAsync(tx, ct);
        // Cash already paid only counts up to the advance, and it is added to the stamp-duty base
        // below.
        var cashAlreadyPaid = Math.Min(Math.Max(0L, o.CashPaidMinor), advance);
        // Cash settles only what is left after the non-cash part. The stamp function is supplied
        // only when the stamp policy is on, and null otherwise.
        var (cashApplied, stamp, change) = FabricationRules.SettleCash(remaining - otherMinor, cashMinor, cashAlreadyPaid,
            stamped ? new Func<long, long>(cash => StampDutyOf(fiscal, cash)) : null);

        // Whatever is not covered by the advance, the non-cash part and the applied cash is due.
        var due = remaining - otherMinor - cashApplied;
        if (due > 0 && walkIn)
            throw WalkInRules.CreditRefused();

        // A cash session is demanded only when cash or stamp duty is collected now. The conditions
        // short-circuit, so the settings are read only when needed.
        if (cashApplied + stamp > 0
            && await tx.SuperetteReadyAsync(ct)
            && (await tx.SuperetteSettingsAsync(ct)).RequireCashSession
            && await tx.OpenCashSessionForAsync(scope.UserId, false, ct) is null)
            throw new RuleException("CASH_SESSION_REQUIRED",
                "Ouvrez d’abord votre caisse (fond de caisse) : menu Ventes › Ma caisse. / افتح صندوقك أولا (رصيد الافتتاح): قائمة المبيعات › صندوقي.", 409);

        // ReceivedMinor counts all the cash tendered, while AppliedMinor counts only the cash
        // actually applied.
        totals = totals with
        {
            ReceivedMinor = advance + otherMinor + cashMinor,
            AppliedMinor = advance + otherMinor + cashApplied,
            ChangeMinor = change,
            DueMinor = due
        };

        var number = await NumberAsync(tx, "F", at, () => NextInvoiceNumberAsync(tx, at, ct), ct);
        await tx.SaveDraftAsync(draft, ct);

        // Cash wins, then the non-cash kind, then the advance. A stamp with no applied cash still
        // counts as cash. For example, an advance plus a card part gives the card kind.
        var method = cashApplied > 0 ? "Cash"
            : otherMinor > 0 ? otherKind
            : advance > 0 ? "Advance"
            : stamp > 0 ? "Cash"
            : null;

        // When the method is cash, the non-cash kind and amount go in the secondary payment
        // fields.
        var sale = new Sale(Guid.NewGuid(), draft.Id, number, at, customerName, "Posted", lines, totals,
            null, null, o.CustomerId, null, null, null, "final", method, stamp,
            method == "Cash" && otherMinor > 0 ? otherKind : null,
            method == "Cash" ? otherMinor : 0L,
            0L, 0L, 0L, 0L, null, null, null, null, null, null, 0L, null, null, 0L, 0L,
            o.Number, advance, null, 0, null, false);
        // The fiscal snapshot is frozen onto the sale before it is saved and chained.
        sale = await FreezeFiscalNaturesAsync(tx, Freeze(sale, fiscal), ct);

        await tx.SaveSaleAsync(sale, ct);
        await ChainSaleAsync(tx, "facture", sale, ct);
        await tx.AuditAsync("sale.posted", sale.Id, ct);
        await BelowCostAsync(tx, scope, lines, sale.Number, sale.CustomerName, true, ct);

        // The ids are kept so that stamp duty links to the cash payment, or to the advance payment
        // when no cash was applied now.
        Guid? advancePaymentId = null;
        Guid? cashPaymentId = null;
        if (advance > 0)
        {
            advancePaymentId = Guid.NewGuid();
            await tx.AddPaymentAsync(new Payment(advancePaymentId.Value, sale.Id, advance, "Advance", at,
                null, 0L, null, null, null, false, false), ct);
        }
        if (otherMinor > 0)
        {
            await tx.AddPaymentAsync(new Payment(Guid.NewGuid(), sale.Id, otherMinor, otherKind, at,
                null, 0L, null, null, null, false, false), ct);
        }
        if (cashApplied > 0)
        {
            cashPaymentId = Guid.NewGuid();
            await tx.AddPaymentAsync(new Payment(cashPaymentId.Value, sale.Id, cashApplied, "Cash", at,
                null, 0L, null, null, null, false, false), ct);
            await CashCeilingAsync(tx, scope, cashApplied, "Facture", sale.Number, sale.CustomerName, ct);
        }

        var stampedCash = cashAlreadyPaid + cashApplied;
        // The stamp-duty base covers cash from the advance plus cash applied now. The stamp amount
        // comes from SettleCash.
        if (stamped && stampedCash > 0)
        {
            await tx.AddStampDutyAsync(new StampDuty(Guid.NewGuid(), sale.Id, cashPaymentId ?? advancePaymentId,
                at, stampedCash, stamp, "Invoice", fiscal.StampVersion), ct);
        }

        // Only a remaining balance triggers the credit check, because walk-ins were already
        // refused.
        if (due > 0)
            await CreditCheckAsync(tx, scope, sale, overrideCredit, ct);

        return sale;
    }
}
