/*
 * Records and cancels payments to fabrication workers within one unit of work. Two state objects
 * each carry the request, caller scope, cancellation token and owning Commerce instance. Settling
 * loads the worker with their jobs and payments, builds a statement, and resolves an account only
 * when money is due. It then stores the payment and updates the worker with the version read at
 * load. Cancelling is limited to managers and adds a reversal record for an existing payment
 * rather than removing it. Cash amounts move through the drawer: a withdrawal on settling, a
 * deposit on cancelling.
 */
using Evsaria.Core;

namespace Evsaria.Application;

#region Requests

public sealed partial class Commerce
{
    /// <summary>
    /// The fields must all be set before SettleAsync runs, because it reads them directly and does
    /// no checks of its own.
    /// </summary>
    private sealed class SettleWorkerState
    {
        public CancellationToken ct;

        public SettleFabWorker request;

        public Commerce owner;

        public Scope scope;

        internal async Task<(WorkerPaymentResult Payment, Guid WorkerId)> SettleAsync(IUnitOfWork tx)
        {
            await RequireWorkersAsync(tx, ct);
            var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
            var now = owner._timeProvider.GetUtcNow();
            var today = owner.WorkerToday();
            var to = request.To;
            var jobs = await tx.FabWorkerJobsAsync(worker.Id, null, null, true, ct);
            var payments = await tx.FabWorkerPaymentsAsync(worker.Id, null, null, true, ct);
            // The statement is computed up to request.To and decides the amount owed; every later
            // step reads statement.PayMinor from it.
            var statement = WorkerRules.Statement(worker, to, jobs, payments, today);

            // When nothing is owed (PayMinor is zero or less), the method is forced to "Cash" and
            // no account is looked up, so accountId stays null.
            var method = statement.PayMinor > 0 ? WorkerRules.Method(request.Method) : "Cash";
            Guid? accountId = statement.PayMinor > 0
                ? await owner.FabAccountAsync(tx, method, request.AccountId, ct)
                : null;

            var (updated, payment) = WorkerRules.Settle(
                worker,
                request,
                statement,
                await WorkerNumberAsync(tx, "RGO", now, ct),
                accountId,
                now,
                today,
                scope.UserId,
                await owner.WhoAsync(tx, scope, ct));

            // Only a positive cash payment touches the drawer; InDrawer on the copied record takes
            // the drawer call's result.
            if (payment.AmountMinor > 0 && method == "Cash")
            {
                payment = payment with
                {
                    InDrawer = await owner.FabDrawerAsync(
                        tx,
                        scope,
                        "Withdrawal",
                        payment.AmountMinor,
                        WorkerDrawerReason("Règlement ouvrière", "تسديد عاملة", payment.Number, worker.Name),
                        ct)
                };
            }

            // The payment is written before the worker update, and both run on the same tx.
            await tx.AddFabWorkerPaymentAsync(payment, ct);
            await tx.UpdateFabWorkerAsync(updated, worker.Version, ct);
            return (new WorkerPaymentResult(updated, payment), worker.Id);
        }
    }

    private sealed class CancelSettlementState
    {
        public Scope scope;

        public CancellationToken ct;

        public CancelFabWorkerSettlement request;

        public Commerce owner;

        internal async Task<(WorkerPaymentResult Payment, Guid WorkerId)> CancelAsync(IUnitOfWork tx)
        {
            // The role check comes before any load, so a non-manager causes no reads and gets a
            // 403.
            if (scope.Role != Role.Manager)
            {
                throw new RuleException("FORBIDDEN", "L’annulation d’un règlement d’ouvrière est réservée au responsable. / إلغاء تسديد العاملة من صلاحية المسؤول.", 403);
            }

            await RequireWorkersAsync(tx, ct);
            var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
            var now = owner._timeProvider.GetUtcNow();
            var payments = await tx.FabWorkerPaymentsAsync(worker.Id, null, null, false, ct);
            // The payment is looked up only among this worker's payments, so an id belonging to
            // another worker also yields 404.
            var original = payments.FirstOrDefault(p => p.Id == request.PaymentId)
                ?? throw new RuleException("WORKER_PAYMENT_NOT_FOUND", "Règlement introuvable. / التسديد غير موجود.", 404);

            var (updated, reversal) = WorkerRules.Unsettle(
                worker,
                request,
                original,
                payments,
                await WorkerNumberAsync(tx, "RGO", now, ct),
                owner.WorkerToday(),
                now,
                scope.UserId,
                await owner.WhoAsync(tx, scope, ct));

            // A zero-amount reversal skips the open-account check and the drawer, but it is still
            // recorded.
            if (reversal.AmountMinor != 0)
            {
                await owner.FabAccountStillOpenAsync(tx, reversal.AccountId, ct, "de ce règlement d’ouvrière", "لتسديد العاملة هذا");
            }

            if (reversal.AmountMinor != 0 && reversal.Method == "Cash")
            {
                reversal = reversal with
                {
                    InDrawer = await owner.FabDrawerAsync(
                        tx,
                        scope,
                        "Deposit",
                        -reversal.AmountMinor,
                        WorkerDrawerReason("Annulation règlement ouvrière", "إلغاء تسديد عاملة", original.Number, worker.Name),
                        ct)
                };
            }

            await tx.AddFabWorkerPaymentAsync(reversal, ct);
            await tx.UpdateFabWorkerAsync(updated, worker.Version, ct);
            return (new WorkerPaymentResult(updated, reversal), worker.Id);
        }
    }

    private sealed partial class EditProductState
    {
        /// <summary>
        /// The same four inputs as the settlement states, held here for product edits.
        /// </summary>
        public EditProduct request;

        public CancellationToken ct;

        public Scope scope;

        public Commerce owner;
    }
}

#endregion
