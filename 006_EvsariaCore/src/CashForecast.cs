/*
 * Declares immutable records for a cash forecast: the settings for one run, a stored forecast line
 * with its version and history, and a request to change such a line.
 */
using System.Text.Json;

namespace Evsaria.Core;

/// <summary>
/// Every parameter has a default, so new CashForecastOptions() gives 13 weeks, all four switches on
/// and both day counts at 30.
/// </summary>
public sealed record CashForecastOptions(int Weeks = 13, bool CounterSales = true, bool LateReceivables = true, int UnscheduledDays = 30,
    bool PendingOrders = true, int OrderDays = 30, bool Salaries = true);

public sealed record CashForecastItem(Guid Id, int Version, string Label, string Direction, long AmountMinor, DateOnly FirstDate, string Recurrence, DateOnly? Until, bool Active, DateTimeOffset CreatedAt, IReadOnlyList<HrEvent> History);
/// <summary>
/// Only Id, ExpectedVersion and Action are required; the other fields default to null, or to zero
/// for AmountMinor.
/// </summary>
public sealed record ChangeCashForecastItem(Guid Id, int ExpectedVersion, string Action, string? Label = null, string? Direction = null, long AmountMinor = 0, DateOnly? FirstDate = null, string? Recurrence = null, DateOnly? Until = null, string? Reason = null);
