/*
 * Product-sheet and production helpers of the Commerce partial class: guards that refuse deleting
 * a nomenclature or work centre still in use, shaping of a work-centre document, a prefix test on
 * action names, and product read and write operations. Write operations run through ExecuteAsync
 * with a permission, a command id, an event name and the request. Inside that call they lock or
 * reread the product and update it against the version they read. Read operations demand Sell,
 * open a read transaction and assemble lots, serials, display details or packaging hints for sale
 * lines.
 */
using Evsaria.Core;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evsaria.Application;

/// <summary>Operations du passage de commande : vendeur, produit, suspens, ligne, recapitulatif.</summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Refuses to delete a nomenclature that an active production order references; otherwise
    /// archives the production recipe of the article named in its "art" field.
    /// </summary>
    private async Task ProdBomDelete(IUnitOfWork tx, TdItem item)
    {
        foreach (var o in await DocsAsync<TdItem>(tx, "prod.of", default))
        {
            // The link is matched by comparing the string form of the item id. Only the statuses
            // planifie, lance, encours and termine block, so an order with any other status or no
            // status does not stop the delete.
            if (Jr.Get(o.Data, "bom")?.GetString() == item.Id.ToString() && Jr.Get(o.Data, "status")?.GetString() is "planifie" or "lance" or "encours" or "termine") throw new RuleException("BOM_USED", "Des OF en cours utilisent cette nomenclature. / أوامر تصنيع جارية تستعمل هذه التركيبة.", 409);
        }
        // Recipe archiving is skipped when "art" is missing or does not parse as a Guid.
        if (Jr.Get(item.Data, "art")?.GetString() is { } tex && Guid.TryParse(tex, out var art))
        {
            var prs = await tx.ProductionRecipesAsync(default);
            // Only the first recipe whose ProductId matches the article is considered.
            var r = prs.FirstOrDefault(b => b.ProductId == art);
            // A recipe that is already archived is left as is. Otherwise it is locked, then
            // updated with its read version as the expected version and a version one higher, e.g.
            // version 3 is written as 4.
            if (r is not null && !r.Archived) { await tx.LockAsync("production-recipe:" + r.Id, default); await tx.UpdateProductionRecipeAsync(r with { Archived = true, Version = r.Version + 1 }, r.Version, default); }
        }
    }

    /// <summary>
    /// Builds the stored work-centre JSON from input e. The name is required and capped at 80
    /// characters, the Arabic name is optional, and the hours per day must lie between 0.5 and 24.
    /// </summary>
    private async Task<JsonElement> ProdPoste(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope)
    {
        Jr.Obj(e, "Poste");
        var o = new JsonObject { ["id"] = id.ToString(), ["name"] = Jr.Str(e, "name", "Poste", 80, true), ["ar"] = Jr.Str(e, "ar", "Nom arabe", 80, false), ["hours"] = Jr.Num(e, "hours", "Heures par jour", .5m, 24, true) };
        // Only ProductionManage may set the hourly cost, between 0 and 1,000,000. Any other caller
        // keeps the cost stored on document id, or 0 when no document, no cost or no decimal value
        // is found. For example, a stored cost of 1200 survives whatever cost the input carries.
        if (scope.Can(Permission.ProductionManage)) o["cost"] = Jr.Num(e, "cost", "Coût horaire", 0, 1000000, true);
        else o["cost"] = (await DocAsync<TdItem>(tx, "prod.postes", id, false, default)) is { } doc && Jr.Get(doc.Data, "cost") is { } prior && prior.TryGetDecimal(out var priorCost) ? priorCost : 0m;
        return JsonSerializer.SerializeToElement(o);
    }

    /// <summary>
    /// Blocks deleting a work centre while any routing operation in a prod.bom document has a "wc"
    /// equal to its id; routings whose "ops" is not an array are ignored.
    /// </summary>
    private async Task ProdPosteDelete(IUnitOfWork tx, TdItem item)
    {
        foreach (var b in await DocsAsync<TdItem>(tx, "prod.bom", default))
            if (Jr.Get(b.Data, "ops") is { ValueKind: JsonValueKind.Array } ops && ops.EnumerateArray().Any(p => Jr.Get(p, "wc")?.GetString() == item.Id.ToString())) throw new RuleException("POSTE_USED", "Ce poste est utilisé dans une gamme. / مركز العمل هذا مستعمل في مسار تصنيع.", 409);
    }


    /// <summary>
    /// Ordinal, case-sensitive prefix test on the action name. "purchase" has no trailing dot, so
    /// both "purchase.x" and "purchases" match, while only the two exact batch names match among
    /// td.batch actions.
    /// </summary>
    private static bool SerialiseProductionPurchases(string action)
        => action.StartsWith("production.", StringComparison.Ordinal) || action.StartsWith("purchase", StringComparison.Ordinal)
            || action.StartsWith("reorder.", StringComparison.Ordinal) || action.StartsWith("td.prod.", StringComparison.Ordinal)
            || action.StartsWith("td.delete.prod.", StringComparison.Ordinal) || action is "td.batch" or "td.batch.import";
    /// <summary>
    /// Builds a new 409 conflict error on each call, with a French and Arabic message.
    /// </summary>
    private static RuleException ProductionNeedsChanged() => new("PRODUCTION_NEEDS_CHANGED", "Les besoins ont changé ou sont déjà couverts par un autre poste. Actualisez les besoins avant de préparer les achats. / تغيرت الاحتياجات أو غطاها جهاز آخر. حدّث الاحتياجات قبل تحضير المشتريات.", 409);


    /// <summary>Change la nature d'un article sous verrou : stock net et composants référencés sont relus après verrou.</summary>
    public Task<EntityResult> ChangeProductNatureAsync(Scope scope, Guid commandId, ChangeProductNature request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.ProductNatureEdit, commandId, "product.nature.changed", request, async tx =>
    {
        // The per-product lock is taken before the product is read, so the stock check and
        // blockers reflect the state after the lock.
        await tx.LockAsync("product-nature:" + request.Id, ct);
        var previous = await tx.ProductAsync(request.Id, true, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable dans cette entreprise. / المادة غير موجودة في هذه المؤسسة.", 404);
        // Blockers are queried only when the rules say this change requires empty stock; otherwise
        // Apply receives an empty list.
        var blockers = ProductNatureRules.NeedsEmptyStock(previous, request)
            ? await tx.ProductNatureBlockersAsync(previous.Id, ct)
            : Array.Empty<string>();
        var next = ProductNatureRules.Apply(previous, request, blockers);
        // The version read after the lock is passed as the expected version.
        await tx.UpdateProductAsync(next, previous.Version, ct);
        return (new EntityResult(next.Id, next.Version), next.Id);
    }, ct);

    /// <summary>Lit la photo seule en lecture seule : la liste reste légère et RLS garde l'entreprise active.</summary>
    public async Task<ProductPhoto> ReadProductPhotoAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        // Two distinct 404 codes separate an unknown article from an article without a photo.
        scope.Demand(Permission.Sell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var product = await tx.ProductAsync(id, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        return product.Photo ?? throw new RuleException("PHOTO_NOT_FOUND", "Cet article n’a pas de photo. / هذه المادة ليس لها صورة.", 404);
    }

    /// <summary>Produit : création ou modification avec contrôle de version.</summary>
    public Task<EntityResult> SaveProductSheetAsync(Scope scope, Guid commandId, ProductSheet request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ProductEdit, commandId, request?.ExpectedVersion == 0 ? "product.created" : "product.sheet.saved", request, async tx =>
        {
            // The event name is product.created only when ExpectedVersion is 0; a null request
            // yields product.sheet.saved. The second value returned by ApplySheetAsync is
            // discarded.
            var (product, _) = await ApplySheetAsync(tx, scope, request, null, ct);
            return (new EntityResult(product.Id, product.Version), product.Id);
        }, ct);


    /// <summary>Numeros de lots d'un devis/commande + ses livraisons.</summary>
    public async Task<IReadOnlyList<LineLot>> LineLotsAsync(Scope scope, Sale sale, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Lots are gathered for the sale itself plus its linked delivery when there is one.
        var ids = new List<Guid> { sale.Id };
        if (sale.CustomerDeliveryId is { } d) ids.Add(d);
        // Only a sale linked to neither an order nor a delivery adds the deliveries listed in its
        // recap. For example, a quote whose recap lists two deliveries queries three ids.
        if (sale.CustomerOrderId is null && sale.CustomerDeliveryId is null)
        {
            var re = await tx.RecapAsync(sale.Id, ct);
            if (re is not null && re.Deliveries is { Count: > 0 }) ids.AddRange(re.Deliveries.Select(x => x.DeliveryId));
        }
        return await tx.LineLotsAsync(ids, ct);
    }

    /// <summary>IMEI des lignes d'une vente. Un bon en sortie instantanée réutilise les IMEI de son bon enregistré.</summary>
    public async Task<IReadOnlyList<LineSerial>> LineSerialsAsync(Scope scope, Sale sale, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The delivery's serials are reused only if serials are taken at checkout, the delivery
        // exists and has serials, and it belongs to the same order and customer. Any failed check
        // falls back to the sale's own serials.
        if (sale.SerialsAtCheckout
            && sale.CustomerDeliveryId is { } did
            && await tx.CustomerDeliveryAsync(did, ct) is { } delivery
            && HasDeliverySerials(delivery)
            && delivery.OrderId == sale.CustomerOrderId
            && delivery.CustomerId == sale.CustomerId)
            return delivery.Serials.Select(x => new LineSerial(x.ProductId, x.Serial, x.Serial2)).ToArray();
        return await tx.LineSerialsAsync(sale.Id, ct);
    }

    /// <summary>Numeros de lots d'une source (bon/commande) : ceux que son recapitulatif a affecte.</summary>
    public async Task<IReadOnlyList<LineLot>> LineLotsBySourceAsync(Scope scope, Guid sourceId, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Queries only the source id, with no recap or delivery expansion.
        return await tx.LineLotsAsync([sourceId], ct);
    }

    /// <summary>Détail de présentation (gramme portable, modèle/variante, nom arabe) par produit du devis/commande.</summary>
    public async Task<IReadOnlyList<LineDetail>> LineDetailsAsync(Scope scope, IEnumerable<Guid> productIds, bool weight, bool variant, CancellationToken ct = default, bool arabic = false)
    {
        scope.Demand(Permission.Sell);
        // Duplicate ids are removed. No transaction is opened when there are no ids or no detail
        // is requested.
        var ids = productIds.Distinct().ToArray();
        if (ids.Length == 0 || (!weight && !variant && !arabic)) return Array.Empty<LineDetail>();
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Wholesale infos are keyed by product; when both weight and arabic are set they are
        // fetched twice.
        var infos = weight ? (await tx.WholesaleInfosAsync(ids, ct)).ToDictionary(i => i.ProductId) : new Dictionary<Guid, WholesaleInfo>();
        // Variant lookups happen only if requested and VariantsReadyAsync reports true.
        var ready = variant && await tx.VariantsReadyAsync(ct);
        var list = new List<LineDetail>();
        // Blank Arabic names are dropped and the rest are trimmed.
        var ar = arabic ? (await tx.WholesaleInfosAsync(ids, ct)).Where(x => !string.IsNullOrWhiteSpace(x.NameAr)).ToDictionary(x => x.ProductId, x => x.NameAr!.Trim())
            : new Dictionary<Guid, string>();
        foreach (var id in ids)
        {
            var grams = infos.TryGetValue(id, out var i) ? i.WeightGrams : null;
            string? model = null; IReadOnlyList<string>? axes = null; IReadOnlyList<string>? values = null;
            // Model data is filled only when the product's model lists a variant for this exact
            // product.
            if (ready && await tx.ProductModelOfAsync(id, ct) is { } m && m.Variants.FirstOrDefault(v => v.ProductId == id) is { } v)
            { model = m.Name; axes = m.Axes.Select(a => a.Name).ToArray(); values = v.Values; }
            string? arName = ar.TryGetValue(id, out var an) ? an : null;
            // Products with no weight, model or Arabic name are omitted, so the result can be
            // shorter than the ids.
            if (grams is not null || model is not null || arName is not null) list.Add(new LineDetail(id, grams, model, axes, values, arName));
        }
        return list;
    }

    /// <summary>Conditionnements des produits d'un devis/commande (conversion d'unité à l'écran).</summary>
    public async Task<IReadOnlyList<PackHint>> PackHintsAsync(Scope scope, IEnumerable<Guid> productIds, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var list = new List<PackHint>();
        foreach (var id in productIds.Distinct())
            if (await tx.ProductAsync(id, false, ct) is { Packagings: { Count: > 0 } packs })
                list.Add(new PackHint(id, packs.Select(x => x with { CostMinor = null, PriceMinor = null, Barcode = null }).ToArray()));
        return list;
    }

    /// <summary>Tarifs dédiés d'une fiche article : modification sans CMP ; le gramme forain reste un droit facturation/vente distinct.</summary>
    public Task<EntityResult> EditProductTariffsAsync(Scope scope, Guid commandId, EditProductTariffs request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.ProductEdit, commandId, "product.tariffs.updated", request, async tx =>
    {
        // A null request is rejected with 422 inside the command.
        if (request is null) throw new RuleException("INVALID_REQUEST", "Article requis. / المادة مطلوبة.", 422);
        var current = await tx.ProductAsync(request.Id, true, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var updated = ProductTariffRules.Apply(current, request);
        await tx.UpdateProductAsync(updated, current.Version, ct);
        // Hits the fault point named after-product-tariffs once the update has been issued, before
        // the result is returned.
        _faults.Hit("after-product-tariffs");
        return (new EntityResult(updated.Id, updated.Version), updated.Id);
    }, ct);
}
