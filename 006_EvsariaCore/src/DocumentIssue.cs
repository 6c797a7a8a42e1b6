using System;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// All three fields default to null, so an issue can be recorded with any subset known.
/// </summary>
public sealed record DocumentIssue(
    DateTimeOffset? Date = null,
    string? Number = null,
    string? Reason = null)
{
    /// <summary>An archived entry (a page of an earlier paper book typed in now), checked against
    /// the registration and operation dates below rather than today's clock.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool History { get; init; }
    /// <summary>When the archived page was registered; never after the issue instant.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTimeOffset? RegisteredAt { get; init; }
    /// <summary>When the operation took place; never after the registration.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTimeOffset? PerformedAt { get; init; }
    /// <summary>The book the page belongs to (HistoricalBook); null is the main fiscal book.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Book { get; init; }
}
