using System;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// All three fields default to null, so an issue can be recorded with any subset known.
/// </summary>
public sealed record DocumentIssue(
    DateTimeOffset? Date = null,
    string? Number = null,
    string? Reason = null);
