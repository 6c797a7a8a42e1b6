/*
 * Application commands and queries for product lots: opening lots on stock not yet assigned to
 * one, writing lot quantity off, switching lot tracking per article, and listing or tracing lots
 * with their expiry status. Every entry point first checks through RequireLotsAsync that the lots
 * module is installed, and commands run inside ExecuteAsync under a command id and an event name.
 * Opening a lot only records a lot and a lot movement, while a write-off also adjusts stock. A
 * purchase receipt and its lots are recorded in one transaction, followed by the coverage check
 * that the store setting can require.
 */
using Evsaria.Core;

namespace Evsaria.Application;

// Lots / traçabilité / péremption : couche applicative.
public sealed partial class Commerce
{
    public async Task<LotsOverview> LotsOverviewAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Inventory);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireLotsAsync(tx, ct);
        var today = LotToday();
        var settings = await tx.StockSettingsAsync(ct);
        var alert = settings.LotAlertDays;
        // All lots are read once and grouped by product, so the loop over tracked products does
        // lookups instead of one query per product.
        var lots = (await tx.LotsAsync(null, ct)).GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.ToArray());
        var products = new List<TrackedProduct>();
        foreach (var id in await tx.TrackedProductIdsAsync(ct))
        {
            var product = await tx.ProductAsync(id, false, ct);
            // A tracked id whose product no longer loads is skipped, so it appears in no list or
            // count.
            if (product is null) continue;
            var physical = (await tx.StockBalanceAsync(id, ct)).QuantityMilli;
            // A product with no lots gets an empty array, so its lot total is 0 and all its
            // physical stock shows as outside any lot.
            var setAside = lots.GetValueOrDefault(id) ?? [];
            var total = setAside.Sum(l => l.RemainingMilli);
            var rows = setAside.Select(l =>
            {
                var status = LotRules.Status(l, today, alert);
                // Days left is the expiry day minus today's day number: 3 means it expires in
                // three days, -1 means it expired yesterday, and null means no expiry date.
                int? days = l.ExpiryDate is null ? null : l.ExpiryDate.Value.DayNumber - today.DayNumber;
                return new LotRow(l, status, days);
            }).ToArray();
            // The third quantity is physical minus lot total: 10000 physical with lots holding
            // 7500 gives 2500 outside any lot.
            products.Add(new TrackedProduct(id, product.Reference, product.Name, product.Unit,
                physical, total, physical - total, rows));
        }
        var all = products.SelectMany(p => p.Lots).ToArray();
        // Products are sorted by reference with ordinal comparison; the two counts and the expired
        // quantity are taken over the lot rows of every listed product.
        return new LotsOverview(today, alert,
            products.OrderBy(p => p.Reference, StringComparer.Ordinal).ToArray(),
            all.Count(r => r.Status == "Expired"), all.Count(r => r.Status == "Soon"),
            all.Where(r => r.Status == "Expired").Sum(r => r.Lot.RemainingMilli));
    }

    public async Task<LotTrace> LotTraceAsync(Scope scope, Guid lotId, CancellationToken ct = default)
    {
        scope.Demand(Permission.Inventory);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireLotsAsync(tx, ct);
        // A missing lot is a 404; a missing product only falls back to "?" for reference and name
        // and an empty unit.
        var lot = await tx.LotAsync(lotId, ct)
                  ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
        var product = await tx.ProductAsync(lot.ProductId, false, ct);
        var movements = await tx.LotMovementsAsync(lot.Id, ct);
        return new LotTrace(lot, product?.Reference ?? "?", product?.Name ?? "?", product?.Unit ?? "",
            movements, await tx.LotSourceInfoAsync(movements.Select(m => m.SourceId).Distinct().ToArray(), ct));
    }

    public Task<EntityResult> SetLotTrackingAsync(Scope scope, Guid commandId, SetLotTracking request,
        CancellationToken ct = default) => ExecuteAsync(scope, Permission.Inventory, commandId, "lot.tracking.changed", request,
        async tx =>
        {
            await RequireLotsAsync(tx, ct);
            var product = await tx.ProductAsync(request.ProductId, true, ct)
                          ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // An article without stock, such as a service, cannot carry lots in either direction.
            if (!product.TrackStock)
                throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock. / الخدمة ليس لها مخزون.", 422);
            // Only disabling is guarded: it is refused while any lot of the article still holds a
            // positive quantity; enabling is always accepted.
            if (!request.Enabled && (await tx.LotsAsync(product.Id, ct)).Any(l => l.RemainingMilli > 0))
                throw new RuleException("LOTS_REMAINING", "Des lots contiennent encore du stock : mettez-les au rebut ou vendez-les avant d’arrêter le suivi. / ما زالت بعض الحصص تحتوي على مخزون: أتلفها أو بعها قبل إيقاف المتابعة.", 409);
            await tx.SetLotTrackingAsync(product.Id, request.Enabled, ct);
            return (new EntityResult(product.Id, request.Enabled ? Synced.Yes : Synced.LocalOnly), product.Id);
        }, ct);

    public Task<Lot> AssignLotAsync(Scope scope, Guid commandId, AssignLot request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Inventory, commandId, "lot.assigned", request, async tx =>
        {
            // The tuple's second element, the lot id, is what ExecuteAsync receives as the entity
            // id.
            var lot = await AssignLotAsync(tx, request, scope.UserId, ct);
            return (lot, lot.Id);
        }, ct);

    /// <summary>A lot opened on a product's unassigned stock, in the caller's transaction, by userId.</summary>
    private async Task<Lot> AssignLotAsync(IUnitOfWork tx, AssignLot request, Guid userId, CancellationToken ct)
    {
        await RequireLotsAsync(tx, ct);
        // The lot id comes from the caller and must not be empty; a lot that already has this id
        // is rejected further down.
        if (request.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Identifiant de lot requis. / معرف الحصة مطلوب.", 422);
        var product = await tx.ProductAsync(request.ProductId, true, ct)
                      ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (!await tx.LotTrackedAsync(product.Id, ct))
            throw new RuleException("LOT_TRACKING_OFF", "Activez d’abord le suivi par lot pour cet article. / فعّل أولا المتابعة بالحصص لهذه المادة.", 409);
        if (await tx.LotAsync(request.Id, ct) is not null)
            throw new RuleException("LOT_EXISTS", "Ce lot existe déjà. / هذه الحصة موجودة مسبقا.", 409);
        Rules.Quantity(request.QuantityMilli);
        var total = (await tx.StockBalanceAsync(product.Id, ct)).QuantityMilli;
        var existing = await tx.LotsAsync(product.Id, ct);
        var claimed = existing.Sum(l => l.RemainingMilli);
        var map = await tx.WarehouseIdentityMapAsync(product.Id, ct);
        var secondary = await tx.WarehousesReadyAsync(ct)
            ? await tx.SecondaryWarehouseQuantityAsync(product.Id, ct) : 0;
        // Stock in secondary warehouses cannot be split across lots until the product's warehouse
        // identity map is established.
        if (secondary > 0 && !map.Established) throw IdentityDistribution();
        // Quantity still free for a new lot: 10000 total, 2000 in secondary warehouses, 5000
        // already in lots and 1000 listed in the map's lots give 10000 - 2000 - 5000 + 1000 =
        // 4000.
        var unassigned = total - secondary - claimed + map.Lots.Sum(l => l.QuantityMilli);
        if (request.QuantityMilli > unassigned)
            throw new RuleException("INSUFFICIENT_UNASSIGNED",
                $"Seulement {WarehouseRules.FormatMilli(unassigned)} {product.Unit} en stock ne sont pas encore affectés à un lot. Réceptionnez d’abord la marchandise. / فقط {WarehouseRules.FormatMilli(unassigned)} {product.Unit} من المخزون غير مخصصة بعد لحصة. استلم البضاعة أولا.", 409);
        // The number is normalised by LotRules.Number before the duplicate check, and that check
        // only covers this article's lots.
        var number = LotRules.Number(request.Number);
        if (existing.Any(l => l.Number == number))
            throw new RuleException("DUPLICATE_LOT", "Ce numéro de lot existe déjà pour cet article. / رقم الحصة هذا موجود مسبقا لهذه المادة.", 409);
        var at = _timeProvider.GetUtcNow();
        // A new lot starts with initial and remaining quantity equal, version 1 and a single
        // Assign history event.
        var lot = new Lot(request.Id, product.Id, number, LotRules.Expiry(request.ExpiryDate),
            request.QuantityMilli, request.QuantityMilli, HrRules.Optional(request.Note, "Note", 240),
            at, userId, 1, [new HrEvent("Assign", userId, at, null)]);
        await tx.SaveLotAsync(lot, ct);
        // JAMAIS un mouvement de stock : le lot ne déplace rien
        await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, product.Id, lot.Id,
            "Assign", request.QuantityMilli, at), ct);
        return lot;
    }

    /// <summary>
    /// A lot brought by a receipt (ReceivePurchaseWithLotsAsync), opened like any assigned lot inside
    /// the receipt's transaction; commandId is the one derived for it from the receipt's command.
    /// </summary>
    private Task<Lot> AssignLotAsync(IUnitOfWork tx, Guid commandId, ReceiptLot lot, Guid userId, CancellationToken ct) =>
        AssignLotAsync(tx, new AssignLot(lot.Id, lot.ProductId, lot.Number, lot.ExpiryDate, lot.QuantityMilli, lot.Note ?? ""), userId, ct);


    public Task<Lot> WriteOffLotAsync(Scope scope, Guid commandId, WriteOffLot request,
        CancellationToken ct = default) => ExecuteAsync(scope, Permission.Inventory, commandId, "lot.written-off", request,
        async tx =>
        {
            await RequireLotsAsync(tx, ct);
            if (request.Id == Guid.Empty)
                throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            // The lot is read, its product is loaded, and the lot is read again; only that second
            // read is checked and used for the new version.
            var seed = await tx.LotAsync(request.LotId, ct)
                       ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
            await tx.ProductAsync(seed.ProductId, true, ct);
            var lot = await tx.LotAsync(request.LotId, ct)
                      ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
            // jamais sur un article suivi À SERIE : une quantité n’indique pas
            // quel appareil sort
            if ((await StockTrackingAsync(tx, lot.ProductId, ct)).Item1)
                throw StockIdentityRequired();
            // Once warehouses are set up, a write-off is refused while the article has any
            // quantity in secondary warehouses.
            if (await tx.WarehousesReadyAsync(ct)
                && await tx.SecondaryWarehouseQuantityAsync(lot.ProductId, ct) != 0L)
                throw StockLocationRequired();
            Rules.Quantity(request.QuantityMilli);
            var reason = Rules.Text(request.Reason, "Motif de mise au rebut", 240);
            // Writing off more than the lot holds is refused; writing off exactly the remaining
            // quantity leaves the lot at 0.
            if (request.QuantityMilli > lot.RemainingMilli)
                throw new RuleException("INSUFFICIENT_STOCK",
                    $"Le lot ne contient que {WarehouseRules.FormatMilli(lot.RemainingMilli)}. / الحصة لا تحتوي إلا على {WarehouseRules.FormatMilli(lot.RemainingMilli)}.", 409);
            var at = _timeProvider.GetUtcNow();
            // Remaining 3000 with 1000 written off gives remaining 2000 and the next version, with
            // the reason kept in a WriteOff history event.
            var next = lot with
            {
                RemainingMilli = lot.RemainingMilli - request.QuantityMilli, Version = lot.Version + 1,
                History = [.. lot.History, new HrEvent("WriteOff", scope.UserId, at, reason)]
            };
            await tx.SaveLotAsync(next, ct);
            // Unlike an assignment, a write-off removes stock: the stock movement and the lot
            // movement both carry the negative quantity and the request id as their source.
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), lot.ProductId, request.Id,
                                                   "LotWriteOff", -request.QuantityMilli, at, null), ct);
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, lot.ProductId,
                request.Id, "WriteOff", -request.QuantityMilli, at), ct);
            _faults.Hit("after-lot-writeoff");
            // The request id, not the lot id, is the entity id of this command.
            return (next, request.Id);
        }, ct);

    // Contrôle dans la même transaction que la validation de la réception.
    private static async Task RequireLotCoverageAsync(IUnitOfWork tx, PostPurchaseReceipt receipt,
        IReadOnlyList<ReceiptLot> lots, CancellationToken ct)
    {
        // With no lines, no lots module or the store setting off, the receipt is accepted without
        // any lot check.
        if (receipt?.Lines is null || !await tx.LotsReadyAsync(ct)) return;
        if (!(await tx.StockSettingsAsync(ct)).RequireLotAtReceipt) return;
        foreach (var line in receipt.Lines)
        {
            if (!await tx.LotTrackedAsync(line.ProductId, ct)) continue;
            // Each line of a lot-tracked article must match exactly the sum of the lots given for
            // that article: 5000 received with lots of 3000 and 2000 passes, 3000 alone fails, and
            // so does more than 5000.
            var distributed = lots.Where(l => l.ProductId == line.ProductId).Sum(l => l.QuantityMilli);
            if (distributed != line.ReceivedMilli)
                throw new RuleException("LOT_REQUIRED", "Numéro de lot obligatoire : répartissez toute la quantité reçue de cet article en lots (réglage du magasin). / رقم الحصة إلزامي: وزّع كل الكمية المستلمة من هذه المادة على حصص (إعداد المحل).", 409);
        }
    }

    // Quand les lots sont absents, on dit la vraie raison : le message d’obligation
    // (« répartissez la quantité reçue… ») est faux et désoriente l’utilisateur.
    private static async Task RequireLotsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.LotsReadyAsync(ct))
            throw new RuleException("LOTS_NOT_INSTALLED", "Module Lots non installé sur cette base : lancer le serveur une fois avec --init-lots après sauvegarde. / وحدة الحصص غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-lots بعد النسخ الاحتياطي.", 409);
    }

    // Réception + lots dans UNE transaction : sinon un crash entre les deux
    // laisserait une réception non rejouable par l’outbox (numéros libérés).
    public Task<ReceiptWithLots> ReceivePurchaseWithLotsAsync(Scope scope, Guid commandId,
        ReceivePurchaseWithLots request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.PurchaseReceive, commandId, "purchase.received", request, async tx =>
        {
            // The lots module is only demanded when some line actually receives a positive
            // quantity.
            if (request.Receipt.Lines.Any(l => l.ReceivedMilli > 0))
                await RequireLotsAsync(tx, ct);
            // The receipt is recorded first in the transaction, before any lot is opened against
            // the product's stock.
            var receipt = await ReceiveCoreAsync(tx, request.Receipt, ct);
            var result = new List<Lot>();
            // Without lots, coverage runs over the whole receipt with an empty list, so a tracked
            // article that received anything fails when the setting is on, while a line of 0
            // passes.
            if (request.Lots.Count > 0)
            {
                var products = new HashSet<Guid>();
                foreach (var lot in request.Lots)
                {
                    // Each lot gets a command id derived from the receipt's command and the lot
                    // id, so it stays the same when the receipt command is replayed.
                    result.Add(await AssignLotAsync(tx, CommandIds.Derive(commandId, "lot", lot.Id), lot, scope.UserId, ct));
                    products.Add(lot.ProductId);
                }
                // Each article that received lots is checked against its own receipt lines only,
                // after all lots have been opened.
                foreach (var product in products) await RequireLotCoverageAsync(tx, request.Receipt with { Lines = [.. request.Receipt.Lines.Where(l => l.ProductId == product)] }, request.Lots, ct);
            }
            else await RequireLotCoverageAsync(tx, request.Receipt, [], ct);
            // The receipt id becomes the command's entity id, and the result carries the opened
            // lots in request order.
            return (new ReceiptWithLots(receipt.Id, receipt, result), receipt.Id);
        }, ct);
}
