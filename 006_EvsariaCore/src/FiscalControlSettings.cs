using System;
using System.Text.Json;

namespace Evsaria.Core;

// Operational fiscal-control settings — per-firm facts, not catalog data: the Below-Cost policy and the backwards-clock floor.

/// <summary>The firm-configurable fiscal-control settings: <see cref="BelowCost"/> (default <c>warn</c>), the backwards-clock floor <see cref="ClockFloorAt"/>
/// and the one-time restart acknowledgement (<see cref="ClockIgnoreUpTo"/> + <see cref="ClockAckReason"/> + <see cref="ClockAckBy"/>), all fields carrying their defaults.
/// <see cref="UpdatedAt"/>/<see cref="UpdatedBy"/> record the last save; <see cref="Version"/> is the optimistic-concurrency token.</summary>
public sealed record FiscalControlSettings(
    string BelowCost = "warn",
    int Version = 0,
    DateTimeOffset? UpdatedAt = null,
    Guid? UpdatedBy = null,
    DateTimeOffset? ClockFloorAt = null,
    DateTimeOffset? ClockIgnoreUpTo = null,
    string? ClockAckReason = null,
    Guid? ClockAckBy = null);

/// <summary>Admin: record the restart acknowledgement of a backwards wall clock, with its reason.</summary>
public sealed record AckClock(string Reason);

/// <summary>Admin: save the settings (optimistic concurrency on <c>ExpectedVersion</c>).</summary>
public sealed record SaveFiscalControlSettings(int ExpectedVersion, string BelowCost);

/// <summary>One recorded fiscal fact: its code, moment, amount in minor units, document number, party, detail text, acting user,
/// limit in minor units (0 by default) and the optional Arabic twin of <c>Detail</c>.</summary>
public sealed record FiscalEvent(Guid Id, string Code, DateTimeOffset At, long AmountMinor,
    string? Number, string? Party, string? Detail, Guid UserId, long LimitMinor = 0, string? DetailAr = null);

/// <summary>Dismiss one due-date item by its key.</summary>
public sealed record DismissEcheance(string Key);
