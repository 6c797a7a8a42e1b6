/*
 * Records for a fiscal regime assignment, with author, time and optional exemption dates, and for
 * a dated fiscal parameter.
 */
namespace Evsaria.Core;

public sealed record FiscalRegimeEntry(
    Guid Id,
    string Regime,
    string LegalForm,
    string Activity,
    DateOnly EffectiveFrom,
    string Status,
    Guid By,
    string ByName,
    DateTimeOffset At,
    string? Comment = null,
    DateOnly? ExemptFrom = null,
    DateOnly? ExemptTo = null,
    string? Origin = null);

/// <summary>
/// The parameter's value is stored as JSON text in ValueJson.
/// </summary>
public sealed record FiscalParam(
    Guid Id,
    string Code,
    string ValueJson,
    DateOnly EffectiveFrom,
    string Source,
    Guid By,
    string ByName,
    DateTimeOffset At);
