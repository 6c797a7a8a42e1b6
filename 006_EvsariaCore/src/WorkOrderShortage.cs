namespace Evsaria.Core;

/// <summary>
/// One missing material on the WorkOrder sheet: what the
/// order needs and what stock holds.
/// </summary>
public sealed record WorkOrderShortage(
    Guid ProductId, string Reference, string Name, string Unit,
    long NeededMilli, long StockMilli);
