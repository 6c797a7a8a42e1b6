// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): Commerce.Workers.cs's
// first bodies of these operations, moved here unchanged. They are written for another worker model (hourly
// rates, FromDate/RatePerHourMilli, Start/End/Amount/Confirmed, a pending ledger: PostPendingAsync,
// BalanceAsync, ReversePaymentAsync, FabRules, PaymentRules, FabWorkerSettlementRules exist nowhere). The
// built copies in Commerce.Workers.cs run the Core-shaped cores of Commerce.FabWorkerAdvances/.117 (qx, rc, rd,
// SettleWorkerState, CancelSettlementState) and WorkerRules (006); WorkerStepDoneAsync is rewritten there.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Workers.cs:318; built: CancelWorkerSettlementAsync -> CancelSettlementState.CancelAsync (.117)
    /// <summary>Annule un solde de période (complément compensatoire signé).</summary>
    public Task<WorkerPaymentResult> CancelWorkerSettlementAsync(Scope scope, Guid commandId,
        CancelFabWorkerSettlement request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.settlement.cancelled", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
        var settlement = await tx.FabWorkerPaymentAsync(request.SettlementId, false, ct)
            ?? throw new RuleException("WORKER_PAYMENT_NOT_FOUND",
                "Règlement d’ouvrier introuvable.", 404);
        var reversal = WorkerRules.CancelSettlement(worker, settlement, request.ExpectedVersion,
            request.Reason, await WhoAsync(tx, scope, ct));
        var (t, _) = await tx.ReversePaymentAsync(reversal.Item1, reversal.Item2,
            cok.GetUtcNow(), reversal.Item3, ct);
        await tx.AddFabWorkerPaymentAsync(reversal.Item3, ct);
        // The daily paid total is recomputed after the reversal row has been added, so the
        // reversal is counted in it.
        var next = await WorkerPaidTodayAsync(tx, worker, ct);
        await tx.UpdateFabWorkerAsync(next, worker.Version, ct);
        return (new WorkerPaymentResult(next, reversal.Item3, t), next.Id);
    }, ct);

    // from Commerce.Workers.cs:289; built: SettleWorkerAsync -> SettleWorkerState.SettleAsync (.117)
    /// <summary>Solde la paie d’une période d’un ouvrier (à payer quand non travaillé).</summary>
    public Task<WorkerPaymentResult> SettleWorkerAsync(Scope scope, Guid commandId,
        SettleFabWorker request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.settled", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
        var jobs = await tx.FabWorkerJobsAsync(worker.Id, request.Start, request.End, false, ct);
        var paid = await tx.FabWorkerPaymentsAsync(worker.Id, request.Start, request.End, false, ct);
        // A period whose reads hit the cap is refused, because settling on partial data would give
        // a wrong balance.
        if (jobs.Count >= TruncationThreshold || paid.Count >= TruncationThreshold)
            throw new RuleException("WORKER_FREE_TIME_TRUNCATED",
                "Ouvrier sur une période trop chargée : scindez le règlement en périodes plus courtes.");
        var pay = WorkerRules.Settle(worker, request.Start, request.End,
            FabWorkerSettlementRules.CandidateName(worker), request.ExpectedVersion,
            request.Amount, request.Note, request.Method, _Method(request.Method),
            request.Confirmed, jobs, paid, cok.GetUtcNow(), scope.UserId,
            await WhoAsync(tx, scope, ct));
        await tx.PostPendingAsync(pay.Entry.OccurredAt,
            FabNarration("Solde ouvrier ", pay.Entry.Memo), pay.Lines, ct);
        await tx.AddFabWorkerPaymentAsync(pay.Payment, ct);
        var (next, np, containing) = await WorkerMoveContainingAsync(tx, worker, pay.Payment, ct);
        await tx.UpdateFabWorkerAsync(next, worker.Version, ct);
        // When the payment was moved into a containing period, the moved payment is returned
        // instead of the new one.
        return (WorkerResult(next, containing ? np : pay.Payment), next.Id);
    }, ct);

    // from Commerce.Workers.cs:267; built: ReverseWorkerAdvanceAsync -> rd.kob (.116)
    /// <summary>Annule une avance ouvrier (complément compensatoire signé par un gérant).</summary>
    public Task<WorkerPaymentResult> ReverseWorkerAdvanceAsync(Scope scope, Guid commandId,
        ReverseFabWorkerAdvance request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.advance.reversed", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
        var original = await tx.FabWorkerPaymentAsync(request.PaymentId, false, ct)
            ?? throw new RuleException("WORKER_PAYMENT_NOT_FOUND",
                "Paiement ouvrier introuvable.", 404);
        var reversal = WorkerRules.ReverseAdvance(worker, original, request.ExpectedVersion,
            request.Reason, await WhoAsync(tx, scope, ct));
        // The reversal posts a compensating entry. It does not delete the original, and both
        // payment rows remain.
        var (t, _) = await tx.ReversePaymentAsync(reversal.Item1, reversal.Item2,
            cok.GetUtcNow(), reversal.Item3, ct);
        await tx.AddFabWorkerPaymentAsync(reversal.Item3, ct);
        var next = await WorkerPaidTodayAsync(tx, worker, ct);
        await tx.UpdateFabWorkerAsync(next, worker.Version, ct);
        return (new WorkerPaymentResult(next, reversal.Item3, t), next.Id);
    }, ct);

    // from Commerce.Workers.cs:238; built: WorkerAdvanceAsync -> rc.kny (.116)
    /// <summary>Avance en espèces à un ouvrier (payable sur ses encaissements).</summary>
    public Task<WorkerPaymentResult> WorkerAdvanceAsync(Scope scope, Guid commandId,
        FabWorkerAdvance request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.advance", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
        var pay = WorkerRules.Advance(worker, request.Amount, request.Note, request.Method,
            _Method(request.Method), cok.GetUtcNow(), scope.UserId,
            await WhoAsync(tx, scope, ct));
        await tx.PostPendingAsync(pay.Entry.OccurredAt,
            FabNarration("Avance ouvrier ", pay.Entry.Memo), pay.Lines, ct);
        await tx.AddFabWorkerPaymentAsync(pay.Payment, ct);
        var (nt, np, containing) = await WorkerMoveContainingAsync(tx, worker, pay.Payment, ct);
        // When the payment is moved into a containing period, the worker returned by that move is
        // written and the running total below is skipped.
        if (containing)
        {
            await tx.UpdateFabWorkerAsync(nt, worker.Version, ct);
            return (WorkerResult(nt, np), nt.Id);
        }
        // Otherwise the running paid total is recomputed from storage rather than added to
        // incrementally.
        var next = FabRules.UpdateWorker(worker, WorkerRules.WithRunning(
            await tx.FabWorkerPaidAsync(worker.Id, ct), worker, cok.GetUtcNow()));
        await tx.UpdateFabWorkerAsync(next, worker.Version, ct);
        return (WorkerResult(next, pay.Payment), next.Id);
    }, ct);

    // from Commerce.Workers.cs:159; built: WorkerStepDoneAsync -> rewritten in Commerce.Workers.cs on WorkerRules.TaskRate/FromStep
    /// <summary>
    /// Suite d’une montée d’étape faite par un ouvrier : sa valeur complète va aussi à la
    /// paie (artisan et atelier, espèce atelier). Travaillé avant quittance : pas de deux
    /// versements (l’étape carrière redevient l’heure réclamable). Appelé dans la même
    /// transaction que AdvanceAsync ; sans ouvrier, l’étape carrière suffit.
    /// </summary>
    private async Task<(FabOrder, FabStepLog)> WorkerStepDoneAsync(IUnitOfWork tx,
        (FabOrder, FabStepLog) r, FabWorker w, string typed, DateTimeOffset at, Guid by,
        string byName, CancellationToken ct)
    {
        var (manufacture, artisan) = FabRules.WorkerValue(await tx.FabAccountsAsync(ct));
        // The step is only paid when at least one value account is configured and both the artisan
        // and workshop balances are exactly zero. Otherwise the payment is skipped and the step
        // log is returned unchanged.
        if ((manufacture > 0 || artisan > 0)
            && await tx.BalanceAsync(r.Item1.ContactId, artisan, ct) == 0
            && await tx.BalanceAsync(FabRules.WorkshopId, manufacture, ct) == 0)
        {
            // The amount is in thousandths. For example, 2.5 hours at 12000 per hour gives 30000.
            var amount = r.Item2.Hours * w.RateAtMilli;
            var id = Guid.NewGuid();
            await tx.PostPendingAsync(at, "Fabrication produite : " + r.Item2.Number,
                PaymentRules.Pair(id, r.Item1.ContactId, FabRules.WorkshopId, null, amount,
                    artisan, manufacture, at, by), ct);
            var line = WorkerRules.StepPayment(w, amount, r.Item1.Id, r.Item2, id, typed, at, byName);
            await tx.AddFabWorkerPaymentAsync(line, ct);
            var total = await tx.FabWorkerPaidAsync(w.Id, ct);
            // The stored daily paid figure only ever rises here, so a lower recomputed total
            // leaves it as it was.
            if (total > w.PaidTodayMilli)
            {
                await tx.UpdateFabWorkerAsync(WorkerRules.WithTodayTotal(w, total), w.Version, ct);
            }
        }
        return r;
    }

    // from Commerce.Workers.cs:75; built: CountWorkerJobAsync -> qx.knq (.116)
    /// <summary>
    /// Compte du travail fabriqué par un ouvrier : rejoint la commande de fabrication
    /// (écart de main-d’œuvre temps réel) ou la produit au stock, composants consommés.
    /// </summary>
    public Task<FabWorkerJob> CountWorkerJobAsync(Scope scope, Guid commandId,
        CountFabWorkerJob request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.CommercialDocumentsCreate, commandId, "workers.job", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        var worker = await WorkerLoadAsync(tx, request.WorkerId, true, ct);
        FabOrder? order = null;
        // The order is only looked up when the fabrication module is present. Without it, an
        // OrderId is ignored and the job is recorded without an order.
        if (request.OrderId is { } orderId && await tx.FabricationReadyAsync(ct))
        {
            order = await tx.FabOrderAsync(orderId, lockForUpdate: true, ct)
                ?? throw new RuleException("ORDER_NOT_FOUND",
                    "Commande de fabrication introuvable.");
        }
        // This check runs with a null order id when no order was loaded.
        await tx.EnsureBatchSaleAllowedAsync(order?.Id, ct);
        var by = await WhoAsync(tx, scope, ct);
        var job = WorkerRules.Count(request, worker, order, by, cok.GetUtcNow(),
            WorkerToday());
        var lines = WorkerJobLines(job);
        // Version 0 means the job must not already exist. A replayed insert with the same job
        // therefore fails instead of duplicating it.
        await tx.SaveFabWorkerJobAsync(job, lines, expectedVersion: 0, ct);
        if (order is not null)
        {
            // Order labour is recomputed from all of the order's jobs after the save, so the job
            // just counted is included.
            order = FabRules.RecalcMaterialAndLabour(
                order, await WorkerLabourAsync(tx, order.Id, ct));
            await tx.UpdateFabOrderAsync(order, order.Version, ct);
        }
        return (job, job.Id);
    }, ct);

    // from Commerce.Workers.cs:62; built: SaveWorkerRateAsync -> Commerce.FreshReturnSlips's first-commit SaveFabWorkerRateAsync body (WorkerRules.SaveRate on Core's SaveFabWorkerRate); this one reads FromDate/RatePerHourMilli, an hourly rate Core's record does not hold
    public Task<FabWorkerRate> SaveWorkerRateAsync(Scope scope, Guid commandId,
        SaveFabWorkerRate request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.rate", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        // The new dated rate is checked against the whole existing rate list, and the result is
        // only ever appended. Earlier rates are never edited.
        var rate = WorkerRules.ChangeRate(request.FromDate, request.RatePerHourMilli,
            await tx.FabWorkerRatesAsync(ct), cok.GetUtcNow(), scope.UserId);
        await tx.AppendFabWorkerRateAsync(rate, ct);
        return (rate, rate.Id);
    }, ct);
}
