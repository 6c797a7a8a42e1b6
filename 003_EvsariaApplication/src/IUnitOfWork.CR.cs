using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the Commerce pieces of helper "credit" call; PgUnit implements them in
// PgUnit.Gaps.CR.cs.
public partial interface IUnitOfWork
{
    /// <summary>The stamp-duty rows of [from, to), each with the tax profile and jurisdiction its
    /// row records (null when it records none) (Commerce.DeliverySerialsAndStamps StampDutyReportAsync).</summary>
    Task<IReadOnlyList<(StampDuty Stamp, Guid? TaxProfileId, string? Jurisdiction)>> StampDutyProfilesBetweenAsync(
        DateTimeOffset from, DateTimeOffset to, CancellationToken ct);
}

public partial interface IUnitOfWork
{
    /// <summary>Whether a page of the given historical book was issued after at (Commerce.DocumentNumbering
    /// RequireIssueClockAsync); false while the page register is not built.</summary>
    Task<bool> HistoricalPageIssuedAfterAsync(string book, DateTimeOffset at, CancellationToken ct);

    /// <summary>Whether a barred page, of any book, was issued after at (Commerce.DocumentNumbering
    /// RequireIssueClockAsync); false while the page register is not built.</summary>
    Task<bool> BarredPageIssuedAfterAsync(DateTimeOffset at, CancellationToken ct);
}
