// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.156 (built: CatalogueListPageAsync of Commerce.157, CatalogueGrosListAsync of Commerce.12):135
    public async Task<CatalogueListPage> CatalogueQueryAsync(Scope scope, CatalogueQuery query, CancellationToken ct)
    {
        scope.Demand(Permission.ManageCatalogue);
        CataloguePage page;
        var items = new List<ProductView>();
        long count;
        await using (var tx = await _uow.BeginReadAsync(scope, ct))
        {
            page = await tx.CataloguePageAsync(query, ct);
            PosPricing pricing = await EffectivePricingAsync(tx, ct);
            foreach (Guid id in page.Ids)
            {
                Product? product = await tx.ProductAsync(id, true, ct);
                if (product is null || product.Archived)
                {
                    continue;
                }
                Product? effective = pricing.Apply(product);
                items.Add(new ProductView(
                    product.Id,
                    product.Reference,
                    product.Name,
                    product.Classification?.Family,
                    product.PriceMinor,
                    product.TaxBps,
                    product.TrackStock ? 0 : null,
                    products: null,
                    cost: new UnitCost(
                        product.Id,
                        product.LastCostMinor,
                        0,
                        product.Cost?.WapMillis ?? 0,
                        product.Cost?.LastMillis ?? 0,
                        null),
                    identifiers: product.Identifiers,
                    tariffs: product.Tariffs,
                    discounts: product.Discounts,
                    packagings: PackagingRules.ForView(product.Packagings),
                    effectivePriceMinor: effective?.PriceMinor,
                    effectiveTaxBps: effective?.TaxBps));
            }
        }
        // A further page exists when the total exceeds skip plus the items returned. Archived or
        // missing products are skipped above, so this count can run short.
        return new CatalogueListPage(items, page.Total > query.Skip + items.Count, page.Total);
    }
}
