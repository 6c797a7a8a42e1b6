// Left out of the build (Compile Remove src/Unbuilt/**): the whole of Commerce.Promotion.cs, moved unchanged. Nothing calls this SavePromotionAsync(request, scope, ct) nor its two helpers (the in-transaction SavePromotionAsync of Commerce.PromotionSave stands); see /work/combo/003-left-out.md.
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Validates the whole request inside the Tx callback before any write. It then upserts the
    /// rule, replaces its product grants, sets or clears its gift rule, and reads the promotion
    /// back. Without TargetRuleKey a fresh key is generated; with one, the promotion under that key
    /// is overwritten. The key is returned as the report id.
    /// </summary>
    public async Task<(Promotion Promotion, Guid ReportId)> SavePromotionAsync(SavePromotion request, Scope scope, CancellationToken ct)
    {
        return await Tx(async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            var name = Rules.Text(request.Name, Fields.Name);
            var startsAt = Rules.PromotionDate(request.StartsAt, Fields.StartsAt);
            var endsAt = Rules.PromotionDate(request.EndsAt, Fields.EndsAt);
            // Equal start and end dates pass; only an end before the start is rejected.
            if (endsAt < startsAt)
                throw new RuleException("INVALID_PROMOTION_DATES", "La date de fin doit suivre la date de début. / تاريخ النهاية يجب أن يكون بعد تاريخ البداية.", 422);
            var type = Rules.Required(request.DiscountType, "Type de remise");
            if (type is not ("PercentOff" or "AmountOff"))
                throw new RuleException("INVALID_PROMOTION_TYPE", "Choisissez remise pourcentage ou montant. / اختر نسبة أو مبلغ خصم.", 422);
            var value = Rules.Quantity(request.DiscountValueMinor, "Remise");
            // Only PercentOff has a ceiling here: 10000 passes and 10001 fails. AmountOff values
            // are bounded per product in ValidateGrant.
            if (type == "PercentOff" && value > 10000)
                throw new RuleException("INVALID_PROMOTION_DISCOUNT", "Remise pourcentage trop élevée. / نسبة الخصم عالية جدا.", 422);
            var minimum = Rules.Quantity(request.MinimumSubtotalMinor, "Achat minimum");
            // A blank MinimumScope falls back to PromoSubtotal. Any other text must parse as a
            // PromotionMinimumScope name with exact casing, because this TryParse overload is
            // case-sensitive.
            if (!Enum.TryParse<PromotionMinimumScope>(string.IsNullOrWhiteSpace(request.MinimumScope) ? nameof(PromotionMinimumScope.PromoSubtotal) : request.MinimumScope, out var minimumScope))
                throw new RuleException("INVALID_MINIMUM_SCOPE", "Base de l’achat minimum invalide. / أساس الحد الأدنى غير صحيح.", 422);
            var combinable = request.Combinable ?? false;
            // Priority and both limits go through Rules.Quantity, with 999 or int.MaxValue as the
            // third argument. The per-client limit must then lie between 1 and 100000, so a
            // per-client 0 fails while a global 0 passes.
            var priority = Rules.Quantity(request.Priority, "Priorité", 999);
            var maximum = Rules.Quantity(request.MaximumUsesTotal, "Limite globale", int.MaxValue);
            if (maximum < 0) throw new RuleException("INVALID_PROMOTION_LIMIT", "La limite globale est invalide. / الحد العام غير صحيح.", 422);
            var perClient = Rules.Quantity(request.MaximumUsesPerClient, "Limite client", int.MaxValue);
            if (perClient is < 1 or > 100000) throw new RuleException("INVALID_PROMOTION_LIMIT", "La limite par client est invalide. / حد العملاء غير صحيح.", 422);
            // A blank ClientScope falls back to AnyClient.
            if (!Enum.TryParse<PromotionClientScope>(string.IsNullOrWhiteSpace(request.ClientScope) ? nameof(PromotionClientScope.AnyClient) : request.ClientScope, out var clientScope))
                throw new RuleException("INVALID_CLIENT_SCOPE", "Cible client invalide. / استهداف الزبون غير صحيح.", 422);
            // Member and VipTier targets both need an EligibilityCustomerId; the or-pattern binds
            // both names before the &&.
            if (clientScope is PromotionClientScope.Member or PromotionClientScope.VipTier && request.EligibilityCustomerId is null)
                throw new RuleException("CUSTOMER_REQUIRED", "Sélectionnez le client ou le groupe VIP visé. / اختر الزبون أو مجموعة VIP المستهدفة.", 422);
            // A given customer id must exist and be active whatever the client scope, AnyClient
            // included.
            if (request.EligibilityCustomerId is not null)
            {
                var customer = await tx.CustomerAsync(request.EligibilityCustomerId.Value, ct)
                               ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
                if (!customer.Active) throw new RuleException("CUSTOMER_INACTIVE", "Client inactif. / الزبون غير نشط.", 409);
            }
            // Checked before any product lookup. A request with no manual or discounted grant and
            // no gifts-only gift rule fails early.
            if (!HasPromotionAction(request))
                throw new RuleException("PROMOTION_ACTION_REQUIRED", "Ajoutez une remise article ou un cadeau étalon figé. / أضف تخفيض منتج أو هدية مثبتة.", 422);
            // Each distinct product id from grants and gift choices is fetched once. A missing
            // product is stored as null rather than left out, so later dictionary reads find the
            // key and raise the 404 where the product is used.
            var productIdsById = new Dictionary<Guid, Product?>();
            var productIds = request.ProductRestrictions.Select(x => x.ProductId)
                .Concat(request.GiftRule?.GiftChoices.Select(x => x.ProductId) ?? []).Distinct();
            foreach (var productId in productIds)
            {
                var product = await tx.ProductAsync(productId, ct);
                productIdsById[productId] = product;
            }
            // Both sets are shared by every grant in the request, so a serial token picked for one
            // grant cannot be picked again by another.
            var manualGifts = new HashSet<Guid>();
            var usedTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var grant in request.ProductRestrictions)
            {
                var item = productIdsById[grant.ProductId] ?? throw new RuleException("PRODUCT_NOT_FOUND", "Produit introuvable. / المنتج غير موجود.", 404);
                // Grants are checked in request order, and the first invalid one throws.
                ValidateGrant(grant, type, value, item, usedTokens, manualGifts);
            }
            if (request.GiftRule is not null)
            {
                if (request.GiftRule.GiftChoices.Count == 0)
                    throw new RuleException("GIFT_CHOICES_REQUIRED", "Ajoutez au moins un cadeau autorisé. / أضف هدية مسموحة واحدة على الأقل.", 422);
                var choiceIds = new HashSet<Guid>();
                var restricted = request.ProductRestrictions.Select(x => x.ProductId).ToHashSet();
                var earliest = DateOnly.MaxValue;
                var latest = DateOnly.MinValue;
                foreach (var choice in request.GiftRule.GiftChoices)
                {
                    // A product may appear only once among the gift choices.
                    if (!choiceIds.Add(choice.ProductId))
                        throw new RuleException("DUPLICATE_GIFT_CHOICE", "Un cadeau ne peut apparaître qu’une fois. / لا يمكن تكرار نفس الهدية.", 422);
                    var gift = productIdsById[choice.ProductId] ?? throw new RuleException("PRODUCT_NOT_FOUND", "Produit cadeau introuvable. / المنتج غير موجود.", 404);
                    // Only manual services and reference products can be gifts; a Sale product
                    // fails with GIFT_BASE_REQUIRED.
                    var role = gift.ProductRole switch
                    {
                        "ManualService" => PromotionGiftSourceRole.ManualService,
                        "Reference" => PromotionGiftSourceRole.ReferenceProduct,
                        _ => throw new RuleException("GIFT_BASE_REQUIRED", "Le cadeau doit être un service ou un produit étalon. / الهدية يجب أن تكون خدمة أو منتجا مرجعيا.", 422)
                    };
                    if (role == PromotionGiftSourceRole.ManualService) manualGifts.Add(gift.Id);
                    // The product's current data is copied onto the request's own choice objects,
                    // which are saved later through SetPromotionGiftRuleAsync, so the stored gift
                    // rule carries this copy.
                    choice.SourceRole = role;
                    choice.OriginalProductName = gift.Name;
                    // A reference product uses its current price. A manual service uses its
                    // original price, falling back to the current price and never below zero:
                    // OriginalPriceMinor null with PriceMinor 3000 gives 3000, and -5 gives 0.
                    choice.OriginalPriceMinor = role == PromotionGiftSourceRole.ReferenceProduct
                        ? gift.PriceMinor
                        : Math.Max(0, gift.OriginalPriceMinor ?? gift.PriceMinor);
                    choice.OriginalVatApplicable = gift.VatApplicable;
                    choice.OriginalHasSerialNumbers = gift.HasSerialNumbers;
                    // The VAT rate is recorded as 0 when VAT does not apply to the gift.
                    choice.OriginalVatRatePermil = gift.VatApplicable ? gift.VatRatePermil : 0;
                    // earliest and latest track the UTC creation dates of the gift products. At
                    // least one choice exists, so both end as real dates with earliest <= latest.
                    // That range goes to ValidateRuleKeyAsync with the gift rule's own eligibility
                    // scope.
                    earliest = DateOnly.FromDateTime(gift.CreatedAt.UtcDateTime) < earliest
                        ? DateOnly.FromDateTime(gift.CreatedAt.UtcDateTime)
                        : earliest;
                    latest = DateOnly.FromDateTime(gift.CreatedAt.UtcDateTime) > latest
                        ? DateOnly.FromDateTime(gift.CreatedAt.UtcDateTime)
                        : latest;
                }
                // With GiftsOnly, no restricted product may also be one of the gift choices.
                if (request.GiftRule.GiftsOnly && restricted.Any(choiceIds.Contains))
                    throw new RuleException("INVALID_GIFT_SELECTION", "Un article limité ne peut pas être son propre cadeau. / المنتج المحدود لا يمكن أن يكون هديته نفسه.", 422);
                await ValidateRuleKeyAsync(tx, request.GiftRule.EligibilityScope, earliest, latest, ct);
            }
            // The promotion-level eligibility scope is checked against the promotion's own dates,
            // not the gift creation dates.
            await ValidateRuleKeyAsync(tx, request.EligibilityScope, startsAt, endsAt, ct);
            if (request.TargetRuleKey is not null)
            {
                // An unknown target key fails with 404 and an archived one with 409; a target with
                // any other status may be replaced.
                var target = await tx.PromotionLifecycleAsync(request.TargetRuleKey.Value, ct)
                             ?? throw new RuleException("PROMOTION_NOT_FOUND", "Promotion introuvable. / العرض غير موجود.", 404);
                if (target.Promotion.Status == PromotionStatus.Archived)
                    throw new RuleException("PROMOTION_ARCHIVED", "Une promotion archivée ne peut pas être remplacée. / لا يمكن استبدال عرض مؤرشف.", 409);
            }
            // The rule holds only product ids. Per-grant details and gift snapshots are written by
            // the calls that follow.
            var rule = new PromotionRule(request.TargetRuleKey ?? Guid.NewGuid(), name, startsAt, endsAt,
                request.Active, priority, minimum, minimumScope, request.ProductRestrictions.Select(x => x.ProductId).ToArray(),
                request.GiftRule?.GiftChoices.Select(x => x.ProductId).ToArray() ?? [], maximum, perClient, combinable,
                clientScope, request.EligibilityCustomerId);
            // The rule is upserted first because the grant and gift-rule writes are keyed by its
            // RuleKey.
            await tx.UpsertPromotionAsync(rule, ct);
            // Each grant keeps its own validated discount type and value. Manual gifts keep
            // neither.
            await tx.SetPromotionProductGrantsAsync(rule.RuleKey, request.ProductRestrictions.Select(x => x with
            {
                RuleKey = rule.RuleKey,
                DiscountType = x.DiscountType,
                DiscountValueMinor = x.DiscountValueMinor
            }), ct);
            // A request without a gift rule clears any stored one, so saving replaces the gift
            // setup instead of merging with it.
            if (request.GiftRule is null) await tx.ClearPromotionGiftRuleAsync(rule.RuleKey, ct);
            else await tx.SetPromotionGiftRuleAsync(
                request.GiftRule with { RuleKey = rule.RuleKey }, ct);
            // A row missing at this point throws InvalidOperationException rather than a
            // RuleException carrying an HTTP status.
            var promotion = await tx.PromotionAsync(rule.RuleKey, ct) ?? throw new InvalidOperationException("Promotion introuvable après écriture.");
            return (promotion, rule.RuleKey);
        }, ct);
    }

    /// <summary>
    /// Checks one grant against its loaded product and the promotion's discount type and global
    /// value. It adds each accepted serial token to the usedTokens set shared across the request.
    /// </summary>
    internal void ValidateGrant(PromotionProductGrantInput grant, string type, long globalValue, Product? item,
        HashSet<string> usedTokens, HashSet<Guid> manualGifts)
    {
            if (item is null) throw new RuleException("PRODUCT_NOT_FOUND", "Produit introuvable. / المنتج غير موجود.", 404);
            // Only products with role "Sale" that are both active and visible can be granted.
            if (item.ProductRole != "Sale") throw new RuleException("PRODUCT_NOT_FOUND", "Produit promo introuvable. / منتج العرض غير موجود.", 404);
            if (!item.Active || !item.Visible)
                throw new RuleException("PRODUCT_INACTIVE", "Le produit est inactif ou masqué. / المنتج غير نشط أو مخفي.", 409);
            // In ExactSerials mode the product must track serial numbers. When quantity is
            // restricted, a non-empty token list must hold exactly EligibleQuantity non-blank
            // tokens: quantity 2 with ["A", " ", "B"] passes, ["A"] fails, and an empty list skips
            // the match.
            if (grant.RestrictionMode == PromotionProductRestrictionMode.ExactSerials)
            {
                if (!item.HasSerialNumbers)
                    throw new RuleException("SERIAL_TRACKING_REQUIRED", "Activez les numéros de série sur cet appareil avant de verrouiller un IMEI. / فعل السيريال لهذا الجهاز قبل تثبيت IMEI.", 409);
                var tokenCount = grant.SerialTokens.Count(token => !string.IsNullOrWhiteSpace(token));
                if (grant.RestrictQuantity)
                {
                    if (grant.EligibleQuantity is null || grant.EligibleQuantity < 1)
                        throw new RuleException("QUANTITY_REQUIRED", "Indiquez une quantité autorisée d’au moins 1. / اكتب كمية مسموحة أكبر من صفر.", 422);
                    if (grant.SerialTokens.Count != 0 && tokenCount != grant.EligibleQuantity)
                        throw new RuleException("SERIAL_QUANTITY_MISMATCH", "Les IMEI choisis doivent correspondre à la quantité autorisée. / عدد IMEI المحددة يجب أن يطابق الكمية المسموحة.", 422);
                }
            }
            else if (grant.RestrictionMode == PromotionProductRestrictionMode.QuantityOnly)
            {
                // QuantityOnly needs an EligibleQuantity of at least 1.
                if (grant.EligibleQuantity is null || grant.EligibleQuantity < 1)
                    throw new RuleException("QUANTITY_REQUIRED", "Indiquez une quantité autorisée d’au moins 1. / اكتب كمية مسموحة أكبر من صفر.", 422);
            }
            else if (grant.SerialTokens.Count > 0 || grant.EligibleQuantity is not null)
                throw new RuleException("INVALID_RESTRICTION", "Choisissez un type de limite cohérent. / اختر نوع حدا متوافقا.", 422);
            // Blank tokens are skipped. Every other token is trimmed and upper-cased and must be
            // 64 characters long. It must also pass PromotionSerials.Validate for the kind parsed
            // from the product's SerialTokenKind, and must not have been seen in any earlier
            // grant.
            foreach (var token in grant.SerialTokens)
            {
                if (string.IsNullOrWhiteSpace(token)) continue;
                var normalized = token.Trim().ToUpperInvariant();
                if (normalized.Length != 64 || !Enum.TryParse<SerialTokenKind>(item.SerialTokenKind, out var kind) ||
                    !PromotionSerials.Validate(normalized, kind) ||
                    !usedTokens.Add(normalized))
                    throw new RuleException("INVALID_SERIAL_TOKEN", "Choisissez chaque IMEI une seule fois. عملية غير صالحة.", 422);
            }
            // A manual gift takes no discount type or value, and needs a name without "->" or ";".
            if (grant.GrantMode == PromotionProductGrantMode.ManualGift)
            {
                if (grant.DiscountType is not null || grant.DiscountValueMinor is not null)
                    throw new RuleException("MANUAL_GIFT_DISCOUNT", "Le cadeau gratuit n’accepte pas de prix réduit. / الهدية المجانية لا تقبل سعرا مخفضا.", 422);
                var manual = Rules.Text(grant.ManualOriginalName, "Article gratuit");
                if (manual.Contains("->", StringComparison.Ordinal) || manual.Contains(";", StringComparison.Ordinal))
                    throw new RuleException("INVALID_PROMOTION_TEXT", "Le nom du cadeau contient un caractère technique interdit. / اسم الهدية يحتوي رمزا تقنيا ممنوعا.", 422);
            }
            else
            {
                // expected is computed only for PercentOff, as the grant's value minus the global
                // value; for AmountOff it is null and every comparison with it is false. With a
                // global 2000, a grant of 3000 gives 1000 and passes, while 1500 gives -500 and
                // fails. The grant's type must equal the promotion's type, and an AmountOff grant
                // may not exceed the product's price.
                var expected = type == "PercentOff" ? grant.DiscountValueMinor - globalValue : null;
                if (grant.DiscountType != type || grant.DiscountValueMinor is null ||
                    grant.ManualOriginalName is not null || expected < 0 ||
                    (type == "PercentOff" && expected > 10000) || (type == "AmountOff" && grant.DiscountValueMinor > item.PriceMinor))
                    throw new RuleException("INVALID_PRODUCT_GRANT", "Remise invalide pour cet article. Choisissez le montant avant ou après remise. / تخفيض غير صالح لهذا المنتج.", 422);
                if (item.ProductRole == "Reference" && globalValue != 10000)
                    throw new RuleException("INVALID_PRODUCT_GRANT", "Le produit étalon doit être offert complètement. / المنتج المرجعي يجب أن يُعطى مجانا كاملا.", 422);
                if (Enum.TryParse<PromotionProductRestrictionMode>(grant.RestrictionMode.ToString(), out var mode) &&
                    mode == PromotionProductRestrictionMode.ExactSerials && item.ProductRole == "Reference")
                    throw new RuleException("REFERENCE_IMEI_FORBIDDEN", "Un produit étalon n’a pas d’IMEI. / المنتج المرجعي ليس له IMEI.", 422);
            }
    }

    /// <summary>
    /// True when any grant is a manual gift or carries a discount type, or when the gift rule is
    /// gifts-only. A gift rule with GiftsOnly false does not count on its own.
    /// </summary>
    internal static bool HasPromotionAction(SavePromotion request) =>
        request.ProductRestrictions.Any(grant => grant.GrantMode == PromotionProductGrantMode.ManualGift
                                              || grant.DiscountType is not null) || request.GiftRule is { GiftsOnly: true };
}
