using System.Security.Cryptography;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<(UnifiedArticleSaved Result, Guid Etag)> SaveUnifiedProductAsync(
        TenantScope scope, SaveUnifiedProduct request, CancellationToken ct)
    {
        if (request?.Product?.Sheet is null || request.Product.Info is null)
            throw new RuleException("INVALID_REQUEST", "Fiche article incomplète. / بطاقة المادة ناقصة.", 422);
        await RequireTradeDocsAsync(Tx, ct);
        var options = ArticleOptionRules.Validate(request.Options);
        var product = request.Product;
        var sheet = product.Sheet;
        var model = request.Model;
        var documentId = model?.Id ?? sheet.Id;
        if (documentId == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        // The lock covers the options read, the version check and the final save, so two saves of
        // the same article cannot both pass the version check.
        await Tx.LockAsync("article.options:" + documentId, ct);

        var currentOptionsDoc = await ArticleOptionsDoc(Tx, documentId, true, ct);
        // A missing options document counts as version 0, so the first save must send
        // OptionsVersion 0.
        if ((currentOptionsDoc?.Version ?? 0) != request.OptionsVersion)
            throw new RuleException("VERSION_CONFLICT",
                "Les options de cet article ont changé. Rechargez sa fiche. / تغيرت خيارات المادة. أعد تحميل بطاقتها.", 409);
        if (currentOptionsDoc is not null)
        {
            // Stored values are cloned and then overwritten key by key by the request, so keys the
            // request omits are kept.
            var merged = R<ArticleOptions>(currentOptionsDoc.Data).Values
                .ToDictionary(v => v.Key, v => v.Value.Clone());
            foreach (var value in options.Values) merged[value.Key] = value.Value;
            options = options with { Values = merged };
        }

        var savedIds = new List<CatalogueSaved>();
        if (model is null)
        {
            if (options.Enabled.Contains("variants"))
                throw new RuleException("INVALID_AXES", "Complétez les tailles et couleurs. / أكمل المقاسات والألوان.", 422);
            // A product that already belongs to a model must be saved through the model, otherwise
            // its variants would drift apart.
            if (await Tx.VariantsReadyAsync(ct) && await Tx.ProductModelOfAsync(sheet.Id, ct) is not null)
                throw new RuleException("MODEL_REQUIRED",
                    "Cet article possède des variantes. Rechargez sa fiche complète. / هذه المادة لها متغيرات. أعد تحميل بطاقتها الكاملة.", 409);
            // The previous sheet is read only when updating (ExpectedVersion above 0);
            // ApplyUnifiedLinks gets null for a new product.
            var currentSheet = sheet.ExpectedVersion <= 0 ? null
                : await Tx.ProductAsync(sheet.Id, cancellationToken: ct);
            var saved = await ApplyUnifiedProduct(Tx, scope, product, options, ct);
            savedIds.Add(saved);
            var savedProduct = await Tx.ProductAsync(saved.Id, cancellationToken: ct)
                ?? throw new InvalidOperationException();
            await ApplyUnifiedLinks(Tx, scope, request, options, currentSheet, savedProduct, ct);
        }
        else
        {
            RequireVariants(await Tx.VariantsReadyAsync(ct));
            var current = await Tx.ProductModelAsync(model.Id, true, ct);
            if ((current?.Version ?? 0) != model.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT",
                    "Le modèle a changé. Rechargez la fiche. / تغير الموديل. أعد تحميل البطاقة.", 409);
            // A standalone article with history cannot become a new model in place.
            if (current is null && sheet.ExpectedVersion > 0)
                throw new RuleException("NEW_MODEL_REQUIRED",
                    "Créez les déclinaisons avec « Dupliquer » pour conserver l’historique de cet article. / أنشئ التنويعات عبر «نسخ» للحفاظ على سجل هذه المادة.", 409);

            var axes = VariantRules.Axes(model.Axes);
            var combinations = VariantRules.Combinations(axes);
            // The cells must cover every combination exactly once: same count and same count of
            // distinct keys. For 3 sizes and 2 colours that is 6 cells with 6 distinct keys.
            if (model.Cells is null || model.Cells.Count != combinations.Count
                || model.Cells.Select(c => VariantRules.Key(c.Values)).Distinct().Count() != combinations.Count)
                throw new RuleException("INVALID_VARIANTS",
                    "La grille des variantes est incomplète. / جدول المتغيرات ناقص.", 422);
            // Every stored variant must still appear among the new combinations and the axis count
            // must match; adding values is allowed, dropping one is not.
            if (current is not null
                && (axes.Count != current.Axes.Count || current.Variants.Any(v =>
                    combinations.All(c => !v.Values.SequenceEqual(c.Values)))))
                throw new RuleException("VARIANT_REMOVAL",
                    "Conservez les variantes existantes : leur retrait se fait depuis la grille de stock. / احتفظ بالمتغيرات الموجودة: تزال من جدول المخزون.", 409);
            // Axis names and their order are fixed once saved, since stored variant values are
            // matched position by position.
            if (current is not null && !axes.Select(a => a.Name).SequenceEqual(current.Axes.Select(a => a.Name)))
                throw new RuleException("INVALID_AXES",
                    "Les noms et l’ordre des axes existants sont conservés. / تحفظ أسماء المحاور الموجودة وترتيبها.", 409);

            // An existing model keeps its reference, so variant references stay stable.
            var baseReference = current?.Reference ?? VariantRules.Prefix(sheet.Reference);
            var baseName = Rules.Text(sheet.Name, "Nom du modèle", 120);
            var variants = new List<ModelVariant>();
            for (var index = 0; index < combinations.Count; index++)
            {
                var values = combinations[index];
                var cell = model.Cells.SingleOrDefault(c => c.Values.SequenceEqual(values))
                    ?? throw new RuleException("INVALID_VARIANTS", "Combinaison manquante. / تنويعة ناقصة.", 422);
                var modelVariant = current?.Variants.SingleOrDefault(v => v.Values.SequenceEqual(values));
                // An existing combination must keep its product id; a new one must arrive with no
                // id and both versions at zero, so a client cannot bind a cell to another product.
                if (modelVariant is not null
                        ? cell.ProductId != modelVariant.ProductId
                        : cell.ProductId is not null || cell.ExpectedVersion != 0 || cell.InfoVersion != 0)
                    throw new RuleException("INVALID_VARIANTS",
                        "Identité de variante invalide. / هوية المتغير غير صالحة.", 422);
                // New variants get a fresh id; existing ones keep theirs.
                var variantId = modelVariant?.ProductId ?? Guid.NewGuid();
                var currentVariant = modelVariant is not null ? await Tx.ProductAsync(variantId, true, ct) : null;
                var fields = request.ChangedFields;
                // Barcodes always come per cell, never from the sheet; an existing variant keeps
                // its packaging barcodes (context "Conditionnement : ") unless "codes" changed, in
                // which case the sheet's non-barcode identifiers replace its own.
                var ids = (currentVariant is null || fields?.Contains("codes") == true
                        ? sheet.Identifiers.Where(x => x.Kind != "barcode")
                        : currentVariant.Identifiers.Where(x => x.Kind != "barcode" || x.Context.StartsWith("Conditionnement : ", StringComparison.Ordinal))).ToList();
                if (!string.IsNullOrWhiteSpace(cell.Barcode)) ids.Add(new Identifier("barcode", cell.Barcode.Trim(), ""));
                var currentClass = currentVariant?.Classification
                    ?? new ProductClassification(null, null, null, null);
                var baseClass = sheet.Classification;
                var classification = currentVariant is null ? baseClass : new ProductClassification(
                    fields.Is("family") ? baseClass.Family : currentClass.Family,
                    fields.Is("spec1") ? baseClass.Spec1 : currentClass.Spec1,
                    fields.Is("spec2") ? baseClass.Spec2 : currentClass.Spec2,
                    fields.Is("spec3") ? baseClass.Spec3 : currentClass.Spec3);
                // For an existing variant each field keeps the variant's own value unless its name
                // is in ChangedFields; a new variant takes everything from the sheet.
                var member = sheet with
                {
                    Id = variantId,
                    ExpectedVersion = cell.ExpectedVersion,
                    Reference = currentVariant?.Reference ?? VariantRules.VariantReference(baseReference, values, index),
                    Name = currentVariant is not null && (!fields.Is("name") || currentVariant.Name
                        != VariantRules.VariantName(current!.Name, values))
                        ? currentVariant.Name
                        : VariantRules.VariantName(baseName, values),
                    Identifiers = ids,
                    PriceMinor = cell.PriceMinor ?? sheet.PriceMinor,
                    CostMinor = currentVariant is not null && !fields.Is("cost") ? currentVariant.CostMinor : sheet.CostMinor,
                    Classification = classification,
                    Tariffs = currentVariant is null || fields.Is("tariffs") ? sheet.Tariffs : currentVariant.Tariffs ?? [],
                    Packagings = currentVariant is not null && !fields.Is("packs") ? currentVariant.Packagings : sheet.Packagings,
                    PriceBreaks = currentVariant?.PriceBreaks ?? sheet.PriceBreaks,
                    FiscalNature = currentVariant?.FiscalNature ?? sheet.FiscalNature,
                    TaxBps = currentVariant is not null && !fields.Is("tax") ? currentVariant.TaxBps : sheet.TaxBps,
                    TaxCode = currentVariant is not null && !fields.Is("tax") ? currentVariant.TaxCode : sheet.TaxCode,
                    TaxRef = currentVariant is not null && !fields.Is("tax") ? currentVariant.TaxRef : sheet.TaxRef,
                    Unit = currentVariant is not null ? null : current?.Unit ?? sheet.Unit,
                    TrackStock = currentVariant is not null ? null : true,
                    OpeningStockMilli = currentVariant is null ? cell.OpeningStockMilli : 0
                };
                // Opening stock applies only to new variants; existing stock is changed in Stocks.
                if (currentVariant is not null && cell.OpeningStockMilli != 0)
                    throw new RuleException("IMMUTABLE_FIELD",
                        "Le stock existant se modifie dans Stocks. / يعدل المخزون الموجود في المخزون.", 409);
                var currentWholesale = currentVariant is null ? null : await Tx.WholesaleInfoAsync(variantId, ct);
                // Landing, rounding, lead time, shelf life, weight and volume are always kept from
                // the stored wholesale details; only the listed fields follow the request.
                var wholesale = currentWholesale is null ? product.Info : new WholesaleInfoInput(
                    fields.Is("nameAr") ? product.Info.NameAr : currentWholesale.NameAr,
                    fields.Is("brand") ? product.Info.Brand : currentWholesale.Brand,
                    currentWholesale.LandingBps, currentWholesale.RoundingMinor,
                    fields.Is("location") ? product.Info.Location : currentWholesale.Location,
                    currentWholesale.LeadDays, currentWholesale.ShelfLifeDays,
                    fields.Is("suppliers") ? product.Info.Suppliers : currentWholesale.Suppliers,
                    currentWholesale.WeightGrams, currentWholesale.VolumeCm3);
                var saved = await ApplyUnifiedProduct(Tx, scope, new SaveCatalogueProduct(member,
                    wholesale, cell.InfoVersion, null), options, ct);
                savedIds.Add(saved);
                var savedProduct = await Tx.ProductAsync(variantId, cancellationToken: ct)
                    ?? throw new InvalidOperationException();
                await ApplyUnifiedLinks(Tx, scope, request, options, currentVariant, savedProduct, ct);
                variants.Add(new ModelVariant(values, variantId));
            }
            // The model version is one above the stored one (1 for a new model), and the stored
            // version is passed as the expected one for the save.
            var nextModel = new ProductModel(model.Id, baseReference, baseName,
                current?.Unit ?? sheet.Unit ?? "pièce", (current?.Version ?? 0) + 1, axes,
                variants, current?.CreatedAt ?? _clock.GetUtcNow());
            await Tx.SaveProductModelAsync(nextModel, current?.Version ?? 0, ct);
        }
        if (request.OpeningLots is not null)
            await ApplyOpeningLots(Tx, scope, request, options, savedIds, ct);
        _faults.Hit("after-unified-opening-lots");
        _faults.Hit("after-unified-children");
        // Options are saved last with OptionsVersion + 1, after every product and lot, so the
        // version only advances once the whole sheet is written.
        var nextOptions = new TdItem(documentId, request.OptionsVersion + 1, J(options));
        await Tx.SaveTradeDocAsync("article.options", documentId, nextOptions.Version,
            System.Text.Json.JsonSerializer.Serialize(nextOptions, Wire.Json), request.OptionsVersion, ct);
        _faults.Hit("after-unified-options");
        // savedIds is never empty here: the single path adds one entry and a model has at least
        // one combination.
        var first = savedIds[0];
        return (new UnifiedArticleSaved(first.Id, first.Version, nextOptions.Version, model?.Id,
            savedIds.Select(x => x.Id).ToArray()), documentId);
    }
}
