/*
 * Immutable records that hold a fabrication report for a DateOnly range, with order counts,
 * product and customer breakdowns, per-step timing, per-worker step counts and long money totals.
 */
namespace Evsaria.Core;

/// <summary>
/// LabelAr may be left out and then stays null.
/// </summary>
public sealed record FabStepStat(string Label, int Count,
    double AverageDays, double AverageLateDays, int LateCount, string? LabelAr = null);

public sealed record FabWorkerStat(string Worker, int Steps);

public sealed record FabMoneyStats(
    long DepositsMinor, long ReversedMinor, long OutstandingMinor,
    long DeliveredMinor, long CostMinor, long MarginMinor);

public sealed record FabStats(
    DateOnly From,
    DateOnly To,
    int Created,
    int Delivered,
    int Cancelled,
    int Open,
    IReadOnlyList<FabStatLine> ByProduct,
    IReadOnlyList<FabStatLine> ByCustomer,
    IReadOnlyList<FabStepStat> Steps,
    IReadOnlyList<FabWorkerStat> Workers,
    FabMoneyStats Money);
