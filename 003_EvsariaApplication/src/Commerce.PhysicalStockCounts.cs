/*
 * Reads and changes the stock of tracked articles: current balance, movement history, recent stock
 * documents, manual adjustments and multi-article counts. It also settles a command whose outcome
 * the client never received, and provides helpers that check container state. Stock reads, writes
 * and command resolution demand ManageCatalog, while the container product listing demands Sell.
 * Adjustments and counts run inside ExecuteAsync under the caller's key. They build a plan with
 * StockPlanner, guard every line, and then WriteStockDocumentAsync stores the document before
 * applying its non-zero deltas in ProductId order.
 */
using Evsaria.Core;
using System.Text;
using System.Globalization;
using System.Text.Json;
using System.IO.Compression;
using System.Text.Json.Serialization;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// The product is loaded with the lock flag set, and articles with TrackStock false are
    /// rejected with 422 before any balance is read.
    /// </summary>
    public async Task<StockSnapshot> PhysicalStockAsync(Scope s, Guid id, CancellationToken ct = default)
    {
        s.Demand(Permission.ManageCatalog);
        await using var tx = await _dataStore.BeginAsync(s, ct);
        var product = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock. / الخدمة ليس لها مخزون.", 422);
        return StockRules.Snapshot(product, await tx.StockBalanceAsync(id, ct));
    }
    /// <summary>
    /// Returns at most 100 ledger rows plus a flag for truncation, so 130 rows yield the first 100
    /// as returned by the store and true.
    /// </summary>
    public async Task<StockLedger> PhysicalHistoryAsync(Scope s, Guid id, CancellationToken ct = default)
    {
        s.Demand(Permission.ManageCatalog);
        await using var tx = await _dataStore.BeginAsync(s, ct);
        var product = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock. / الخدمة ليس لها مخزون.", 422);
        var balance = StockRules.Snapshot(product, await tx.StockBalanceAsync(id, ct));
        var rows = await tx.StockLedgerAsync(id, ct);
        return new(balance, rows.Take(100).ToArray(), rows.Count > 100);
    }
    /// <summary>
    /// Spans all articles, so there is no product check, and it keeps only the first 50 documents
    /// in store order, with a flag when more exist.
    /// </summary>
    public async Task<StockDocuments> PhysicalDocumentsAsync(Scope s, CancellationToken ct = default)
    {
        s.Demand(Permission.ManageCatalog);
        await using var tx = await _dataStore.BeginAsync(s, ct);
        var rows = await tx.StockDocumentsAsync(ct);
        return new(rows.Take(50).ToArray(), rows.Count > 50);
    }
    /// <summary>
    /// The idempotency key is also the document Id, and the "stock.operation.v1" result kind is
    /// what ResolvePhysicalAsync later looks for.
    /// </summary>
    public async Task<StockDocument> AdjustPhysicalAsync(Scope s, Guid key, AdjustPhysicalStock request, CancellationToken ct = default) =>
        (await ExecuteAsync(s, Permission.ManageCatalog, key, "stock.adjusted", request, async tx =>
        {
            // Review is a static check on the request ids and expected versions, and it runs
            // before any store read.
            StockRules.Review(request.ProductId, request.ExpectedProductVersion, request.ExpectedRevision);
            var product = await tx.ProductAsync(request.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            var balance = await tx.StockBalanceAsync(product.Id, ct);
            // Each planned line's delta and resulting quantity is guarded here, and
            // WriteStockDocumentAsync guards them again before writing.
            var plan = StockPlanner.Adjustment(product, balance, request);
            foreach (var line in plan.Lines) await GuardGenericStockChangeAsync(tx, line.ProductId, line.DeltaMilli, line.AfterMilli, ct);
            var document = new StockDocument(key, plan.Kind, _timeProvider.GetUtcNow(), s.UserId, s.DeviceId, plan.Reason, plan.Lines);
            await WriteStockDocumentAsync(tx, document, ct);
            return (new StockCommandResult("stock.operation.v1", s.UserId, true, document), document.Id);
        }, ct)).Document ?? throw new InvalidOperationException("Stock document missing");
    /// <summary>
    /// Writes the document header first and then one movement per changed line, all in the caller's
    /// unit of work.
    /// </summary>
    async Task WriteStockDocumentAsync(IUnitOfWork tx, StockDocument document, CancellationToken ct)
    {
        // Validate every balance before writing the journal so a partial advice cannot exist.
        foreach (var line in document.Lines) await GuardGenericStockChangeAsync(tx, line.ProductId, line.DeltaMilli, line.AfterMilli, ct);
        await tx.AddStockDocumentAsync(document, ct);
        // The fault hooks mark the points after the header and after each movement, where a
        // failure can be injected between writes.
        _faults.Hit("after-stock-document");
        // Lines with a zero delta stay in the document but produce no movement, and sorting by
        // ProductId makes concurrent writers touch products in the same order.
        foreach (var line in document.Lines.Where(l => l.DeltaMilli != 0).OrderBy(l => l.ProductId))
        {
            // Each movement gets a fresh id and carries the document's id, kind and timestamp.
            await tx.AdjustStockAsync(new(Guid.NewGuid(), line.ProductId, document.Id, document.Kind, line.DeltaMilli, document.At, null), ct);
            _faults.Hit("after-stock-line");
        }
    }
    public async Task<StockDocument> PostPhysicalCountAsync(Scope s, Guid key, PostStockCount request, CancellationToken ct = default) =>
        (await ExecuteAsync(s, Permission.ManageCatalog, key, "stock.counted", request, async tx =>
        {
            // The count needs 1 to 50 non-null lines, so a null list, an empty list, 51 lines or
            // any null entry raises INVALID_COUNT_LINES.
            if (request.Lines is null || request.Lines.Count is < 1 or > 50 || request.Lines.Any(x => x is null)) throw new RuleException("INVALID_COUNT_LINES", "Sélectionnez de 1 à 50 articles comptés. / اختر من 1 إلى 50 مادة معدودة.", 422);
            // Three lines naming only two distinct articles give 2 against 3, so the count is
            // rejected as a duplicate.
            if (request.Lines.Select(x => x.ProductId).Distinct().Count() != request.Lines.Count) throw new RuleException("DUPLICATE_COUNT_LINE", "Article répété dans le relevé. / مادة مكررة في الكشف.", 422);
            var states = new Dictionary<Guid, StockPlanningState>();
            // Products are locked in ascending id order, and the duplicate check above keeps
            // states.Add from meeting the same key twice.
            foreach (var item in request.Lines.OrderBy(x => x.ProductId))
            {
                StockRules.Review(item.ProductId, item.ExpectedProductVersion, item.ExpectedRevision);
                var product = await tx.ProductAsync(item.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                states.Add(product.Id, new(product, await tx.StockBalanceAsync(product.Id, ct)));
            }
            var plan = StockPlanner.Inventory(states, request);
            foreach (var line in plan.Lines) await GuardGenericStockChangeAsync(tx, line.ProductId, line.DeltaMilli, line.AfterMilli, ct);
            var document = new StockDocument(key, plan.Kind, _timeProvider.GetUtcNow(), s.UserId, s.DeviceId, plan.Reason, plan.Lines);
            await WriteStockDocumentAsync(tx, document, ct);
            return (new StockCommandResult("stock.operation.v1", s.UserId, true, document), document.Id);
        }, ct)).Document ?? throw new InvalidOperationException("Inventory document missing");
    /// <summary>
    /// Settles an earlier command id, either by replaying its stored result or by recording it as
    /// closed without application.
    /// </summary>
    public async Task<StockResolution> ResolvePhysicalAsync(Scope s, ResolveStockCommand request, CancellationToken ct = default)
    {
        s.Demand(Permission.ManageCatalog);
        if (request is null || request.OriginalCommandId == Guid.Empty) throw new RuleException("INVALID_REQUEST", "Clé d’opération requise. / مفتاح العملية مطلوب.", 422);
        await using var tx = await _dataStore.BeginAsync(s, ct);
        // Locking on "command:" plus the id keeps the existence check and the save from
        // interleaving with other work that takes the same lock.
        await tx.LockAsync("command:" + request.OriginalCommandId, ct);
        var existing = await tx.CommandAsync(request.OriginalCommandId, ct);
        if (existing is not null)
        {
            using var document = JsonDocument.Parse(existing.ResultJson);
            // A stored result of any other kind means the key belongs to a different operation, so
            // it is reported as a conflict.
            if (!document.RootElement.TryGetProperty("kind", out var kind) || kind.GetString() != "stock.operation.v1") throw new RuleException("IDEMPOTENCY_CONFLICT", "Cette opération a déjà été envoyée avec d’autres valeurs. Rechargez la page avant de recommencer. / أُرسلت هذه العملية مسبقا بقيم أخرى. أعد تحميل الصفحة قبل إعادة المحاولة.", 409);
            var previous = JsonSerializer.Deserialize<StockCommandResult>(existing.ResultJson, Wire.Json)!;
            // Only the user who sent the original command may read its outcome.
            if (previous.UserId != s.UserId) throw new RuleException("IDEMPOTENCY_CONFLICT", "Le compte d’origine est requis. / الحساب الأصلي مطلوب.", 409);
            return new(request.OriginalCommandId, previous.Applied, previous.Document);
        }
        // A command closed without a client response never occupied stock, so a reviewed retry can be declared recovered.
        var result = new StockCommandResult("stock.operation.v1", s.UserId, false, null);
        await tx.SaveCommandAsync(request.OriginalCommandId, new("STOCK_OPERATION_CLOSED", JsonSerializer.Serialize(result, Wire.Json)), ct);
        await tx.AuditAsync("stock.command.closed-without-application", request.OriginalCommandId, ct);
        // Only the closing path commits, and the replay path above returns without writing.
        await tx.CommitAsync(ct);
        return new(request.OriginalCommandId, false, null);
    }
    /// <summary>
    /// Release is the balance not held in active containers, so a balance of 5000 milli with
    /// containers holding 2000 and 1500 gives 1500.
    /// </summary>
    async Task<(Product Product, StockBalance Balance, IReadOnlyList<StockContainer> Active, long Release)> ContainerStateAsync(IUnitOfWork tx, Guid id, bool locked, CancellationToken ct)
    {
        // The container store must be installed, or every container operation is refused with 409.
        if (!await tx.ContainersReadyAsync(ct)) throw new RuleException("CONTAINERS_NOT_INSTALLED", "Mise à jour du module de stock requise pour les contenants. / يلزم تحديث وحدة المخزون للأوعية.", 409);
        var product = await tx.ProductAsync(id, locked, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        // Archived articles are rejected only when locked, so unlocked reads can still inspect
        // them.
        if (locked && product.Archived) throw new RuleException("PRODUCT_ARCHIVED", "Réactivez l’article avant de modifier ses contenants. / أعد تفعيل المادة قبل تعديل أوعيتها.", 409);
        if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de contenants en stock. / الخدمة لا تملك أوعية مخزنة.", 422);
        var balance = await tx.StockBalanceAsync(product.Id, ct);
        var active = await tx.StockContainersAsync(product.Id, ct);
        var open = active.Sum(x => x.RemainingMilli);
        // Any of these inconsistencies is reported as Changed: more than 10000 containers, open
        // quantity above the balance, a unit mismatch, or a remaining quantity outside 0 to
        // capacity.
        if (active.Count > 10000 || open > balance.QuantityMilli || active.Any(x => x.Unit != product.Unit || x.RemainingMilli < 0 || x.RemainingMilli > x.CapacityMilli)) throw ContainerRules.Changed();
        return (product, balance, active, balance.QuantityMilli - open);
    }
    /// <summary>
    /// This is an optimistic concurrency check, where a changed product version or balance revision
    /// since the client read raises Changed.
    /// </summary>
    static void ContainerMatch(Product product, StockBalance balance, int version, long revision)
    {
        if (product.Version != version || balance.Revision != revision) throw ContainerRules.Changed();
    }
    /// <summary>
    /// Containers are allowed only when no quantity sits in a secondary warehouse and neither lots
    /// nor serials are tracked.
    /// </summary>
    async Task RequireContainerCompatibilityAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
    {
        if (await tx.SecondaryWarehouseQuantityAsync(id, ct) != 0) throw ContainerRules.Depot();
        var tracking = await StockTrackingAsync(tx, id, ct);
        if (tracking.Lots || tracking.Serials) throw ContainerRules.Incompatible();
    }
    /// <summary>
    /// Before-quantities are summed per product, and products without active containers are
    /// skipped. For the rest, the after-total and the allocated source total must both equal the
    /// before-total, so before 3000 with after 2000 plus 1000 passes, while any Cancellation row
    /// fails.
    /// </summary>
    static async Task<IReadOnlyList<DeliveryQuantity>> ValidateContainerCorrectionAsync(IUnitOfWork tx, Guid sourceId, IReadOnlyList<DeliveryQuantity> before, IReadOnlyList<DeliveryQuantity> after, CancellationToken ct)
    {
        var rows = await tx.ContainerSourceAsync([sourceId], ct);
        ContainerRules.Active(rows);
        var tracked = new List<DeliveryQuantity>();
        foreach (var q in before.GroupBy(x => x.ProductId).Select(g => new DeliveryQuantity(g.Key, g.Sum(x => x.QuantityMilli))).OrderBy(x => x.ProductId))
        {
            if ((await tx.StockContainersAsync(q.ProductId, ct)).Count == 0) continue;
            // After a cancellation the replacement must still represent the same container liberation effect.
            if (after.Where(x => x.ProductId == q.ProductId).Sum(x => x.QuantityMilli) != q.QuantityMilli) throw ContainerRules.CorrectionQuantity();
            if (rows.Where(x => x.ProductId == q.ProductId).Sum(ContainerRules.Allocated) != q.QuantityMilli || rows.Any(x => x.ProductId == q.ProductId && x.Kind == "Cancellation")) throw ContainerRules.CorrectionOrigin();
            tracked.Add(q);
        }
        return tracked;
    }
    static async Task PrepareContainerCorrectionAsync(IUnitOfWork tx, Guid sourceId, IReadOnlyList<DeliveryQuantity> before, IReadOnlyList<DeliveryQuantity> after, string returnKind, CancellationToken ct)
    {
        // Each product is locked in ascending order first, and a missing one raises Changed.
        foreach (var product in before.Select(x => x.ProductId).Distinct().Order()) if (await tx.ProductAsync(product, true, ct) is null) throw ContainerRules.Changed();
        var rows = await ValidateContainerCorrectionAsync(tx, sourceId, before, after, ct);
        // The store is only asked to prepare a correction when at least one product has
        // containers.
        if (rows.Count > 0) await tx.PrepareContainerCorrectionAsync(sourceId, rows, returnKind, ct);
    }
    /// <summary>
    /// Uses a read transaction and requires the Sell permission.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ContainerProductIdsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.ContainerProductIdsAsync(ct);
    }
}
