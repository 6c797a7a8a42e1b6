namespace Evsaria.Core;

/// <summary>
/// One step's action against a work order's routing step, at the
/// expected version, with the actual minutes when given.
/// </summary>
public sealed record WorkOrderStepAction(
    Guid Id,
    int ExpectedVersion,
    int Index,
    string Action,
    long? ActualMinutesMilli = null);

/// <summary>
/// One component's measured consumption: the
/// <paramref name="ProductId"/> consumed and the quantity
/// <paramref name="ConsumedMilli"/>.
/// </summary>
public sealed record WorkOrderConsumption(
    Guid ProductId, long ConsumedMilli);

/// <summary>
/// The close click's decree: the good and scrap produced
/// against the work order's expected version, plus any
/// per-component actuals the operator measured.
/// </summary>
public sealed record CompleteWorkOrder(
    Guid Id,
    int ExpectedVersion,
    long GoodMilli,
    long ScrapMilli,
    IReadOnlyList<WorkOrderConsumption> Consumed);

/// <summary>
/// The cancel click's decree: the work order at its expected
/// version, and the reason given.
/// </summary>
public sealed record CancelWorkOrder(
    Guid Id,
    int ExpectedVersion,
    string Reason);
