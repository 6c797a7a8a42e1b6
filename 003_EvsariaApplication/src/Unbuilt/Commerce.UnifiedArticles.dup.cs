// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of SaveCatalogueGrosAsync (.152 built: same (request, options, scope, tx) shape, Core SaveCatalogueProduct):275
    private async Task<CatalogueSaved> ApplyUnifiedProduct(
        IUnitOfWork tx, Scope scope, SaveCatalogueProduct request, ArticleOptions o, CancellationToken ct)
    {
        // Rebuilds the request with every field copied unchanged except the last argument. That
        // argument comes from the options' Out document, whose saleApprovalEnabled property must
        // exist and be a JSON boolean, otherwise GetProperty or GetBoolean throws before any rule
        // below runs.
        request = new SaveCatalogueProduct(request.Id, request.ExpectedVersion, request.Code, request.Name, request.Family, request.ProductType, request.Unit,
            request.TrackStock, request.OpeningStockMilli, request.ArabicName, request.Category, request.PriceMinor, request.TaxRegimeId,
            request.PricesIncludingTax, request.BarcodeEan13, request.BarcodeCode128, request.PurchaseCost, request.LastPurchasePriceMinor,
            request.CurrentInputUnitPriceMinor, request.CurrentStorageUnitPriceMinor, request.Supplier, request.StockThresholdMilli,
            request.ReorderQuantityMilli, request.StockAlertThreshold, request.Page, request.ImageDataUrl, request.Deleted,
            o.Out.GetProperty("saleApprovalEnabled").GetBoolean());
        // Only the exact, case-sensitive type "Paint" is refused (422); it is checked before any
        // store call.
        if (request.ProductType == "Paint") throw new RuleException("INVALID_ARTICLE", "Le type peinture est réservé à l’encadré peinture. / نوع الدهان محجوز للإطار الخاص بالدهان.", 422);
        // The store must report sale approval as ready, otherwise the save stops with 409 before
        // tax validation or any write.
        if (!await tx.SaleApprovalReadyAsync(ct))
            throw new RuleException("SALE_APPROVAL_NOT_INSTALLED", "Ce logiciel n’est pas compatible avec l’approbation des ventes.", 409);
        // The regimes passed to validation are an empty list when no regime id is given, else a
        // lookup of that single id.
        PartnerRules.ValidateVatTax(request.Name, request.ProductType, request.TaxRegimeId,
            await tx.TaxRegimesAsync(request.TaxRegimeId is null ? [] : [request.TaxRegimeId.Value], ct));
        // Saves through the shared catalogue path with no mode or cells, and passes the value of
        // Id() as the command id.
        return await ApplyCatalogue(tx, scope, new SaveCatalogue(request, null, null), Id(), ct);
    }

    // from second copy of the unified article save (built: SaveUnifiedProductAsync of .112, moved into Commerce.UnifiedArticles.cs; fits Core SaveUnifiedArticle/UnifiedArticleSaved):151
    private Task<UnifiedArticleSaved> SaveUnifiedArticleCoreAsync(Scope scope, Guid commandId, SaveUnifiedArticle request, CancellationToken ct) =>
        ExecuteAsync(scope, Permission.CatalogueWrite, commandId, "article.unified.saved", request, async tx =>
        {
            // The null check runs inside the ExecuteAsync callback, after the permission and
            // command id are handed over.
            if (request is null) throw new RuleException("INVALID_ARTICLE", "Article invalide.", 422);
            // Absent options fall back to a default ArticleOptions, so the option reads below have
            // an object to work on.
            var o = request.Options ?? new ArticleOptions();
            // The catalogue rows are written first. saved[0] is treated as the base product, and
            // every later write keys on saved[0].Id.
            var saved = await ApplyCatalogue(tx, scope, new SaveCatalogue(request.Product, request.Mode, request.Cells, request.Follow), commandId, ct);
            // Opening lots are applied only when given, and after the save so the saved ids exist.
            if (request.OpeningLots is not null)
                await ApplyOpeningLots(tx, scope, request, o, saved, ct);
            // Reads the product's current options document; its version drives the conflict check
            // and the next version.
            var cur = await ArticleOptionsDoc(tx, saved[0].Id, true, ct);
            // With no options document yet, an ExpectedVersion of 0 or 1 passes and 2 or more is a
            // conflict.
            if (cur is null && request.ExpectedVersion > 1) throw new RuleException("VERSION_CONFLICT", "Fiche modifiée par un autre utilisateur. / تم تغيير السجل من مستخدم آخر.", 409);
            // With a document at version 3, only ExpectedVersion 3 passes; 2 or 4 gives 409.
            if (cur is not null && cur.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Fiche modifiée par un autre utilisateur. / تم تغيير السجل من مستخدم آخر.", 409);
            // Takes the single latest tax history row; the code indexes [0], so the history must
            // not be empty.
            var latestTax = await tx.ProductTaxHistoryAsync(saved[0].Id, 1, ct);
            // workCenterId and outputDesignationId are read as numbers only when their text is
            // present, else null. decommissioned is true when no option is enabled, and the reader
            // further down treats such an article as not found.
            var data = JsonSerializer.SerializeToElement(new
            {
                article = new { tax = TaxRules.Id(latestTax[0].Id, latestTax[0].Rate, latestTax[0].UseDefaultRate, latestTax[0].RoundTotalOnly), scaleToProduction = false },
                paint = new { enabled = false },
                prod = new
                {
                    enabled = o.Enabled.Contains("prod"),
                    qtyMilli = ArticleOptionRules.Num(o, "prod", "qtyMilli"),
                    workCenterId = ArticleOptionRules.Text(o, "prod", "workCenterId") is not null ? ArticleOptionRules.Num(o, "prod", "workCenterId") : (decimal?)null,
                    outputDesignationId = ArticleOptionRules.Text(o, "prod", "outputDesignationId") is not null ? ArticleOptionRules.Num(o, "prod", "outputDesignationId") : (decimal?)null,
                    timeSeconds = ArticleOptionRules.Num(o, "prod", "timeSeconds")
                },
                decommissioned = o.Enabled.Count == 0
            });
            // An existing version 4 is saved as version 5 in Update mode expecting 4; no document
            // is saved as version 1 in Create mode expecting 0.
            await tx.SaveTradeDocAsync(
                new TradeDoc("article.options", saved[0].Id, cur is null ? 1 : cur.Version + 1, data, cur is null ? SaveMode.Create : SaveMode.Update, cur?.Version ?? 0), ct);
            // Cells are keyed by variant key with null mapped to "", compared ordinally; two rows
            // with the same key make ToDictionary throw.
            var cells = saved.ToDictionary(s => s.VariantKey ?? "", s => s, StringComparer.Ordinal);
            // Per-variant compositions are written only when both compos and prod are enabled.
            var comp = o.Enabled.Contains("compos") && o.Enabled.Contains("prod");
            if (o.Enabled.Contains("compos"))
            {
                // The header must exist with a WorkCenterId, a positive QtyMilli and a work center
                // found in the store, else 422.
                if (o.CompositionHeader is not { WorkCenterId: { } wc } ||
                    o.CompositionHeader.QtyMilli <= 0 ||
                    await tx.WorkCenterByIdAsync(wc, ct) is null)
                    throw new RuleException("INVALID_COMPOSITION_CONTEXT", "Contexte de composition incomplet. / سياق التركيب غير مكتمل.", 422);
                // Without a Model, the composition is written only if a base ("") cell exists,
                // with lines tied to that cell. With a Model, it is written with no lines, and
                // only when some variant key is non-empty.
                if (request.Model is null ? cells.ContainsKey("") : cells.Keys.Any(k => k.Length > 0))
                    await tx.ReplaceCompositionAsync(new ProductionComposition(saved[0].Id, o.CompositionHeader.QtyMilli, o.CompositionHeader.WorkCenterId, 0,
                        request.Model is null ? o.Composition.Select(l => new ProductionCompositionLine(cells[""].Id, l.MaterialId, l.QuantityMilli, l.Loss, l.IsBatched)).ToArray() : []), ct);
            }
            // Only variant cells (non-empty key) get their own composition and parameter document.
            foreach (var cell in cells.Where(c => c.Key.Length > 0))
            {
                // comp is true only when the compos branch above has already checked the header,
                // which is why it is dereferenced with !.
                if (comp) await tx.ReplaceCompositionAsync(new ProductionComposition(saved[0].Id, o.CompositionHeader!.QtyMilli, o.CompositionHeader.WorkCenterId, 0,
                    o.Composition.Select(l => new ProductionCompositionLine(cell.Value.Id, l.MaterialId, l.QuantityMilli, l.Loss, l.IsBatched)).ToArray()), ct);
                // The document id comes from Stable(base id, key) and its version is always 1. The
                // parameter map is keyed by MaterialId, so a material listed twice makes
                // ToDictionary throw.
                await tx.SaveTradeDocAsync(
                    new TradeDoc("article.variantOptions", Stable(saved[0].Id, cell.Key), 1,
                        JsonSerializer.SerializeToElement(new { productId = saved[0].Id, variantKey = cell.Key, parameters = new ProductionVariantParameters(saved[0].Id, cell.Key, o.Composition.ToDictionary(x => x.MaterialId, x => x.QuantityMilli), 0, [], o.CompositionHeader?.WorkCenterId, 0) })), ct);
            }
            // Returns the result together with the base id for ExecuteAsync; the version reported
            // equals the one written above.
            return (new UnifiedArticleSaved(saved, cur is null ? 1 : cur.Version + 1), saved[0].Id);
        }, ct);

    // from second copy of the unified article read (built: GetArticleAsync of .196, fits Core UnifiedArticleView):89
    public async Task<UnifiedArticleView> UnifiedArticleAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        // An empty id is refused before the permission check and before a transaction is opened.
        if (id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        scope.Demand(Permission.CatalogueRead);
        await using var tx = await _store.BeginAsync(ct);
        var p = await tx.ProductAsync(id, ct) ?? throw new RuleException("UNKNOWN_PRODUCT", "Article introuvable. / المادة غير موجودة.", 404);
        var opt = await ArticleOptionsDoc(tx, p.Id, false, ct);
        // A deleted product and one whose options say decommissioned both give the same 404. The
        // Object check keeps Bool from reading non-object data.
        if (p.Deleted || (opt?.Data.Type == JsonValueKind.Object && ArticleOptionRules.Bool(opt.Data, "decommissioned")))
            throw new RuleException("UNKNOWN_PRODUCT", "Article introuvable. / المادة غير موجودة.", 404);
        // A missing options document becomes an empty object, so the reads below get their
        // defaults.
        var d = opt?.Data ?? JsonSerializer.SerializeToElement(new { });
        var paint = await FindArticlePaint(tx, p, ct);
        // Without a paint link, a placeholder with empty texts and zeros supplies the brand and
        // yield shown in the view.
        var pr = paint is null ? new PtProduct("", "", "", 0, 0, 0, 0, false, null) : R<PtProduct>(paint.Data);
        var comp = await tx.CompositionAsync(p.Id, ct);
        // conversion is built only when prodEnabled is set. componentLots is true when a
        // composition exists and any listed key resolves through Var to a lot-tracked line.
        var conversion = ArticleOptionRules.Bool(d, "prodEnabled") ? new
        {
            qtyMilli = ArticleOptionRules.Number(d, "prodQtyMilli", 0),
            workCenterId = ArticleOptionRules.NullableGuid(d, "prodWorkCenterId"),
            timeSeconds = (int)ArticleOptionRules.Number(d, "prodTimeSeconds", 0),
            componentLots = comp is not null && ArticleOptionRules.StringArray(d, "composition")
                .Any(k => Var(comp.Lines, k)?.LotBatchTracked == true)
        } : null as object;
        var pricing = await EffectivePricingAsync(tx, ct);
        // The tax flag is true when the pricing mode is not "net" and PricesIncludingTax is not
        // true; null counts as not true. TrackStock null becomes false, and ApprovalStatus and the
        // currency are fixed values.
        return new UnifiedArticleView(p.Id, p.Code, p.Name, p.ArabicName, p.Family, p.Category, p.ProductType, p.Unit, p.PriceMinor,
            p.PricesIncludingTax, p.BarcodeEan13, p.BarcodeCode128, p.PurchaseCost, p.LastPurchasePriceMinor,
            p.CurrentInputUnitPriceMinor, p.CurrentStorageUnitPriceMinor, p.Supplier, p.StockThresholdMilli, p.ReorderQuantityMilli,
            p.StockAlertThreshold, p.Page, p.ImageDataUrl, p.TrackStock ?? false, p.OpeningStockMilli, p.StockMilli,
            p.OpeningStockEffective, p.TaxRegimeId, p.Deleted, p.Version,
            ArticleOptionRules.Out(d), paint is not null, pricing.Mode, pricing.Mode != "net" && p.PricesIncludingTax != true, conversion,
            paint is null ? null : new PaintLink(paint.Id, paint.Version, paint.Data), ApprovalStatus: "NotEligible",
            CurrencyCode: "DZD", CurrencyScale: 2, pr.Brand, pr.YieldSquareMetersPerLiter, p.ReputationRef);
    }
}
