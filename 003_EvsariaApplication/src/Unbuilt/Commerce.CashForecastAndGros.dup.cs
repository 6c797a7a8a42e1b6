// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.CashForecastAndGros.cs (a second SaveCatalogueProduct apply on another product model; built copy: SaveCatalogueProductAsync in Commerce.GrosProductSheet.cs):425
    private async Task<CatalogueSaved> ApplyCatalogueGrosAsync(IUnitOfWork tx, Scope scope,
        SaveCatalogueProduct request, CancellationToken ct)
    {
        // A null request and a null sheet both fail with INVALID_REQUEST. The gros catalogue check
        // runs between them, so a missing sheet is only reported once RequireCatalogueGrosAsync
        // has passed.
        if (request == null)
        {
            throw new RuleException("INVALID_REQUEST", "Requête invalide ou vide. / طلب غير صالح أو فارغ.");
        }
        await RequireCatalogueGrosAsync(tx, ct);
        var sheet = request.Sheet ?? throw new RuleException("INVALID_REQUEST", "Requête invalide ou vide. / طلب غير صالح أو فارغ.");

        // ExpectedVersion 0 marks a new product: this branch creates it and returns. Any other
        // value edits the existing product at that version.
        if (sheet.ExpectedVersion == 0)
        {
            // Without stored catalogue settings the CatalogueGrosRules defaults apply. The sheet's
            // unit is canonicalised against the settings' unit before the change is built.
            var settings = await tx.CatalogueSettingsAsync(ct) ?? CatalogueGrosRules.Defaults;
            var unit = UnitRules.Canonical(sheet.Unit, settings.Unit);
            var catalog = new ProductCatalogChange(sheet.LinkedSupplierId, sheet.Description, sheet.Dimensions,
                sheet.OuterBoxQuantity, sheet.InnerBoxQuantity, sheet.Material, sheet.Colour, sheet.Language,
                unit, sheet.Reference, sheet.SellCode, sheet.BoxBarcode, sheet.BoxQuantity,
                sheet.Purchase, sheet.Sale, sheet.OuterBoxBarcode, sheet.OuterBoxWidthCm,
                sheet.OuterBoxDepthCm, sheet.OuterBoxHeightCm, sheet.OuterBoxWeightGrams,
                sheet.InnerBoxBarcode, sheet.InnerBoxWidthCm, sheet.InnerBoxDepthCm,
                sheet.InnerBoxHeightCm, sheet.InnerBoxWeightGrams);
            CatalogueGrosRules.Plan(catalog, settings.RequireUnit, unit);
            // A null, zero or negative InitialStockMilli leaves quantity at 0, since a null
            // compares false with > 0.
            var quantity = sheet.InitialStockMilli > 0
                ? CatalogueGrosRules.StockMilli(sheet.InitialStockMilli, unit)
                : 0L;
            // The label is stored in Unicode composed form (NFC) with surrounding whitespace
            // trimmed. So an "é" typed as e plus a combining accent and one typed as a single
            // character give the same label.
            var product = await tx.CreateProductAsync(new ProductDraft(
                sheet.FamilyId, unit, string.Empty, false,
                sheet.Label.Normalize(NormalizationForm.FormC).Trim(), sheet.Price, sheet.TaxBps,
                sheet.IsStockable), ct);
            // The catalogue sheet of the freshly created product is written at version 0.
            await tx.UpdateProductSheetAsync(product.Id, catalog, 0, ct);
            // deal is the purchase price times the quantity in milli-units, divided by 1000 and
            // cast to short. For example, a price of 250 and 3000 milli (3 units) gives 250 × 3000
            // / 1000 = 750. With no opening stock it is 0.
            var deal = quantity > 0L ? (short)(long.Parse($"{sheet.Purchase.Price}") * quantity / 1000L) : (short)0;
            // The attribute deltas start from the catalogue fields of the change, and a sheet tier
            // appends one more delta carrying its label.
            var tiers = CatalogueAttributeRules.CatalogueFields(catalog);
            if (sheet.Tier != null)
            {
                tiers.Add(new AttributeDelta(catalog.Fields[0].Field, sheet.Tier.Label));
            }
            await tx.UpdateCatalogueAttributesAsync(product.Id, tiers, ct);
            // The linked supplier takes precedence over the purchase's supplier. The purchase
            // contract is only looked up when one of them is set; otherwise contract stays null.
            var supplier = sheet.LinkedSupplierId ?? sheet.Purchase.SupplierId;
            var contract = supplier != null ? await tx.PurchaseContractAsync(supplier.Value, product.Id, ct) : null;
            // Opening stock is received with the computed quantity and deal amount before the
            // optional reorder rule is saved.
            await ReceiveOpeningStockAsync(tx, scope, product, sheet, supplier, contract, quantity, deal, ct);
            if (request.Reorder is { } provisioning)
            {
                await SaveCatalogueReorderAsync(tx, scope, product, provisioning, ct);
            }
            // The creation is audited with the created product's own values. The result carries
            // the new version, no received text and false for restoreReceived.
            await tx.AuditAsync("product.created", new
            {
                product = product.Id, label = product.Label, unit = product.Unit, active = product.Active,
            }, ct);
            return new CatalogueSaved("product.created", product.Id, product.Version, scope.UserId, default, false);
        }

        // Edit path: the product must exist, or the save fails with a 404 ARTICLE_INTROUVABLE
        // before anything is read or written.
        var current = await tx.ProductAsync(sheet.ProductId, false, ct)
            ?? throw new RuleException("ARTICLE_INTROUVABLE", "Article introuvable. / المادة غير موجودة.", 404);
        // Optimistic concurrency: the sheet must carry the version the screen read. Any other
        // version throws StaleDataException before any write.
        if (sheet.ExpectedVersion != current.Version)
        {
            throw new StaleDataException();
        }
        // Unlike the creation path, the edit change keeps sheet.Unit as sent, without
        // UnitRules.Canonical.
        var catalogueChange = new ProductCatalogChange(sheet.LinkedSupplierId, sheet.Description, sheet.Dimensions,
            sheet.OuterBoxQuantity, sheet.InnerBoxQuantity, sheet.Material, sheet.Colour, sheet.Language,
            sheet.Unit, sheet.Reference, sheet.SellCode, sheet.BoxBarcode, sheet.BoxQuantity,
            sheet.Purchase, sheet.Sale, sheet.OuterBoxBarcode, sheet.OuterBoxWidthCm,
            sheet.OuterBoxDepthCm, sheet.OuterBoxHeightCm, sheet.OuterBoxWeightGrams,
            sheet.InnerBoxBarcode, sheet.InnerBoxWidthCm, sheet.InnerBoxDepthCm,
            sheet.InnerBoxHeightCm, sheet.InnerBoxWeightGrams);
        // legacyProvisioning is true when the stored sheet has a usable default purchase or
        // default sale. previous?. passes null for both when there is no stored sheet.
        var previous = await tx.ProductCatalogueSheetAsync(sheet.ProductId, ct);
        var legacyProvisioning = ProductCatalogRules.Usable(previous?.DefaultPurchase)
            || ProductCatalogRules.Usable(previous?.DefaultSale);
        var previousTier = await tx.CatalogueAttributeAsync(sheet.ProductId, ct);
        // The save is a no-op only if every part matches: catalogue fields, tier, no reorder rule,
        // the NFC-trimmed label, the exact unit, and no legacy provisioning. In that case nothing
        // is written and the current version is returned.
        if (ProductCatalogRules.Equivalent(catalogueChange, previous, sheet.Unit)
            && TierEqual(sheet.Tier, previousTier)
            && request.Reorder == null
            && String.Equals(sheet.Label.Normalize(NormalizationForm.FormC).Trim(), current.Label, StringComparison.Ordinal)
            && String.Equals(current.Unit, sheet.Unit, StringComparison.Ordinal)
            && !legacyProvisioning)
        {
            return new CatalogueSaved("product.catalogue.no-change", sheet.ProductId, current.Version,
                scope.UserId, default, false);
        }

        // productChanged compares the NFC-trimmed label and the unit ordinally with the stored
        // product. For example, a label sent as " Vis " against a stored "Vis" is no change after
        // Trim, while "vis" is one.
        var productChanged = String.Equals(sheet.Label.Normalize(NormalizationForm.FormC).Trim(), current.Label,
            StringComparison.Ordinal) == false || String.Equals(current.Unit, sheet.Unit,
            StringComparison.Ordinal) == false;
        if (productChanged)
        {
            // Only a label or unit change raises the product version, and it is raised from the
            // version checked above.
            await tx.RaiseProductVersionAsync(sheet.ProductId, current.Version, sheet.Label.Normalize(NormalizationForm.FormC).Trim(),
                false, sheet.Unit, null, ct);
        }

        // NCM readiness gates three later steps: the master update, the negotiated purchase
        // contract and the opening-stock reset.
        var ncm = await NcmReadyAsync(tx, ct);
        var masterUpdated = false;
        if (ncm)
        {
            // The master is updated only for a product with no revisions. masterUpdated then also
            // decides whether the full catalogue fields are rewritten as attributes.
            masterUpdated = await tx.ProductHasRevisionsAsync(sheet.ProductId, ct) == false;
            if (masterUpdated)
            {
                await tx.UpdateProductMasterAsync(sheet.ProductId,
                    new ProductMasterChange(null, true, null, true, sheet.Unit), 0, ct);
            }
        }

        // The sheet is written at ExpectedVersion + 1, one above the version checked earlier.
        await tx.UpdateProductSheetAsync(sheet.ProductId, catalogueChange, sheet.ExpectedVersion + 1, ct);
        if (productChanged == false && String.Equals(current.Unit, sheet.Unit, StringComparison.Ordinal) == false)
        {
            await tx.RebaseProductLineBlueprintsAsync(sheet.ProductId, 1, ct);
        }

        // Without a master update the field list is empty, so only a changed tier can lead to an
        // attribute write.
        var catalogueFields = masterUpdated ? ProductCatalogRules.Fields(sheet.Unit) : Array.Empty<ProductCatalogChange.Field>();
        // The tier label is normalised (NFC, trimmed) before comparison. A tier that differs only
        // by composition or surrounding spaces therefore counts as unchanged.
        var tier = sheet.Tier == null
            ? null
            : sheet.Tier with { Label = sheet.Tier.Label.Normalize(NormalizationForm.FormC).Trim() };
        var tierChanged = TierEqual(tier, previousTier) == false;
        if (catalogueFields.Length > 0 || tierChanged)
        {
            var changes = catalogueFields.Length > 0
                ? CatalogueAttributeRules.CatalogueFields(new ProductCatalogChange(sheet.LinkedSupplierId, sheet.Description, sheet.Dimensions,
                    sheet.OuterBoxQuantity, sheet.InnerBoxQuantity, sheet.Material, sheet.Colour, sheet.Language,
                    sheet.Unit, sheet.Reference, sheet.SellCode, sheet.BoxBarcode, sheet.BoxQuantity,
                    sheet.Purchase, sheet.Sale, sheet.OuterBoxBarcode, sheet.OuterBoxWidthCm,
                    sheet.OuterBoxDepthCm, sheet.OuterBoxHeightCm, sheet.OuterBoxWeightGrams,
                    sheet.InnerBoxBarcode, sheet.InnerBoxWidthCm, sheet.InnerBoxDepthCm,
                    sheet.InnerBoxHeightCm, sheet.InnerBoxWeightGrams))
                : new List<AttributeDelta>();
            // Whenever this block runs, a non-null tier is appended, even when only the catalogue
            // fields triggered it.
            if (tier != null)
            {
                changes.Add(new AttributeDelta(CatalogueGrosRules.TierField, tier.Label));
            }
            if (changes.Count > 0)
            {
                await tx.UpdateCatalogueAttributesAsync(sheet.ProductId, changes, ct);
            }
        }

        var rule = request.Reorder;
        if (rule != null)
        {
            // The in-memory version is raised by one to match the sheet write before the reorder
            // rule is saved. Without a rule it stays at the checked version, which the returned
            // CatalogueSaved then carries.
            current = current with { Version = current.Version + 1 };
            await SaveCatalogueReorderAsync(tx, scope, current, rule, ct);
        }

        var supplierId = sheet.LinkedSupplierId;
        // The negotiated supplier replaces the linked one only when the purchase names a supplier,
        // PurchaseNegotiated accepts the purchase and NCM is ready.
        if (sheet.Purchase.SupplierId is { } negotiated && ProductCatalogRules.PurchaseNegotiated(sheet.Purchase) && ncm)
        {
            supplierId = negotiated;
            // An existing contract is updated; otherwise a new draft starts with UnitMil 0. A
            // missing price is stored as 0, and a missing or negative minimum order becomes 0.
            var contract = await tx.PurchaseContractAsync(negotiated, sheet.ProductId, ct)
                ?? new PurchaseContractDraft(negotiated, sheet.ProductId) { UnitMil = 0 };
            contract.PriceMinor = sheet.Purchase.Price ?? 0L;
            contract.TaxBps = sheet.TaxBps;
            contract.MinimumOrderMilli = Math.Max(0L, sheet.Purchase.MinimumOrderMilli ?? 0L);
            contract.IncotermCode = UnitRules.Canonical(sheet.Purchase.Incoterm, "");
            await tx.SavePurchaseContractAsync(contract, ct);
        }
        var values = new List<AttributeValueWrite>();
        // Only four attribute codes take a value from the sheet. Every other definition yields
        // null and is skipped, so its stored value is left as it is.
        foreach (var definition in await tx.ProductAttributeDefinitionsAsync(ct))
        {
            string? proposed = definition.Code switch
            {
                "image_url" => ProductCatalogRules.CleanPhoto(sheet.PhotoUrl),
                "supplier_url" => ProductCatalogRules.CleanPhoto(sheet.SupplierUrl),
                "coo" => Normalize(sheet.CountryOfOrigin, 80),
                "material" => Normalize(sheet.Material, 160),
                _ => null,
            };
            // A non-empty number kind is parsed with the invariant culture, where the decimal
            // point is ".". A boolean kind stores true only for "1", and any kind other than
            // number also keeps the text.
            if (proposed == null)
            {
                continue;
            }
            // Vide : on retire la valeur ; sinon on l'écrit.
            values.Add(proposed.Length == 0
                ? new AttributeValueWrite(definition.Id, true)
                : new AttributeValueWrite(definition.Id, false,
                    valueText: definition.Kind != "number" ? proposed : null,
                    valueNumber: definition.Kind == "number"
                        ? decimal.Parse(proposed, NumberStyles.Number, CultureInfo.InvariantCulture) : null,
                    valueBoolean: definition.Kind == "boolean" ? proposed == "1" : null));
        }
        // All collected values go out in one call; the list is empty when no definition matched.
        await tx.WriteProductAttributeValuesAsync(sheet.ProductId, values, ct);

        string? received = null;
        var restoreReceived = false;
        // A null InitialStockMilli counts as 0 and skips the reset. A negative value is not
        // excluded by this test.
        var initial = sheet.InitialStockMilli ?? 0L;
        if (productChanged == false && initial != 0 && ncm)
        {
            var balance = await tx.InventoryAsync(sheet.ProductId, ct);
            // The balance counts as intact only when it is non-negative, the product has zero or
            // one inventory mutation, and the balance equals the stock basis. For example, balance
            // 5000 with one mutation and basis 5000 is overwritten with the new initial value. A
            // balance that no longer matches its basis sets restoreReceived instead.
            var intact = balance >= 0L && await tx.InventoryMutationCountAsync(sheet.ProductId, ct)
                is 0 or 1 && balance == await tx.StockBasisMilliAsync(sheet.ProductId, ct);
            if (intact)
            {
                received = "Défini";
                await tx.SetInventoryBalanceAsync(sheet.ProductId, initial, scope.UserId, ct);
                await tx.AuditAsync("product.catalogue.stock-set", new
                {
                    product = sheet.ProductId, balance = initial, unit = sheet.Unit,
                }, ct);
            }
            else
            {
                // When stock has moved, the balance is left as is and the result reports this
                // through restoreReceived.
                restoreReceived = true;
            }
        }
        // current.Version exceeds ExpectedVersion by one only after the bump made for a reorder
        // rule. So the legacy reorder rule is deleted only when a new rule was saved in this call.
        if (legacyProvisioning && sheet.ExpectedVersion == current.Version - 1)
        {
            await tx.DeleteReorderRuleAsync(sheet.ProductId, ct);
        }
        return new CatalogueSaved("product.catalogue.saved", sheet.ProductId, current.Version, scope.UserId, received, restoreReceived);
    }

    // from Commerce.CashForecastAndGros.cs (product edit on another product model; built copy: EditArticleAsync in Commerce.ArticlesAndCorbeille.cs):259
    public async Task<EntityResult> EditProductAsync(Scope scope, Guid commandId,
        EditProduct request, CancellationToken ct = default)
    {
        // The whole edit runs inside ExecuteAsync under CatalogWrite for this command id. The
        // lambda returns the command result paired with the product id.
        var result = await ExecuteAsync(scope, Permission.CatalogWrite, commandId, "product.edited", request,
            async tx =>
            {
                var current = await tx.ProductAsync(request.ProductId, false, ct);
                if (current == null)
                {
                    throw new RuleException("PRODUCT_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                }
                if (request.ExpectedVersion != current.Version)
                {
                    throw new StaleDataException();
                }
                // The change covers family, stockable flag, label and active flag. Record equality
                // against the stored values detects a no-op, which returns the unchanged version
                // without writing or auditing.
                var candidate = new ProductMasterChange(request.FamilyId, request.IsStockable,
                    request.Label, request.Active);
                if (candidate.Equals(new ProductMasterChange(current.FamilyId, current.IsStockable,
                    current.Label, current.Active)))
                {
                    return (new CatalogueCommandResult("product.edit.no-change.v1", scope.UserId, current.Id,
                        current.Version), current.Id);
                }
                // The master is written at the checked version, and the reported version is that
                // plus one.
                await tx.UpdateProductMasterAsync(request.ProductId, candidate, current.Version, ct);
                await tx.AuditAsync("product.master.edited", new
                {
                    product = request.ProductId,
                    family = candidate.FamilyId,
                    label = candidate.Label,
                    stockable = candidate.IsStockable,
                    active = candidate.Active,
                }, ct);
                return (new CatalogueCommandResult("product.edited", scope.UserId, request.ProductId,
                    current.Version + 1), request.ProductId);
            }, ct);
        // Only the id and version of the command result reach the caller.
        return new EntityResult(result.Id, result.Version);
    }

    // from Commerce.CashForecastAndGros.cs (list on another catalogue model; built copy: CatalogueListPageAsync in Commerce.CataloguePages.cs):334
    public async Task<CatalogueListPage> CatalogueGrosListAsync(Scope scope,
        CatalogueQuery query, CancellationToken ct = default)
    {
        // Permission is checked before the query is clamped and before any read transaction opens.
        scope.Demand(Permission.CatalogRead);
        query = CatalogueGrosRules.ClampQuery(query);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        await RequireCatalogueGrosAsync(tx, ct);
        // The stopwatch times only the list query, and its elapsed milliseconds are returned in
        // the page.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The supplier filter passes through CatalogueGrosRules.Supplier before the query runs.
        var data = await tx.CatalogueListAsync(query with { SupplierId = CatalogueGrosRules.Supplier(query.SupplierId) }, ct);
        sw.Stop();
        return new CatalogueListPage(data.Total, data.Page, data.Size, data.Products,
            sw.Elapsed.TotalMilliseconds, data.Without, data.Discontinued);
    }
}
