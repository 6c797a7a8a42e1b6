namespace Evsaria.Core;

/// <summary>
/// One day's persisted cash closing — the immutable record a day-close leaves behind.
/// It carries the <see cref="Summary"/> taken at close time alongside the cashier's count.
/// </summary>
/// <remarks>
/// <para>
/// <c>DifferenceMinor</c> sits beside <c>CountedMinor</c> and <c>ExpectedMinor</c>; both
/// the count and the difference are optional.
/// </para>
/// <para><c>Version</c> is the closing's version number; <c>History</c> holds its events.</para>
/// </remarks>
public sealed record CashClosing(
    Guid Id,
    string Number,
    DateOnly Day,
    string Status,
    DateTimeOffset ClosedAt,
    Guid ClosedBy,
    long FloatMinor,
    long? CountedMinor,
    long ExpectedMinor,
    long? DifferenceMinor,
    string? Note,
    CashSummaryResult Summary,
    int Version,
    IReadOnlyList<HrEvent> History);

/// <summary>
/// Command to persist the closing artefact for a cash day. <see cref="Day"/> is the
/// calendar day.
/// </summary>
public sealed record CloseCashDay(
    Guid Id,
    DateOnly Day,
    long FloatMinor,
    long? CountedMinor,
    string? Note);
