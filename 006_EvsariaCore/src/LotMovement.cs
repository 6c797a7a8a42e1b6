namespace Evsaria.Core;

/// <summary>Immutable movement of a quantity on a lot.</summary>
public sealed record LotMovement(
    Guid Id,
    Guid LotId,
    Guid ProductId,
    Guid SourceId,
    string Kind,
    long QuantityMilli,
    DateTimeOffset At);
