using Evsaria.Core;

namespace Evsaria.Application;

// Members the Commerce.LambdaBodies-199 files call; PgUnit implements them in PgUnit.Gaps.C.cs.
public partial interface IUnitOfWork
{
    /// <summary>The core badge counters (Commerce.BackOfficeBadges): open cash sessions, purchase orders to receive,
    /// open stocktakes, tours on the road, customer orders to prepare; the others are zero.</summary>
    Task<BoBadges> BoBadgesAsync(CancellationToken ct);
}
