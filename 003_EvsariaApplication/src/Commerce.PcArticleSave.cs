using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Commerce use cases — thin orchestration over the Core domain.</summary>
public sealed partial class Commerce
{
    /// <summary>Create or update a pièce CARRI entirely — sheet and vehicles in one
    /// transaction, so the screen saves through one endpoint and nothing is left
    /// half-written.</summary>
    public async Task<(PcArticleExtra Extra, Guid ProductId)> SavePcArticleAsync(
        IUnitOfWork tx, RequestScope scope, SavePcArticle request, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        await RequireCatalogueGrosAsync(tx, ct);   // before ANY write — fiche and sheet are one
        var reference = PcRules.Reference(request.Reference);
        var oem = Rules.Text(request.Oem, "Référence OEM", 40);
        // Create only: cost must be positive and price strictly above it, e.g. cost 1000, price
        // 1000 is rejected. Updates check this below against the effective cost.
        if (request.ExpectedVersion == 0 && (request.CostMinor <= 0 || request.PriceMinor <= request.CostMinor))
            throw new RuleException("INVALID_PRICE", "Le prix de vente doit dépasser le prix d’achat. / يجب أن يفوق سعر البيع سعر الشراء.", 422);
        if (request.PriceMinor <= 0)
            throw new RuleException("INVALID_PRICE", "Prix de vente invalide. / سعر البيع غير صالح.", 422);
        if (request.MinMilli < 0)
            throw new RuleException("INVALID_MIN", "Stock minimum invalide. / الحد الأدنى للمخزون غير صالح.", 422);
        // Null means no warranty; any other value must be one of 3, 6, 12 or 24.
        if (request.WarrantyMonths is not (null or 3 or 6 or 12 or 24))
            throw new RuleException("INVALID_WARRANTY", "Garantie : 3, 6, 12 ou 24 mois. / الضمان: 3 أو 6 أو 12 أو 24 شهرا.", 422);
        // Vehicles are checked before the lock, so the lock is held only for the OEM check and the
        // writes.
        var vehicles = (await DocsAsync<PcVehicle>(tx, PcVeh, ct)).Select(v => v.Code).ToHashSet();
        if (request.Vehicles.Any(v => !vehicles.Contains(v)))
            throw new RuleException("VEHICLE_NOT_FOUND", "Véhicule inconnu. / مركبة غير معروفة.", 422);

        // Serialise the duplicate-OEM test with any concurrent save.
        await tx.LockAsync(PcArt, ct);
        var existing = await DocsAsync<PcArticleExtra>(tx, PcArt, ct);
        // OEM references are compared after PcRules.Norm, so two spellings that normalise alike
        // count as duplicates; the article's own row is excluded.
        if (existing.Any(x => x.Id != request.Id && PcRules.Norm(x.Oem) == PcRules.Norm(oem)))
            throw new RuleException("DUPLICATE_OEM", "Référence OEM déjà utilisée par un autre article. / مرجع OEM مستعمل مسبقا لمادة أخرى.", 409);

        // Normalised once — used for both branches.
        var normalisedFamily = string.IsNullOrWhiteSpace(request.Family) ? null : Rules.Text(request.Family, "Famille", 60);
        Product product;
        if (request.ExpectedVersion == 0)
        {
            var sheet = new ProductSheet(request.Id, 0, reference,
                Rules.Text(request.Name, "Désignation", 120), request.PriceMinor,
                request.CostMinor,
                1900, Array.Empty<Identifier>(), new ProductClassification(normalisedFamily, default, default, default), Array.Empty<ProductTariff>(), default,
                "pièce", true, Math.Max(0, request.OpeningMilli), default, default, default, default, default);
            // The shared sheet body — the same path as a product create,
            // opening stock included.
            (product, _) = await ApplySheetAsync(tx, scope, sheet, default, ct);
        }
        else
        {
            // Product lock is taken after the PcArt lock, the same order on every save of this
            // kind.
            await tx.LockAsync("product:" + request.Id, ct);
            var before = await tx.ProductAsync(request.Id, true, ct)
                         ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (before.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "L’article a changé entre-temps. Rechargez la page. / تغيرت المادة في الأثناء. أعد تحميل الصفحة.", 409);
            // Without the SeeCost permission the caller's cost is ignored and the stored cost is
            // kept, yet the price must still exceed it.
            var effectiveCost = scope.Can(Permission.SeeCost) ? request.CostMinor : before.CostMinor;
            // The cost must be positive only for callers who can see it; a hidden stored cost is
            // only compared against the price.
            if ((scope.Can(Permission.SeeCost) && effectiveCost <= 0) || request.PriceMinor <= effectiveCost)
                throw new RuleException("INVALID_PRICE", "Le prix de vente doit dépasser le prix d’achat. / يجب أن يفوق سعر البيع سعر الشراء.", 422);
            product = before with
            {
                Name = Rules.Text(request.Name, "Désignation", 120),
                PriceMinor = request.PriceMinor,
                CostMinor = scope.Can(Permission.SeeCost) ? request.CostMinor : before.CostMinor,
                Classification = (before.Classification ?? new ProductClassification(default, default, default, default)) with { Family = normalisedFamily },
                Archived = request.Archive || before.Archived,
                Version = before.Version + 1,
            };
            await tx.UpdateProductAsync(product, before.Version, ct);
        }

        // Shared wholesale data — the SAME token-guarded save the catalogue
        // uses, so a supplier edited there lands here and vice versa.
        var before18 = await tx.WholesaleInfoAsync(product.Id, ct);
        // Absent wholesale info counts as version 0, so a first save must send ExpectedInfoVersion
        // 0; any other value is a conflict.
        if ((before18?.Version ?? 0) != request.ExpectedInfoVersion)
            throw new RuleException("VERSION_CONFLICT", "La fiche a changé entre-temps. Rechargez la page. / تغيرت البطاقة في الأثناء. أعد تحميل الصفحة.", 409);
        // Every existing link loses Main, and a re-chosen supplier is removed so it is not listed
        // twice. It is then reinserted first as the main one.
        List<ProductSupplierLink> suppliers = (before18?.Suppliers ?? Array.Empty<ProductSupplierLink>())
            .Where(s => request.SupplierId == null || s.SupplierId != request.SupplierId)
            .Select(s => s with { Main = false })
            .ToList();
        if (request.SupplierId is { } chosenSupplier)
        {
            if (await tx.SupplierAsync(chosenSupplier, false, ct) is null)
                throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            suppliers.Insert(0, new ProductSupplierLink(chosenSupplier, default, default, default, true));
        }
        var brandAr = string.IsNullOrWhiteSpace(request.NameAr) ? null : request.NameAr.Trim();
        var brand = Rules.Text(request.Brand, "Marque", 60);
        var info = new WholesaleInfoInput(
            brandAr,
            brand,
            before18?.LandingBps ?? 0, before18?.RoundingMinor ?? 0,
            PcRules.Location(request.Location), before18?.LeadDays, before18?.ShelfLifeDays, suppliers,
            before18?.WeightGrams, before18?.VolumeCm3);
        await tx.SaveWholesaleInfoAsync(CatalogueGrosRules.Info(product.Id, info,
            (before18?.Version ?? 0) + 1, clock.GetUtcNow(), scope.UserId),
            before18?.Version ?? 0, ct);

        // A positive minimum sets the reorder rule; zero removes an existing one.
        if (await tx.ReorderReadyAsync(ct))
        {
            var existingRule = await tx.ReorderRuleAsync(product.Id, ct);
            if (request.MinMilli > 0)
            {
                // Target is at least twice the minimum and never drops below an existing target,
                // e.g. min 5000 with target 8000 gives 10000, and with target 12000 it stays
                // 12000.
                await tx.SaveReorderRuleAsync(new ReorderRule(product.Id, request.MinMilli,
                    Math.Max(existingRule?.TargetMilli ?? 0, request.MinMilli * 2),
                    request.SupplierId ?? existingRule?.SupplierId,
                    (existingRule?.Version ?? 0) + 1,
                    clock.GetUtcNow(), scope.UserId), ct);
            }
            else if (existingRule is not null)
            {
                await tx.DeleteReorderRuleAsync(product.Id, ct);
            }
        }

        // The article sheet's own version guard, against the rows read under the lock.
        var cur = existing.FirstOrDefault(x => x.Id == request.Id);
        // Checked only after the product, wholesale and reorder writes; a throw here relies on the
        // transaction rolling all of them back.
        if ((cur?.Version ?? 0) != request.ExpectedExtraVersion)
            throw new RuleException("VERSION_CONFLICT", "La fiche a changé entre-temps. Rechargez la page. / تغيرت البطاقة في الأثناء. أعد تحميل الصفحة.", 409);
        if (cur is not null && PcRules.Norm(cur.Oem) != PcRules.Norm(oem))
        {
            // The OEM changed: move this article's equivalences to the new OEM.
            var eqs = await DocsAsync<PcEquiv>(tx, PcEq, ct);
            // Only the equivalences of the article's old OEM are moved, each with its own version guard; with no
            // previous sheet (cur null) nothing is moved.
            foreach (var eq in eqs.Where(x => PcRules.Norm(x.Oem) == PcRules.Norm(cur.Oem)))
            {
                var h = eq with { Oem = oem, Version = eq.Version + 1 };
                await SaveDocAsync(tx, PcEq, eq.Id, h.Version, h, eq.Version, ct);
            }
        }

        // Vehicle codes are deduplicated; all were checked to exist before the lock.
        var e = new PcArticleExtra(product.Id, (cur?.Version ?? 0) + 1, oem, request.WarrantyMonths,
            request.Vehicles.Distinct().ToArray());
        // Expected = the version read under the lock, so a concurrent save
        // loses with a clean VERSION_CONFLICT.
        await SaveDocAsync(tx, PcArt, product.Id, e.Version, e, cur?.Version ?? 0, ct);
        return (e, product.Id);
    }
}
