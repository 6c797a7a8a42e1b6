using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the Commerce.50-99 files call; PgUnit.Gaps.B.cs implements them.
public partial interface IUnitOfWork
{
    /// <summary>The last purchase unit cost of an article, in currency units (Commerce.51 production costing).</summary>
    Task<decimal> LastUnitCostAsync(Guid productId, CancellationToken ct);
}
