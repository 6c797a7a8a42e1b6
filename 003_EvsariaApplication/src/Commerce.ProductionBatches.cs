/*
 * Handles manufacturing in Commerce: recipes that build one article from components, draft batches
 * with yearly "FAB" numbers, posting a batch into stock, and partial or full reversals of a posted
 * batch. It also holds helpers that validate and page production archive queries. Each write runs
 * inside ExecuteAsync with InventoryWrite, a command id and an event name, and its lambda returns
 * the result with its id. Posting and reversal lock the batch first, then its products in
 * ascending id order. Every stock movement is written before the batch is updated. Reads demand
 * ViewProducts and use a read transaction.
 */
using System.Globalization;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Without ViewCosts, returns a copy whose non-null rows have CostMinor set to null. Null rows,
    /// a null Rows array or a null result pass through unchanged.
    /// </summary>
    private static ImportProducts HideCosts(Scope scope, ImportProducts r)
        => r?.Rows is not null && !scope.Can(Permission.ViewCosts)
            ? r with { Rows = r.Rows.Select(x => x is null ? x : x with { CostMinor = null }).ToArray() }
            : r;

    // ---- fabrication / production ----
    public Task<ProductionRecipe> CreateProductionRecipeAsync(Scope scope, Guid commandId, CreateProductionRecipe request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.InventoryWrite, commandId, "production.recipe.created", request, async tx =>
        {
            var output = await tx.ProductAsync(request.ProductId, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article fabriqué introuvable. / المادة المصنعة غير موجودة.", 404);
            // The output product is stored in the map first, so ProductionRules.Recipe can resolve
            // the output and every component by id. A component equal to the output reuses the
            // same entry.
            var products = new Dictionary<Guid, Product> { [output.Id] = output };
            // Null Components counts as empty. Distinct ids are loaded once each, in ascending
            // order, and any missing component fails with 404.
            foreach (var id in (request.Components ?? []).Select(x => x.ProductId).Distinct().Order())
                products[id] = await tx.ProductAsync(id, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Un composant est introuvable. / أحد المكونات غير موجود.", 404);
            var recipe = ProductionRules.Recipe(request, output, products);
            await tx.AddProductionRecipeAsync(recipe, ct);
            // The pair gives ExecuteAsync both the created recipe and its id.
            return (recipe, recipe.Id);
        }, ct);

    public async Task<IReadOnlyList<ProductionRecipe>> ProductionRecipesAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.ProductionRecipesAsync(ct);
    }

    public Task<ProductionBatch> CreateProductionBatchAsync(Scope scope, Guid commandId, CreateProductionBatch request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.InventoryWrite, commandId, "production.batch.drafted", request, async tx =>
        {
            // The recipe key is locked before the read. Posting takes the same key, so drafting
            // and posting on one recipe run one after the other.
            await tx.LockAsync($"production-recipe:{request.RecipeId}", ct);
            var recipe = await tx.ProductionRecipeAsync(request.RecipeId, false, ct) ?? throw new RuleException("RECIPE_NOT_FOUND", "Recette introuvable. / الوصفة غير موجودة.", 404);
            if (recipe.Archived)
                throw new RuleException("RECIPE_ARCHIVED", "Cette recette est archivée : réactivez-la pour fabriquer. / هذه الوصفة مؤرشفة: أعد تفعيلها للتصنيع.", 409);
            // This single timestamp sets both the number's year and the draft's time.
            var at = _timeProvider.GetUtcNow();
            // The factory builds a "FAB" number from the AlgYear of the timestamp and the next
            // sequence the store gives for that year.
            var number = await NumberAsync(tx, "FAB", at, async () =>
            {
                var year = AlgYear(at);
                var sequence = await tx.NextProductionBatchNumberAsync(AlgYear(at), ct);
                return DocumentNumbers.Format("FAB", year, sequence);
            }, ct);
            var batch = ProductionRules.Draft(request, recipe, number, at);
            await tx.AddProductionBatchAsync(batch, ct);
            return (batch, batch.Id);
        }, ct);

    public async Task<IReadOnlyList<ProductionBatch>> ProductionBatchesAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.ProductionBatchesAsync(ct);
    }

    public async Task<IReadOnlyList<ProductionBatchReversal>> ProductionBatchReversalsAsync(Scope scope, Guid batchId, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // An unknown batch fails with 404 rather than returning an empty list.
        if (await tx.ProductionBatchAsync(batchId, false, ct) is null)
            throw new RuleException("BATCH_NOT_FOUND", "Lot de fabrication introuvable. / دفعة التصنيع غير موجودة.", 404);
        return await tx.ProductionBatchReversalsAsync(batchId, ct);
    }

    public Task<ProductionBatch> PostProductionBatchAsync(Scope scope, Guid commandId, PostProductionBatch request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.InventoryWrite, commandId, "production.batch.posted", request, async tx =>
        {
            // Locks are taken in this order: batch, then recipe, then the products sorted by id.
            await tx.LockAsync($"production-batch:{request.BatchId}", ct);
            var batch = await tx.ProductionBatchAsync(request.BatchId, true, ct) ?? throw new RuleException("BATCH_NOT_FOUND", "Lot de fabrication introuvable. / دفعة التصنيع غير موجودة.", 404);
            await tx.LockAsync($"production-recipe:{batch.RecipeId}", ct);
            var recipe = await tx.ProductionRecipeAsync(batch.RecipeId, false, ct) ?? throw new RuleException("RECIPE_NOT_FOUND", "Recette introuvable. / الوصفة غير موجودة.", 404);
            var at = _timeProvider.GetUtcNow();
            // ProductionRules.Post returns the posted copy. Products are then loaded from its
            // components and output, not from the recipe.
            var posted = ProductionRules.Post(batch, recipe, at);
            var products = new Dictionary<Guid, Product>();
            foreach (var id in posted.Components.Select(x => x.ProductId).Append(posted.ProductId).Distinct().Order())
                products[id] = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Un article du lot est introuvable. / إحدى مواد الحصة غير موجودة.", 404);
            // A product that stopped tracking stock after the recipe was made blocks posting with
            // 409.
            foreach (var product in products.Values)
                if (!product.TrackStock) throw new RuleException("PRODUCTION_SERVICE", "Un article du lot n’est plus un article stocké. / إحدى مواد الحصة لم تعد مادة مخزنة.", 409);
            // Strict sorted order prevents deadlocks.
            var movementLines = posted.Components
                .Select(x => (x.ProductId, Quantity: -x.QuantityMilli, Cause: "ProductionConsumption"))
                .Append((posted.ProductId, Quantity: posted.ProducedMilli, Cause: "ProductionOutput"))
                .OrderBy(x => x.ProductId).ToArray();
            // Components get negative movements and the output a positive one. For example, 2000
            // milli of a component becomes -2000, and 1000 milli produced becomes +1000. Every
            // movement references the posted batch and its PostedAt.
            foreach (var line in movementLines)
            {
                await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId, posted.Id, line.Cause, line.Quantity, posted.PostedAt!.Value), ct);
                _faults.Hit("after-production-line");
            }
            _faults.Hit("after-production-stock");
            // The batch is updated only after all of its stock movements are written.
            await tx.UpdateProductionBatchAsync(posted, ct);
            return (posted, posted.Id);
        }, ct);

    public Task<ProductionBatchReversal> ReverseProductionBatchAsync(Scope scope, Guid commandId, ReverseProductionBatch request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.InventoryWrite, commandId, "production.batch.reversed", request, async tx =>
        {
            // Only the batch key is locked here, not the recipe. The products are then locked in
            // ascending id order.
            await tx.LockAsync($"production-batch:{request.BatchId}", ct);
            var batch = await tx.ProductionBatchAsync(request.BatchId, true, ct) ?? throw new RuleException("BATCH_NOT_FOUND", "Lot de fabrication introuvable. / دفعة التصنيع غير موجودة.", 404);
            var lockedProducts = new Dictionary<Guid, Product>();
            foreach (var id in batch.Components.Select(x => x.ProductId).Append(batch.ProductId).Distinct().Order())
                lockedProducts[id] = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Un article du lot est introuvable. / إحدى مواد الحصة غير موجودة.", 404);
            // The finished product and the components are checked separately, so each failure gets
            // its own error code.
            var finished = lockedProducts[batch.ProductId];
            if (!finished.TrackStock)
                throw new RuleException("PRODUCTION_SERVICE", "Le produit fini ne possède pas de stock physique. / المنتج النهائي ليس له مخزون فعلي.", 409);
            if (batch.Components.Any(x => !lockedProducts[x.ProductId].TrackStock))
                throw new RuleException("COMPONENT_SERVICE", "Un composant du lot ne possède plus de stock physique. / أحد مكونات الحصة لم يعد له مخزون فعلي.", 409);
            // The current balance of the finished product is passed to ProductionRules.Reverse.
            var available = await tx.StockBalanceAsync(finished.Id, ct);
            var existing = await tx.ProductionBatchReversalsAsync(batch.Id, ct);
            // Stored reversals must add up to ReversedMilli. Reversals of 300 and 200 match a
            // ReversedMilli of 500, but a ReversedMilli of 400 fails with 409.
            if (existing.Sum(x => x.QuantityMilli) != batch.ReversedMilli)
                throw new RuleException("BATCH_REVERSAL_INTEGRITY", "L’historique des corrections ne correspond pas au lot. / سجل التصحيحات لا يطابق الحصة.", 409);
            var at = _timeProvider.GetUtcNow();
            // The number's suffix counts existing reversals plus one and is zero-padded to three
            // digits. With two earlier reversals the suffix is "-003".
            var reversal = ProductionRules.Reverse(batch, existing, request, available.QuantityMilli, scope.UserId, at, $"COR-{batch.Number}-{existing.Count + 1:D3}");
            // Locks are acquired by UUID, not product number or line order.
            var movementLines = reversal.Components
                .Select(x => (x.ProductId, Quantity: x.QuantityMilli, Cause: "ProductionReversalConsumption"))
                .Append((batch.ProductId, Quantity: -reversal.QuantityMilli, Cause: "ProductionReversalOutput"))
                .OrderBy(x => x.ProductId).ToArray();
            // The signs are the opposite of posting: components come back as positive movements
            // and the output is removed. Each movement uses the reversal time and references the
            // reversal's id.
            foreach (var line in movementLines)
            {
                await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId, reversal.Id, line.Cause, line.Quantity, at), ct);
                _faults.Hit("after-production-reversal-line");
            }
            _faults.Hit("after-production-reversal-stock");
            await tx.AddProductionBatchReversalAsync(reversal, ct);
            // checked makes an overflowing total throw instead of wrapping around.
            var newReversed = checked(batch.ReversedMilli + reversal.QuantityMilli);
            // The status becomes Reversed once the total equals ProducedMilli. For example, with
            // 1000 produced, reversing 600 gives PartiallyReversed and a further 400 gives
            // Reversed.
            var updated = batch with { ReversedMilli = newReversed, Status = newReversed == batch.ProducedMilli ? "Reversed" : "PartiallyReversed" };
            await tx.UpdateProductionBatchAsync(updated, ct);
            return (reversal, reversal.Id);
        }, ct);


    // ---- archives de production ----
    private static ProductionArchiveQuery ArchiveQuery(ProductionArchiveQuery q)
    {
        // Page must be from 0 to 1000000. Status may be empty or one of OfOpen plus the three
        // closing states. From may not be after To. Q may be at most 120 characters, checked
        // before trimming. Any breach fails with 422.
        if (q.View is not ("stats" or "trace" or "route")
            || q.Type is not ("produced" or "used" or "all")
            || q.Page is < 0 or > 1000000
            || q.Art == Guid.Empty || q.Status.Length > 0 && !OfOpen.Concat(["termine", "cloture", "annule"]).Contains(q.Status)
            || (q.From is { } f && q.To is { } t && f > t)
            || q.Q.Length > 120)
            throw new RuleException("INVALID_HISTORY_QUERY", "Filtres d’historique invalides. Vérifiez les dates et les choix. / مرشحات السجل غير صالحة. تحقق من التواريخ والاختيارات.", 422);
        return q with { Q = q.Q.Trim() };
    }

    private static async Task<List<TdItem>> ArchiveDocs(IUnitOfWork tx, ProductionArchiveQuery q, CancellationToken ct)
    {
        // Paging uses a keyset cursor, starting at Guid.Empty and moving to the last id of each
        // page. Paging stops at a page shorter than 1000. For example, 2500 documents take pages
        // of 1000, 1000 and 500. A total of exactly 2000 takes a third, empty request.
        var docs = new List<TdItem>(); var cursor = Guid.Empty;
        while (true)
        {
            // Cancellation is checked before each page request.
            ct.ThrowIfCancellationRequested();
            var page = await tx.ProductionArchiveDocumentsAsync(q, cursor, 1000, ct);
            docs.AddRange(page); if (page.Count < 1000) break;
            cursor = page[^1].Id;
        }
        return docs;
    }

    private static async Task<List<ProductionArchiveUse>> ArchiveUses(IUnitOfWork tx, IEnumerable<Guid> ids, CancellationToken ct)
    {
        var uses = new List<ProductionArchiveUse>();
        // Ids are deduplicated and fetched in chunks of 1000, so 2300 ids make three calls.
        foreach (var chunk in ids.Distinct().Chunk(1000)) uses.AddRange(await tx.ProductionArchiveUsesAsync(chunk, ct));
        return uses;
    }

    private static async Task<Dictionary<Guid, ProductionArchiveArticle>> ArchiveArticles(IUnitOfWork tx, IEnumerable<Guid> ids, CancellationToken ct)
    {
        var result = new Dictionary<Guid, ProductionArchiveArticle>();
        foreach (var chunk in ids.Distinct().Chunk(1000))
        {
            // Wholesale info, keyed by product id, supplies the Arabic name. A product without
            // that info gets "".
            var infos = (await tx.WholesaleInfosAsync(chunk, ct)).ToDictionary(i => i.ProductId);
            foreach (var p in await tx.ProductionArchiveProductsAsync(chunk, ct))
                result[p.Id] = new(p.Id, p.Reference, p.Name, infos.GetValueOrDefault(p.Id)?.NameAr ?? "", p.Unit);
        }
        return result;
    }

    /// <summary>
    /// An unknown id gets a placeholder article whose name shows the id and whose other text fields
    /// are empty.
    /// </summary>
    private static ProductionArchiveArticle ArchiveArticle(Dictionary<Guid, ProductionArchiveArticle> articles, Guid id)
        => articles.GetValueOrDefault(id) ?? new(id, "", "Article / مادة " + id, "", "");

    /// <summary>
    /// Only ten-character "yyyy-MM-dd" strings pass. Ordinal comparison orders these like dates,
    /// and both bounds are inclusive.
    /// </summary>
    private static bool ArchiveDate(string date, ProductionArchiveQuery q)
        => date.Length == 10 && (q.From is null || string.CompareOrdinal(date, q.From.Value.ToString("yyyy-MM-dd")) >= 0)
            && (q.To is null || string.CompareOrdinal(date, q.To.Value.ToString("yyyy-MM-dd")) <= 0);

    /// <summary>
    /// An empty query matches everything. Otherwise the match is a substring test that ignores case
    /// and diacritics under the invariant culture.
    /// </summary>
    private static bool ArchiveSearch(string text, string q)
        => q.Length == 0 || CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, q, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    private static (int Page, int Pages) ArchivePaging(int count, int page)
    {
        // There is always at least one page. With 45 items and a page size of 20 there are 3
        // pages, so a requested page of 7 is clamped to 2. Zero items give page 0 of 1.
        var pages = (int)Math.Max(1, Math.Ceiling((decimal)count / ArchivePageSize));
        return (Math.Min(page, pages - 1), pages);
    }

    public async Task<TdItem> ProductionArchiveOrderAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewProducts);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The order is read from the "prod.of" documents. Costs are then hidden according to the
        // caller's scope.
        var item = await DocAsync<TdItem>(tx, "prod.of", id, false, ct) ?? throw new RuleException("NOT_FOUND", "Fabrication introuvable. / التصنيع غير موجود.", 404);
        return ProdHideCosts(scope, "prod.of", item);
    }
}
