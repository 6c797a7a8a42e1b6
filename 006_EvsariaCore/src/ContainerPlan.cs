/*
 * Immutable record types that hold container data: a product's plan of takes, a page of movement
 * history, the result of a change, and a document with its movements.
 */
namespace Evsaria.Core;

public sealed record ContainerTake(
    Guid Id,
    string Label,
    string Kind,
    long BeforeMilli,
    long QuantityMilli,
    long AfterMilli,
    bool OpensNew);

/// <summary>
/// PreferredContainerId defaults to null, so callers may omit it. Record equality compares Takes by
/// reference, so two plans holding equal but separate lists are not equal.
/// </summary>
public sealed record ContainerPlan(
    Guid ProductId,
    string Name,
    string Unit,
    bool Enabled,
    long RequestedMilli,
    IReadOnlyList<ContainerTake> Takes,
    long MissingMilli,
    Guid? PreferredContainerId = null);

public sealed record ContainerHistory(
    IReadOnlyList<ContainerMovement> Items,
    int Total,
    int Offset,
    int Limit);

public sealed record ContainerChangeResult(
    Guid ProductId,
    IReadOnlyList<StockContainer> Items,
    Guid DocumentId,
    bool PhysicalStockChanged);

public sealed record ContainerServiceDocument(
    string Kind,
    Guid Id,
    string Number,
    string Status,
    IReadOnlyList<ContainerMovement> Items);
