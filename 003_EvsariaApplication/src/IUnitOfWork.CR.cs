using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the Commerce pieces of helper "credit" call; PgUnit implements them in
// PgUnit.Gaps.CR.cs.
public partial interface IUnitOfWork
{
    /// <summary>The stamp-duty rows of [from, to), each with the tax profile and jurisdiction its
    /// row records (null when it records none) (Commerce.191 StampDutyReportAsync).</summary>
    Task<IReadOnlyList<(StampDuty Stamp, Guid? TaxProfileId, string? Jurisdiction)>> StampDutyProfilesBetweenAsync(
        DateTimeOffset from, DateTimeOffset to, CancellationToken ct);
}
