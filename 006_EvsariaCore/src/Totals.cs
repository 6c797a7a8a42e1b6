using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>Totaux calculés à partir des lignes.</summary>
public sealed record Totals(
    long NetMinor,
    long TaxMinor,
    long TotalMinor,
    long ReceivedMinor,
    long AppliedMinor,
    long ChangeMinor,
    long DueMinor,
    long DiscountMinor = 0,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<TaxRateTotal>? Rates = null);
