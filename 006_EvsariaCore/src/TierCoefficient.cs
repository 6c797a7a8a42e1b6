using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// One attribution bucket of the margin study: the tariff's coefficient, an
/// optional display label (Arabic market name), an optional description and
/// an optional rounding step. Null optional values are left out when the
/// record is serialized.
/// </summary>
public sealed record TierCoefficient(string Tariff, int CoefBps,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NameAr = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Description = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? RoundingMinor = null);

/// <summary>
/// An explicit coefficient tier (band ≥ <see cref="MinMilli"/> →
/// <see cref="Bps"/>), with its label and the tariffs it applies to.
/// </summary>
public sealed record TierBreak(Guid Id, long MinMilli, int Bps, string Label,
    IReadOnlyList<string> Tariffs);
