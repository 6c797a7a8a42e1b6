/*
 * Both operations take a command id from CommandAsync and run in one atomic transaction. One saves
 * a worker rate, the other records a worker job against a fabrication order. Saving takes the
 * "worker-rates" lock before reading the rates, so the version it passes back comes from a locked
 * read.
 */
namespace Evsaria.Application;

// Second copy of an operation whose canonical form is built; moved unchanged.
public sealed partial class Commerce
{
    public async Task<(FabWorkerRate Value, Guid DocumentId)> SaveFabWorkerRateAsync(SaveFabWorkerRate request, Scope scope, CancellationToken ct)
    {
        var (value, commandId) = await CommandAsync(scope, ct);
        return await db.RunAtomicAsync(async tx =>
        {
            await RequireWorkersAsync(tx, ct);
            await tx.LockAsync("worker-rates", ct);
            var rates = await tx.FabWorkerRatesAsync(ct);
            var stored = rates.FirstOrDefault(r => r.Id == request.Id);
            var next = WorkerRules.SaveRate(request, stored, rates, clock.GetUtcNow(), scope.UserId);
            // A request id with no stored rate saves with expected version 0.
            await tx.SaveFabWorkerRateAsync(next, stored?.Version ?? 0, ct);
            return (next, next.Id);
        }, commandId, ct);
    }

    public async Task<(FabWorkerJob Value, Guid DocumentId)> CountFabWorkerJobAsync(CountFabWorkerJob request, Scope scope, CancellationToken ct)
    {
        var (value, commandId) = await CommandAsync(scope, ct);
        return await db.RunAtomicAsync(async tx =>
        {
            var worker = await tx.FabWorkerAsync(request.WorkerId, false, ct);
            // An inactive worker is refused just like a missing one.
            if (worker is null || !worker.Active) throw new RuleException("WORKER_NOT_FOUND", $"Aucun ouvrier actif. / لا يوجد عامل {UiCopy.ActiveStem}.", 422);
            var rate = (await tx.FabWorkerRatesAsync(ct)).FirstOrDefault(r => r.Id == request.RateId);
            if (rate is null || !rate.Active) throw new RuleException("RATE_NOT_FOUND", $"Tarif introuvable ou inactif. / التعرفة غير موجودة أو غير {UiCopy.ActiveStem}.", 422);
            var day = KoolkoulRules.Day(clock.GetUtcNow().UtcDateTime);
            DateTimeOffset now = clock.GetUtcNow();
            Guid id = request.Id;
            FabOrder? order = await tx.FabOrderAsync(request.FabOrderId, false, ct);
            if (order is null)
            {
                throw new RuleException("FAB_ORDER_NOT_FOUND", "Commande FAB introuvable. / لم يُعثر على طلبية FAB.", 404);
            }

            Guid fab = order.Id;
            // The job number is "LAB-" followed by the UTC time to milliseconds
            // (yyyyMMddHHmmssfff).
            var next = WorkerRules.Job(id, $"LAB-{now:yyyyMMddHHmmssfff}", worker.Id, day, now, rate.Id, request.Smen, request.Varieties, rate.MinimumQuantity, scope.UserId, request.ExpectedWorkerVersion, rate.Version, request.Note, fabOrderId: fab, fabOrderNo: order.No);
            // An order with status "annulé" is refused with 409 before anything is saved.
            if (order.Status == "annulé")
            {
                throw new RuleException("FAB_ORDER_CANCELED", "Commande FAB annulée. / طلبية FAB ملغاة.", 409);
            }

            await tx.SaveFabWorkerJobAsync(next, ct);
            return (next, next.Id);
        }, commandId, ct);
    }
}
