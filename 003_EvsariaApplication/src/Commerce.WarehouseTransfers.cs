/*
 * Keeps warehouse records and per-warehouse stock quantities, and moves and counts stock between
 * them. The three write commands run through ExecuteAsync under a command id; each first checks
 * RequireWarehousesAsync and then takes the "warehouses" lock before reading any state. Transfers
 * and counts resolve their warehouses through ActiveWarehouseAsync, handle request lines in
 * ProductId order and number their document from a sequence kept per prefix ("TR" or "INV") and
 * year. The principal warehouse's quantity is never read or written here: WarehouseRules.Available
 * gets the global balance, the secondary total and zero for it. Cancelling a transfer runs
 * TransferStockCoreAsync backwards inside the caller's transaction and then marks the original
 * document.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// The Warehouses module: creating, editing, archiving and reactivating warehouses, moving stock between
/// them and counting it. Until the base holds the warehouse tables the endpoints refuse with
/// <c>WAREHOUSES_NOT_INSTALLED</c>.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>The most warehouses a store may hold.</summary>
    private const int MaxWarehouses = 50;

    /// <summary>Create, rename, archive or reactivate a warehouse. Archiving is refused while stock remains; the new
    /// code is unique; every change records an audit history.</summary>
    public async Task<Warehouse> ChangeWarehouseAsync(Scope scope, Guid commandId, ChangeWarehouse request, CancellationToken ct = default) =>
        await ExecuteAsync(scope, Permission.StockWrite, commandId, "warehouse.changed", request, async tx =>
        {
            // The module check comes first, so a base without the warehouse tables gets
            // WAREHOUSES_NOT_INSTALLED before any other validation runs.
            await RequireWarehousesAsync(tx, ct);
            HaTransferGuardWarehouse(request);
            // Every action needs a caller-supplied id, Create included, because the caller chooses
            // the new warehouse's id.
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant de dépôt requis. / معرف المستودع مطلوب.", 422);
            // Transfers and counts take the same lock, so the limit, duplicate-code and
            // leftover-stock checks below read state that nothing else can change before the save.
            await tx.LockAsync("warehouses", ct);
            var prior = await tx.WarehouseAsync(request.Id, ct);
            // A missing warehouse counts as version 0, so Create must send ExpectedVersion 0.
            // Updating a version-3 warehouse must send 3, and the saved row becomes version 4.
            if ((prior?.Version ?? 0) != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "Le dépôt a changé. Rechargez-le. / تغير المستودع. أعد تحميله.", 409);
            var at = _timeProvider.GetUtcNow();
            // An optional reason: blank becomes null, anything else is checked against a
            // 240-character limit. Archive replaces it with a required reason.
            var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : Rules.Text(request.Reason!, "Motif", 240);
            Warehouse next;
            switch (request.Action)
            {
                case "Create":
                    if (prior is not null) throw new RuleException("WAREHOUSE_EXISTS", "Ce dépôt existe déjà. / هذا المستودع موجود مسبقا.", 409);
                    // With 50 rows already returned by WarehousesAsync, the 51st Create is
                    // refused.
                    if ((await tx.WarehousesAsync(ct)).Count >= MaxWarehouses)
                        throw new RuleException("WAREHOUSE_LIMIT", $"{MaxWarehouses} dépôts au plus par magasin. / {MaxWarehouses} مستودعا على الأكثر لكل محل.", 422);
                    // A new warehouse starts at version 1, active, with an empty history. Its code
                    // is set only here, because Update never touches Code.
                    next = new Warehouse(request.Id, 1, WarehouseRules.Code(request.Code), Rules.Text(request.Name, "Nom du dépôt", 120),
                        WarehouseRules.Address(request.Address), true, at, []);
                    break;
                case "Update":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Dépôt introuvable. / المستودع غير موجود.", 404);
                    // Update changes only the name and address; Code and Active keep their prior
                    // values.
                    next = prior with { Version = prior.Version + 1, Name = Rules.Text(request.Name, "Nom du dépôt", 120), Address = WarehouseRules.Address(request.Address) };
                    break;
                case "Archive":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Dépôt introuvable. / المستودع غير موجود.", 404);
                    if (!prior.Active) throw new RuleException("WAREHOUSE_TRANSITION", "Ce dépôt est déjà archivé. / هذا المستودع مؤرشف مسبقا.", 409);
                    // Rules.Text is called here without the blank test, so archiving needs a
                    // reason.
                    reason = Rules.Text(request.Reason, "Motif d’archivage", 240);
                    var leftover = await tx.WarehouseStockAsync(prior.Id, ct);
                    // Any positive row is refused first. Any row still returned after that is
                    // refused by the next check, so archiving needs WarehouseStockAsync to return
                    // no row at all. The message lists at most three references: five rows give
                    // "A, B, C…".
                    if (leftover.Any(x => x.QuantityMilli > 0))
                        throw new RuleException("WAREHOUSE_NOT_EMPTY", "Transférez d’abord tout le stock de ce dépôt. / حوّل أولا كل مخزون هذا المستودع.", 409);
                    if (leftover.Count > 0) // a deliberate count is allowed to leave a row negative, but …
                        throw new RuleException("WAREHOUSE_NEGATIVE",
                            $"Le stock de ce dépôt doit être exactement à zéro : {leftover.Count} article(s) y ont un stock négatif ({string.Join(", ", leftover.Take(3).Select(x => x.Reference))}{(leftover.Count > 3 ? "…" : "")}). Corrigez-les par un comptage du dépôt avant d’archiver. / يجب أن يكون مخزون هذا المستودع صفرا تماما: {leftover.Count} مادة لها مخزون سالب ({string.Join(", ", leftover.Take(3).Select(x => x.Reference))}{(leftover.Count > 3 ? "…" : "")}). صحّحها بعدّ المستودع قبل الأرشفة.", 409);
                    // When the stocktake tables are not ready, no open-stocktake check runs.
                    if (await tx.StocktakesReadyAsync(ct)) // an open inventory writes to a vanished warehouse otherwise
                        if ((await tx.StocktakesAsync(ct)).Any(s => s.WarehouseId == prior.Id && s.Status == "Open"))
                            throw new RuleException("WAREHOUSE_STOCKTAKE_OPEN",
                                "Un inventaire est en cours sur ce dépôt : validez-le ou abandonnez-le avant d’archiver. / يوجد جرد جار في هذا المستودع: أكّده أو تخلّ عنه قبل الأرشفة.", 409);
                    // Archiving only clears Active; the row and its history stay, which lets
                    // Reactivate restore it.
                    next = prior with { Version = prior.Version + 1, Active = false };
                    break;
                case "Reactivate":
                    if (prior is null) throw new RuleException("NOT_FOUND", "Dépôt introuvable. / المستودع غير موجود.", 404);
                    if (prior.Active) throw new RuleException("WAREHOUSE_TRANSITION", "Ce dépôt est déjà actif. / هذا المستودع نشط مسبقا.", 409);
                    next = prior with { Version = prior.Version + 1, Active = true };
                    break;
                default:
                    // Action names are compared as exact strings, so "create" in lower case falls
                    // through to this refusal.
                    throw new RuleException("WAREHOUSE_TRANSITION", "Action inconnue. / عملية غير معروفة.", 409);
            }

            // The code is checked after the switch, against every row WarehousesAsync returns, and
            // only on Create, since no other action changes the code.
            if (request.Action == "Create" && (await tx.WarehousesAsync(ct)).Any(w => w.Code == next.Code))
                throw new RuleException("DUPLICATE_WAREHOUSE_CODE", "Ce code de dépôt est déjà utilisé. / رمز المستودع هذا مستعمل مسبقا.", 409);
            // Each successful change appends one event with the action, the user, the time and the
            // reason. Append builds a new array, so prior's history is left as it was.
            next = next with { History = next.History.Append(new ExpenseEvent(request.Action, scope.UserId, at, reason, null, null)).ToArray() };
            await tx.SaveWarehouseAsync(next, ct);
            // ExecuteAsync receives the saved warehouse and its id as the result pair.
            return (next, next.Id);
        }, ct);

    /// <summary>One warehouse's stock, one line per article.</summary>
    public async Task<IReadOnlyList<WarehouseStockLine>> WarehouseStockAsync(Scope scope, Guid warehouseId, CancellationToken ct = default)
    {
        // Reading a warehouse's stock needs the same StockWrite permission as the write commands.
        scope.Demand(Permission.StockWrite);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireWarehousesAsync(tx, ct);
        return await tx.WarehouseStockAsync(warehouseId, ct);
    }

    /// <summary>Move stock between two warehouses. The source's stock must cover every line. The global
    /// stock does not move; only the quantities of warehouses other than the principal are rewritten.</summary>
    public Task<WarehouseDocument> TransferStockAsync(Scope scope, Guid commandId, TransferStock request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.StockWrite, commandId, "warehouse.transferred", request, async tx => { var doc = await TransferStockCoreAsync(tx, scope, request, null, ct); return (doc, doc.Id); }, ct);

    /// <summary>The transfer inside the caller's transaction; a cancellation passes the transfer it reverses.</summary>
    private async Task<WarehouseDocument> TransferStockCoreAsync(IUnitOfWork tx, Scope scope, TransferStock request, Guid? reversalOf, CancellationToken ct)
        {
            await RequireWarehousesAsync(tx, ct);
            // The request's shape is validated before the lock is taken, so a malformed transfer
            // never waits on it.
            WarehouseRules.Transfer(request);
            await tx.LockAsync("warehouses", ct); // serializes document numbering and warehouse archiving
            // The request id becomes the document id, so replaying the same transfer id is refused
            // instead of moving the stock twice.
            if (await tx.WarehouseDocumentAsync(request.Id, ct) is not null)
                throw new RuleException("DOCUMENT_EXISTS", "Ce transfert existe déjà. / هذا التحويل موجود مسبقا.", 409);
            // Both ends go through ActiveWarehouseAsync: the principal is accepted without a
            // lookup, and any other warehouse must exist and be active.
            var from = await ActiveWarehouseAsync(tx, request.FromWarehouseId, "Dépôt de départ", ct);
            var to = await ActiveWarehouseAsync(tx, request.ToWarehouseId, "Dépôt d’arrivée", ct);
            var lines = new List<WarehouseDocumentLine>();
            // Lines are processed, and written into the document, in ProductId order whatever
            // order the request used.
            foreach (var line in request.Lines.OrderBy(x => x.ProductId))
            {
                var product = await tx.ProductAsync(line.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock physique. / الخدمة ليس لها مخزون فعلي.", 422);
                await GuardTrackedTransferAsync(tx, product.Id, ct);
                var total = (await tx.StockBalanceAsync(product.Id, ct)).QuantityMilli;
                var secondary = await tx.SecondaryWarehouseQuantityAsync(product.Id, ct);
                // The principal has no stored quantity, so its stored share is passed as zero
                // without a read.
                var atFrom = WarehouseRules.IsPrincipal(from) ? 0 : await tx.WarehouseQuantityAsync(from, product.Id, ct);
                var available = WarehouseRules.Available(from, total, secondary, atFrom);
                // Moving exactly the available amount is allowed. With 5000 milli available, 5000
                // leaves 0 and 5001 is refused.
                if (line.QuantityMilli > available)
                    throw new RuleException("INSUFFICIENT_STOCK", $"{product.Reference} : {WarehouseRules.FormatMilli(available)} {product.Unit} disponible(s) dans le dépôt de départ. / {product.Reference}: {WarehouseRules.FormatMilli(available)} {product.Unit} متوفرة في مستودع الانطلاق.", 409);
                if (!WarehouseRules.IsPrincipal(from)) await tx.SetWarehouseQuantityAsync(from, product.Id, atFrom - line.QuantityMilli, ct);
                if (!WarehouseRules.IsPrincipal(to))
                {
                    var atTo = await tx.WarehouseQuantityAsync(to, product.Id, ct);
                    // The checked addition throws on overflow instead of wrapping into a negative
                    // quantity.
                    await tx.SetWarehouseQuantityAsync(to, product.Id, checked(atTo + line.QuantityMilli), ct);
                }
                // This named fault point is hit after a line's quantities are written and before
                // the line is recorded.
                _faults.Hit("after-transfer-line");
                // The line stores the source's availability before and after, plus the moved
                // quantity as its delta. With 8000 available and 3000 moved, it stores 8000, 5000
                // and 3000.
                lines.Add(new(product.Id, product.Reference, product.Name, product.Unit, available, available - line.QuantityMilli, line.QuantityMilli, null));
            }
            var at = _timeProvider.GetUtcNow();
            // The document number is taken only after every line has passed its checks. Its
            // sequence comes from the "TR" prefix and the year given by AlgYear.
            var year = AlgYear(at);
            var sequence = await tx.NextWarehouseNumberAsync("TR", year, ct);
            var number = WarehouseRules.Number("TR", year, sequence);
            // reversalOf is set only when a cancellation calls this method, and links the new
            // transfer to the one it undoes.
            var doc = new WarehouseDocument(request.Id, number, "Transfer", at, scope.UserId, from, to, Rules.Text(request.Reason, "Motif du transfert", 240), lines, null, reversalOf, null);
            await tx.AddWarehouseDocumentAsync(doc, ct);
            return doc;
        }

    /// <summary>Cancels a transfer made without identities: the same quantities go back from the arrival depot to the
    /// departure depot by a transfer that names it, under the same stock checks as a new one; a reversal, or a ready-to-wear transfer's movement, is not cancelled here.</summary>
    private async Task<PurchaseStockCancellation> CancelTransferAsync(IUnitOfWork tx, Scope scope, WarehouseDocument doc, DocCancel cancel, CancellationToken ct)
    {
        // A cancelled document cannot be cancelled again, and a transfer that is itself a reversal
        // cannot be cancelled.
        if (doc.Cancel is not null) throw AnnulationAchatsRules.Already(doc.Number);
        if (doc.ReversalOf is not null) throw AnnulationAchatsRules.IsReversal(doc.Number);
        await RejectHaTransferMovementAsync(doc.Id, tx, ct);
        // The reason is cut to 240 characters to fit the limit that TransferStockCoreAsync applies
        // to the transfer reason. A 300-character reason keeps only its first 240.
        var reason = "Annulation de " + doc.Number + " : " + cancel.Reason;
        // The ends are swapped and each line's DeltaMilli is moved back, under a fresh id. Because
        // the usual availability check applies, the cancellation fails with INSUFFICIENT_STOCK if
        // the arrival warehouse no longer holds the quantity.
        var reversal = await TransferStockCoreAsync(tx, scope, new TransferStock(Guid.NewGuid(), doc.ToWarehouseId, doc.FromWarehouseId, reason.Length > 240 ? reason[..240] : reason, [.. doc.Lines.Select(l => new WarehouseLineRequest(l.ProductId, l.DeltaMilli))]), doc.Id, ct);
        // The original's cancellation record carries the reversal's id and number, so it points to
        // the transfer that undid it.
        var marked = cancel with { ReversalId = reversal.Id, ReversalNumber = reversal.Number };
        await Pcu(tx).MarkCancelledAsync("warehouse_documents", doc.Id, marked, ct);
        return new("Transfer", doc.Id, doc.Number, marked, "Transfert annulé : les quantités reviennent au dépôt de départ.", "ألغي التحويل: تعود الكميات إلى مستودع الانطلاق.");
    }

    /// <summary>Set a warehouse's stock from a physical count. Each changed line rewrites the warehouse's
    /// quantity (the principal aside) and posts one <c>WarehouseCount</c> movement of the difference.
    /// The expected stock must still match, line by line.</summary>
    public Task<WarehouseDocument> CountWarehouseAsync(Scope scope, Guid commandId, CountWarehouse request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.StockWrite, commandId, "warehouse.counted", request, async tx =>
        {
            await RequireWarehousesAsync(tx, ct);
            // The request's shape is validated before the lock, as in a transfer.
            WarehouseRules.Count(request);
            await tx.LockAsync("warehouses", ct);
            // The same replay guard as a transfer: the request id is the document id.
            if (await tx.WarehouseDocumentAsync(request.Id, ct) is not null)
                throw new RuleException("DOCUMENT_EXISTS", "Cet inventaire existe déjà. / هذا الجرد موجود مسبقا.", 409);
            var warehouse = await ActiveWarehouseAsync(tx, request.WarehouseId, "Dépôt compté", ct);
            var reason = Rules.Text(request.Reason, "Motif de l’inventaire", 240);
            var at = _timeProvider.GetUtcNow();
            var year = AlgYear(at);
            // Unlike a transfer, the INV number is drawn before the lines are processed.
            var sequence = await tx.NextWarehouseNumberAsync("INV", year, ct);
            var number = WarehouseRules.Number("INV", year, sequence);
            var lines = new List<WarehouseDocumentLine>();
            foreach (var line in request.Lines.OrderBy(x => x.ProductId))
            {
                var product = await tx.ProductAsync(line.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                // The product version is compared only when the line supplies one.
                if (line.ExpectedProductVersion is { } version && product.Version != version)
                    throw new RuleException("VERSION_CONFLICT", "L’article ou ses conditionnements ont changé. Rouvrez l’ajustement pour vérifier la quantité. / تغيرت المادة أو تعبئاتها. افتح التعديل من جديد للتحقق من الكمية.", 409);
                if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock physique. / الخدمة ليس لها مخزون فعلي.", 422);
                var total = (await tx.StockBalanceAsync(product.Id, ct)).QuantityMilli;
                var secondary = await tx.SecondaryWarehouseQuantityAsync(product.Id, ct);
                var atDepot = WarehouseRules.IsPrincipal(warehouse) ? 0 : await tx.WarehouseQuantityAsync(warehouse, product.Id, ct);
                var before = WarehouseRules.Available(warehouse, total, secondary, atDepot);
                // The stock computed now must equal exactly the quantity the counter saw. If 10000
                // was expected but 9500 is found, the count is refused and the current figure is
                // shown.
                if (before != line.ExpectedMilli)
                    throw new RuleException("STOCK_CHANGED", $"{product.Reference} : le stock du dépôt a changé depuis le relevé ({WarehouseRules.FormatMilli(before)} {product.Unit}). Recomptez puis rechargez. / {product.Reference}: تغير مخزون المستودع منذ الكشف ({WarehouseRules.FormatMilli(before)} {product.Unit}). أعد العد ثم أعد التحميل.", 409);
                // The difference is counted minus before: 10000 before and 8500 counted gives
                // -1500. The checked subtraction throws on overflow.
                var delta = checked(line.CountedMilli - before);
                // The guard receives the difference and the resulting global total, and it runs
                // even when the difference is zero.
                await GuardGenericStockChangeAsync(tx, product.Id, delta, total + delta, ct);
                // A zero difference writes nothing, but the line still goes into the document.
                if (delta != 0)
                {
                    // A secondary warehouse gets the counted quantity stored directly. The
                    // principal has no stored row, so its change goes only through the movement.
                    if (!WarehouseRules.IsPrincipal(warehouse)) await tx.SetWarehouseQuantityAsync(warehouse, product.Id, line.CountedMilli, ct);
                    // The movement is posted for every warehouse, principal included, and names
                    // the count document as its source.
                    await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), product.Id, request.Id, "WarehouseCount", delta, at, null), ct);
                    _faults.Hit("after-count-line");
                }
                // the prior is read back the same way the apply reads the depot, so the document can never disagree with what was written
                lines.Add(new(product.Id, product.Reference, product.Name, product.Unit, before, line.CountedMilli, delta, line.CountedMilli));
            }
            // A count document uses the counted warehouse as both its departure and its arrival.
            var doc = new WarehouseDocument(request.Id, number, "Count", at, scope.UserId, warehouse, warehouse, reason, lines, null, null, null);
            await tx.AddWarehouseDocumentAsync(doc, ct);
            return (doc, doc.Id);
        }, ct);

    /// <summary>The warehouse a document posts on, validated: Principal always, any other by its active flag.</summary>
    private static async Task<Guid> ActiveWarehouseAsync(IUnitOfWork tx, Guid id, string label, CancellationToken ct)
    {
        // The reserved id is refused before the principal test, so it can never pass as a valid
        // warehouse.
        if (HaTransferReserved(id))
            throw HaTransitReserved();
        // The principal is returned without a lookup, so it needs no warehouse row and no active
        // flag.
        if (WarehouseRules.IsPrincipal(id)) return id;
        // The label names the side of the document in the message; the not-found message is French
        // only.
        var warehouse = await tx.WarehouseAsync(id, ct) ?? throw new RuleException("WAREHOUSE_NOT_FOUND", label + " introuvable.", 404);
        if (!warehouse.Active) throw new RuleException("WAREHOUSE_ARCHIVED", label + " archivé : réactivez-le d’abord. / " + label + ": المستودع مؤرشف، أعد تفعيله أولا.", 409);
        return id;
    }

    /// <summary>Warehouse endpoints refuse on a store database without the additions — the upgrade has
    /// to run first (--init-warehouses), so a client sees one clear code instead of an SQL error.</summary>
    private static async Task RequireWarehousesAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // The readiness test is done on the caller's own transaction before any warehouse table is
        // touched.
        if (!await tx.WarehousesReadyAsync(ct))
            throw new RuleException("WAREHOUSES_NOT_INSTALLED", "Module Entrepôts non installé sur cette base : lancer le serveur une fois avec --init-warehouses après sauvegarde. / وحدة المستودعات غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-warehouses بعد النسخ الاحتياطي.", 409);
    }
}
