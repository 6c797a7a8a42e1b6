/*
 * Builds the read-only PartCatalog startup snapshot inside one read unit of work, after demanding
 * the commerce-read permission. Stock-tracked products are joined by id with their catalog extras,
 * stock statistics and optional reorder rules to form article rows. These are returned alongside
 * vehicles, equivalences, numbered documents, cores, suppliers and company contact details. When
 * trade documents are not ready, a snapshot flagged false with empty lists is returned instead.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Read-only commerce snapshot for PartCatalog startup. PcArticle carries stock (qty±).
/// </summary>
public sealed partial class Commerce
{
    public async Task<PcData> GetAsync(IAccessScope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReadCommerce);
        await using var uow = await _store.BeginReadAsync(scope, ct);
        var today = Today();
        // Without this permission every article's cost is sent as 0, while the sale price is
        // always kept.
        var retailAllowed = scope.Can(Permission.SeeRetailPrice); // mode achats : prix d'achat masqué
        // Early exit: the ready flag is false, every list is empty, the cores counts are zero, and
        // the settings carry the same 30 as the full snapshot.
        if (!await uow.TradeDocsReadyAsync(ct))
            return new PcData(false, today, Array.Empty<PcArticle>(), Array.Empty<PcVehicle>(), Array.Empty<PcEquiv>(),
                Array.Empty<PcImport>(), Array.Empty<PcSpecial>(), Array.Empty<PcConsigne>(),
                new PcCores(CoresId, 0, new Dictionary<string, int>(), Array.Empty<PcCoreShip>()),
                Array.Empty<PcWarranty>(), Array.Empty<SupSupplier>(), new PcSettings(30), retailAllowed, null, null);

        var extras = await DocsAsync<PcArticleExtra>(uow, PcArt, ct);
        var xById = extras.ToDictionary(x => x.Id);
        var stats = await uow.SupStatsAsync(ct); // (qty_milli, pmp_minor, active)
        // When reorder tables are not ready, the empty map leaves every article with a minimum of
        // 0 and a rule version of 0.
        IReadOnlyDictionary<Guid, ReorderRule> rules = await uow.ReorderReadyAsync(ct)
            ? (await uow.ReorderRulesAsync(ct)).ToDictionary(r => r.ProductId)
            : new Dictionary<Guid, ReorderRule>();

        var articles = new List<PcArticle>();
        foreach (var (p, w) in await uow.BoGrosProductsAsync(ct))
        {
            if (!p.TrackStock) continue; // PartCatalog ne gere que les articles pieces a stock
            // Each lookup may miss; a missing extra falls back to the product reference as OEM,
            // with no vehicles and extra version 0.
            xById.TryGetValue(p.Id, out var x); stats.TryGetValue(p.Id, out var st); rules.TryGetValue(p.Id, out var rule);
            // Prefers the supplier flagged main, else the first listed, and is null when no
            // supplier record exists.
            var supplierId = w?.Suppliers?.FirstOrDefault(s => s.Main)?.SupplierId
                          ?? w?.Suppliers?.FirstOrDefault()?.SupplierId;
            articles.Add(new PcArticle(
                p.Id, p.Reference, p.Name, w?.NameAr, w?.Brand, p.Classification?.Family, supplierId,
                w?.Location, retailAllowed ? p.CostMinor : 0, p.PriceMinor, st.Item1, rule?.MinMilli ?? 0,
                p.Version, w?.Version ?? 0, rule?.Version ?? 0,
                x?.Oem ?? p.Reference, x?.WarrantyMonths, x?.Vehicles ?? Array.Empty<string>(), x?.Version ?? 0, p.Archived));
        }

        // With no stored cores document, a version-0 one is built with bat, gaz, alt and dem
        // counts at 0.
        var cores = await DocAsync<PcCores>(uow, PcCore, CoresId, false, ct) ?? new PcCores(
            CoresId, 0,
            new Dictionary<string, int> { ["bat"] = 0, ["gaz"] = 0, ["alt"] = 0, ["dem"] = 0 }, Array.Empty<PcCoreShip>());
        var company = await uow.CompanyReadyAsync(ct) ? await uow.CompanyAsync(ct) : null;
        // Articles are sorted by reference and vehicles by code, numbered documents come newest
        // number first, and equivalences keep store order.
        return new PcData(true, today, articles.OrderBy(a => a.Reference).ToArray(),
            (await DocsAsync<PcVehicle>(uow, PcVeh, ct)).OrderBy(v => v.Code).ToArray(),
            await DocsAsync<PcEquiv>(uow, PcEq, ct),
            (await DocsAsync<PcImport>(uow, PcImp, ct)).OrderByDescending(x => x.Number).ToArray(),
            (await DocsAsync<PcSpecial>(uow, PcSpe, ct)).OrderByDescending(x => x.Number).ToArray(),
            (await DocsAsync<PcConsigne>(uow, PcCons, ct)).OrderByDescending(x => x.Number).ToArray(), cores,
            (await DocsAsync<PcWarranty>(uow, PcWar, ct)).OrderByDescending(x => x.Number).ToArray(),
            await SupSuppliersAsync(uow, ct),
            new PcSettings(30),
            retailAllowed, company?.Name, company?.Phone);
    }
}
