// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of the production purchase preparation (built: wrapper over PrepareProductionPurchasesCoreAsync of .139); needs ProcurementLocks, ProductionPurchaseWorkflow, PrepareProductionPurchases.Date (exist nowhere):70
    /// <summary>Prepare uniquement les composants que le poste peut encore demander : stock net, commandes et devis sont relus sous verrou.</summary>
    public Task<ProductionPurchasesPrepared> PrepareProductionPurchasesAsync(Scope scope, Guid commandId, PrepareProductionPurchases request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ProcurementCreate, commandId, "production.purchases.prepared", request, async tx =>
        {
            // One lock per planning date: two preparations for the same day are serialised, so the
            // second rereads stock, orders and quotes already reserved by the first.
            await tx.LockAsync(ProcurementLocks.Production(request.Date), ct);
            var result = await ProductionPurchaseWorkflow.PrepareAsync(tx, scope, request, ct);
            _faults.Hit("after-production-purchases-prepared");
            // The second value is the entity id recorded with the command; with no order prepared
            // it is Guid.Empty.
            return (result, result.Orders.FirstOrDefault()?.Id ?? Guid.Empty);
        }, ct);

    // from second copy of the product sheet write (built: SaveProductSheetAsync(tx, request, scope, ct, check) of .151, Core ProductSheetRules; callers pass its (next, previous) check); needs ProductSheet.NeedsEmptyStock/Normalize, ProductBuilder, Scope.Permissions, IUnitOfWork.InsertProductAsync:108
    /// <summary>Vérifie d'abord l'état avant nature sous verrou, calcule ensuite l'état après l'état avant nature, puis écrit ou crée après l'état demandé. L'état avant nature reste authoritatif.</summary>
    private async Task<(Product Saved, Product? Previous)> ApplySheetAsync(IUnitOfWork tx, Scope scope, ProductSheet request, Action<Product?, Product>? check, CancellationToken ct)
    {
        if (request is null) throw new RuleException("INVALID_REQUEST", "Article requis. / المادة مطلوبة.", 422);
        // A new sheet cannot ask for an empty-stock check: with ExpectedVersion 0 there is no
        // existing article whose stock could be tested, so the request is refused before any lock
        // or read.
        if (request.NeedsEmptyStock && request.ExpectedVersion == 0) throw new RuleException("PRODUCT_CREATE_STOCK", "Un nouvel article démarre vide. Donnez-lui un code propre si vous voulez clore un intruder. / المادة الجديدة تبدأ فارغة. أعطها رمزاً نظيفاً لإنهاء الخلل.", 422);
        Product? current = null;
        // The nature lock and reread happen only for updates or empty-stock checks; a plain
        // creation (version 0) leaves current null and goes to InsertProductAsync.
        if (request.ExpectedVersion > 0 || request.NeedsEmptyStock)
        {
            await tx.LockAsync("product-nature:" + request.Id, ct);
            current = await tx.ProductAsync(request.Id, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        }
        var normalized = request.Normalize();
        // Blockers are read only after the lock, so the stock and references checked are the ones
        // in force when the write happens; current is non-null here whenever NeedsEmptyStock is
        // true, because creation with that flag was refused above.
        var blockers = ProductNatureRules.NeedsEmptyStock(current, normalized)
            ? await tx.ProductNatureBlockersAsync(current.Id, ct)
            : Array.Empty<string>();
        var next = ProductBuilder.From(normalized, scope.Permissions, current);
        check?.Invoke(current, next);
        // The update passes the version read under the lock, so a concurrent save that bumped the
        // version makes this write fail rather than overwrite it.
        var product = current is not null
            ? await tx.UpdateProductAsync(next, current.Version, ct)
            : await tx.InsertProductAsync(next, ct);
        return (product, current);
    }

    // from second copy of ProductionPlanningAsync (built: Commerce.Planning.cs, computed in 003; this one needs IUnitOfWork.ProductionPlanningAsync):51
    /// <summary>Charge demandee vs capacite par poste sur un horizon donné.</summary>
    public async Task<ProductionPlanningPage> ProductionPlanningAsync(Scope scope, ProductionPlanningQuery query, CancellationToken ct = default)
    {
        scope.Demand(Permission.ProductionRead);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        return await tx.ProductionPlanningAsync(query, ct);
    }
}
