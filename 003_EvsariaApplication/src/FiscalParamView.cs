/*
 * Immutable read-only view of one fiscal parameter setting, with its effective date, source and
 * author.
 */
namespace Evsaria.Application;

/// <summary>
/// ValueJson keeps the value as JSON text; EffectiveFrom is a date, while At carries a full
/// timestamp with offset.
/// </summary>
public sealed record FiscalParamView(string Code, string Label, string ValueJson, DateOnly EffectiveFrom,
    string Source, string ByName, DateTimeOffset At, bool Used);
