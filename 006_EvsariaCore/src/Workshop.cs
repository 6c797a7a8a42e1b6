using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>One operation in a workshop routing.</summary>
public sealed record WorkshopOperation(
    string Name,
    string Station,
    int SetupMinutes,
    long MinutesPerUnitMilli,
    long HourlyRateMinor);

/// <summary>Persisted workshop routing for one recipe, including optimistic version.</summary>
public sealed record WorkshopRouting(
    Guid RecipeId,
    int Version,
    IReadOnlyList<WorkshopOperation> Operations,
    int OverheadBps,
    DateTimeOffset UpdatedAt);

/// <summary>Client request that replaces the complete workshop routing.</summary>
public sealed record SaveWorkshopRouting(
    Guid RecipeId,
    int ExpectedVersion,
    IReadOnlyList<WorkshopOperation> Operations,
    int OverheadBps);
