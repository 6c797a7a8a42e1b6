/*
 * Records back-office returns against till tickets, and serves the back-office screens for
 * customer files, recent credit notes and ticket lookup. A return runs inside one command
 * transaction. It validates the ticket, optionally puts stock-tracked articles back into stock
 * with their identification, then always issues a customer credit and, in refund mode, pays out
 * part of it. The optional HA context changes that path in four places: it skips the
 * native-mutation guard, rejects lines that have identity options, and wraps the stock movements
 * in its prepare, before and after calls. The read methods open a read transaction and recompute
 * refund balances, statuses and cash ceilings per sale on every call.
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


    /// <summary>
    /// Requires the BoEkam permission on top of the PosUse permission that ExecuteAsync receives,
    /// and runs the work under the command id and the "pos.return.bo" key.
    /// </summary>
    public Task<BoPosReturnResult> BoPosReturnAsync(Scope scope, Guid commandId, BoPosReturn request, CancellationToken ct = default)
    {
        scope.Demand(Permission.BoEkam);
        return ExecuteAsync(scope, Permission.PosUse, commandId, "pos.return.bo", request, async tx =>
        {
            var result = await BoPosReturnInTxAsync(tx, scope, request, ct);
            // The command's key record is the stock return when one was written, and the credit
            // otherwise.
            return (result, result.Return?.Id ?? result.Credit.Id);
        }, ct);
    }

    /// <summary>
    /// Checks everything that can be checked before the first write, then writes in a fixed order:
    /// return and identities, stock, credit with its chain and loyalty entries, then the refund
    /// with its negative payment and stamp.
    /// </summary>
    async Task<BoPosReturnResult> BoPosReturnInTxAsync(IUnitOfWork tx, Scope scope, BoPosReturn request,
        CancellationToken ct, HaPosContext? ha = null)
    {
        scope.Demand(Permission.CaisseRead);
        // The native mirror, as home sales and offline capture are. Refunds and avoirs are
        // exempt: returns are exactly how a ticket is corrected; only RESTOCKING writes back.
        if (ha is null && request.Restock)
            await HaPosGuardNativeMutationAsync(tx, request.SaleId, ct);
        // Mode is compared exactly, so other spellings or casings are rejected.
        if (request.Mode is not ("avoir" or "rembours"))
            throw new RuleException("INVALID_MODE", "Choisissez un avoir ou un remboursement. / اختر إشعارا دائنا أو استرجاع المبلغ.");
        var reason = Rules.Text(request.Reason, "Motif", 240);
        // The sale lock is taken before the sale and its balance are read, so two returns on one
        // ticket cannot both price against the same history.
        await tx.LockAsync("sale:" + request.SaleId, ct);
        var sale = await tx.SaleAsync(request.SaleId, true, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        if (sale.CustomerDeliveryId is not null || sale.CustomerOrderId is not null)
            throw new RuleException("RETURN_REQUIRES_DELIVERY", "Utilisez le retour lié au bon de livraison. / استعمل الإرجاع المرتبط بوصل التسليم.", 409);
        // Identification is only meaningful when articles come back into stock, so it is refused
        // without Restock.
        if (!request.Restock && request.Identification is not null)
            throw ReturnIdentityError("RETURN_SELECTION_INVALID",
                "Retirez la sélection si les articles ne sont pas remis en stock.",
                "أزل الاختيار إذا لم تعد المواد إلى المخزون.");
        var before = await TicketRefundBalanceAsync(tx, sale, ct);
        // Optimistic check: when the client sends the balance it computed, any change since then
        // aborts the return instead of silently crediting a different amount.
        if (request.ExpectedBalance is not null && request.ExpectedBalance != before)
            throw ReturnIdentityError("RETURN_BALANCE_CHANGED",
                "Le solde du ticket a changé. Actualisez le calcul avant de valider.",
                "تغير رصيد التذكرة. حدّث الحساب قبل التأكيد.");
        await RequireNotInvoicedAsync(tx, sale, "", ct);
        // Dry run of the credit pricing against the credits already active. The result is
        // discarded; its only purpose is to throw before any return or stock row is written.
        CustomerCreditRules.Price(sale,
            new PostCustomerCredit(sale.Id, request.ExpectedCreditedMinor, "Préparation", reason, request.Lines),
            await tx.ActiveCustomerCreditsAsync(sale.Id, ct));
        var at = _timeProvider.GetUtcNow();
        if (at < sale.PostedAt) throw new RuleException("INVALID_DATE", "Le retour ne peut pas précéder la vente. / لا يمكن أن يسبق الإرجاع البيع.");
        // A credit note in avoir mode has to be held on a customer account, so an anonymous ticket
        // can only be refunded.
        if (request.Mode == "avoir" && sale.CustomerId is null)
            throw new RuleException("CREDIT_NEEDS_CUSTOMER", "Ticket sans client : l’avoir ne peut être gardé sur un compte, choisissez le remboursement. / تذكرة بدون زبون: لا يمكن حفظ الإشعار الدائن في حساب، اختر استرجاع المبلغ.", 409);

        PosReturn? posReturn = null;
        if (request.Restock)
        {
            ContainerRules.Active(await tx.ContainerSourceAsync([sale.Id], ct));
            // Keeps only requested lines whose product appears on the sale with TrackStock set; a
            // product missing from the sale maps to false and is dropped here.
            var physical = request.Lines.Where(l => sale.Lines.FirstOrDefault(x => x.ProductId == l.ProductId)?.TrackStock ?? false).ToArray();
            if (physical.Length > 0)
            {
                var history = await tx.PosReturnsAsync(sale.Id, ct);
                var reversals = await tx.PosReturnReversalsAsync(sale.Id, ct);
                // Earlier returns cancelled by reversals no longer count toward what can still be
                // returned; with no reversals the raw history is used as is.
                var activeHistory = reversals.Count == 0 ? history : PosReturnReversalRules.Active(sale, history, reversals);
                var returnId = Guid.NewGuid();
                // The real return number is not allocated yet, so a reference built from the new
                // id stands in until the allocation below.
                var draft = new ReceivePosReturn(sale.Id, "BO " + returnId.ToString("N"), reason, physical);
                var lines = PosReturnRules.Receive(draft, sale, activeHistory);
                if (request.Identification is not null)
                {
                    // Identification runs under a lock on this sale's serials and a global IMEI
                    // lock, which serializes serial assignment across sales.
                    await tx.LockAsync("serials:sale:" + sale.Id, ct);
                    await tx.LockAsync("serials:imei", ct);
                }
                var options = await TicketReturnIdentityOptionsAsync(tx, sale, activeHistory, ct);
                // The HA path cannot carry identification, so any returned product that has
                // identity options forces the strict ticket return instead.
                if (ha is not null && options.Any(o => lines.Any(l => l.ProductId == o.ProductId)))
                    throw StrictTicketReturnRequired();
                await ValidateReturnIdentificationAsync(tx, sale, lines, options, request.Identification, true, ct);
                var frozen = FreezeReturnIdentification(request.Identification, options);
                if (ha is not null)
                    await HaPosPrepareExistingStockAsync(tx, scope, ha, ct);
                // Rejects the return if a product's unit or stock tracking changed since the sale.
                // Products are visited in ProductId order, the same order used for the stock
                // movements below.
                foreach (var line in lines.OrderBy(x => x.ProductId))
                {
                    var product = await tx.ProductAsync(line.ProductId, true, ct)
                        ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                    if (product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                        throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
                }
                // Numbers are drawn only after every check has passed. Receive runs again with the
                // final "BO " reference so that the stored reference is validated as well.
                var number = await CustomerNumberAsync(tx, "RP", at, ct);
                draft = draft with { Reference = "BO " + number };
                PosReturnRules.Receive(draft, sale, activeHistory);
                posReturn = new PosReturn(returnId, sale.Id, sale.CustomerId, sale.CustomerName,
                    number, draft.Reference, reason, at, scope.UserId, lines, frozen);
                await tx.AddPosReturnAsync(posReturn, ct);
                await ApplySourceReturnIdentificationAsync(tx, scope,
                    new ReturnIdentityWrite(posReturn.Id, posReturn.Number, posReturn.Reason, posReturn.At,
                        posReturn.Lines, posReturn.Identification),
                    "PosReturn", null, ct);
                _faults.Hit("after-bo-return-identities");
                tx.BindContainerCorrectionReturn(sale.Id, posReturn.Id);
                if (ha is not null)
                    await HaPosBeforeNativeStockAsync(tx, scope, ha,
                        lines.Select(x => (x.ProductId, x.QuantityMilli)).ToArray(), ct);
                // The quantity is positive here, so each movement adds the returned quantity back
                // to stock under the return's id.
                foreach (var line in lines.OrderBy(x => x.ProductId))
                    await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId, posReturn.Id,
                        "PosReturn", line.QuantityMilli, at), ct);
                if (ha is not null)
                    await HaPosAfterNativeStockAsync(tx, scope, ha, ct);
                _faults.Hit("after-bo-return-stock");
            }
        }

        // Reference example: a restocked return numbered RP-12 gives the credit the reference
        // RP-12; without restock it becomes "Retour " plus the credit number.
        var creditNumber = await CustomerNumberAsync(tx, "AC", at, ct);
        var creditRequest = new PostCustomerCredit(sale.Id, request.ExpectedCreditedMinor,
            posReturn?.Number ?? "Retour " + creditNumber, reason, request.Lines);
        // History is read again just before the write, and the new credit is not in it yet. Its
        // sum is passed to the loyalty step below as the amount credited earlier.
        var creditHistory = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
        var creditLines = CustomerCreditRules.Price(sale, creditRequest, creditHistory);
        var credit = new CustomerCredit(Guid.NewGuid(), sale.Id, sale.CustomerId, creditNumber, creditRequest.Reference,
            reason, at, scope.UserId, creditLines, creditLines.Sum(l => l.TotalMinor));
        await RequireClockAsync(tx, at, ct);
        await tx.AddCustomerCreditAsync(credit, ct);
        await ChainCreditAsync(tx, credit, ct);
        await LoyaltyCreditAsync(tx, scope, sale, credit, creditHistory.Sum(c => c.TotalMinor), ct);
        _faults.Hit("after-bo-return-credit");

        CustomerRefund? refund = null;
        var refundStampAdjustment = 0L;
        if (request.Mode == "rembours")
        {
            var payments = await tx.PaymentsAsync(sale.Id, ct);
            var paid = payments.Sum(p => p.AmountMinor);
            // Refundable = amount banked - what earlier refunds already gave back - the
            // credits issued in the meantime (sold to another customer meanwhile, say).
            var active = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
            // The active credits now include the credit added above. Refundable is first capped by
            // that credit's total, then by the cash ceiling: a credit of 5,000 with 3,000
            // refundable yields 3,000.
            var amount = Math.Min(credit.TotalMinor,
                CustomerCreditRules.Refundable(sale, paid, active.Sum(c => c.TotalMinor)));
            // A ticket paid on a bon d'achat may be partly covered in cash: that part is the
            // refund ceiling.
            var cashCap = VoucherRules.CashRefundable(payments, await tx.CustomerRefundsAsync(sale.Id, ct));
            if (cashCap is { } headroom) amount = Math.Min(amount, headroom);
            var method = request.Method ?? "Cash";
            // The method is checked only in refund mode, after the credit has been written, and it
            // defaults to Cash.
            if (method is not ("Cash" or "Transfer" or "Cheque"))
                throw new RuleException("INVALID_METHOD", "Mode de remboursement inconnu. / طريقة استرجاع غير معروفة.");
            if (amount > 0)
            {
                // Only cash moves a stamp, so other methods use 0. The previewed adjustment must
                // equal the one the client expected, otherwise the return is refused.
                var stampAdjustment = method == "Cash"
                    ? await StampAdjustmentPreviewAsync(tx, sale, -amount, ct)
                    : 0;
                refundStampAdjustment = stampAdjustment;
                if (request.ExpectedStampAdjustmentMinor is { } expectedStamp && expectedStamp != stampAdjustment)
                    throw ReturnIdentityError("RETURN_BALANCE_CHANGED",
                        "Le timbre à rendre a changé. Actualisez le calcul.",
                        "تغير حق الطابع المرجع. حدّث الحساب.");
                refund = new CustomerRefund(Guid.NewGuid(), sale.Id, amount, method, reason, at, scope.UserId);
                await tx.AddCustomerRefundAsync(refund, ct);
                // The refund is also recorded as a negative CreditRefund payment, which lowers the
                // amount paid used by later refundable computations.
                await tx.AddPaymentAsync(new Payment(refund.Id, sale.Id, -refund.AmountMinor, "CreditRefund", refund.At), ct);
                // Cash only: the stamp leaves with the money. A reimbursement to an account
                // moved no cash, so no stamp returns.
                if (method == "Cash")
                    await StampAdjustAsync(tx, sale, -amount, refund.Id, at, "Refund", ct);
            }
        }
        _faults.Hit("after-bo-return-refund");
        // ToGive is the refund minus the stamp adjustment, in checked arithmetic: a 10,000 refund
        // with a 150 adjustment gives 9,850, and 0 minus 0 gives 0 when there is no refund.
        return new BoPosReturnResult(credit, posReturn, refund) {
            RefundStampAdjustmentMinor = refundStampAdjustment,
            ToGiveMinor = checked((refund?.AmountMinor ?? 0) - refundStampAdjustment),
        };
    }

    /// <summary>
    /// Reads the current, non-archived customer files; no permission is demanded here before
    /// delegating.
    /// </summary>
    public Task<BoClientsData> BoClientsAsync(Scope scope, CancellationToken ct = default) => ReadBoClientsAsync(scope, false, ct);

    // Customer files that were retired, read-only: this is what makes an archive reachable
    // again from the back office.
    public Task<BoClientsData> ArchivedBoClientsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.CaisseRead);
        return ReadBoClientsAsync(scope, true, ct);
    }

    public async Task<BoReturnsData> BoReturnsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.AgendaRead); scope.Demand(Permission.CaisseRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var now = _timeProvider.GetUtcNow();
        // Credits from the last 120 days up to one day ahead, grouped so each sale's balances are
        // computed once for all its credits.
        var credits = await tx.BoCreditsAsync(now.AddDays(-120), now.AddDays(1), ct);
        var avoirs = new System.Collections.Generic.List<BoAvoir>();
        foreach (var group in credits.GroupBy(r => r.Credit.SaleId))
        {
            var sale = await tx.SaleAsync(group.Key, false, ct);
            if (sale is null) continue;
            var payments = await tx.PaymentsAsync(sale.Id, ct);
            var paid = payments.Sum(p => p.AmountMinor);
            var active = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
            var refunds = await tx.CustomerRefundsAsync(sale.Id, ct);
            // Voucher refunds are left out of the refunded total used for statuses, but the full
            // refund list still feeds the balances and the cash ceiling.
            var refunded = refunds.Where(r => r.Method != "Voucher").Sum(r => r.AmountMinor);
            var refundable = CustomerCreditRules.Refundable(sale, paid, active.Sum(c => c.TotalMinor));
            // Balances get the refundable amount only while the sale is Posted, and 0 otherwise.
            var (status, balances) = (BoCaisseRules.Statuses(active, refundable, refunded),
                VoucherRules.Balances(active, sale.Status == "Posted" ? refundable : 0, refunds));
            payments = await tx.PaymentsAsync(sale.Id, ct);
            var cashCap = VoucherRules.CashRefundable(payments, refunds);
            // A credit whose reference equals one of the sale's return numbers, compared
            // case-insensitively, is flagged as tied to a stock return.
            var used = (await tx.PosReturnsAsync(sale.Id, ct)).Select(r => r.Number).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            foreach (var (credit, number, customer) in group)
                avoirs.Add(new BoAvoir(credit.Id, credit.Number, credit.At, sale.Id, number, sale.CustomerId,
                    customer, credit.Reason, used.Contains(credit.Reference), credit.TotalMinor, status[credit.Id],
                    credit.Lines, refundable, refunded, balances.GetValueOrDefault(credit.Id), cashCap));
        }
        var sales30 = await tx.BoSalesTotalAsync(now.AddDays(-30), now.AddDays(1), ct);
        // Lists up to 25 posted tickets, in the order PosSalesAsync returns them.
        var tickets = (await tx.PosSalesAsync(null, ct)).Where(s => s.Status == "Posted")
            .Take(25).Select(s => new BoTicketRef(s.Id, s.Number, s.Totals.TotalMinor, s.PostedAt, s.CustomerName)).ToArray();
        return new BoReturnsData(avoirs.OrderBy(a => a.At).ToArray(), sales30, tickets);
    }

    public async Task<BoTicket> BoTicketAsync(Scope scope, string number, CancellationToken ct = default)
    {
        scope.Demand(Permission.AgendaRead); scope.Demand(Permission.CaisseRead);
        // The number is length-checked to 80 and normalized, and the first sale returned for it is
        // used; with none, the lookup fails with 404.
        var normalized = Rules.Normalize(Rules.Text(number, "Numéro de ticket", 80));
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var sale = (await tx.PosSalesAsync(normalized, ct)).FirstOrDefault()
            ?? throw new RuleException("TICKET_NOT_FOUND", "Ticket introuvable. / التذكرة غير موجودة.", 404);
        return await BoTicketOfAsync(tx, sale, ct);
    }
}
