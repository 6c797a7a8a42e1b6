using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the gros tier editing of Commerce.BoClientsPricing calls; PgUnit implements
// them in PgUnit.Gaps.HAB.cs.
public partial interface IUnitOfWork
{
    /// <summary>Sets one product's price in a gros tier (the empty tier is the base price) at the
    /// version the screen read; returns the product and whether its price changed.</summary>
    Task<(Product Product, bool Changed)> SetTierPriceAsync(Guid productId, string tariff, long priceMinor,
        int expectedVersion, DateTimeOffset at, Guid commandId, CancellationToken ct);

    /// <summary>Removes a deleted gros tier's price from every product that carries it.</summary>
    Task DeleteGrosTierAsync(string tariff, CancellationToken ct);
}
