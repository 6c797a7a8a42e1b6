/*
 * Handles several commerce operations, each run inside a caller's unit of work. Cancelling a
 * fabrication order first checks the permission and the feature, then loads and recounts the order
 * and lets FabricationRules decide the cancellation. Under the "refund" fate it records negative
 * refund payments; under the "keep" fate it issues a forfeit invoice for the paid amount. It then
 * releases the linked quote and saves the order against the caller's expected version. Other
 * helpers expose a POS return's credit id, compute stamp duty and invoice numbers, delete an order
 * photo, and store trimmed measurements.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Annulation d'une commande de fabrication : remboursement des acomptes ("refund")
    // ou facture de dédit qui les garde ("keep"), puis le devis lié repasse à « Issued ».
    private async Task<(FabCancelResult, Guid)> FabCancelInTxAsync(IUnitOfWork tx, Scope scope, CancelFabOrder request, CancellationToken ct)
    {
        scope.Demand(Permission.ManageFabrication);
        await RequireFabricationAsync(tx, ct);
        var order = await FabLoadAsync(tx, request.Id, true, ct);
        var now = _clock.GetUtcNow();
        // A negative cash amount is rejected before the cancellation rules run or anything is
        // written.
        if (request.CashMinor < 0L)
            throw new RuleException("INVALID_AMOUNT", "Montant invalide. / مبلغ غير صالح.", 422);
        // The order is recounted before FabricationRules.Cancel sees it, so the rules work from
        // its current totals.
        order = await FabRecountAsync(tx, order, ct);
        var cancelled = FabricationRules.Cancel(order, request, now);
        var payments = new List<FabPayment>();
        Sale? invoice = null;

        if (cancelled.DepositFate == "refund")
        {
            // The plan gives one entry per method, flag and account, plus a legacy amount that no
            // entry covers.
            var (plan, legacyMinor) = FabricationRules.RefundPlan(await tx.FabPaymentsAsync(order.Id, ct));
            var who = await WhoAsync(tx, scope, ct);
            foreach (var (method, flag, accountId, amountMinor) in plan)
            {
                // Only non-cash refunds go back through an account, so only they need the account
                // to still be open.
                if (method != "Cash")
                    await FabAccountStillOpenAsync(tx, accountId, ct, "de cet acompte", "لهذا التسبيق");
                // Because of the short-circuit, the drawer withdrawal happens only for cash, and
                // drawerRecorded stays false for every other method.
                var drawerRecorded = method == "Cash"
                    && await FabDrawerAsync(tx, scope, "Withdrawal", amountMinor, "Remboursement acompte " + order.Number, ct);
                var paymentId = Guid.NewGuid();
                var receiptNumber = await FabReceiptNumberAsync(tx, now, ct);
                // The amount is negated so the refund offsets the deposit. For example, a 5000
                // deposit produces a -5000 payment.
                var refund = new FabPayment(paymentId, order.Id, receiptNumber, now, -amountMinor, method, "Refund",
                    scope.UserId, who, null, accountId, null, cancelled.CancelReason, drawerRecorded, flag);
                await tx.AddFabPaymentAsync(refund, ct);
                payments.Add(refund);
            }
            // The legacy remainder gets the legacy number, or the order number if there is none,
            // with "-R" appended. It has no drawer entry, so its drawer flag is false.
            if (legacyMinor > 0L)
            {
                var legacy = new FabPayment(Guid.NewGuid(), order.Id, (order.LegacyNumber ?? order.Number) + "-R", now, -legacyMinor,
                    "Cash", "Legacy", scope.UserId, who, null, null, null,
                    "Remboursement d’acompte d’avant la 1.10.50 (sans écriture de caisse) — " + cancelled.CancelReason, false, false);
                await tx.AddFabPaymentAsync(legacy, ct);
                payments.Add(legacy);
            }
            // The order is recounted again so the saved order reflects the refunds just added.
            cancelled = await FabRecountAsync(tx, cancelled, ct);
        }
        else if (cancelled.DepositFate == "keep")
        {
            var customer = await tx.CustomerAsync(order.CustomerId, ct)
                ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // The lock is keyed by customer, so invoicing for the same customer is serialised
            // while the forfeit invoice is created.
            await tx.LockAsync("customer-receivables:" + order.CustomerId.ToString(), ct);
            try
            {
                invoice = await FabInvoiceAsync(tx, scope, order, customer, FabricationRules.DeditName(order), order.PaidMinor, 0L,
                    request.CashMinor, 0L, null, false, now, ct);
            }
            catch (RuleException ex) when (ex.Code == "STAMP_DUTY_SHORT")
            {
                // The shortfall is read from Details' "stampMinor" property by reflection. If
                // Details or the property is missing, the value becomes 0.
                var stampMinor = (ex.Details?.GetType().GetProperty("stampMinor")?.GetValue(ex.Details) as long?).GetValueOrDefault();
                throw new RuleException("STAMP_DUTY_SHORT",
                    $"Facture de dédit : droit de timbre des acomptes payés en espèces, {FabricationRules.Money(stampMinor)} à encaisser en espèces. / فاتورة التعويض: حق الطابع على التسبيقات النقدية، {FabricationRules.MoneyAr(stampMinor)} يحصل نقدا.",
                    409) { Details = ex.Details };
            }
            // invoice is non-null here, because FabInvoiceAsync either returned a sale or threw.
            cancelled = cancelled with { SaleId = invoice.Id, SaleNumber = invoice.Number };
        }

        if (order.QuoteId is Guid quoteId)
        {
            var quote = await tx.QuoteAsync(quoteId, true, ct);
            // The quote is reopened only if it is still "Ordered" and still points to this order.
            // Its update is checked against the version read above.
            if (quote is not null && quote.Status == "Ordered" && quote.FabOrderId == order.Id)
                await tx.UpdateQuoteAsync(quote with { Status = "Issued", Version = quote.Version + 1, FabOrderId = null, FabOrderNumber = null }, quote.Version, ct);
        }

        // Saving with request.ExpectedVersion lets a concurrent change to the order make this
        // update fail.
        await tx.UpdateFabOrderAsync(cancelled, request.ExpectedVersion, ct);
        // The first refund is preferred. Otherwise the legacy payment is used, and under "keep"
        // there are no payments, so the value is null.
        var shown = payments.FirstOrDefault(p => p.Kind == "Refund") ?? payments.FirstOrDefault();
        return (new FabCancelResult(FabHide(scope, cancelled), shown, payments, invoice), order.Id);
    }

    // Retour caisse : le résultat accompagné de l'id de l'avoir produit.
    private async Task<(BoPosReturnResult, Guid)> BoPosReturnWithIdAsync(IUnitOfWork tx, Scope scope, BoPosReturn request, CancellationToken ct)
    {
        var result = await BoPosReturnInTxAsync(tx, scope, request, ct, null);
        // The returned id is the credit note's id, not the request's.
        return (result, result.Credit.Id);
    }

    private static long StampDutyOf(FiscalContext fiscal, long amountMinor)
        => StampDutyRules.Compute(amountMinor, fiscal.Stamp);

    private static async Task<string> NextInvoiceNumberAsync(IUnitOfWork tx, DateTimeOffset at, CancellationToken ct)
    {
        var year = AlgYear(at);
        var sequence = await tx.NextNumberAsync(AlgYear(at), ct);
        // For example, year 2024 and sequence 17 are formatted with the "F" prefix.
        return DocumentNumbers.Format("F", year, sequence);
    }

    private static async Task<(FabPhoto, Guid)> DeleteFabPhotoInTxAsync(IUnitOfWork tx, Scope scope, DeleteFabPhoto request, CancellationToken ct)
    {
        // Only the Manager role may delete photos, whatever permissions the scope holds.
        if (scope.Role != Role.Manager)
            throw new RuleException("FORBIDDEN", "Suppression réservée au responsable. / الحذف من صلاحية المسؤول.", 403);
        await RequireFabPhotosAsync(tx, ct);
        var order = await FabLoadAsync(tx, request.OrderId, true, ct);
        var photos = await tx.FabPhotosAsync(order.Id, ct);
        // The photo must belong to this order. A repeated delete ends here with a 404.
        var photo = photos.FirstOrDefault(x => x.Id == request.PhotoId)
            ?? throw new RuleException("FAB_PHOTO_NOT_FOUND", "Photo introuvable (déjà supprimée ?). / الصورة غير موجودة (حُذفت من قبل؟).", 404);
        await tx.DeleteFabPhotoAsync(order.Id, photo.Id, ct);
        return (photo, order.Id);
    }

    // Étape d'une commande reprise : les étapes avant « done » sont terminées à la création.
    private static FabOrderStep ResumedStep(FabStep step, int index, int done, DateTimeOffset created)
        => new FabOrderStep(
            step.Key,
            step.Label,
            step.LabelAr,
            false,
            index > done ? (DateTimeOffset?)null : created,
            index >= done ? (DateTimeOffset?)null : created,
            index < done ? "Reprise" : null,
            null,
            null);

    private static void AddMeasure(Dictionary<string, string> measures, string key, string value)
    {
        // The value is trimmed before clipping to 120 characters. A blank value is not stored, so
        // it leaves any earlier value for that key in place.
        value = Clip(value.Trim(), 120);
        if (value.Length > 0)
            measures[key] = value;
    }
}
