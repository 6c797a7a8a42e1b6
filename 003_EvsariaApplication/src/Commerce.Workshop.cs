/*
 * Serves the workshop side of Commerce: each entry point first checks through RequireWorkshop that
 * the workshop module is installed on this base. Reads (recipes with their routing, the order
 * board, a single order) demand Read permission and open a read transaction. Writes (saving a
 * routing, planning an order) run inside ExecuteAsync under a command id and the
 * InventoryViewCatalog permission, and return the saved value with its key. WorkshopRules builds
 * routings, plans, status lists and shortages, while this code loads data, takes locks and
 * persists results.
 */
namespace Evsaria.Application;

using Core;

/// <summary>
/// Atelier de production : gammes (opérations par nomenclature), ordres de fabrication (une
/// nomenclature = plusieurs ordres), planification des ruptures, déroulé par les
/// prestations de fabrication, temps réel multi-prestataires, réception rattachée. Tout est
/// optionnel : nomenclature seule (sans gamme), prestation derrière vitre (sans ordre,
/// désignation obligatoire, main-d’œuvre cocrânée). Invariants : No Stock / No Payment /
/// No Vault ; le module fabrication reste responsable du mouvement de stock (délégation),
/// le module atelier ne fait qu’observer ses confirmations.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Each workshop method calls this with the store's readiness flag, so a base without the
    /// module fails early with a 409 and bilingual setup instructions instead of failing later in
    /// storage.
    /// </summary>
    private static void RequireWorkshop(bool ready)
    {
        if (!ready)
        {
            throw new RuleException("WORKSHOP_NOT_INSTALLED",
                "Module atelier non installé sur cette base : lancer le serveur une fois avec " +
                "--init-workshop après sauvegarde. / وحدة الورشة غير مثبتة في هذه القاعدة: شغّل " +
                "الخادم مرة واحدة مع --init-workshop بعد النسخ الاحتياطي.", 409);
        }
    }

    /// <summary>Nomenclatures avec leur gamme éventuelle (lecture).</summary>
    public async Task<IReadOnlyList<WorkshopRecipeView>> WorkshopRecipesAsync(Scope scope,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        RequireWorkshop(await tx.WorkshopReadyAsync(ct));
        // Routings are keyed by recipe id, so a recipe without a routing gets null from
        // GetValueOrDefault below.
        var routings = (await tx.WorkshopRoutingsAsync(ct)).ToDictionary(r => r.RecipeId);
        var recipes = await tx.ProductionRecipesAsync(ct);
        // Archived recipes are dropped, and the rest are sorted by product name, ignoring case
        // under the current culture.
        return recipes.Where(r => !r.Archived)
            .OrderBy(r => r.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .Select(r => new WorkshopRecipeView(r, routings.GetValueOrDefault(r.Id))).ToArray();
    }

    /// <summary>Crée/remplace la gamme d’une nomenclature (idempotente, concurrence optimiste).</summary>
    public Task<WorkshopRouting> SaveWorkshopRoutingAsync(Scope scope, Guid commandId,
        SaveWorkshopRouting request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.InventoryViewCatalog, commandId, "workshop.routing.saved", request,
        async tx =>
    {
        RequireWorkshop(await tx.WorkshopReadyAsync(ct));
        if (request is null) throw new RuleException("INVALID_REQUEST", "Gamme requise. / مسار التصنيع مطلوب.", 422);
        // The per-recipe lock serialises concurrent saves of the same routing, so the version read
        // and compared below cannot change before the save.
        await tx.LockAsync("workshop-routing:" + request.RecipeId, ct);
        _ = await tx.ProductionRecipeAsync(request.RecipeId, false, ct)
            ?? throw new RuleException("RECIPE_NOT_FOUND", "Nomenclature introuvable. / التركيبة غير موجودة.", 404);
        // A recipe with no routing yet counts as version 0, so a first save must send
        // ExpectedVersion 0. For example, if version 3 is stored and the request sends 2, the call
        // fails with VERSION_CONFLICT 409.
        var current = (await tx.WorkshopRoutingAsync(request.RecipeId, ct))?.Version ?? 0;
        if (current != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT",
                "La gamme a changé entre-temps. Rechargez-la. / تغير مسار التصنيع في الأثناء. أعد تحميله.", 409);
        // The new routing is stamped ExpectedVersion + 1 and saved against the expected version,
        // which keeps the version count rising by one per save.
        var next = WorkshopRules.Routing(request, request.ExpectedVersion + 1, _timeProvider.GetUtcNow());
        await tx.SaveWorkshopRoutingAsync(next, request.ExpectedVersion, ct);
        return (next, next.RecipeId);
    }, ct);

    /// <summary>Tableau ordres de fabrication : filtrables, temps réel, ruptures.</summary>
    public async Task<WorkshopBoard> WorkOrdersAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        RequireWorkshop(await tx.WorkshopReadyAsync(ct));
        var now = _timeProvider.GetUtcNow();
        // Fenêtre bornée aux soixante derniers jours.
        var items = await tx.WorkOrdersAsync(now.AddDays(-60), ct);
        // Balances are fetched only for materials of open orders, one call per product. For
        // example, two open orders sharing a material cause a single StockBalanceAsync call.
        var stock = new Dictionary<Guid, long>();
        foreach (var product in items.Where(o => WorkshopRules.Open(o.Status))
            .SelectMany(o => o.Materials).Select(m => m.ProductId).Distinct())
            stock[product] = (await tx.StockBalanceAsync(product, ct)).QuantityMilli;
        // Counts orders for each status listed in WorkshopRules.Statuses, keeping zero counts; a
        // status not in that list is never counted.
        var summary = WorkshopRules.Statuses.ToDictionary(s => s.Item1,
            s => items.Count(i => i.Status == s.Item1));
        // The third value counts open orders whose due date falls before today's date from
        // PromotionRules.Today; an order with no due date never counts as late.
        return new WorkshopBoard(items, summary,
            items.Count(i => WorkshopRules.Open(i.Status) && i.DueDate is { } due
                && due < PromotionRules.Today(now)),
            WorkshopRules.Shortages(items, stock));
    }

    /// <summary>Un ordre de fabrication à jour (temps réel).</summary>
    public async Task<WorkOrder> WorkOrderAsync(Scope scope, Guid id,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        RequireWorkshop(await tx.WorkshopReadyAsync(ct));
        return await tx.WorkOrderAsync(id, false, ct)
            ?? throw new RuleException("WORK_ORDER_NOT_FOUND",
                "Ordre de fabrication introuvable. / أمر التصنيع غير موجود.", 404);
    }

    /// <summary>Planifie un ordre de fabrication (statut Prévu ; éclatement enrichi par la gamme).</summary>
    public Task<WorkOrder> PlanWorkOrderAsync(Scope scope, Guid commandId,
        PlanWorkOrder request, CancellationToken ct = default) => ExecuteAsync(scope,
        Permission.InventoryViewCatalog, commandId, "workshop.order.planned", request,
        async tx =>
    {
        RequireWorkshop(await tx.WorkshopReadyAsync(ct));
        if (request is null) throw new RuleException("INVALID_REQUEST", "Ordre requis. / الأمر مطلوب.", 422);
        var recipe = await tx.ProductionRecipeAsync(request.RecipeId, false, ct)
            ?? throw new RuleException("RECIPE_NOT_FOUND",
                "Nomenclature introuvable. / التركيبة غير موجودة.", 404);
        var products = new Dictionary<Guid, Product>();
        // Loads the components and the finished product, each only once and in sorted id order. If
        // any of them is missing, planning stops with ARTICLE_NOT_FOUND 404.
        foreach (var id in recipe.Components.Select(c => c.ProductId).Append(recipe.ProductId).Distinct().Order())
            products[id] = await tx.ProductAsync(id, false, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND",
                    "Un article de la nomenclature est introuvable. / إحدى مواد التركيبة غير موجودة.", 404);
        var at = _timeProvider.GetUtcNow();
        var local = PromotionRules.Today(at);
        // The candidate number uses the local year and this year's order count plus one, padded to
        // six digits. For example, with 41 orders already this year the candidate is
        // OF-<year>-000042.
        var number = await NumberAsync(tx, "OF", at,
            async () => $"OF-{local.Year}-{await tx.WorkOrderCountAsync(local.Year, ct) + 1:000000}", ct);
        // The routing passed here may be null, so an order can be planned from the recipe alone.
        var next = WorkshopRules.Plan(request, recipe, await tx.WorkshopRoutingAsync(recipe.Id, ct),
            products, number, at, await WhoAsync(tx, scope, ct));
        await tx.AddWorkOrderAsync(next, ct);
        return (next, next.Id);
    }, ct);
}
