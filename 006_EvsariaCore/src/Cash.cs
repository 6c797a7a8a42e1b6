using System;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// La caisse journalière : ouverture avec fond de caisse, puis clôture avec
/// montants comptés, attendus et écart.
/// </summary>
public sealed record CashSession(
    Guid Id,
    string Number,
    Guid UserId,
    string UserName,
    Guid DeviceId,
    string Station,
    string Status,
    DateTimeOffset OpenedAt,
    long OpeningFloatMinor,
    int Version,
    DateTimeOffset? ClosedAt = null,
    Guid? ClosedBy = null,
    long? CountedMinor = null,
    long? ExpectedMinor = null,
    long? DifferenceMinor = null,
    string? Note = null,
    CashSessionSummary? Summary = null,
    /// <summary>Fond reporté constaté au comptage (clôture). Omis à la
    /// sérialisation quand absent.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? NextFloatMinor = null);

/// <summary>
/// One cash movement within a session, linked by SessionId. AmountMinor is a long in minor currency
/// units, like the session totals. Kind and Method are free strings with no checks here. RefId,
/// Reason and UserId may be null.
/// </summary>
public sealed record CashSessionMove(
    Guid Id,
    Guid SessionId,
    string Kind,
    Guid? RefId,
    string Method,
    long AmountMinor,
    DateTimeOffset At,
    string? Reason = null,
    Guid? UserId = null);
