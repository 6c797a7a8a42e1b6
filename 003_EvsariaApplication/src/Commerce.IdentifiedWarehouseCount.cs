/*
 * Reconciles a physical count of a stock-tracked article in one warehouse, and builds the
 * per-warehouse identity context that the count and read-only callers use. The count validates the
 * request, takes the warehouses lock and loads the context with the product locked. It then checks
 * the caller's expected version, revision and availability. A shortfall is handed to
 * IssueIdentifiedStockInTxAsync; a gain or zero difference adjusts stock, may register found
 * serials and writes a numbered "INV" warehouse document. Fault hooks sit between these writes.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<IdentifiedWarehouseCountResult> CountIdentifiedWarehouseInTxAsync(IUnitOfWork tx, Scope scope, Guid commandId, CountIdentifiedWarehouse request, CancellationToken ct)
    {
        // Null lists or null entries are rejected, but empty lists are accepted and mean nothing
        // was selected.
        if (request is null || request.MissingSerials is null || request.MissingLots is null ||
            request.MissingSerials.Any(x => x is null) || request.MissingLots.Any(x => x is null))
            throw ReconciliationSelection();
        // Secondary serials are only meaningful alongside primary found serials.
        if (request.FoundSerials2 is { Count: > 0 } && request.FoundSerials is not { Count: > 0 })
            throw ReconciliationSelection();
        StockRules.Count(request.CountedMilli);
        var reason = Rules.Text(request.Reason, "Motif", 220);
        // The lock is taken before the view is read, so the comparisons and the writes below all
        // run under it.
        await tx.LockAsync("warehouses", ct);
        var view = await WarehouseIdentityViewAsync(tx, request.ProductId, request.WarehouseId, true, ct);
        // Any mismatch with what the counter saw raises 409, so a stale count is never applied.
        if (view.Product.Version != request.ExpectedProductVersion ||
            view.Stock.Revision != request.ExpectedRevision ||
            view.AvailableMilli != request.ExpectedAvailableMilli)
            throw new RuleException("STOCK_CHANGED", "Le stock a changé. Recomptez cet article avant de confirmer. / تغير المخزون. أعد عد هذه المادة قبل التأكيد.", 409);
        // Quantities are in thousandths: available 5000 and counted 3000 give delta -2000, which
        // takes the shortfall path and issues 2000.
        var delta = request.CountedMilli - view.AvailableMilli;
        if (delta < 0)
        {
            // A shortfall cannot also report found serials or confirm an unidentified gain.
            if (request.FoundSerials is { Count: > 0 } || request.FoundSerials2 is { Count: > 0 } || request.UnidentifiedGainConfirmed)
                throw ReconciliationSelection();
            var issue = await IssueIdentifiedStockInTxAsync(tx, scope, commandId,
                new StockIssueRequest(view.Product.Id, view.Product.Version, view.Stock.Revision,
                    request.WarehouseId, view.AvailableMilli, -delta, reason,
                    request.MissingSerials, request.MissingLots), "Inventaire : ", ct);
            // On this path the result carries the issue's id and the issue itself.
            return new IdentifiedWarehouseCountResult(view.Product.Id, issue.Id,
                view.AvailableMilli, request.CountedMilli, issue);
        }
        // From here delta is zero or positive, so no missing identities may be named.
        if (request.MissingSerials.Count != 0 || request.MissingLots.Count != 0) throw ReconciliationSelection();
        // A serial-tracked gain must be whole units and needs found serials or a confirmed
        // unidentified gain. Delta 1500 is rejected. Delta 2000 with found serials needs exactly 2
        // of them.
        if (delta > 0 && view.SerialTracked &&
            (delta % 1000 != 0 || (request.FoundSerials is not { Count: > 0 } &&
            request.FoundSerials2 is not { Count: > 0 } && !request.UnidentifiedGainConfirmed) ||
            (request.FoundSerials is { Count: > 0 } &&
             request.FoundSerials.Count != delta / 1000))) throw ReconciliationSelection();
        // A lot-tracked gain can't be assigned to a lot here, so it must be confirmed as
        // unidentified.
        if (delta > 0 && view.LotTracked && !request.UnidentifiedGainConfirmed)
            throw ReconciliationSelection();
        // Serials for a product without serial tracking are refused, even when delta is zero.
        if (!view.SerialTracked && (request.FoundSerials is { Count: > 0 } || request.FoundSerials2 is { Count: > 0 }))
            throw ReconciliationSelection();
        // The guard receives both the change and the resulting total quantity.
        await GuardGenericStockChangeAsync(tx, view.Product.Id, delta, view.Stock.QuantityMilli + delta, ct);
        // The identity map is established before any per-warehouse quantity is written for a
        // tracked product.
        if ((view.SerialTracked || view.LotTracked) &&
            !(await tx.WarehouseIdentityMapAsync(view.Product.Id, ct)).Established)
            await tx.EstablishWarehouseIdentitiesAsync(view.Product.Id, ct);
        var at = _timeProvider.GetUtcNow();
        var why = "Inventaire : " + reason;
        // The document number combines the "INV" prefix, the year of the count time and the next
        // sequence value for that prefix and year.
        var year = AlgYear(at); var number = WarehouseRules.Number("INV", year, await tx.NextWarehouseNumberAsync("INV", AlgYear(at), ct));
        if (delta > 0)
        {
            // Guid.Empty is the main warehouse, whose quantity the view derives as total minus
            // secondary stock. Only a secondary warehouse therefore gets an explicit quantity.
            // Total stock moves by delta in every gain case.
            if (request.WarehouseId != Guid.Empty)
                await tx.SetWarehouseQuantityAsync(request.WarehouseId, view.Product.Id, request.CountedMilli, ct);
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), view.Product.Id, commandId, "WarehouseCount", delta, at), ct);
        }
        _faults.Hit("after-identified-count-stock");
        IReadOnlyList<SerialNumber> serials = [];
        // Found serials are registered even when delta is zero. The label falls back to the bare
        // number if "Inventaire " plus the number exceeds 120 characters.
        if (delta >= 0 && request.FoundSerials is { Count: > 0 })
            serials = await RegisterSerialsInTxAsync(tx, scope,
                new RegisterSerials(view.Product.Id, request.FoundSerials,
                    ("Inventaire " + number).Length > 120 ? number : "Inventaire " + number,
                    request.FoundSerials2,
                    request.WarehouseId == Guid.Empty ? null : request.WarehouseId), ct);
        _faults.Hit("after-identified-count-serials");
        // The document uses the same warehouse as source and target and records before, after and
        // delta. Identities are attached only when serials were registered.
        await tx.AddWarehouseDocumentAsync(new WarehouseDocument(commandId, number, "Count", at,
            scope.UserId, request.WarehouseId, request.WarehouseId,
            why, [new WarehouseDocumentLine(view.Product.Id, view.Product.Reference,
                view.Product.Name, view.Product.Unit, view.AvailableMilli, request.CountedMilli,
                delta, request.CountedMilli)],
            null, null, serials.Count == 0 ? null : new WarehouseTransferIdentities(view.Product.Id,
                serials.Select(s => new ReturnSerialOption(s.Id, s.Serial, s.Serial2, s.Version)).ToArray(),
                Array.Empty<StockIssueLotLabel>())), ct);
        _faults.Hit("after-identified-count-document");
        // Unlike the shortfall path, the result id is the command id and no issue is returned.
        return new IdentifiedWarehouseCountResult(view.Product.Id, commandId,
            view.AvailableMilli, request.CountedMilli, null);
    }
    /// <summary>
    /// Raised when stock cannot be split between warehouses by serial or lot without guessing.
    /// </summary>
    private static RuleException IdentityDistribution() => new("STOCK_IDENTITY_LOCATION",
        "La répartition des identités dans les dépôts existants est inconnue. Aucun appareil ni lot ne sera attribué automatiquement. / توزيع الهويات في المستودعات الموجودة غير معروف. لن يسند أي جهاز أو حصة تلقائيا.", 409);
    /// <summary>
    /// Read-only entry point: the permission is checked first, the product is read unlocked and the
    /// unit of work is disposed even on error.
    /// </summary>
    public async Task<WarehouseIdentityContext> WarehouseIdentityContextAsync(
        Scope scope, Guid productId, Guid warehouseId, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockView);
        IUnitOfWork? tx = null;
        try
        {
            tx = await _dataStore.BeginReadAsync(scope, ct);
            return await WarehouseIdentityViewAsync(tx, productId, warehouseId, false, ct);
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
    }
    private async Task<WarehouseIdentityContext> WarehouseIdentityViewAsync(
        IUnitOfWork tx, Guid productId, Guid warehouseId, bool locked,
        CancellationToken ct, bool allowArchived = false)
    {
        await RequireWarehousesAsync(tx, ct);
        if (!await tx.WarehouseIdentitiesReadyAsync(ct))
            throw new RuleException("WAREHOUSE_IDENTITIES_NOT_INSTALLED",
                "Mise à jour du module Dépôts requise. / يلزم تحديث وحدة المستودعات.", 409);
        await ActiveWarehouseAsync(tx, warehouseId, "Dépôt", ct);
        var product = await tx.ProductAsync(productId, locked, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (product.Archived && !allowArchived)
            throw new RuleException("PRODUCT_ARCHIVED", "Réactivez cet article avant son transfert. / أعد تفعيل هذه المادة قبل تحويلها.", 409);
        if (!product.TrackStock)
            throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock. / الخدمة ليس لها مخزون.", 422);
        var balance = await tx.StockBalanceAsync(product.Id, ct);
        var (serialTracked, lotTracked) = await StockTrackingAsync(tx, product.Id, ct);
        var map = await tx.WarehouseIdentityMapAsync(product.Id, ct);
        long secondary = await tx.SecondaryWarehouseQuantityAsync(product.Id, ct);
        // If secondary warehouses hold stock of a tracked product but no identity map exists, the
        // split is unknown.
        if ((serialTracked || lotTracked) && secondary > 0 && !map.Established)
            throw IdentityDistribution();
        // The main warehouse gets what secondary warehouses don't hold: total 10000 with secondary
        // 4000 leaves 6000.
        var warehouses = new List<StockIssueWarehouse>
        {
            new(Guid.Empty, "PRINCIPAL", balance.QuantityMilli - secondary)
        };
        foreach (var warehouse in (await tx.WarehousesAsync(ct)).Where(w => w.Active))
            warehouses.Add(new StockIssueWarehouse(warehouse.Id, warehouse.Name,
                await tx.WarehouseQuantityAsync(warehouse.Id, product.Id, ct)));
        // Single requires the requested id to be the main warehouse or exactly one active
        // warehouse.
        long available = warehouses.Single(w => w.Id == warehouseId).AvailableMilli;
        if (available < 0) throw IdentityDistribution();
        var lots = lotTracked ? await tx.LotsAsync(product.Id, ct) : [];
        // For the main warehouse, a lot's share is its remaining quantity minus every mapped
        // quantity. For a secondary warehouse, it is the mapped quantity there. A lot with 3000
        // remaining and 1000 mapped to warehouse A gives main 2000 and A 1000.
        var options = lots.Select(l => new StockIssueLotOption(l.Id, l.Number, l.ExpiryDate, l.Version,
            warehouseId == Guid.Empty
                ? l.RemainingMilli - map.Lots.Where(x => x.LotId == l.Id).Sum(x => x.QuantityMilli)
                : map.Lots.Where(x => x.LotId == l.Id && x.WarehouseId == warehouseId).Sum(x => x.QuantityMilli)))
            .ToList();
        if (options.Any(l => l.AvailableMilli < 0)) throw IdentityDistribution();
        // Stock not covered by lots: available 5000 with lots of 2000 and 1000 leaves 2000.
        long lotless = available - options.Sum(l => l.AvailableMilli);
        if (serialTracked || lotTracked)
        {
            if (lotTracked && lotless < 0) throw IdentityDistribution();
            // Empty lots are dropped. For lot-tracked products, leftover stock appears as a
            // synthetic "Sans lot" option with no id.
            options = options.Where(l => l.AvailableMilli > 0).ToList();
            if (lotTracked && lotless > 0)
                options.Add(new StockIssueLotOption(null, "Sans lot / بدون حصة", null, null, lotless));
        }
        // One extra serial is fetched so the context can flag that more than the 500 returned
        // exist.
        var serials = serialTracked
            ? await tx.WarehouseSerialNumbersAsync(product.Id, warehouseId, 501, ct) : [];
        return new WarehouseIdentityContext(
            new StockIssueArticle(product.Id, product.Reference, product.Name, product.Unit, product.Version,
                (product.Packagings ?? []).Select(x => new StockIssuePackaging(x.Name, x.QuantityMilli)).ToArray()),
            StockRules.Snapshot(product, balance), warehouseId, available, serialTracked, lotTracked,
            serials.Take(500).Select(s => new ReturnSerialOption(s.Id, s.Serial, s.Serial2, s.Version)).ToArray(),
            serials.Count > 500, options, warehouses);
    }
}
