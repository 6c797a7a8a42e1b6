/*
 * Handles article edits and creation, routes draft, checkout, catalogue and sale-cancellation
 * commands, and builds read views over cancellations and the corbeille. Each command runs inside
 * InTransactionAsync and returns its result paired with that result's id. The article reads and
 * the cancellation and summary views open a read unit of work through _dataStore.BeginReadAsync.
 * The cancellation and corbeille views call EnsureCorbeilleMigratedAsync before loading anything.
 * Cost values from the caller are replaced when the scope lacks ManageCosts.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<(CatalogueCommandResult, Guid)> EditArticleAsync(Scope scope, EditProduct request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            var current = await tx.ProductAsync(request.Id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable dans cette entreprise. / المادة غير موجودة في هذه المؤسسة.", 404);
            // Without ManageCosts, the request's cost is swapped for the stored CostMinor before
            // CatalogueRules.Apply, so an edit by such a user keeps the existing cost.
            var product = CatalogueRules.Apply(current, scope.Can(Permission.ManageCosts) ? request : request with { CostMinor = current.CostMinor });
            // Passes the version read at the start of this transaction along with the new product.
            await tx.UpdateProductAsync(product, current.Version, ct);
            // Marks a named point right after the update, still inside the transaction.
            _faults.Hit("after-product-edit");
            return (new CatalogueCommandResult("catalogue.edit.v1", scope.UserId, product.Id, product.Version, true), product.Id);
        }, ct);
    }

    async Task<(EntityResult, Guid)> AddArticleAsync(Scope scope, NewProduct request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            // At creation, a missing ManageCosts permission forces the cost to 0 rather than
            // keeping a stored value.
            var p = Rules.Product(scope.Can(Permission.ManageCosts) ? request : request with { CostMinor = 0 });
            // ArticleTaxError returns an exception or null, and the tax regime is read through the
            // same transaction; a returned exception is thrown before anything is written.
            if (ArticleTaxError(await RealRegimeAsync(tx, ct), scope, p, null) is { } denied) throw denied;
            await tx.AddProductAsync(p, ct);
            // Only a strictly positive opening quantity creates an "Opening" movement; zero or a
            // negative value adds the product with no stock movement.
            if (request.OpeningStockMilli > 0)
                await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), p.Id, p.Id, "Opening", request.OpeningStockMilli, clock.GetUtcNow()), ct);
            return (new EntityResult(p.Id, p.Version), p.Id);
        }, ct);
    }

    async Task<(Draft, Guid)> SaveDraftAsync(Scope scope, SaveDraft request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx => { var d = await SaveDraftInTxAsync(tx, scope, request, ct); return (d, d.Id); }, ct);
    }

    async Task<(Sale, Guid)> CheckoutAsync(Scope scope, Checkout request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx => { var s = await CheckoutInTxAsync(tx, scope, request, ct); return (s, s.Id); }, ct);
    }

    public async Task<(CatalogueSaved, Guid)> SaveCatalogueAsync(Scope scope, SaveCatalogueProduct request, CancellationToken ct) =>
        await InTransactionAsync(scope, async tx => { var s = await ApplyCatalogueGrosAsync(tx, scope, request, ct); return (s, s.Id); }, ct);

    public async Task<(Cancellation, Guid)> CancelSaleAsync(Scope scope, CancelSale request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx => { var c = await CancelSaleInTxAsync(tx, scope, request, ct); return (c, c.Id); }, ct);
    }

    /// <summary>
    /// Builds one row per product, in input order, joining wholesale info and reorder rules by
    /// ProductId. For products A and B where only A has wholesale info, B's row gets a null name.
    /// ToDictionary throws if the store returns two entries for the same product.
    /// </summary>
    async Task<IReadOnlyList<CatalogueRow>> ToRowsAsync(IUnitOfWork tx, IReadOnlyList<Product> products, CancellationToken ct)
    {
        var ids = products.Select(p => p.Id).ToArray();
        var infos = (await tx.WholesaleInfosAsync(ids, ct)).ToDictionary(w => w.ProductId);
        // All reorder rules are loaded, then only those for the requested ids are kept.
        var rules = (await tx.ReorderRulesAsync(ct)).Where(r => ids.Contains(r.ProductId))
                                                        .ToDictionary(r => r.ProductId);
        return ids.Select(id => new CatalogueRow(id, infos.GetValueOrDefault(id)?.NameAr, rules.GetValueOrDefault(id)?.MinMilli)).ToList();
    }

    public async Task<CatalogueRow?> GetArticleAsync(Scope scope, Guid id, CancellationToken ct)
    {
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var p = await tx.ProductAsync(id, false, ct);
        // One product gives exactly one row, so Single cannot fail here.
        return p is null ? null : (await ToRowsAsync(tx, new[] { p }, ct)).Single();
    }

    public async Task<IReadOnlyList<SalesCancellationRow>> GetCancellationsAsync(Scope scope, CancellationToken ct)
    {
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await tx.EnsureCorbeilleMigratedAsync(scope, clock.GetUtcNow(), ct);
        // DateTimeOffset.MinValue as the lower bound reads every cancellation and reversal.
        var rows = await tx.SalesCancellationsAsync(DateTimeOffset.MinValue, ct);
        var reversals = await tx.SalesReversalsAsync(DateTimeOffset.MinValue, ct);
        if (rows.Count == 0 && reversals.Count == 0) return Array.Empty<SalesCancellationRow>();

        // Noms d'auteurs complétés depuis les users ; le masquage des montants selon le droit
        // de l'utilisateur courant est décidé une fois ici, pas ligne par ligne.
        var names = await BoUsersAsync(tx, ct);
        var hide = !scope.Can(Permission.SaleDelete);

        // Authors missing from the user map fall back to SvWho.
        string Who(Guid u) => names.GetValueOrDefault(u) ?? SvWho(u);

        // Les deux sortes côte à côte : les annulations et les recrédits de vente.
        var unified = rows.Select(c => new SalesCancellationRow(
            c.Kind, c.DocumentId, c.Number, c.Reason, c.At, Who(c.CancelledBy), null, null, null, null, null, null, null));
        var reversed = reversals.Select(r => new SalesCancellationRow(
            r.Kind, r.DocumentId, r.Number, r.Reason, r.At, Who(r.By), r.SaleId, r.ReversalNumber, r.DocAt, hide ? null : r.AmountMinor,
            r.CustomerId, r.CustomerName, r.SaleNumber));
        // Ties on At are ordered by Number with ordinal comparison, so "V10" sorts before "V9".
        return unified.Concat(reversed).OrderBy(r => r.At).ThenBy(r => r.Number, StringComparer.Ordinal).ToList();
    }

    /// <summary>La corbeille : ce qui est supprimé (donc neutralisé) mais pas encore purgé.</summary>
    public async Task<PagedData<CorbeilleView>> CorbeillesAsync(Scope scope, int page, int size, CancellationToken ct)
    {
        // The clock is read once, so the migration, the expiry ordering and every view share the
        // same instant.
        var now = clock.GetUtcNow();
        return await InTransactionAsync(scope, async tx =>
        {
            await tx.EnsureCorbeilleMigratedAsync(scope, now, ct);
            var entries = (await CorbeilleAllAsync(tx, ct)).Select(x => x.E).ToList();
            var users = await BoUsersAsync(tx, ct);
            // Les vivants d'abord, puis les plus récents.
            var ordered = entries.Select((x, i) => (x, i)).OrderByDescending(x => !CorbeilleRules.Expired(x.x, now))
                                 .ThenByDescending(x => x.x.DeletedAt).ThenByDescending(x => x.i).Select(x => x.x).ToList();
            // Pages are zero-based: page 2 with size 20 skips 40 entries. The total reported is
            // the count of the full ordered list.
            var slice = ordered.Skip(page * size).Take(size).ToArray();
            return new PagedData<CorbeilleView>(
                slice.Select(e => BuildCorbeille(e, now, scope, users)).ToArray(),
                page, size, ordered.Count);
        }, ct);
    }

    /// <summary>Compteurs de la corbeille : le total visible et ce qui n'est pas encore expiré.</summary>
    public async Task<CorbeilleSummary> CorbeilleSummaryAsync(Scope scope, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await tx.EnsureCorbeilleMigratedAsync(scope, now, ct);
        var entries = (await CorbeilleAllAsync(tx, ct)).Select(x => x.E).ToList();
        // Both counters use only the entries visible to this scope; the second counts the visible
        // entries that have not yet expired.
        var visible = entries.Where(x => CorbeilleRules.Visible(x, scope)).ToArray();
        return new CorbeilleSummary(visible.Length, visible.Count(x => !CorbeilleRules.Expired(x, now)));
    }
}
