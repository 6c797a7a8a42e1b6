using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>One routing step running on a work order.</summary>
public sealed record WorkOrderStep(
    int Index,
    string Name,
    string Station,
    long PlannedMinutesMilli,
    long HourlyRateMinor,
    string Status,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ActualMinutesMilli = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? StartedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? DoneAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? By = null);

/// <summary>Cost rollup for one work order: material, labour, overhead,
/// the total, and the per-unit cost.</summary>
public sealed record WorkOrderCost(
    long MaterialMinor,
    long LabourMinor,
    long OverheadMinor,
    long TotalMinor,
    long UnitMinor);

/// <summary>One work-order timeline entry.</summary>
public sealed record WorkOrderEvent(
    DateTimeOffset At,
    string ByName,
    string Label,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null);
