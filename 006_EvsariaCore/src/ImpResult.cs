/*
 * Immutable result record bundling line and charge entries, goods amounts, totals, coefficient
 * settings and issues, with a derived Ok flag.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record ImpResult(
    IReadOnlyList<ImpLineCost> Lines,
    IReadOnlyList<ImpChargeCost> Charges,
    decimal GoodsForeign,
    long GoodsMinor,
    long ChargesMinor,
    long DutiesMinor,
    long TotalMinor,
    long VatAsideMinor,
    decimal Coefficient,
    decimal ChargesPercent,
    bool VatInCost,
    IReadOnlyList<ImpIssue> Issues)
{
    /// <summary>
    /// Derived from Issues and left out of JSON; an empty list or any level other than "error"
    /// counts as Ok.
    /// </summary>
    [JsonIgnore]
    public bool Ok => Issues.All(i => i.Level != "error");
}
