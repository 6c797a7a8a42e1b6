using System;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>The proforma instance issued for a quote.</summary>
public sealed record Proforma(System.Guid QuoteId, string Number, System.DateTimeOffset At, System.DateOnly ValidUntil, System.Guid By, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? QuoteHash = null);
