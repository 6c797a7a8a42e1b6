namespace Evsaria.Application;

using Core;

/// <summary>
/// Module ouvriers : registre, taux, travail rémunéré pour la production (commande ou
/// stock), paies avec soldes exacts. L’état dérivé n’est jamais persisté. No Stock.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>Bilan des paies d’ouvriers sur une période : état + liste du registre.</summary>
    public async Task<FabWorkersStats> WorkersStatsAsync(Scope scope, DateOnly? from, DateOnly? to,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.ContactsManage);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        await RequireWorkersAsync(tx, ct);
        var end = to ?? WorkerToday();
        var start = from ?? end.AddDays(-30);
        // The window is inclusive of both ends and capped at 366 day-steps, so a leap year still
        // fits. For example, 2024-01-01 to 2024-12-31 is 365 steps and is accepted, and a reversed
        // range is refused.
        if (start > end || end.DayNumber - start.DayNumber > 366)
            throw new RuleException("INVALID_PERIOD",
                "Choisissez une période d’un an au plus. / اختر فترة لا تتجاوز سنة واحدة.", 422);
        var period = await tx.FabWorkerJobsAsync(null, start, end, false, ct);
        // Open jobs are loaded with no date bounds so that work still pending from before the
        // window counts toward the balances. The duplicates that also fall inside the period are
        // then dropped by Id.
        var open = await tx.FabWorkerJobsAsync(null, null, null, true, ct);
        var jobs = period.Concat(open).DistinctBy(j => j.Id).ToArray();
        var pPeriod = await tx.FabWorkerPaymentsAsync(null, start, end, false, ct);
        // Open payments are loaded with no date bounds as well, for the same reason as jobs. A
        // payment can appear in both reads, so the merged list is deduplicated by Id.
        var pOpen = await tx.FabWorkerPaymentsAsync(null, null, null, true, ct);
        var pays = pPeriod.Concat(pOpen).DistinctBy(p => p.Id).ToArray();
        var all = await tx.FabWorkersAsync(ct);
        // Truncated is raised when any of the four reads hit the load cap, which tells the caller
        // the totals may be partial.
        return WorkerRules.Stats(start, end, all, jobs, pays) with
        {
            Truncated = WorkerTruncated([period.Count, open.Count, pPeriod.Count, pOpen.Count])
        };
    }

    /// <summary>Crée ou met à jour un ouvrier. <c>Id</c> nul = création.</summary>
    public Task<FabWorker> SaveWorkerAsync(Scope scope, Guid commandId, SaveFabWorker request,
        CancellationToken ct = default) => ExecuteAsync(scope, Permission.ContactsManage,
        commandId, "workers.saved", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        // The current row is read under lock. A null result here means creation, and its Version
        // then guards the optimistic update.
        var old = await tx.FabWorkerAsync(request.Id, true, ct);
        var next = WorkerRules.Save(request, old, cok.GetUtcNow(), scope.UserId);
        if (old is null) await tx.AddFabWorkerAsync(next, ct);
        else await tx.UpdateFabWorkerAsync(next, old.Version, ct);
        return (next, next.Id);
    }, ct);

    /// <summary>Change le taux horaire ouvriers : nouveau tarif daté, jamais rétroactif.</summary>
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

    /// <summary>Annule un travail (ouvrier ou gérant).</summary>
    public Task<FabWorkerJob> CancelWorkerJobAsync(Scope scope, Guid commandId,
        CancelFabWorkerJob request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.CommercialDocumentsCreate, commandId, "workers.job.cancelled", request,
        async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        // The first read is unlocked and only serves to find the worker. The worker is then locked
        // before the job, which keeps a single lock order of worker then job.
        var existing = await tx.FabWorkerJobAsync(request.JobId, false, ct)
            ?? throw new RuleException("JOB_NOT_FOUND", "Travail introuvable. / العمل غير موجود.", 404);
        var worker = await WorkerLoadAsync(tx, existing.WorkerId, true, ct);
        // The job is re-read under lock because it may have changed between the unlocked read and
        // the worker lock.
        var job = await tx.FabWorkerJobAsync(request.JobId, true, ct)
            ?? throw new RuleException("JOB_NOT_FOUND", "Travail introuvable. / العمل غير موجود.", 404);
        FabOrder? order = job.OrderId is { } oid && await tx.FabricationReadyAsync(ct)
            ? await tx.FabOrderAsync(oid, lockForUpdate: false, ct) : null;
        // Holding ContactsManage grants manager rights to cancel. Without it, the rules receive
        // the caller's own user id to decide.
        var next = WorkerRules.Cancel(job, worker, request.ExpectedVersion, request.Reason,
            scope.Can(Permission.ContactsManage), scope.UserId, await WhoAsync(tx, scope, ct),
            cok.GetUtcNow(), WorkerToday(), order);
        await tx.UpdateFabWorkerJobAsync(next, job.Version, ct);
        // The returned job goes through JobHide for the caller's scope before it is sent back.
        return (JobHide(scope, next), next.Id);
    }, ct);

    /// <summary>
    /// Étape de commande sur un travail d’ouvrier (auto-déclaration, sans from-crossing) :
    /// ouvrier actif, autorité gardée par l’étape (fabricant ou qualité), verrou de compteur.
    /// </summary>
    private static async Task<FabWorker> WorkerForStepAsync(IUnitOfWork tx, Guid id,
        CancellationToken ct)
    {
        // Garde d’abord : un poste non monté sur ce stockage échoue en 409 propre,
        // pas en erreur 500 sur un colonne manquante.
        await RequireWorkersAsync(tx, ct);
        // The worker row is loaded under lock so that its counters are updated serially across
        // steps.
        var worker = await WorkerLoadAsync(tx, id, true, ct);
        WorkerRules.RequireActive(worker);
        return worker;
    }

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

    /// <summary>
    /// Retour d’étape : annule les travaux d’ouvrier de ce palier côté prestations et
    /// pointage (atterri, les deux versements repartent ensemble ; non quittancé, un seul).
    /// No-op si le module ouvriers n’est pas monté.
    /// </summary>
    private static async Task WorkerStepBackAsync(IUnitOfWork tx, FabOrder o, FabStepLog log,
        DateTimeOffset at, string byName, CancellationToken ct)
    {
        if (!await tx.WorkersReadyAsync(ct)) return;
        // Only uncancelled jobs that came from this exact step are reverted. Manual jobs on the
        // same order are kept.
        var jobs = (await tx.FabWorkerJobsForOrderAsync(o.Id, ct))
            .Where(j => j.Source == "step" && j.StepKey == log.StepKey && !j.Cancelled)
            .ToArray();
        if (jobs.Length == 0) return;
        var workers = new Dictionary<Guid, FabWorker>();
        // Workers are locked in ascending Id order so that concurrent step-backs take their locks
        // in the same sequence. A worker that no longer exists is left out of the map.
        foreach (var id in jobs.Select(j => j.WorkerId).Distinct().OrderBy(x => x))
        {
            var w = await tx.FabWorkerAsync(id, true, ct);
            if (w is not null) workers[id] = w;
        }
        foreach (var cancelled in WorkerRules.CancelForBack(jobs, workers, o.Id,
            log.StepKey, log.Note ?? "", at, byName))
        {
            // CancelForBack returns rows whose version is already bumped, so the version expected
            // in storage is one lower.
            await tx.UpdateFabWorkerJobAsync(cancelled, cancelled.Version - 1, ct);
        }
    }

    /// <summary>Main-d’œuvre temps réel d’une commande ; 0 si le module ouvriers est absent.</summary>
    private static async Task<long> WorkerLabourAsync(IUnitOfWork tx, Guid orderId,
        CancellationToken ct)
    {
        // When the workers module is absent this returns 0, so the order's labour becomes zero
        // rather than an error.
        if (!await tx.WorkersReadyAsync(ct)) return 0;
        return WorkerRules.Labour(await tx.FabWorkerJobsForOrderAsync(orderId, ct), orderId);
    }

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
}
