namespace Evsaria.Core;

/// <summary>Container checks used by the stock layer when a movement reaches a product's containers.</summary>
public static class ContainerStockRules
{
    extension(ContainerRules)
    {
        /// <summary>A row of a source that still holds stock taken from a container: its allocation.</summary>
        public static bool AffectsCurrentStock(ContainerMovement x) => ContainerRules.Allocated(x) > 0;
    }

    extension(StockContainer)
    {
        /// <summary>
        /// The container is the product's and its figures are consistent: a positive capacity and a
        /// remainder between zero and that capacity.
        /// </summary>
        public static bool BelongsToStable(StockContainer c, Guid productId) =>
            c.ProductId == productId && c.CapacityMilli > 0 && c.RemainingMilli >= 0 && c.RemainingMilli <= c.CapacityMilli;
    }
}
