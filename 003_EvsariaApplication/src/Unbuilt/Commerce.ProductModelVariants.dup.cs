// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of CountIdentifiedWarehouseAsync (built: wrapper over CountIdentifiedWarehouseInTxAsync of .84, fits Core CountIdentifiedWarehouse):547
    // evsaria:422 — alignement atomique de l’archive identifiée avec la fiche produit actuelle,
    // l’écart mesuré dans la même transaction.
    public Task<IdentifiedWarehouseCountResult> CountIdentifiedWarehouseAsync(
        Scope scope,
        Guid commandId,
        CountIdentifiedWarehouse request,
        CancellationToken ct = default) =>
        ExecuteAsync(
            scope,
            Permission.AdjustStock,
            commandId,
            "warehouse.identified.counted",
            request,
            async tx =>
            {
                // The archive is read inside the same transaction as every later read and write.
                // An unknown ArchiveId stops the command through WarehouseCountRules.NotFound
                // before anything else is touched.
                var archive = await tx.WarehouseCountByIdAsync(request.ArchiveId, ct)
                    ?? throw WarehouseCountRules.NotFound();
                // The archive and the caller's UserId go to RequireSameActor before any product or
                // stock is read, so a rejected caller causes no further reads or writes.
                WarehouseCountRules.RequireSameActor(archive, scope.UserId);

                var rows = new List<IdentifiedWarehouseCountRow>();
                // Each archived row is paired with the product as it stands now and with its
                // current stock. When the product lookup returns null, the stock call is skipped
                // and 0 is used.
                foreach (var row in archive.Rows)
                {
                    var product = await tx.ProductAsync(row.ProductId, true, ct);
                    rows.Add(new IdentifiedWarehouseCountRow(
                        row,
                        product,
                        product is null ? 0 : await tx.StockAsync(row.ProductId, ct)));
                }

                // Without a Date, the clock's current UTC time is used. A given Date is parsed
                // with the invariant culture: a string with no offset is read as UTC, and one with
                // an offset such as +01:00 is shifted to UTC.
                var date = request.Date is null
                    ? cok.GetUtcNow()
                    : DateTimeOffset.Parse(
                        request.Date,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                // CountIdentified receives the archive, the paired rows, the client's
                // ExpectedVersion and the date. It returns both the updated archive and the stock
                // movements that close the gap it measured.
                var result = WarehouseCountRules.CountIdentified(archive, rows, request.ExpectedVersion, date);
                // The archive is saved with the version CountIdentified put on it. Each movement
                // is then applied through AdjustStockAsync in the same transaction, in the order
                // returned.
                await tx.SaveWarehouseCountAsync(result.Archive, result.Archive.Version, ct);
                foreach (var movement in result.Movements)
                {
                    await tx.AdjustStockAsync(movement, ct);
                }
                return (result, result.Archive.Id);
            },
            ct);

    // from second copy of ExtendModelAsync (.113 built, Core ProductModel/ExtendProductModel):279
    public Task<ProductModelView> ExtendProductModelAsync(Scope scope, Guid commandId, ExtendProductModel request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageCatalog, commandId, "variants.model.extended", request, async tx =>
        {
            RequireVariants(await tx.VariantsReadyAsync(ct));
            var model = await tx.ProductModelAsync(request.Id, false, ct)
                ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
            // Optimistic check: a stored Version that differs from ExpectedVersion is rejected
            // with 409 before any price is validated or any variant is written.
            if (model.Version != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير الموديل في الأثناء. أعد تحميله.", 409);
            }
            var price = Rules.Money(request.PriceMinor, "PRICE_INVALID", "Prix de vente est invalide.", "سعر البيع غير صالح.");
            if (price < 0) throw new RuleException("PRICE_NEGATIVE", "Prix de vente ne peut pas être négatif. / سعر البيع لا يمكن أن يكون سالبا.");
            // A missing cost price becomes 0 rather than failing, just as a missing tax rate
            // becomes 0 basis points below. Negative values are refused after Rules.Money, each
            // with its own code.
            var cost = request.CostPriceMinor is null ? 0
                : Rules.Money(request.CostPriceMinor.Value, "COST_PRICE_INVALID", "Prix d’achat est invalide.", "سعر الشراء غير صالح.");
            if (cost < 0) throw new RuleException("COST_PRICE_NEGATIVE", "Prix d’achat ne peut pas être négatif. / سعر الشراء لا يمكن أن يكون سالبا.");
            var tax = Rules.TaxRate(request.TaxRateBasisPoints ?? 0);
            // Extension : les nouveaux axes s’ajoutent EN FIN ; les combinaisons existantes conservent
            // leur référence, seules les NOUVELLES combinaisons sont créées.
            var merged = VariantRules.Extend(model.Axes, VariantRules.Axes(request.AddAxes));
            var model2 = model with { Axes = merged };
            // NewCombinations receives the model carrying the merged axes together with every
            // combination of those axes. Only the combinations it returns are passed on to be
            // created.
            var combos = VariantRules.NewCombinations(model2, VariantRules.Combinations(merged));
            // The count of existing variants is passed where creation passes 0. The unit is
            // checked by Rules.Text with a 20-character limit.
            var created = await CreateVariantsAsync(tx, scope, model.Prefix, model.Name,
                Rules.Text(request.Unit, "Unité", 20), price, cost, tax, combos,
                VariantRules.SeedIndex(request.Seeds), model.Variants.Count, ct);
            // The model's version goes up by one, and ExpectedVersion is passed again to the
            // update as its guard.
            await tx.UpdateProductModelAsync(model with { Axes = merged, Version = model.Version + 1 }, request.ExpectedVersion, ct);
            // The model is read back after the update so the view includes the variants just
            // created. The null-forgiving operator takes for granted that it is found.
            var refreshed = await tx.ProductModelAsync(model.Id, false, ct);
            return ((await ModelViewAsync(tx, refreshed!, ct)), model.Id);
        }, ct);

    // from second copy of CreateModelAndVariantsAsync (.113 built, Core ProductModel/CreateProductModel):256
    public Task<ProductModelView> CreateProductModelAsync(Scope scope, Guid commandId, CreateProductModel request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageCatalog, commandId, "variants.model.created", request, async tx =>
        {
            RequireVariants(await tx.VariantsReadyAsync(ct));
            var prefix = VariantRules.Prefix(request.Reference);
            var unit = Rules.Text(request.Unit, "Unité", 20);
            var price = Rules.Money(request.PriceMinor, "PRICE_INVALID", "Prix de vente est invalide.", "سعر البيع غير صالح.");
            if (price < 0) throw new RuleException("PRICE_NEGATIVE", "Prix de vente ne peut pas être négatif. / سعر البيع لا يمكن أن يكون سالبا.");
            var cost = request.CostPriceMinor is null ? 0
                : Rules.Money(request.CostPriceMinor.Value, "COST_PRICE_INVALID", "Prix d’achat est invalide.", "سعر الشراء غير صالح.");
            if (cost < 0) throw new RuleException("COST_PRICE_NEGATIVE", "Prix d’achat ne peut pas être négatif. / سعر الشراء لا يمكن أن يكون سالبا.");
            var tax = Rules.TaxRate(request.TaxRateBasisPoints ?? 0);
            var axes = VariantRules.Axes(request.Axes);
            var combos = VariantRules.Combinations(axes);
            // A new model starts at version 0, and its prefix comes from the request's Reference
            // through VariantRules.Prefix.
            var model = new ProductModel(request.Id, prefix, Rules.Text(request.Name, "Nom du modèle"), axes,
                Rules.PresetCode(request.PresetCode), 0);
            await tx.AddProductModelAsync(model, ct);
            var created = await CreateVariantsAsync(tx, scope, prefix, model.Name, unit, price, cost, tax, combos, VariantRules.SeedIndex(request.Seeds), 0, ct);
            // The view is built from the in-memory model with the created variants attached,
            // instead of reading the model back.
            return ((await ModelViewAsync(tx, model with { Variants = created }, ct)), model.Id);
        }, ct);
}
