/*
 * Holds one cash forecast result as a single immutable record, including the opening balance,
 * accounts, periods, flows, the lowest balance and its date, and notes.
 */
namespace Evsaria.Core;

/// <summary>
/// As a positional record it has value equality, and FirstNegativeOn is the only nullable date.
/// </summary>
public sealed record CashForecast(
    DateOnly Today,
    CashForecastOptions Options,
    bool TreasuryInstalled,
    long OpeningMinor,
    IReadOnlyList<ForecastAccount> Accounts,
    IReadOnlyList<ForecastPeriod> Periods,
    IReadOnlyList<ForecastFlow> Flows,
    long LowestMinor,
    DateOnly LowestOn,
    DateOnly? FirstNegativeOn,
    long AverageCounterWeekMinor,
    long LateInMinor,
    long LateOutMinor,
    bool ItemsInstalled,
    IReadOnlyList<CashForecastItem> Items,
    IReadOnlyList<string> Notes);
