/*
 * Immutable records carry forecast data as whole minor-unit amounts: dated flows, per-source
 * totals, period summaries that nest those totals, and account balances.
 */
namespace Evsaria.Core;

/// <summary>
/// Portable copy of a treasury forecast row.
/// </summary>
public sealed record ForecastFlow(
    DateOnly Date,
    int Period,
    string Source,
    string Label,
    long AmountMinor,
    bool Late = false,
    string? Link = null);

/// <summary>
/// Pairs a source with one amount; ForecastPeriod holds a list of these.
/// </summary>
public sealed record ForecastSourceTotal(
    string Source,
    long AmountMinor);

/// <summary>
/// Callers set every field; the record derives none from the others.
/// </summary>
public sealed record ForecastPeriod(
    int Index,
    DateOnly From,
    DateOnly To,
    long OpeningMinor,
    long InMinor,
    long OutMinor,
    long ClosingMinor,
    IReadOnlyList<ForecastSourceTotal> Sources);

public sealed record ForecastAccount(
    string Code,
    string Name,
    long BalanceMinor);
