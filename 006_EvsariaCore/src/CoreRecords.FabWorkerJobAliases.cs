using System.Text.Json.Serialization;

namespace Evsaria.Core;

// Names that code brought back from 003's Unbuilt/ uses for members that stand under another name.

public sealed partial record FabWorkerJob
{
    /// <summary>The order this job was counted for (Commerce.LegacyFabStep reads it as FabOrderId).</summary>
    [JsonIgnore] public Guid? FabOrderId => OrderId;
    /// <summary>The step key of a step-paid job (Commerce.LegacyFabStep reads it as OrderStepKey).</summary>
    [JsonIgnore] public string? OrderStepKey => StepKey;
}

public static partial class WorkerRules
{
    /// <summary>Une étape à la tâche déjà comptée : un travail non annulé de la commande pour cette étape,
    /// d’une ouvrière connue (même inactive).</summary>
    public static bool StepAlreadyPaid(IEnumerable<FabWorkerJob> jobs, IReadOnlyDictionary<Guid, FabWorker> workers,
        Guid orderId, string stepKey) =>
        jobs.Any(j => j.OrderId == orderId && j.StepKey == stepKey && !j.Cancelled && workers.ContainsKey(j.WorkerId));
}
