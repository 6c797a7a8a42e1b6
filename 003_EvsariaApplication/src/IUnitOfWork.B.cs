using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the Commerce.ProductionBatches-99 files call; PgUnit.Gaps.B.cs implements them.
public partial interface IUnitOfWork
{
    /// <summary>The last purchase unit cost of an article, in currency units (Commerce.OfNeedsConsumption production costing).</summary>
    Task<decimal> LastUnitCostAsync(Guid productId, CancellationToken ct);
}
