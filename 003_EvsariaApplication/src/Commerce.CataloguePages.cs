/*
 * Serves catalogue pages to a scope that holds the Sell permission. The first method normalizes
 * the query, reads one page of products with their stock, and hides costs and cost-bearing
 * packaging details unless the scope may view costs. The second method builds on the first: on the
 * first page of a search it appends products found by Arabic name that pass the same archive,
 * family and state filters. It then attaches each product's wholesale Arabic name and reorder
 * minimum as side rows.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Cas d'usage : recherche du catalogue.</summary>
public sealed partial class Commerce
{
    public async Task<CataloguePage> CataloguePageAsync(Scope scope, CatalogueQuery query, CancellationToken ct = default)
    {
        // Sell is demanded before anything else; the "sans-cout" and "marge" states additionally
        // demand ViewCost before any read is opened.
        scope.Demand(Permission.Sell);
        var resolved = CatalogueQueryRules.Normalize(query);
        // Les états sans coût et marge exigent le droit de voir les coûts.
        if (resolved.State is "sans-cout" or "marge") scope.Demand(Permission.ViewCost);
        await using var read = await _dataStore.BeginReadAsync(scope, ct);
        // L'état marge extrait la TVA selon le mode de tarification du poste.
        if (resolved.State == "marge")
            resolved = resolved with { ExtractVat = (await EffectivePricingAsync(read, ct)).Mode == "final" };
        var (products, total) = await read.CataloguePageAsync(resolved, ct);
        var items = new List<ProductView>();
        // Stock is fetched with one call per product, in page order.
        foreach (var product in products)
            items.Add(new(product.Id, product.Reference, product.Name, product.Unit,
                product.TrackStock, product.PriceMinor, product.TaxBps, product.Version,
                product.Identifiers, await read.StockAsync(product.Id, ct),
                scope.Can(Permission.ViewCost) ? product.CostMinor : null,
                product.Classification, product.Tariffs, product.Photo?.Hash, product.Archived,
                PackagingRules.ForView(product.Packagings, scope.Can(Permission.ViewCost)),
                PriceBreaks: product.PriceBreaks));
        // Offset and limit come from the normalized query, not the raw one.
        return new CataloguePage(items, total, resolved.Offset, resolved.Limit);
    }

    public async Task<CatalogueListPage> CatalogueListPageAsync(Scope scope, CatalogueQuery query, CancellationToken ct = default)
    {
        var page = await CataloguePageAsync(scope, query, ct);
        var items = page.Items.ToList();
        var total = page.Total;
        // A second read is opened, and the query is normalized again so that state and ExtractVat
        // match those of the first page.
        await using var read = await _dataStore.BeginReadAsync(scope, ct);
        var resolved = CatalogueQueryRules.Normalize(query);
        if (resolved.State == "marge")
            resolved = resolved with { ExtractVat = (await EffectivePricingAsync(read, ct)).Mode == "final" };
        // La recherche par nom arabe complète la première page avec les produits absents,
        // soumis aux mêmes filtres et au même état.
        if (!string.IsNullOrWhiteSpace(query.Search) && query.Offset == 0)
            foreach (var id in await read.ProductsByArabicNameAsync(query.Search, ArchivePageSize, ct))
            {
                // Products already on the page are skipped, so an Arabic-name match never appears
                // twice.
                if (items.Any(p => p.Id == id)) continue;
                var archived = await read.ProductAsync(id, false, ct);
                // Archived products are dropped unless Archived is "include"-like or "only"; with
                // "only", active products are dropped. Families are compared after Rules.Normalize
                // on both sides.
                if (archived is null
                    || archived.Archived && query.Archived is null or "" or "exclude"
                    || !archived.Archived && query.Archived == "only"
                    || !string.IsNullOrEmpty(query.Family)
                        && Rules.Normalize(archived.Classification?.Family) != Rules.Normalize(query.Family)
                    || query.Unclassified && !string.IsNullOrEmpty(archived.Classification?.Family))
                    continue;
                // An empty state means no state filter; otherwise stock is read here for InState
                // and read again for the view.
                if (resolved.State != "")
                {
                    var inState = CatalogueQueryRules.InState(resolved, archived.TrackStock, archived.PriceMinor,
                        archived.CostMinor, archived.TaxBps, archived.Classification?.Family,
                        await read.StockAsync(archived.Id, ct));
                    if (!inState) continue;
                }
                items.Add(new(archived.Id, archived.Reference, archived.Name, archived.Unit,
                    archived.TrackStock, archived.PriceMinor, archived.TaxBps, archived.Version,
                    archived.Identifiers, await read.StockAsync(archived.Id, ct),
                    scope.Can(Permission.ViewCost) ? archived.CostMinor : null,
                    archived.Classification, archived.Tariffs, archived.Photo?.Hash, archived.Archived,
                    PackagingRules.ForView(archived.Packagings, scope.Can(Permission.ViewCost)),
                    PriceBreaks: archived.PriceBreaks));
                // Each appended product raises the total by one, so the page can hold more than
                // Limit items.
                total++;
            }
        var ids = items.Select(p => p.Id).ToArray();
        var wholesales = (await read.WholesaleInfosAsync(ids, ct)).ToDictionary(w => w.ProductId);
        // If reorder is not ready, an empty map is used, and only configured rules (a positive minimum) are kept.
        var rules = await read.ReorderReadyAsync(ct)
            ? (await read.ReorderRulesAsync(ct)).Where(r => r.MinMilli > 0).ToDictionary(r => r.ProductId)
            : new Dictionary<Guid, ReorderRule>();
        // A row is kept when it has either a wholesale Arabic name or a positive reorder minimum.
        // A product with neither gets no row.
        var rows = ids.Select(id => new CatalogueRow(
            id,
            wholesales.GetValueOrDefault(id)?.NameAr!,
            rules.GetValueOrDefault(id)?.MinMilli))
            .Where(row => row.NameAr is not null || row.MinMilli is not null)
            .ToArray();
        // Offset and limit are taken from the first page, unchanged by the appended products.
        return new CatalogueListPage(items, total, page.Offset, page.Limit, rows);
    }
}
