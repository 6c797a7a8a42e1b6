using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Ligne d’une importation de marchandises.</summary>
public sealed record ImpLine(Guid Id, Guid ProductId, string Reference, string Name,
    string Unit, long QuantityMilli, decimal UnitPrice,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? WeightKg = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? DutyMinor = null);
