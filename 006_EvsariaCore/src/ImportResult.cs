/*
 * Immutable records that carry computed import results: a cost breakdown for each line, cost
 * figures for each charge, and issues that can point at a line or a charge.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>A line with its computed cost.</summary>
public sealed record ImpLineCost(
    Guid LineId, Guid ProductId, string Reference, string Name, string Unit,
    long QuantityMilli, decimal ValueForeign, long ValueMinor, long ChargesMinor,
    long DutyMinor, long TotalMinor, long UnitCostMinor);

public sealed record ImpChargeCost(Guid ChargeId, long AmountMinor, long VatMinor, long CostMinor,
    bool Counted, string Split);

/// <summary>
/// LineId and ChargeId are left out of System.Text.Json output when null, so an issue tied to
/// neither serializes without those keys.
/// </summary>
public sealed record ImpIssue(string Code, string Level, string Fr, string Ar,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? LineId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ChargeId = null);
