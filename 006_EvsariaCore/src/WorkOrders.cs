/*
 * Defines immutable records for a work order and for a request to plan one. WorkOrder holds a
 * snapshot of recipe, product, materials, steps and standard cost, plus an event list. Its
 * completion fields (good, scrap, actual cost, finish time) default to null and are left out of
 * JSON while null.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>A work order: a recipe scaled and costed at one instant.</summary>
public sealed record WorkOrder(
    Guid Id,
    string Number,
    int Version,
    string Status,
    Guid RecipeId,
    int RecipeVersion,
    Guid ProductId,
    string ProductReference,
    string ProductName,
    string Unit,
    long QuantityMilli,
    DateOnly? DueDate,
    string Customer,
    string Note,
    IReadOnlyList<WorkOrderMaterial> Materials,
    IReadOnlyList<WorkOrderStep> Steps,
    int OverheadBps,
    WorkOrderCost Standard,
    DateTimeOffset CreatedAt,
    IReadOnlyList<WorkOrderEvent> Events,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? GoodMilli = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ScrapMilli = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    WorkOrderCost? Actual = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? DoneAt = null);

/// <summary>
/// Carries only caller-chosen inputs (recipe id and version, quantity, due date, customer, note),
/// with no status, materials, steps or cost.
/// </summary>
public sealed record PlanWorkOrder(
    Guid Id,
    Guid RecipeId,
    int RecipeVersion,
    long QuantityMilli,
    DateOnly? DueDate,
    string Customer,
    string Note);
