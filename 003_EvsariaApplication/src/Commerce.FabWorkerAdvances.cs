/*
 * Records three kinds of worker operation inside a caller-supplied unit of work: a manual
 * piece-count job, a cash or account advance paid to a worker, and the reversal of such an
 * advance. Each RunAsync confirms the workers feature is present and loads the worker. It then
 * passes the gathered inputs to WorkerRules to build the record, attaches a drawer movement for
 * cash payments, and stores the record through tx. The Work classes are filled through their
 * public fields before RunAsync is called. WorkerStepMatch holds predicates for matching a logged
 * fabrication step and live step-sourced jobs.
 */
using System;
using System.Linq;
using System.Threading;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed partial class CountWorkerJobWork
    {
        public CancellationToken ct;
        public CountFabWorkerJob request = default!;
        public Commerce commerce = default!;
        public Scope scope = default!;

        internal async System.Threading.Tasks.Task<(FabWorkerJob job, Guid id)> RunAsync(IUnitOfWork tx)
        {
            await RequireWorkersAsync(tx, ct);

            var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
            // All rates are read and the requested one is picked by id, so an unknown RateId ends
            // in a 404 before anything is written.
            var rate = (await tx.FabWorkerRatesAsync(ct)).FirstOrDefault(r => r.Id == request.RateId)
                       ?? throw new RuleException("RATE_NOT_FOUND", "Opération introuvable. / العملية غير موجودة.", 404);

            FabOrder? order = null;
            // The fabrication check and the order load happen only when an order id is supplied;
            // otherwise the job is built with a null order.
            if (request.OrderId is { } orderId)
            {
                await RequireFabInstalledAsync(tx, ct);
                order = await FabLoadAsync(tx, orderId, false, ct);
            }

            var job = WorkerRules.Manual(
                request, worker, rate, order,
                commerce.WorkerToday(),
                commerce._timeProvider.GetUtcNow(),
                scope.UserId,
                await commerce.WhoAsync(tx, scope, ct));

            await tx.AddFabWorkerJobAsync(job, ct);
            // The caller receives the job after JobHide has been applied for this scope, while the
            // id returned alongside it is taken from the unmodified job.
            return (JobHide(scope, job), job.Id);
        }
    }

    private sealed class WorkerStepMatch
    {
        public (FabOrder order, FabStepLog log) r;
        public DateTimeOffset at;

        public FabStepLog log = null!;

        /// <summary>
        /// The step must match on both key and the exact DoneAt timestamp held in at.
        /// </summary>
        internal bool MatchesStep(FabOrderStep s) => s.Key == r.log.StepKey && s.DoneAt == at;

        /// <summary>
        /// Only jobs created from a step, for this log's step key and not cancelled, count as live.
        /// </summary>
        internal bool IsLiveStepJob(FabWorkerJob j) => j.Source == "step" && j.StepKey == log.StepKey && !j.Cancelled;
    }

    private sealed class WorkerAdvanceWork
    {
        public CancellationToken ct;
        public FabWorkerAdvance request;
        public Commerce commerce;
        public Evsaria.Core.Scope scope;

        internal async System.Threading.Tasks.Task<(WorkerPaymentResult result, Guid id)> RunAsync(IUnitOfWork tx)
        {
            await RequireWorkersAsync(tx, ct);

            var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
            var at = commerce._timeProvider.GetUtcNow();
            var day = commerce.WorkerToday();
            // The method is resolved first because the account lookup and the cash branch below
            // both depend on it.
            var method = WorkerRules.Method(request.Method);
            var account = await commerce.FabAccountAsync(tx, method, request.AccountId, ct);

            var payment = WorkerRules.Advance(
                worker, request,
                await WorkerNumberAsync(tx, "AVO", at, ct),
                account, day, at,
                scope.UserId,
                await commerce.WhoAsync(tx, scope, ct));

            // For cash, the drawer withdrawal of the advance amount is made before the payment is
            // stored, and its result is kept on the payment through a with-copy.
            if (method == "Cash")
                payment = payment with
                {
                    InDrawer = await commerce.FabDrawerAsync(tx, scope, "Withdrawal",
                        payment.AmountMinor,
                        WorkerDrawerReason("Avance ouvrière", "تسبيق عاملة", payment.Number, worker.Name), ct)
                };

            await tx.AddFabWorkerPaymentAsync(payment, ct);
            return (new WorkerPaymentResult(WorkerHide(scope, worker), payment), worker.Id);
        }
    }

    private sealed class ReverseWorkerAdvanceWork
    {
        public Scope scope;
        public CancellationToken ct;
        public ReverseFabWorkerAdvance request;
        public Commerce commerce;
        public Func<FabWorkerPayment, bool> paymentMatch;

        internal async System.Threading.Tasks.Task<(WorkerPaymentResult result, Guid id)> RunAsync(IUnitOfWork tx)
        {
            // The role is checked before any data is loaded, so a non-admin gets a 403 without
            // touching the store.
            if (scope.Role != Role.Admin)
                throw new RuleException(
                    "FORBIDDEN",
                    "La contre-passation d’une avance est réservée au responsable. / القيد العكسي للتسبيق من صلاحية المسؤول.",
                    403);

            await RequireWorkersAsync(tx, ct);

            var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
            var at = commerce._timeProvider.GetUtcNow();

            var payments = await tx.FabWorkerPaymentsAsync(worker.Id, ct: ct);
            // The id predicate is cached in paymentMatch on first use and reused after that. A missing
            // payment gives a 404.
            var advance = payments.FirstOrDefault(paymentMatch ??= IsRequestedPayment)
                          ?? throw new RuleException("WORKER_PAYMENT_NOT_FOUND", "Avance introuvable. / التسبيق غير موجود.", 404);

            // The worker's full payment list is passed in along with the advance being reversed,
            // and the reversal takes a new number with the same AVO prefix as advances.
            var reversal = WorkerRules.Reverse(
                worker, advance,
                payments,
                request.Reason,
                await WorkerNumberAsync(tx, "AVO", at, ct),
                commerce.WorkerToday(),
                at,
                scope.UserId,
                await commerce.WhoAsync(tx, scope, ct));

            // The account is checked here, after the reversal is built and before any drawer entry
            // or payment is written.
            await commerce.FabAccountStillOpenAsync(tx, reversal.AccountId, ct, "de cette avance d’ouvrière", "لتسبيق العاملة هذا");

            if (reversal.Method == "Cash")
                reversal = reversal with
                {
                    InDrawer = await commerce.FabDrawerAsync(tx, scope, "Deposit", -reversal.AmountMinor,
                        WorkerDrawerReason("Contre-passation avance", "قيد عكسي لتسبيق", advance.Number, worker.Name), ct)
                };

            await tx.AddFabWorkerPaymentAsync(reversal, ct);
            return (new WorkerPaymentResult(worker, reversal), worker.Id);
        }

        internal bool IsRequestedPayment(FabWorkerPayment p) => p.Id == request.PaymentId;
    }
}
