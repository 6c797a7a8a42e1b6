namespace Evsaria.Core;

/// <summary>Request to reverse a quantity of one production batch, and the recorded reversal with its returned components.</summary>
public sealed record ReverseProductionBatch(Guid BatchId, long QuantityMilli, string Reason);
/// <summary>
/// Stored reversal: repeats the request's batch, quantity and reason, and adds number, time, user
/// and returned components.
/// </summary>
public sealed record ProductionBatchReversal(Guid Id, Guid BatchId, string Number, DateTimeOffset At, Guid UserId, long QuantityMilli, string Reason, IReadOnlyList<ProductionBatchLine> Components);
