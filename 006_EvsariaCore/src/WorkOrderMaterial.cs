using System;

namespace Evsaria.Core;

/// <summary>
/// One raw-material requirement line on a work order: the product reference/name and unit,
/// the planned need (milli), the reported consumption so far (milli, <c>null</c> until any is
/// reported), and the unit cost.
/// </summary>
public sealed record WorkOrderMaterial(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long PlannedMilli,
    long? ConsumedMilli = null,
    long UnitCostMinor = 0);
