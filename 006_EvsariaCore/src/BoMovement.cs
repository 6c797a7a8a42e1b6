namespace Evsaria.Core;

/// <summary>A recorded stock movement. Movements carry a quantity, not a value.</summary>
/// <param name="Kind">the movement kind; the magnitude is in <c>QuantityMilli</c>.</param>
/// <param name="SourceId">the identity of the source row, e.g. an order id.</param>
/// <param name="Cx">the operator's identity as text.</param>
public sealed record BoMovement(Guid Id, DateTimeOffset At, Guid ProductId,
    string Kind, long QuantityMilli, string Reference, Guid? UserId, string Reason,
    Guid? SourceId = null, string? Cx = null);
