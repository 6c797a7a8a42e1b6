using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Enregistre la fiche article GROS en une transaction : fiche, informations de gros
    /// et fournisseurs, seuil d'alerte de réapprovisionnement et suivi des lots.
    /// The GROS product record is saved in one transaction; the reorder threshold and the
    /// lot-tracking toggle are handled only when the stock section is sent.</summary>
    public async Task<CatalogueSaved> SaveCatalogueProductAsync(
        SaveCatalogueProduct request, IUnitOfWork tx, Scope scope, CancellationToken ct)
    {
        // A null request also lands here, through the null-conditional access.
        if (request?.Sheet is null || request.Info is null)
            throw new RuleException("INVALID_REQUEST", "Fiche incomplète. / البطاقة ناقصة.", 422);
        await RequireCatalogueGrosAsync(tx, ct);
        // One clock read for the whole save (info timestamps, new reorder rule).
        var now = clock.GetUtcNow();

        // The sheet first (same transaction), so the wholesale info is assembled against it.
        // Every failure rolls the whole thing back.
        var (product, _) = await ApplySheetAsync(tx, scope, request.Sheet,
            CatalogueGrosRules.RequireGtins, ct);

        // CAS on the info: zero means no wholesale row yet.
        var current = await tx.WholesaleInfoAsync(product.Id, ct);
        // A missing row counts as version zero, so a first save must send zero.
        if ((current?.Version ?? 0) != request.InfoVersion)
            throw new RuleException("VERSION_CONFLICT",
                "Les informations de gros de cet article ont changé entre-temps. Rechargez la fiche. / تغيرت معلومات الجملة لهذه المادة في الأثناء. أعد تحميل البطاقة.", 409);
        // Without the supplier permission, the reference comes from the existing link,
        // and a supplier not yet linked gets none. Main keeps the stored value when linked, else
        // the sent one.
        var input = request.Info;
        // Supplier details need the standard's permission: a user without it keeps them as they are.
        if (!scope.Can(Permission.CatalogueGrosStandard))
            input = input with { Suppliers = input.Suppliers?.Select(l => l with
            {
                Reference = current?.Suppliers.Where(s => s.SupplierId == l.SupplierId)
                    .Select(s => s.Reference).FirstOrDefault(),
                Main = current?.Suppliers.Where(s => s.SupplierId == l.SupplierId)
                    .Select(s => (bool?)s.Main).FirstOrDefault() ?? l.Main,
            }).ToArray() };
        var next = CatalogueGrosRules.Info(product.Id, input, (current?.Version ?? 0) + 1,
            now, scope.UserId);
        // An inactive supplier passes only by being already linked.
        foreach (var link in next.Suppliers)
        {
            var supplier = await tx.SupplierAsync(link.SupplierId, false, ct)
                ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            // With no wholesale row yet, every inactive supplier is refused, since nothing is
            // already linked.
            if (!supplier.Active && (current is null
                || !current.Suppliers.Any(s => s.SupplierId == link.SupplierId)))
                throw new RuleException("SUPPLIER_INACTIVE",
                    $"Le fournisseur {supplier.Code} est inactif. / المورد {supplier.Code} غير نشط.", 422);
        }
        // The version read earlier is passed as expected, so a concurrent write between read and
        // save is not silently overwritten.
        await tx.SaveWholesaleInfoAsync(next, current?.Version ?? 0, ct);

        // The reorder threshold and lot tracking, only when the stock section was sent.
        // Services carry no stock.
        var reorderVersion = 0;
        if (request.Stock is { } stock)
        {
            // Refused even when the stock section carries no values, as soon as it is present.
            if (!product.TrackStock)
                throw new RuleException("SERVICE_STOCK", "Une prestation n’a pas de stock. / الخدمة ليس لها مخزون.", 422);
            // Not installed: sending a threshold is refused, sending none is not an error.
            if (await tx.ReorderReadyAsync(ct))
            {
                var rule = await tx.ReorderRuleAsync(product.Id, ct);
                reorderVersion = rule?.Version ?? 0;
                // Zero stands for no rule yet, matching the client's view of a missing threshold.
                if (reorderVersion != stock.ReorderVersion)
                    throw new RuleException("VERSION_CONFLICT",
                        $"Le seuil de {product.Reference} a changé entre-temps. Rechargez la fiche. / تغير حد التنبيه لـ {product.Reference} في الأثناء. أعد تحميل البطاقة.", 409);
                var minimum = stock.MinMilli ?? 0;
                // Max falls back to Min. For example, Min 5000 with Max null gives a target of
                // 5000, and both null gives 0.
                var target = stock.MaxMilli ?? stock.MinMilli ?? 0;
                // The rule's supplier follows the main supplier of the info just built, so
                // changing the main supplier alone rewrites the rule.
                var supplier = CatalogueGrosRules.MainSupplier(next);
                // A target of zero or below means removal, so Min 3000 with Max 0 deletes the rule
                // instead of saving it.
                if (stock.MinMilli is null && stock.MaxMilli is null || target <= 0)
                {
                    // Removing.
                    if (rule is null)
                    { /* nothing to remove */ }
                    else
                    {
                        // The permission is checked only when a rule really exists to delete, so a
                        // user without it can resend an empty threshold.
                        if (!scope.Can(Permission.Procurement))
                            throw new RuleException("FORBIDDEN", "Modifier le seuil d'alerte demande le droit « Achats ». / تعديل حد التنبيه يتطلب صلاحية « المشتريات ».", 403);
                        await tx.DeleteReorderRuleAsync(product.Id, ct);
                        // Back to zero so the next save's CAS expects no rule.
                        reorderVersion = 0;
                    }
                }
                else
                {
                    // Unchanged (idempotent edit), else gated, validated and written.
                    if (rule is not null
                        && rule.MinMilli == minimum && rule.TargetMilli == target
                        && rule.SupplierId == supplier)
                    { /* unchanged */ }
                    else
                    {
                        // Reached only on an actual change. Resending identical values passes
                        // without the Procurement right.
                        if (!scope.Can(Permission.Procurement))
                            throw new RuleException("FORBIDDEN", "Modifier le seuil d'alerte demande le droit « Achats ». / تعديل حد التنبيه يتطلب صلاحية « المشتريات ».", 403);
                        // The version passed is the one just read, and the saved rule takes that
                        // plus one.
                        ReorderRules.Validate(new ReorderRuleInput(product.Id, reorderVersion,
                            minimum, target, supplier, false));
                        var saved = new ReorderRule(product.Id, minimum, target, supplier,
                            reorderVersion + 1, now, scope.UserId);
                        await tx.SaveReorderRuleAsync(saved, ct);
                        reorderVersion = saved.Version;
                    }
                }
            }
            else if (stock.MinMilli is not null || stock.MaxMilli is not null)
            {
                // Only a sent threshold fails here. An empty stock section still lets the lot
                // toggle run.
                throw new RuleException("REORDER_NOT_INSTALLED",
                    "Le réapprovisionnement n'est pas installé : le seuil d'alerte ne peut pas être enregistré. / إعادة التموين غير مثبتة: لا يمكن حفظ حد التنبيه.", 409);
            }

            // The lot toggle; disabling requires every lot to be already emptied.
            var lotTracking = stock.TrackLots;
            // Lot tracking hook only when the toggle was actually sent.
            if (lotTracking is not null && await tx.LotsReadyAsync(ct)
                && await tx.LotTrackedAsync(product.Id, ct) != lotTracking.Value)
            {
                // Reached only when the sent value differs from the stored one. Resending the
                // current state needs no Stock right.
                if (!scope.Can(Permission.Stock))
                    throw new RuleException("FORBIDDEN", "Changer le suivi des lots demande le droit « Stock ». / تغيير متابعة الحصص يتطلب صلاحية « المخزون ».", 403);
                if (!lotTracking.Value)
                {
                    var lots = await tx.LotsAsync(product.Id, ct);
                    // Lots already at zero do not block. Only positive remaining quantities do.
                    if (lots.Any(l => l.RemainingMilli > 0))
                        throw new RuleException("LOTS_REMAINING",
                            "Des lots contiennent encore du stock : mettez-les au rebut ou vendez-les avant d’arrêter le suivi. / ما زالت بعض الحصص تحتوي على مخزون: أتلفها أو بعها قبل إيقاف المتابعة.", 409);
                }
                await tx.SetLotTrackingAsync(product.Id, lotTracking.Value, ct);
            }
        }

        _faults.Hit("after-catalogue-gros");
        // Versions returned are the ones written: the next CAS is the one the new write set.
        return new CatalogueSaved(product.Id, product.Version, next.Version, reorderVersion);
    }
}
