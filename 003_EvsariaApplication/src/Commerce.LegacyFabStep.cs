using System.Text.Json;
using Evsaria.Core;
namespace Evsaria.Application;
/// <summary>The command side of Evsaria: every workflow, no user interface. It reads and writes
/// only through IUnitOfWork and writes every business event to the audit.</summary>
public sealed partial class Commerce
{
    /// <summary>The payout of a manufacturing step registered under the old Status model: the chosen worker
    /// is written on the step and on its log, and a task-based step is paid once.</summary>
    public async Task<(FabOrder Order, FabStepLog Log)> ResolveLegacyFabStepAsync(
        (FabOrder Order, FabStepLog Log) r, DateTimeOffset at,
        FabWorker? w, string? typed, IUnitOfWork tx,
        Guid by, string byName, CancellationToken ct)
    {
        // The step is matched by key; only the first step with that key is rewritten, and a log
        // whose key is not on the order leaves both unchanged.
        var index = r.Order.Steps.ToList().FindIndex(step => step.Key == r.Log.StepKey);
        if (index < 0) return r; // the step is not on the order

        var steps = r.Order.Steps.ToArray();
        if (w is null)
        {
            // Typed text with no chosen worker only clears a linked id; empty text or an already
            // unlinked step returns the pair as given.
            if (string.IsNullOrWhiteSpace(typed) || steps[index].WorkerId is null) return r; // leave the value untouched
            steps[index] = steps[index] with { WorkerId = null }; // free text names no one
            return (r.Order with { Steps = steps }, r.Log);
        }
        steps[index] = steps[index] with { Worker = w.Name, WorkerId = w.Id };
        var orderWith = r.Order with { Steps = steps };
        var logWith = r.Log with { Worker = w.Name, WorkerId = w.Id };

        var rates = await tx.FabWorkerRatesAsync(ct);
        var rate = WorkerRules.TaskRate(rates, logWith.StepKey, orderWith.Product);
        if (rate is null) return (orderWith, logWith); // not a task-based step: nothing is counted

        var jobs = await tx.FabWorkerJobsForOrderAsync(orderWith.Id, ct);
        var recorded = jobs.Where(job => job.FabOrderId == orderWith.Id && job.OrderStepKey == logWith.StepKey).ToArray();
        // The chosen worker is seeded so that it is never looked up again; other workers from
        // recorded jobs are loaded once each.
        var workers = new Dictionary<Guid, FabWorker> { [w.Id] = w };
        foreach (var workerId in recorded.Select(job => job.WorkerId).Distinct())
        {
            if (workers.ContainsKey(workerId)) continue;
            var worker = await tx.FabWorkerAsync(workerId, false, ct); // including an inactive worker
            if (worker is not null) workers[workerId] = worker;
        }
        // When the step is already paid, only a notice is raised and no job is added, so repeating
        // the resolution never counts the pay twice.
        if (WorkerRules.StepAlreadyPaid(recorded, workers, orderWith.Id, logWith.StepKey))
            Notices.Value?.Add("Travail déjà payé pour cette étape : rien n’est compté. Comptez-le à la main si c’est un vrai travail en plus. / عمل هذه المرحلة مدفوع مسبقا: لم يحسب شيء. احسبه يدويا إن كان عملا إضافيا حقيقيا.");
        else await tx.AddFabWorkerJobAsync(
            WorkerRules.FromStep(w, rate, orderWith, logWith, CashDayRules.Day(at), at, by, byName), ct);
        return (orderWith, logWith);
    }
}
