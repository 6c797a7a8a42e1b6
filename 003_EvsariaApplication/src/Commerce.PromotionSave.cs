/*
 * Holds write helpers for promotions, supplier-catalogue rows, supplier returns, TD reads and
 * colorant refills. The public promotion save goes through ExecuteAsync with the ManageFormation
 * permission and a command id. Inside the unit of work, it checks that the superette is ready,
 * locks the promotion id, compares versions, checks articles and prices, assigns a code and
 * refuses overlaps before persisting. Each write helper returns the saved entity together with its
 * id.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>A promotion saved as a command (route /save-promotion), with the right of DeletePromotionAsync.</summary>
    public Task<Promotion> SavePromotionAsync(Scope scope, Guid commandId, SavePromotion request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageFormation, commandId, "promotion.saved", request, tx => SavePromotionAsync(tx, request, scope, ct), ct);

    /// <summary>Save a promotion under its lock: version check, article check, price
    /// ceiling for price/lot kinds, code numbering and overlap refusal. /
    /// حفظ عرض ترويجي: التحقق من النسخة والمواد والسعر والتداخل.</summary>
    private async Task<(Promotion, Guid)> SavePromotionAsync(IUnitOfWork tx, SavePromotion request,
        Scope scope, CancellationToken ct)
    {
        RequireSuperette(await tx.SuperetteReadyAsync(ct));
        // The lock is taken before the current row is read, so two saves of the same promotion
        // cannot both pass the version check.
        await tx.LockAsync("promotion:" + request.Id, ct);
        var current = await tx.PromotionAsync(request.Id, true, ct);
        // A new promotion has no stored row, so its version counts as 0 and the request must send
        // 0. For example, a stored version of 3 with an expected version of 2 gives a 409.
        if ((current?.Version ?? 0) != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT",
                "La promotion a été modifiée entre-temps. Rechargez la page. / تم تعديل العرض الترويجي في الأثناء. أعد تحميل الصفحة.",409);
        // A null list is treated as empty, and each duplicated id is looked up once.
        foreach (var productId in (request.ProductIds ?? []).Distinct())
        {
            if (await tx.ProductAsync(productId, false, ct) is null)
                throw new RuleException("ARTICLE_NOT_FOUND",
                    "Un article de la promotion est introuvable. / إحدى مواد العرض الترويجي غير موجودة.",404);
        }
        // Validate receives the next version (ExpectedVersion + 1), the current UTC time and the
        // acting user id.
        var next = PromotionRules.Validate(request, request.ExpectedVersion + 1, clock.GetUtcNow(), scope.UserId);
        if (next.Kind is "Price" or "Lot")
        {
            foreach (var productId in next.ProductIds)
            {
                var product = await tx.ProductAsync(productId, false, ct);
                // For the Price kind, the promotion price must be strictly below the product
                // price. For the Lot kind, it must be below price × MinQuantity: with a price of
                // 500 and a MinQuantity of 3, 1499 passes and 1500 fails.
                if (next.Kind == "Price"
                        ? next.PriceMinor >= product.PriceMinor
                        : next.PriceMinor >= product.PriceMinor * next.MinQuantity)
                    throw new RuleException("INVALID_PROMOTION",
                        next.Kind == "Price"
                            ? "Le prix barré doit être inférieur au prix normal. / يجب أن يكون السعر المشطوب أقل من السعر العادي."
                            : "Lot : prix inférieur au prix normal. / الحزمة: السعر يجب أن يكون أقل من السعر العادي.",422);
            }
        }
        var all = await tx.PromotionsAsync(ct);
        // An existing promotion keeps its code. A new one takes the highest number after the first
        // three characters of existing codes plus one, padded to two digits. Codes PR-07 and PR-12
        // give PR-13, and no promotions gives PR-01. Null or non-numeric codes count as 0.
        next = next with
        {
            Code = current?.Code
                ?? $"PR-{all.Select(o => int.TryParse(o.Code?[3..], out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1:00}"
        };
        // Only the first overlapping promotion is reported, by name.
        var clash = all.FirstOrDefault(o => PromotionRules.Overlap(next, o));
        if (clash is not null)
            throw new RuleException("PROMOTION_OVERLAP",
                $"Chevauchement avec « {clash.Name} » sur un même article. / تداخل مع « {clash.Name} » على نفس المادة.",409);
        // The expected version is passed along so the store can compare it with the stored
        // version.
        await tx.SavePromotionAsync(next, request.ExpectedVersion, ct);
        return (next, next.Id);
    }

    /// <summary>One supplier-catalogue row from a product and its wholesale info. /
    /// صف كتالوج المورد من المادة ومعلومات الجملة.</summary>
    private static SupProduct ToSupProduct((Product Product, WholesaleInfo? Wholesale) x,
        IReadOnlyDictionary<Guid, (long, long, bool)> stats, bool costs, HashSet<Guid> reg, bool extras)
    {
        var (p, w) = x;
        // A product without stats gets the default tuple (0, 0, false).
        stats.TryGetValue(p.Id, out var stat);
        // A supplier marked by PreferredSupplierLink wins. Otherwise the first linked supplier is
        // used, or null when there is no wholesale info.
        var supplierId = w?.Suppliers?.FirstOrDefault(PreferredSupplierLink)?.SupplierId
            ?? w?.Suppliers?.FirstOrDefault()?.SupplierId;
        var identifier = p.Identifiers?.FirstOrDefault(PrimaryIdentifier)?.Value;
        var hasTiers = p.Tariffs is { Count: > 0 } || p.Packagings?.Any(PricedPackaging) == true;
        // When costs is false the cost is sent as 0, and extras are built only when requested.
        return new SupProduct(p.Id, p.Reference, p.Name, w?.NameAr, p.Classification?.Family, w?.Brand,
            supplierId, identifier, costs ? p.CostMinor : 0, p.PriceMinor, stat.Item1, stat.Item2,
            reg.Contains(p.Id), stat.Item3, p.Version, p.Unit, p.TaxBps, hasTiers,
            extras ? SupExtras(p, costs) : null);
    }

    /// <summary>Supplier-return write: the return and its id. / كتابة مرتجع المورد.</summary>
    private async Task<(SupplierReturn, Guid)> SupplierReturnWriteAsync(IUnitOfWork tx,
        PostSupplierReturn request, CancellationToken ct)
    {
        var supplierReturn = await SupplierReturnCoreAsync(tx, request, ct);
        return (supplierReturn, supplierReturn.Id);
    }

    /// <summary>True when the TD key exists and its read permission, if any, is held. /
    /// هل المفتاح موجود والإذن بالقراءة متوفر.</summary>
    private bool CanReadTd(Scope scope, string key) =>
        Td.TryGetValue(key, out var kind) && (kind.Read is not { } permission || scope.Can(permission));

    /// <summary>
    /// Matches TD items whose id equals the caller's user id.
    /// </summary>
    private static bool IsScopeUserTd(Scope scope, TdItem item) => item.Id == scope.UserId;

    private static TdItem HideTdCosts(Scope scope, string key, TdItem item) => ProdHideCosts(scope, key, item);

    /// <summary>Refill a colorant container: quantity up to free capacity, lot required,
    /// last 30 refills kept. / تموين الحاوية: الكمية حتى السعة الحرة، رقم الحصة إجباري.</summary>
    private async Task<(TdItem, Guid)> RefillColorantAsync(IUnitOfWork tx, PtRefillRequest request, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        var (td, colorant) = await ColorantAsync(tx, request.Code, ct);
        // The quantity must fit the free capacity: with Cap 1000 and Level 750, only 1 to 250 ml
        // is accepted.
        if (request.Ml <= 0 || request.Ml > colorant.Cap - colorant.Level)
            throw new RuleException("INVALID_QUANTITY",
                $"Quantité : de 1 à {colorant.Cap - colorant.Level} ml. / الكمية: من 1 إلى {colorant.Cap - colorant.Level} مل.",422);
        var lot = (request.Lot ?? "").Trim();
        // The lot is trimmed first, and a null lot becomes empty and fails the minimum length of
        // 3.
        if (lot.Length < 3 || lot.Length > ArchivePageSize)
            throw new RuleException("INVALID_LOT","N° de lot du bidon obligatoire. / رقم حصة العلبة إجباري.",422);
        // The new refill, dated Today(), is appended, and only the 30 most recent are kept.
        var saved = await TdPutAsync(tx, "pt.colorant", td, colorant with
        {
            Level = colorant.Level + request.Ml,
            Lot = lot,
            Refills = (colorant.Refills ?? []).Append(new PtRefill(Today(), request.Ml, lot)).TakeLast(30).ToArray(),
        }, ct);
        return (saved, saved.Id);
    }
}
