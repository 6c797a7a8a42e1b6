/*
 * Adds stock operations to Commerce. The first assigns one product's serial-numbered devices and
 * lot quantities to warehouses, inside a single command. The other three are read-only queries:
 * reconciliation history, a cross-warehouse overview and paginated internal documents.
 * Reconciliation runs through ExecuteAsync under a command id and locks the warehouses. It then
 * reloads state, checks the caller's snapshot, validates the requested split, rewrites lot and
 * serial placements and stores a document. The warehouse whose id is Guid.Empty holds whatever the
 * request does not place elsewhere.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Règles commerciales: conversions, remises, budgets, mouvements atomiques.</summary>
public sealed partial class Commerce
{
    /// <summary>Confirme la répartition visible sans changer le produit, le lot ni le stock global.</summary>
    public Task<WarehouseReconciliationDocument> ReconcileWarehouseIdentitiesAsync(
        Scope scope, Guid commandId, ReconcileWarehouseIdentities request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Stock, commandId,
            "warehouse.identities.reconciled", request, async tx =>
        {
            // Every structural problem gives the same selection error: a null request or list,
            // more than 10000 entries, null elements, or an unconfirmed principal remainder.
            if (request is null || request.Serials is null || request.Lots is null ||
                request.Serials.Count > 10000 || request.Lots.Count > 10000 ||
                request.Serials.Any(x => x is null) || request.Lots.Any(x => x is null) ||
                !request.PrincipalRemainderConfirmed)
                throw ReconciliationSelection();
            // The reason goes through Rules.Text before the lock is taken. Its result is appended
            // to every history entry written below.
            var reason = Rules.Text(request.Reason, "Motif", 240);
            // State is loaded only after the lock is held. The snapshot comparison then rejects,
            // with 409, any change made since the caller loaded the distribution.
            await tx.LockAsync("warehouses", ct);
            var s = await ReconciliationStateAsync(tx, request.ProductId, true, ct);
            if (s.Snapshot != request.ExpectedSnapshot)
                throw new RuleException("WAREHOUSE_RECONCILIATION_CHANGED",
                    "Le stock, les identités ou les dépôts ont changé. Rechargez la répartition avant de confirmer. / " +
                    "تغير المخزون أو الهويات أو المستودعات. أعد تحميل التوزيع قبل التأكيد.", 409);
            var depots = s.Warehouses.ToDictionary(x => x.Id);
            var devices = s.Devices.ToDictionary(x => x.Id);
            var batches = s.Batches.ToDictionary(x => x.Id);
            // Only one entry is allowed per serial id and per (lot, warehouse) pair. The same lot
            // may still be split across several warehouses.
            if (request.Serials.Select(x => x.Id).Distinct().Count() != request.Serials.Count ||
                request.Lots.Select(x => new { x.LotId, x.WarehouseId }).Distinct().Count() != request.Lots.Count)
                throw ReconciliationSelection();
            foreach (var serial in request.Serials)
                if (!devices.ContainsKey(serial.Id) || !depots.ContainsKey(serial.WarehouseId))
                    throw ReconciliationSelection();
            foreach (var lot in request.Lots)
            {
                // A lot placement must name a known warehouse other than Guid.Empty and a known
                // batch that still has stock. Its quantity must be between 1 and 1000000000 milli.
                if (lot.WarehouseId == Guid.Empty || !depots.ContainsKey(lot.WarehouseId) ||
                    !batches.TryGetValue(lot.LotId, out var batch) ||
                    lot.QuantityMilli is <= 0 or > 1000000000 || batch.RemainingMilli == 0)
                    throw ReconciliationSelection();
            }
            // Devices missing from the request resolve to Guid.Empty through GetValueOrDefault
            // below.
            var targets = request.Serials.ToDictionary(x => x.Id, x => x.WarehouseId);
            foreach (var wh in s.Warehouses)
            {
                // Each device weighs 1000 milli. A warehouse holding 2500 milli accepts at most
                // two serials, because three would need 3000.
                var serialsCount = s.Devices.Count(x => targets.GetValueOrDefault(x.Id) == wh.Id);
                // For the Guid.Empty warehouse, the lot total is all remaining batch stock minus
                // what the request places elsewhere. With 5000 remaining and 3000 placed, 2000
                // must fit its quantity, and a negative result means over-allocation.
                var lotTotal = wh.Id == Guid.Empty
                    ? s.Batches.Sum(l => l.RemainingMilli) - request.Lots.Sum(l => l.QuantityMilli)
                    : request.Lots.Where(l => l.WarehouseId == wh.Id).Sum(l => l.QuantityMilli);
                if (serialsCount * 1000L > wh.QuantityMilli || lotTotal < 0 || lotTotal > wh.QuantityMilli)
                    throw ReconciliationSelection();
            }
            // Each lot's placements must not exceed its remaining stock. For example, a lot with
            // 1500 remaining split as 1000 + 600 fails.
            if (request.Lots.GroupBy(l => l.LotId).Any(g => g.Sum(l => l.QuantityMilli) > batches[g.Key].RemainingMilli))
                throw ReconciliationSelection();
            var at = _timeProvider.GetUtcNow();
            // Sorting keeps the stored map stable and lets the per-lot SequenceEqual below compare
            // arrays in matching order. Serials sent to Guid.Empty are left out of the map.
            var after = new WarehouseIdentityMap(true,
                request.Lots.OrderBy(x => x.WarehouseId).ThenBy(x => x.LotId).ToArray(),
                request.Serials.Where(x => x.WarehouseId != Guid.Empty)
                    .Select(x => new WarehouseSerialLocation(x.Id, x.WarehouseId)).OrderBy(x => x.SerialId).ToArray());
            await tx.EstablishWarehouseIdentitiesAsync(s.Product.Id, ct);
            // Existing placements are zeroed first, so a pair absent from the new map ends at 0.
            // Pairs that are present are then rewritten with their new quantity.
            foreach (var old in s.Map.Lots)
                await tx.SetWarehouseLotAsync(s.Product.Id, old.LotId, old.WarehouseId, 0, ct);
            foreach (var next in after.Lots)
                await tx.SetWarehouseLotAsync(s.Product.Id, next.LotId, next.WarehouseId, next.QuantityMilli, ct);
            foreach (var lot in s.Batches)
            {
                var before = s.Map.Lots.Where(x => x.LotId == lot.Id).OrderBy(x => x.WarehouseId).ToArray();
                var nextLots = after.Lots.Where(x => x.LotId == lot.Id).OrderBy(x => x.WarehouseId).ToArray();
                // A lot gets a new version and history entry only on the first reconciliation or
                // when its placements differ.
                if (!s.Map.Established || !before.SequenceEqual(nextLots))
                {
                    await tx.SaveLotAsync(lot with
                    {
                        Version = lot.Version + 1,
                        History = [.. lot.History, new HrEvent("WarehouseReconciliation", scope.UserId, at, reason + " · " + commandId)],
                    }, ct);
                }
            }
            // Named fault points separate the lot, serial and document phases.
            _faults.Hit("after-warehouse-reconciliation-lots");
            var changed = new List<SerialNumber>();
            foreach (var device in s.Devices.OrderBy(x => x.Id))
            {
                var dest = targets.GetValueOrDefault(device.Id);
                var old = s.Map.Serials.FirstOrDefault(x => x.SerialId == device.Id)?.WarehouseId ?? Guid.Empty;
                // A placement is written for every device, including Guid.Empty for unassigned
                // ones.
                await tx.SetWarehouseSerialAsync(s.Product.Id, device.Id, dest, ct);
                if (!s.Map.Established || dest != old)
                {
                    // The serial is reread inside the transaction. If its version differs from the
                    // loaded state, or it is no longer InStock, the whole command is rejected.
                    var exact = await tx.SerialNumberAsync(device.Id, ct) ?? throw ReconciliationSelection();
                    if (exact.Version != device.Version || exact.Status != "InStock")
                        throw ReconciliationSelection();
                    changed.Add(exact with
                    {
                        Version = exact.Version + 1,
                        History = [.. exact.History, SerialRules.Event("WarehouseReconciliation",
                            scope.UserId, at, depots[dest].Name + " · " + reason + " · " + commandId)],
                    });
                }
            }
            // Changed serials are saved together, in id order.
            if (changed.Count > 0) await tx.SaveSerialNumbersAsync(changed, ct);
            _faults.Hit("after-warehouse-reconciliation-serials");
            // The document records the before and after maps, the snapshot, the global stock
            // quantity, a summary of each lot and the article, with an empty list as its last
            // field.
            var doc = new WarehouseReconciliationDocument(commandId, s.Product.Id, at, scope.UserId, reason,
                s.Snapshot, s.Stock.QuantityMilli, s.Map, after, s.Warehouses, s.Devices,
                [.. s.Batches.Select(l => new WarehouseReconciliationLot(
                    l.Id, l.Number, l.ExpiryDate, l.Version, l.RemainingMilli))],
                new StockIssueArticle(
                    s.Product.Id, s.Product.Reference, s.Product.Name, s.Product.Unit, s.Product.Version, []));
            await tx.AddWarehouseReconciliationAsync(doc, ct);
            _faults.Hit("after-warehouse-reconciliation-document");
            // The document and its id are handed back to ExecuteAsync.
            return (doc, doc.Id);
        }, ct);

    /// <summary>Consulte l’historique paginé, attaché à l’article, avec un snapshot cohérent.</summary>
    public async Task<WarehouseReconciliationHistory> WarehouseReconciliationsAsync(
        Scope scope, Guid productId, int offset = 0, int limit = 20,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.Stock);
        // Offset must be between 0 and 1000000, and limit between 1 and 50.
        if (offset is < 0 or > 1000000 || limit is < 1 or > 50)
            throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 422);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (await tx.ProductAsync(productId, false, ct) is null)
            throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        // History is refused with IdentityDistribution until the store reports reconciliation as
        // ready.
        if (!await tx.WarehouseReconciliationReadyAsync(ct))
            throw IdentityDistribution();
        var (items, total) = await tx.WarehouseReconciliationsAsync(productId, offset, limit, ct);
        return new WarehouseReconciliationHistory(items, total, offset, limit);
    }

    /// <summary>Vue physique entre tous les dépôts, sans seuil d’alerte.</summary>
    public async Task<WarehouseOverview> WarehouseOverviewAsync(
        Scope scope, string query, CancellationToken ct = default, int? limit = null)
    {
        scope.Demand(Permission.Stock);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireWarehousesAsync(tx, ct);
        var warehouses = await tx.WarehousesAsync(ct);
        // The limit defaults to HaLinksMax and is clamped to 1..KioskMax. One extra row is fetched
        // to detect more results: with max 50, a return of 51 rows shows 50 and sets the flag.
        int max = Math.Clamp(limit ?? HaLinksMax, 1, KioskMax);
        // A null query becomes an empty string before trimming.
        var fetched = await tx.WarehouseProductRowsAsync((query ?? "").Trim(), max + 1, ct);
        return new WarehouseOverview(warehouses,
            [.. fetched.Take(max)], fetched.Count > max);
    }

    /// <summary>Documents internes paginés.</summary>
    public async Task<WarehouseDocuments> WarehouseDocumentsAsync(
        Scope scope, string kind, int page, CancellationToken ct = default)
    {
        scope.Demand(Permission.Stock);
        // The only accepted kinds are null, empty, Transfer and Count.
        if (kind is not (null or "" or "Transfer" or "Count"))
            throw new RuleException("INVALID_FILTER", "Type de document inconnu. / نوع الوثيقة غير معروف.", 422);
        // Pages are a fixed 25 rows, so page 3 starts at offset 50.
        page = Math.Clamp(page, 1, 100000);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireWarehousesAsync(tx, ct);
        // An empty kind is passed as null, so both mean no filter.
        var (items, total) = await tx.WarehouseDocumentsAsync(
            string.IsNullOrEmpty(kind) ? null : kind, (page - 1) * 25, 25, ct);
        return new WarehouseDocuments(items, total, page, 25);
    }
}
