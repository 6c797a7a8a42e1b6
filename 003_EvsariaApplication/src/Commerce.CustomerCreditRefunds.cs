/*
 * Handles customer credit notes and refunds against posted sales, along with read-only balance and
 * list queries and the invoicing of a delivery. Read methods demand the Delivery permission and
 * then open a read transaction through the caller's scope. The mutating commands run inside
 * ExecuteAsync with a command id and an event name, take the "sale:{id}" lock and reread the sale.
 * The refund preview and the refund command derive the same figures: paid is the sum of payments,
 * credited is the sum of active credits, refundable comes from CustomerCreditRules and a cash cap
 * from VoucherRules. The command recomputes these figures itself and rejects with 409 when the
 * client's optional expectations differ. Posting a credit also withdraws loyalty points and can
 * receive returned stock in the same transaction.
 */
using Evsaria.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Evsaria.Core.Rules;

namespace Evsaria.Application
{
    public sealed partial class Commerce
    {
        /// <summary>Non-mutating refund preview. The supplied preview is not
        /// treated as authority: the refund command below recalculates and
        /// enforces the same invariants inside its own transaction.</summary>
        public async Task<CustomerRefundPreview> PreviewCustomerRefundAsync(Scope scope, CustomerRefundPreviewRequest request, CancellationToken ct = default)
        {
            scope.Demand(Permission.Delivery);
            // Money validates the amount, but unlike the refund command a zero amount is accepted
            // here, which gives a preview with a zero stamp and a zero net.
            Money(request.AmountMinor);
            if (request.Method is not ("Cash" or "Cheque" or "Transfer")) throw new RuleException("INVALID_METHOD", "Mode de remboursement inconnu. / طريقة استرداد المبلغ غير معروفة.", 422);
            await using var tx = await _dataStore.BeginReadAsync(scope, ct);
            var sale = await tx.SaleAsync(request.SaleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
            if (sale.Status != "Posted") throw new RuleException("SALE_CLOSED", "Facture annulée. / الفاتورة ملغاة.", 409);
            var payments = await tx.PaymentsAsync(sale.Id, ct);
            var refunds = await tx.CustomerRefundsAsync(sale.Id, ct);
            var paid = payments.Sum(p => p.AmountMinor);
            var credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
            var credited = credits.Sum(c => c.TotalMinor);
            // Example: refundable 5000 with a cash cap of 3000 gives maxAmount 3000, while a null
            // cap makes Math.Min compare refundable with itself, so maxAmount equals refundable.
            var refundable = CustomerCreditRules.Refundable(sale, paid, credited);
            var cashCap = VoucherRules.CashRefundable(payments, refunds);
            var maxAmount = Math.Min(refundable, cashCap ?? refundable);
            // The preview checks against the combined limit, whereas the command checks refundable
            // and the cash cap separately, each with its own error code.
            if (request.AmountMinor > maxAmount) throw new RuleException("OVER_REFUND", "Montant supérieur au crédit remboursable en argent. / المبلغ أكبر من الرصيد القابل للاسترداد المالي.", 409);
            // A stamp adjustment is asked only for a positive cash amount, and the amount is
            // passed negated, the same sign the command uses when it records the refund.
            var stamp = request.Method == "Cash" && request.AmountMinor > 0
                ? await StampAdjustmentPreviewAsync(tx, sale, -request.AmountMinor, ct)
                : 0;
            // The RefundBalanceExpectation is returned so the client can send it back as
            // ExpectedBalance for the command to compare. The net is amount minus stamp, and
            // checked makes an overflow throw instead of wrapping; for example, 10000 with a stamp
            // of 150 gives 9850.
            return new CustomerRefundPreview(sale.Id, sale.Number, sale.CustomerId, sale.CustomerName, new RefundBalanceExpectation(paid, credited, refundable, cashCap), maxAmount, request.AmountMinor, request.Method, stamp, checked(request.AmountMinor - stamp));
        }

        /// <summary>Authoritative sale balance/refund snapshot. Read-only,
        /// read through the caller's scope.</summary>
        public async Task<SaleCreditBalance> SaleCreditBalanceAsync(Scope scope, Guid saleId, CancellationToken ct = default)
        {
            // Unlike the preview, this snapshot does not reject a sale that is not Posted; it
            // returns sale.Status so the caller can tell.
            scope.Demand(Permission.Delivery);
            await using var tx = await _dataStore.BeginReadAsync(scope, ct);
            var sale = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
            var payments = await tx.PaymentsAsync(saleId, ct);
            var paid = payments.Sum(p => p.AmountMinor);
            var credited = (await tx.ActiveCustomerCreditsAsync(saleId, ct)).Sum(c => c.TotalMinor);
            var refunds = await tx.CustomerRefundsAsync(saleId, ct);
            var cashRefundable = VoucherRules.CashRefundable(payments, refunds);
            // Due and Refundable are both derived from the same sale, paid and credited figures,
            // so they agree with what the preview and the command compute.
            return new SaleCreditBalance(saleId, sale.Totals.TotalMinor, paid, credited, CustomerCreditRules.Due(sale, paid, credited), CustomerCreditRules.Refundable(sale, paid, credited), sale.Status, cashRefundable);
        }

        /// <summary>
        /// Restock also needs the Adjust permission, which is checked here before ExecuteAsync runs
        /// and demanded again inside the core method.
        /// </summary>
        public Task<CustomerCredit> PostCustomerCreditAsync(Scope scope, Guid commandId, PostCustomerCredit request, CancellationToken ct = default)
        {
            if (request.Restock) scope.Demand(Permission.Adjust);
            // The callback returns the credit together with its id as the pair ExecuteAsync takes.
            return ExecuteAsync<CustomerCredit>(scope, Permission.Delivery, commandId, "customer.credit.posted", request, async tx =>
            {
                var credit = await PostCustomerCreditCoreAsync(tx, scope, request, ct);
                return (credit, credit.Id);
            }, ct);
        }

        private async Task<CustomerCredit> PostCustomerCreditCoreAsync(IUnitOfWork tx, Scope scope, PostCustomerCredit request, CancellationToken ct)
        {
            // A return selection is only meaningful when Restock is set, so sending one without it
            // is refused before the lock is taken.
            if (!request.Restock && request.Identification is not null) throw ReturnIdentityError("RETURN_SELECTION_INVALID", "Décochez le retour ou retirez sa sélection.", "ألغ الإرجاع أو أزل اختياره.");
            if (request.Restock) scope.Demand(Permission.Adjust);
            // The credit and refund commands both take this same key before reading the sale, so
            // the history and payments read below are read under that lock.
            await tx.LockAsync($"sale:{request.SaleId}", ct);
            var sale = await tx.SaleAsync(request.SaleId, true, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
            await RequireNotInvoicedAsync(tx, sale, "", ct);
            // These earlier active credits feed both the pricing of the lines and, as the amount
            // credited before this note, the loyalty computation.
            var history = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
            // When the client sends the paid total its preview showed, any change in payments
            // since then aborts with 409; without that value, no such comparison happens.
            if (request.ExpectedPaidMinor is { } expectedPaid)
            {
                Money(expectedPaid);
                var actualPaid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                if (actualPaid != expectedPaid) throw new RuleException("CREDIT_BALANCE_CHANGED", "Les règlements de la facture ont changé. Actualisez l’aperçu avant de valider l’avoir. / تغيرت تسديدات الفاتورة. حدّث المعاينة قبل تأكيد الإشعار الدائن.", 409);
            }
            // The request is priced against the sale and its earlier credits, and the credit total
            // is the sum of the resulting line totals.
            var lines = CustomerCreditRules.Price(sale, request, history);
            // The timestamp is read once and reused for the date check, the clock check, the
            // numbering and the credit, so all of them agree.
            var at = _timeProvider.GetUtcNow();
            if (at < sale.PostedAt) throw new RuleException("INVALID_DATE", "Avoir antérieur à la facture. / الإشعار الدائن سابق لتاريخ الفاتورة.", 422);
            await RequireClockAsync(tx, at, ct);
            // The credit number is drawn with the "AC" prefix for this timestamp.
            var number = await CustomerNumberAsync(tx, "AC", at, ct);
            // Text limits the reference to 80 characters and the reason to 240.
            var credit = new CustomerCredit(Guid.NewGuid(), sale.Id, sale.CustomerId, number, Text(request.Reference, "Référence", 80), Text(request.Reason, "Motif", 240), at, scope.UserId, lines, lines.Sum(l => l.TotalMinor));
            await tx.AddCustomerCreditAsync(credit, ct);
            await ChainCreditAsync(tx, credit, ct);
            // history still holds only the earlier credits, so its sum is the amount credited
            // before this note; LoyaltyCreditAsync adds this note's total itself.
            await LoyaltyCreditAsync(tx, scope, sale, credit, history.Sum(c => c.TotalMinor), ct);
            // If this invoice came from a single delivery note, the returned
            // quantities of stock-tracked products are received through
            // ReceiveReturnInTxAsync and linked to this credit. The credit and
            // the return remain a single transaction.
            if (request.Restock)
            {
                // Restocking requires a single delivery note linked to the sale; without one the
                // request is refused rather than receiving stock with no source.
                if (sale.CustomerDeliveryId is not { } deliveryIdValue)
                    throw new RuleException("RESTOCK_NO_DELIVERY", "Cette facture n’a pas de bon de livraison unique (facture avant livraison, récapitulative ou de tickets) : décochez « Remettre en stock ». Pour un ticket, faites le retour à la caisse (F9). / هذه الفاتورة بدون وصل تسليم واحد: ألغِ « إرجاع إلى المخزون ». للتذكرة، قم بالإرجاع من الصندوق (F9).", 422);
                var deliveryId = deliveryIdValue;
                var delivery = await tx.CustomerDeliveryAsync(deliveryId, ct) ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
                // Request lines are grouped by product and their milli-quantities summed, then
                // only products that appear on the delivery with TrackStock are kept. Example: two
                // lines for product P of 500 and 1500 become one quantity of 2000, and an
                // untracked product is dropped. When nothing remains, no return is received and
                // the credit still posts.
                var received = request.Lines.GroupBy(l => l.ProductId).Select(g => new DeliveryQuantity(g.Key, g.Sum(x => x.QuantityMilli))).Where(l => delivery.Lines.Any(d => d.ProductId == l.ProductId && d.TrackStock)).ToArray();
                if (received.Length > 0)
                {
                    try
                    {
                        // The return uses the credit's number and reason and carries the sale id,
                        // which links the stock receipt to this credit.
                        var returned = await ReceiveReturnInTxAsync(tx, scope, new ReceiveCustomerReturn(deliveryId, credit.Number, credit.Reason, received, request.Identification), ct, sale.Id);
                        await tx.AuditAsync("customer.return.received", returned.Id, ct);
                    }
                    catch (RuleException ex) when (ex.Code == "OVER_RETURN")
                    {
                        // Only OVER_RETURN is replaced, with a message telling the user to untick
                        // restocking; any other rule error propagates unchanged.
                        throw new RuleException("OVER_RETURN", "Ces articles sont déjà revenus en stock (retour sur le bon de livraison) : décochez « Remettre en stock ». / هذه المواد عادت إلى المخزون من قبل: ألغِ « إرجاع إلى المخزون ».", 422);
                    }
                }
            }
            _faults.Hit("after-customer-credit");
            return credit;
        }

        /// <summary>Whether a loyalty movement was written by a credit note
        /// or by its reversal, recognised by the note's prefix.</summary>
        private static bool LoyaltyCreditMove(LoyaltyMove m)
            => m.Kind == "Adjust" && m.Note is not null
               && (m.Note.StartsWith("Avoir ", StringComparison.Ordinal)
                   || m.Note.StartsWith("Extourne ", StringComparison.Ordinal));

        /// <summary>Withdraw the loyalty points a credit note takes back from
        /// the sale, inside the note's transaction.</summary>
        internal async Task LoyaltyCreditAsync(IUnitOfWork tx, Scope scope, Sale sale, CustomerCredit credit, long creditedBefore, CancellationToken ct)
        {
            // Nothing happens for a sale without a customer, a sale that earned no points, or when
            // SuperetteReadyAsync returns false.
            if (sale.CustomerId is not { } customerId || sale.LoyaltyEarned <= 0 || !await tx.SuperetteReadyAsync(ct)) return;
            // Withdrawals by earlier credit notes are negative and the points given back by
            // reversals are positive, so the sum is negated; moves of -30 and +10 give
            // priorCredited 20.
            var priorCredited = -(await tx.LoyaltyMovesOfSaleAsync(sale.Id, ct)).Where(LoyaltyCreditMove).Sum(m => m.Points);
            // CreditBack receives the cumulative credited amount including this note, the points
            // already withdrawn and the customer's balance; the checked addition throws on
            // overflow.
            var delta = LoyaltyRules.CreditBack(sale, checked(creditedBefore + credit.TotalMinor), priorCredited, await tx.LoyaltyBalanceAsync(customerId, true, ct));
            // Only a positive delta writes a move. It is stored negative, with "Avoir " plus the
            // credit number as its note, which is the text the reversal and LoyaltyCreditMove
            // match on.
            if (delta > 0) await tx.AddLoyaltyMoveAsync(
                new LoyaltyMove(Guid.NewGuid(), customerId, sale.Id, "Adjust", -delta, _timeProvider.GetUtcNow(), scope.UserId, "Avoir " + credit.Number), ct);
        }

        /// <summary>Give back the loyalty points a credit note withdrew when
        /// the note is reversed, inside the reversal's transaction.</summary>
        internal async Task LoyaltyCreditReversedAsync(IUnitOfWork tx, Scope scope, Sale sale, CustomerCredit credit, CancellationToken ct)
        {
            if (sale.CustomerId is not { } customerId || sale.LoyaltyEarned <= 0 || !await tx.SuperetteReadyAsync(ct)) return;
            // Only Adjust moves whose note equals this credit's exact note are summed, so only
            // this note's withdrawal is returned; a withdrawal of -25 gives a restitution of 25.
            var restitution = -(await tx.LoyaltyMovesOfSaleAsync(sale.Id, ct)).Where(m => m.Kind == "Adjust" && m.Note == "Avoir " + credit.Number).Sum(m => m.Points);
            // The "Extourne " prefix lets LoyaltyCreditMove count this move, so a later credit
            // sees -30 and +30 netting to zero points withdrawn.
            if (restitution > 0) await tx.AddLoyaltyMoveAsync(
                new LoyaltyMove(Guid.NewGuid(), customerId, sale.Id, "Adjust", restitution, _timeProvider.GetUtcNow(), scope.UserId, "Extourne " + credit.Number), ct);
        }

        public Task<CustomerRefund> RefundCustomerCreditAsync(Scope scope, Guid commandId, RefundCustomerCredit request, CancellationToken ct = default)
            => ExecuteAsync<CustomerRefund>(scope, Permission.Delivery, commandId, "customer.credit.refunded", request, async tx =>
            {
                await tx.LockAsync($"sale:{request.SaleId}", ct);
                var sale = await tx.SaleAsync(request.SaleId, true, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
                // Refunds are taken only on a sale whose status is Posted.
                if (sale.Status != "Posted") throw new RuleException("SALE_CLOSED", "Facture annulée. / الفاتورة ملغاة.", 409);
                Money(request.AmountMinor);
                // Money validates the amount first, and zero is then refused explicitly, unlike in
                // the preview.
                if (request.AmountMinor == 0) throw new RuleException("INVALID_MONEY", "Montant positif requis. / المبلغ يجب أن يكون موجبا.", 422);
                if (request.Method is not ("Cash" or "Transfer" or "Cheque")) throw new RuleException("INVALID_METHOD", "Mode de remboursement inconnu. / طريقة استرداد المبلغ غير معروفة.", 422);
                var payments = await tx.PaymentsAsync(sale.Id, ct);
                var refunds = await tx.CustomerRefundsAsync(sale.Id, ct);
                var paid = payments.Sum(p => p.AmountMinor);
                var credited = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
                var refundable = CustomerCreditRules.Refundable(sale, paid, credited);
                var cashRefundable = VoucherRules.CashRefundable(payments, refunds);
                // Each expected figure is validated as money and the whole expectation is compared
                // with the figures recomputed under the lock. Any difference, including a cash cap
                // that appeared or vanished, rejects with 409 so the user reviews the amount.
                if (request.ExpectedBalance is { } expectedBalance)
                {
                    Money(expectedBalance.PaidMinor);
                    Money(expectedBalance.CreditedMinor);
                    Money(expectedBalance.RefundableMinor);
                    if (expectedBalance.CashRefundableMinor is { } expectedCashRefundable) Money(expectedCashRefundable);
                    var actual = new RefundBalanceExpectation(paid, credited, refundable, cashRefundable);
                    if (expectedBalance != actual) throw new RuleException("REFUND_BALANCE_CHANGED", "Le crédit remboursable a changé. Actualisez puis vérifiez le montant. / تغير الرصيد القابل للاسترداد. حدّث ثم تحقق من المبلغ.", 409);
                }
                // Non-cash refunds have a zero stamp, and a cash stamp must match the one the
                // client was shown whenever it sends one.
                var actualStamp = request.Method == "Cash"
                    ? await StampAdjustmentPreviewAsync(tx, sale, -request.AmountMinor, ct)
                    : 0;
                if (request.ExpectedStampAdjustmentMinor is { } expectedStamp && expectedStamp != actualStamp) throw new RuleException("REFUND_PREVIEW_CHANGED", "L’ajustement du timbre a changé. Actualisez le total à rendre. / تغير تعديل حق الطابع. حدّث المجموع الواجب رده.", 409);
                // Only the refundable amount is checked here; the voucher cash cap is checked next
                // under its own code, so the message can state the cash limit.
                if (request.AmountMinor > CustomerCreditRules.Refundable(sale, paid, credited)) throw new RuleException("OVER_REFUND", "Le remboursement dépasse le trop-perçu. / المبلغ المسترد يتجاوز المبلغ الزائد المحصل.", 409);
                var paymentsNow = await tx.PaymentsAsync(sale.Id, ct);
                var refundsNow = await tx.CustomerRefundsAsync(sale.Id, ct);
                // A null cap sets no limit. With a cap of 3000, a request for 4000 fails, and the
                // message formats 3000 through Money.
                if (VoucherRules.CashRefundable(paymentsNow, refundsNow) is { } cashCap && request.AmountMinor > cashCap)
                    throw new RuleException("VOUCHER_PART_NO_CASH", $"Vente payée en partie par bon d’achat : on rend au plus {Money(cashCap)} en argent (ce qui a été payé en argent) ; le reste reste en bon d’achat. / بيع مدفوع جزئيا بقسيمة شراء: يرد نقدا {Money(cashCap)} على الأكثر (ما دفع نقدا)؛ ويبقى الباقي قسيمة شراء.", 409);
                var refund = new CustomerRefund(Guid.NewGuid(), sale.Id, request.AmountMinor, request.Method, Text(request.Reason, "Motif", 240), _timeProvider.GetUtcNow(), scope.UserId);
                await tx.AddCustomerRefundAsync(refund, ct);
                // The refund is also recorded as a negative payment with the refund's id and time,
                // so later paid sums drop by the refunded amount; for example, paid 12000 followed
                // by a refund of 2000 reads back as paid 10000.
                await tx.AddPaymentAsync(new Payment(refund.Id, sale.Id, -refund.AmountMinor, "CreditRefund", refund.At), ct);
                // Only cash refunds write a stamp adjustment, tagged with the refund id and
                // "Refund".
                if (request.Method == "Cash") await StampAdjustAsync(tx, sale, -refund.AmountMinor, refund.Id, refund.At, "Refund", ct);
                _faults.Hit("after-customer-refund");
                return (refund, refund.Id);
            }, ct);

        public async Task<IReadOnlyList<CustomerCredit>> CustomerCreditsAsync(Scope scope, Guid saleId, CancellationToken ct = default)
        {
            scope.Demand(Permission.Delivery);
            await using var tx = await _dataStore.BeginReadAsync(scope, ct);
            // The sale is looked up first, so an unknown id gives NOT_FOUND rather than an empty
            // list.
            if (await tx.SaleAsync(saleId, false, ct) is null) throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
            return await tx.CustomerCreditsAsync(saleId, ct);
        }

        public async Task<IReadOnlyList<CustomerRefund>> CustomerRefundsAsync(Scope scope, Guid saleId, CancellationToken ct = default)
        {
            scope.Demand(Permission.Delivery);
            await using var tx = await _dataStore.BeginReadAsync(scope, ct);
            // Same existence check as the credit list, so an unknown sale is reported rather than
            // returning an empty list.
            if (await tx.SaleAsync(saleId, false, ct) is null) throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
            return await tx.CustomerRefundsAsync(saleId, ct);
        }

        /// <summary>
        /// This command needs Finance rather than Delivery. The delivery is invoiced and the credit
        /// limit is then checked on the resulting sale within the same callback.
        /// </summary>
        public Task<Sale> InvoiceCustomerDeliveryAsync(Scope scope, Guid commandId, InvoiceCustomerDelivery request, CancellationToken ct = default)
            => ExecuteAsync<Sale>(scope, Permission.Finance, commandId, "customer.delivery.invoiced", request, async tx =>
            {
                var invoiceSale = await InvoiceDeliveryCoreAsync(tx, scope, request, ct);
                await CreditCheckAsync(tx, scope, invoiceSale, request.OverrideCreditLimit, ct);
                return (invoiceSale, invoiceSale.Id);
            }, ct);

        /// <summary>Enforce the customer's credit limit on an invoiced delivery,
        /// inside the invoicing transaction. The override request is passed on
        /// to the credit-limit check as asked.</summary>
        private async Task CreditCheckAsync(IUnitOfWork tx, Scope scope, Sale invoice, bool overrideAsked, CancellationToken ct)
        {
            // A sale without a customer skips the credit-limit check entirely.
            if (invoice.CustomerId is not { } customerId) return;
            await RequireCreditLimitAsync(tx, scope, customerId, invoice, overrideAsked, ct);
        }
    }
}
