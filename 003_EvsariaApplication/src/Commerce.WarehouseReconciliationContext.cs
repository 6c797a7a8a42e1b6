/*
 * Builds a read view of how one stock-tracked product's quantity, serials and lots are spread
 * across depots. ReconciliationStateAsync loads the product and its balances through the given
 * unit of work, rejects figures that disagree, and fingerprints the result.
 * WarehouseReconciliationContextAsync opens a read transaction, calls it without locking, then
 * filters and pages the devices for display.
 */
namespace Evsaria.Application;

using System.Security.Cryptography;
using System.Text.Json;
using Core;
public sealed partial class Commerce
{
    /// <summary>
    /// Checks run in order: depot module, reconciliation readiness, product existence, archive
    /// flag, stock tracking. The first one that fails throws a RuleException with its status code.
    /// </summary>
    async Task<ReconciliationState> ReconciliationStateAsync(IUnitOfWork tx, Guid productId, bool locked, CancellationToken ct)
    {
        await RequireWarehousesAsync(tx, ct);
        if (!await tx.WarehouseReconciliationReadyAsync(ct)) throw new RuleException("WAREHOUSE_IDENTITIES_NOT_INSTALLED", "Mise à jour du module Dépôts requise. / يلزم تحديث وحدة المستودعات.", 409);
        var product = await tx.ProductAsync(productId, locked, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (product.Archived) throw new RuleException("PRODUCT_ARCHIVED", "Réactivez l’article avant de répartir ses identités. / أعد تفعيل المادة قبل توزيع هوياتها.", 409);
        if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock. / الخدمة ليس لها مخزون.", 422);
        var stock = await tx.StockBalanceAsync(product.Id, ct);
        var (trackDevices, trackComponents) = await StockTrackingAsync(tx, product.Id, ct);
        var serials = await tx.WarehouseSerialInventoryAsync(product.Id, ct);
        // When lot support is not installed, lots count as empty instead of failing.
        var lots = await tx.LotsReadyAsync(ct) ? await tx.LotsAsync(product.Id, ct) : [];
        var map = await tx.WarehouseIdentityMapAsync(product.Id, ct);
        var secondary = await tx.SecondaryWarehouseQuantityAsync(product.Id, ct);
        // The principal depot has no row of its own. It is keyed by Guid.Empty with version 0, and
        // its quantity is the total balance minus all secondary quantities.
        var warehouses = new List<WarehouseReconciliationDepot>
        {
            new(Guid.Empty, "PRINCIPAL", stock.QuantityMilli - secondary, 0)
        };
        foreach (var warehouse in (await tx.WarehousesAsync(ct)).Where(w => w.Active)) warehouses.Add(new(warehouse.Id, warehouse.Name, await tx.WarehouseQuantityAsync(warehouse.Id, product.Id, ct), warehouse.Version));
        // Quantities are in thousandths of a unit. Example: a stock of 5000 with 6 serials gives
        // 6000 > 5000 and is rejected. Device-tracked products need whole units (multiples of
        // 1000) in every depot, and every mapped serial must exist in the inventory.
        if (warehouses.Any(w => w.QuantityMilli < 0) || warehouses.Sum(w => w.QuantityMilli) != stock.QuantityMilli ||
            lots.Sum(l => l.RemainingMilli) > stock.QuantityMilli || serials.Count * 1000L > stock.QuantityMilli ||
            (trackDevices && warehouses.Any(w => w.QuantityMilli % 1000 != 0)) ||
            map.Serials.Any(s => !serials.Any(n => n.Id == s.SerialId))) throw ReconciliationSelection();
        // Map entries, serials, lots and depots are sorted before hashing, so the same data always
        // gives the same SHA-256 hex whatever order the store returns.
        var orderedMap = new WarehouseIdentityMap(map.Established, [.. map.Lots.OrderBy(x => x.WarehouseId).ThenBy(x => x.LotId)], [.. map.Serials.OrderBy(x => x.SerialId)]);
        var snapshot = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            product.Id, product.Version, Unit = product.Unit, stock, trackDevices, trackComponents,
            Selector = await tx.SerialsReadyAsync(ct) ? await tx.SerialProductAsync(product.Id, ct) : null,
            Serials = serials.OrderBy(x => x.Id), Lots = lots.OrderBy(l => l.Id).Select(l => new { l.Id, l.Version, Number = l.Number, l.ExpiryDate, l.RemainingMilli }), Warehouses = warehouses.OrderBy(w => w.Id), Map = orderedMap
        }, Wire.Json)));
        return new(product, stock, trackDevices, trackComponents, serials, lots, warehouses, map, snapshot);
    }
    public async Task<WarehouseReconciliationContext> WarehouseReconciliationContextAsync(Scope scope, Guid productId, int offset = 0, int limit = 50, string? search = null, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockRead);
        // Offset is capped at 1,000,000, limit must be 1 to 100, and search is capped at 100
        // characters.
        if (offset is < 0 or > 1000000 || limit is < 1 or > 100 || (search?.Length ?? 0) > 100)
            throw new RuleException("INVALID_REQUEST", "Filtres invalides. / المرشحات غير صالحة.", 422);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var state = await ReconciliationStateAsync(tx, productId, false, ct);
        var query = Rules.Normalize(search ?? "");
        // The normalized query must appear as an ordinal substring of both serial fields joined by
        // a space. An empty query keeps all devices, and ordering by serial then Id keeps the
        // paging stable.
        var filtered = state.Devices.Where(d => query.Length == 0 || Rules.Normalize(d.Serial + " " + d.Serial2).Contains(query, StringComparison.Ordinal)).OrderBy(d => d.Serial).ThenBy(d => d.Id).ToArray();
        // The result carries both the total and the filtered device count, and it lists only lots
        // that still have a remaining quantity.
        return new(new(state.Product.Id, state.Product.Reference, state.Product.Name, state.Product.Unit, state.Product.Version, [.. (state.Product.Packagings ?? []).Select(x => new StockIssuePackaging(x.Name, x.QuantityMilli))]), StockRules.Snapshot(state.Product, state.Stock), state.Snapshot, state.Map.Established, state.Serials, state.Lots, state.Devices.Count, filtered.Length, [.. filtered.Skip(offset).Take(limit)], offset, limit, [.. state.Batches.Where(l => l.RemainingMilli > 0).Select(l => new WarehouseReconciliationLot(l.Id, l.Number, l.ExpiryDate, l.Version, l.RemainingMilli))], state.Warehouses, state.Map);
    }
}
