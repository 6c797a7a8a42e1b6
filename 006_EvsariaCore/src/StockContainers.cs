using System;

namespace Evsaria.Core;

/// <summary>
/// An accessory container of a product, with its capacity and remaining amount in
/// thousandths of its unit, whether it has been opened, and a version.
/// </summary>
public sealed record StockContainer(
    Guid Id,
    Guid ProductId,
    string Label,
    string Kind,
    string Unit,
    long CapacityMilli,
    long RemainingMilli,
    bool Opened,
    int Version,
    DateTimeOffset CreatedAt,
    DateTimeOffset? OpenedAt = null);

/// <summary>The container chosen for a product, with the version it is expected to have.</summary>
public sealed record ContainerPreference(
    Guid ProductId,
    Guid ContainerId,
    int ExpectedVersion);

/// <summary>One container as entered, with its remaining amount.</summary>
public sealed record ContainerEntry(
    Guid Id,
    string Label,
    string Kind,
    long CapacityMilli,
    long RemainingMilli,
    bool Opened = false);
