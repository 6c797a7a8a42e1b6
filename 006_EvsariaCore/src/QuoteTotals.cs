/*
 * Groups net, tax and total amounts as long values; JSON output omits Rates when it is null.
 */
using System.Text.Json.Serialization;
namespace Evsaria.Core;

public sealed record QuoteTotals(long NetMinor, long TaxMinor, long TotalMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<TaxRateTotal>? Rates = null);
