/*
 * Builds one combined view of an article inside a single read unit of work. It gathers the
 * product, its model and variants, an options document, wholesale supplier data, serial settings,
 * lot tracking and links to paint documents. Each optional area is queried only when its readiness
 * check passes; otherwise it comes back as null, false or an empty list. Callers without
 * PurchaseCatalogEdit get variants with cost zeroed and packaging filtered for view, and supplier
 * entries with prices removed.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Unified article read: one read scope across sibling documents
    /// (product, model, trade doc, supplier links, serials, lots).</summary>
    public async Task<UnifiedArticleView> GetArticleAsync(Guid id, Scope scope, CancellationToken ct)
    {
        scope.Demand(Permission.ProductRead);
        await using var uow = await _dataStore.BeginReadAsync(scope, ct);
        var p = await uow.ProductAsync(id, false, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var ready = await uow.VariantsReadyAsync(ct);
        var model = ready ? await uow.ProductModelOfAsync(id, ct) : null;
        // Without a model, the article id itself is used as the model id for the options lookup
        // and the returned view.
        var modelId = model?.Id ?? id;
        var doc = await uow.TradeDocsReadyAsync(ct) ? await ArticleOptionsDoc(uow, modelId, false, ct) : null;
        var options = doc == null ? ArticleOptionRules.Empty : R<ArticleOptions>(doc.Data);
        var variants = new List<Product>();
        var suppliers = new List<WholesaleInfo>();
        // With no model the loop runs once, for the article itself. A missing variant product is
        // skipped, but its wholesale info is still read.
        foreach (var pid in model?.Variants.Select(v => v.ProductId) ?? [id])
        {
            var vp = await uow.ProductAsync(pid, false, ct);
            if (vp != null)
                variants.Add(scope.Can(Permission.PurchaseCatalogEdit)
                    ? vp
                    : vp with { CostMinor = 0, Packagings = PackagingRules.ForView(vp.Packagings, false) });
            var wh = await uow.WholesaleInfoAsync(pid, ct);
            if (wh != null)
                suppliers.Add(scope.Can(Permission.PurchaseCatalogEdit)
                    ? wh
                    : wh with
                    {
                        Suppliers = wh.Suppliers.Select(s => s with { PriceMinor = null }).ToArray()
                    });
        }
        var serials = await uow.SerialsReadyAsync(ct) ? await uow.SerialProductAsync(id, ct) : null;
        var lotsReady = await uow.LotsReadyAsync(ct);
        var lots = lotsReady && await uow.LotTrackedAsync(id, ct);
        var links = new List<UnifiedLink>();
        if (await uow.TradeDocsReadyAsync(ct))
        {
            var pt = await FindArticlePaint(uow, p, ct);
            if (pt != null) links.Add(new UnifiedLink("pt.product", pt.Id, pt.Version));
            // Excludes the requested article, so its paint link, added just above, is not listed
            // twice when the model's variants include it.
            foreach (var v in variants.Where(x => x.Id != id))
            {
                var vpt = await FindArticlePaint(uow, v, ct);
                if (vpt != null) links.Add(new UnifiedLink("pt.product", vpt.Id, vpt.Version));
            }
            // With no stored options document, options are derived from the features detected
            // above, with fixed default paint settings.
            if (doc == null)
            {
                var u = new List<string>();
                var o = new Dictionary<string, JsonElement>();
                if (model != null) u.Add("variants");
                if (p.Packagings?.Count > 0) u.Add("packaging");
                if (pt != null)
                {
                    var paint = R<PtProduct>(pt.Data);
                    u.Add("paint");
                    o["paint"] = J(new { brand = paint.Brand, family = "int", material = "mat",
                        rend = paint.Rend, chartMax = 2, coats = 2, strategyCap = 6, labels = "P, M, T" });
                }
                if (serials?.Enabled == true) { u.Add("serial"); o["serial"] = J(new { warranty = serials.WarrantyMonths, tracking = "serial" }); }
                // Shelf life comes from the requested article's own supplier entry, or 0 when it
                // has none.
                if (lots) { u.Add("lots"); o["lots"] = J(new { shelfLife = suppliers.FirstOrDefault(w => w.ProductId == id)?.ShelfLifeDays ?? 0 }); }
                options = new ArticleOptions(u, o);
            }
        }
        // Version is 0 when no options document was found.
        return new UnifiedArticleView(modelId, doc?.Version ?? 0, options, model == null ? null : await ModelViewAsync(uow, model, ct), variants, suppliers, serials, lots, links);
    }
}
