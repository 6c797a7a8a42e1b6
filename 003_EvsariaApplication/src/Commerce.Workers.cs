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
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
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
        var next = WorkerRules.Save(request, old, _timeProvider.GetUtcNow(), scope.UserId);
        if (old is null) await tx.AddFabWorkerAsync(next, ct);
        else await tx.UpdateFabWorkerAsync(next, old.Version, ct);
        return (next, next.Id);
    }, ct);

    /// <summary>Crée ou modifie un tarif ouvriers (à la pièce ou à la tâche) ; version 0 = création.</summary>
    public Task<FabWorkerRate> SaveWorkerRateAsync(Scope scope, Guid commandId,
        SaveFabWorkerRate request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.rate", request, async tx =>
    {
        await RequireWorkersAsync(tx, ct);
        // The lock serialises rate saves, so the rate list handed to SaveRate cannot change
        // before the write.
        await tx.LockAsync("worker-rates", ct);
        var rates = await tx.FabWorkerRatesAsync(ct);
        var stored = rates.FirstOrDefault(r => r.Id == request.Id);
        var rate = WorkerRules.SaveRate(request, stored, rates, _timeProvider.GetUtcNow(), scope.UserId);
        await tx.SaveFabWorkerRateAsync(rate, stored?.Version ?? 0, ct);
        return (rate, rate.Id);
    }, ct);

    /// <summary>Compte un travail d’ouvrier sur un tarif, rattaché ou non à une commande de fabrication.</summary>
    public Task<FabWorkerJob> CountWorkerJobAsync(Scope scope, Guid commandId,
        CountFabWorkerJob request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.CommercialDocumentsCreate, commandId, "workers.job", request,
        new CountWorkerJobWork { ct = ct, request = request, commerce = this, scope = scope }.RunAsync, ct);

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
            ? await tx.FabOrderAsync(oid, false, ct) : null;
        // Holding ContactsManage grants manager rights to cancel. Without it, the rules receive
        // the caller's own user id to decide.
        var next = WorkerRules.Cancel(job, worker, request.ExpectedVersion, request.Reason,
            scope.Can(Permission.ContactsManage), scope.UserId, await WhoAsync(tx, scope, ct),
            _timeProvider.GetUtcNow(), WorkerToday(), order);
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
    /// Suite d’une étape faite par un ouvrier : l’étape et son journal portent l’ouvrier, et
    /// le tarif à la tâche de cette étape (s’il existe) compte un travail « step ».
    /// Sans ouvrier, l’étape seule suffit.
    /// </summary>
    private static async Task<(FabOrder, FabStepLog)> WorkerStepDoneAsync(IUnitOfWork tx,
        (FabOrder, FabStepLog) r, FabWorker? w, string? typed, DateTimeOffset at, Guid by,
        string byName, CancellationToken ct)
    {
        if (w is null) return r;
        var q = new WorkerStepMatch { r = r, at = at };
        var steps = r.Item1.Steps.Select(s => q.MatchesStep(s) ? s with { Worker = w.Name, WorkerId = w.Id } : s).ToArray();
        var order = r.Item1 with { Steps = steps };
        var log = r.Item2 with { Worker = w.Name, WorkerId = w.Id };
        var rate = WorkerRules.TaskRate(await tx.FabWorkerRatesAsync(ct), log.StepKey, order.Product);
        if (rate is not null)
            await tx.AddFabWorkerJobAsync(WorkerRules.FromStep(w, rate, order, log, CashDayRules.Day(at), at, by, byName), ct);
        return (order, log);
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

    /// <summary>Avance à un ouvrier, déduite de son prochain règlement.</summary>
    public Task<WorkerPaymentResult> WorkerAdvanceAsync(Scope scope, Guid commandId,
        FabWorkerAdvance request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.advance", request,
        new WorkerAdvanceWork { ct = ct, request = request, commerce = this, scope = scope }.RunAsync, ct);

    /// <summary>Contre-passe une avance ouvrier (mouvement opposé, l’original reste).</summary>
    public Task<WorkerPaymentResult> ReverseWorkerAdvanceAsync(Scope scope, Guid commandId,
        ReverseFabWorkerAdvance request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.advance.reversed", request,
        new ReverseWorkerAdvanceWork { ct = ct, request = request, commerce = this, scope = scope }.RunAsync, ct);

    /// <summary>Règle la paie d’un ouvrier jusqu’au jour demandé.</summary>
    public Task<WorkerPaymentResult> SettleWorkerAsync(Scope scope, Guid commandId,
        SettleFabWorker request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.settled", request,
        new SettleWorkerState { ct = ct, request = request, owner = this, scope = scope }.SettleAsync, ct);

    /// <summary>Annule un règlement d’ouvrier (mouvement opposé signé, période rouverte).</summary>
    public Task<WorkerPaymentResult> CancelWorkerSettlementAsync(Scope scope, Guid commandId,
        CancelFabWorkerSettlement request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.ContactsManage, commandId, "workers.settlement.cancelled", request,
        new CancelSettlementState { ct = ct, request = request, owner = this, scope = scope }.CancelAsync, ct);
}
