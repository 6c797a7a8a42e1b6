/*
 * Promotion rules: checking and normalising a promotion request, deciding when a promotion runs or
 * collides with another, and pricing its discount on basket lines. Validate turns a SavePromotion
 * into a Promotion and zeroes every field that does not belong to the chosen kind. Apply filters
 * promotions with Running and the basket minimum, then gives each line the largest Discount.
 * Amounts are in minor units, and quantities are in thousandths of a unit.
 */
namespace Evsaria.Core;

/// <summary>
/// Request to create or update a promotion; the fields used depend on Kind, and Validate zeroes or
/// drops the rest.
/// </summary>
public sealed record SavePromotion(
    Guid Id, int ExpectedVersion, string Name, string Kind, IReadOnlyList<Guid> ProductIds, DateOnly StartDate, DateOnly? EndDate, bool Active,
    int BuyQuantity = 0, int PayQuantity = 0, int MinQuantity = 0, long PriceMinor = 0, int Bps = 0, string? NameAr = null, IReadOnlyList<int>? Days = null,
    int LimitUnits = 0, long MinPurchaseMinor = 0, string? Channel = null, int UpliftPct = 0, string? Conditions = null);

public static class PromotionRules
{
    /// <summary>
    /// Error code shared by every failure in Validate except the empty id, which uses its own code.
    /// </summary>
    private const string Code = "INVALID_PROMOTION";
    /// <summary>
    /// Takes the calendar date at a fixed UTC+1 offset, whatever the offset of `at`.
    /// </summary>
    public static DateOnly Today(DateTimeOffset at) => DateOnly.FromDateTime(at.ToOffset(TimeSpan.FromHours(1)).DateTime);

    /// <summary>
    /// Both bounds are inclusive, and a null EndDate never ends. Days holds DayOfWeek numbers, with
    /// Sunday as 0; a null or empty list allows every day.
    /// </summary>
    public static bool Running(Promotion p, DateOnly day) =>
        p.Active && p.StartDate <= day && (p.EndDate is null || day <= p.EndDate) &&
        (p.Days is not { Count: > 0 } || p.Days.Contains((int)day.DayOfWeek));

    /// <summary>
    /// Promotions collide only when at least one of them is Price or Lot and both share a product.
    /// Their date ranges must also meet, with an open end treated as DateOnly.MaxValue. Days of the
    /// week and channel are not compared.
    /// </summary>
    public static bool Overlap(Promotion a, Promotion b) =>
        a.Id != b.Id && a.Active && b.Active &&
        (a.Kind is "Price" or "Lot" || b.Kind is "Price" or "Lot") &&
        a.ProductIds.Intersect(b.ProductIds).Any() &&
        a.StartDate <= (b.EndDate ?? DateOnly.MaxValue) && b.StartDate <= (a.EndDate ?? DateOnly.MaxValue);

    /// <summary>
    /// Throws a 422 RuleException at the first rule broken. `version`, `at` and `by` are stored
    /// unchanged on the result.
    /// </summary>
    public static Promotion Validate(SavePromotion r, int version, DateTimeOffset at, Guid by)
    {
        if (r.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Promotion invalide. / عرض ترويجي غير صالح.", 422);
        var name = Rules.Text(r.Name, "Nom de la promotion", 80);
        // Duplicate product ids are removed before the count check, so 201 ids with one repeat
        // still pass.
        var ids = (r.ProductIds ?? []).Distinct().ToArray();
        if (ids.Length is < 1 or > 200 || ids.Any(x => x == Guid.Empty))
            throw new RuleException(Code, "Choisissez de 1 à 200 articles. / اختر من 1 إلى 200 مادة.", 422);
        // An end date equal to the start date is allowed and gives a one-day promotion.
        if (r.EndDate is { } end && end < r.StartDate) throw new RuleException(Code, "La date de fin précède la date de début. / تاريخ النهاية يسبق تاريخ البداية.", 422);
        // Each kind checks only its own fields. For example, Bundle buy 3 pay 2 passes, while pay
        // 3 is refused because it is not below buy.
        switch (r.Kind)
        {
            case "Bundle": if (r.BuyQuantity is < 2 or > 100 || r.PayQuantity < 1 || r.PayQuantity >= r.BuyQuantity) throw new RuleException(Code, "« N pour M » : M doit être plus petit que N (ex. 3 pour 2). / « N مقابل M »: يجب أن يكون M أصغر من N (مثلا 3 مقابل 2).", 422);
                break;
            case "QtyPrice": if (r.MinQuantity is < 2 or > 1000 || r.PriceMinor <= 0) throw new RuleException(Code, "Prix par quantité : quantité minimale d’au moins 2 et prix positif. / السعر حسب الكمية: كمية دنيا لا تقل عن 2 وسعر موجب.", 422);
                Rules.Money(r.PriceMinor); break;
            case "Percent": if (r.Bps is < 1 or > 9000) throw new RuleException(Code, "Remise : entre 0,01 % et 90 %. / التخفيض: بين 0,01 % و90 %.", 422); break;
            case "Price": if (r.PriceMinor <= 0) throw new RuleException(Code, "Prix promo positif requis. / سعر ترويجي موجب مطلوب.", 422); Rules.Money(r.PriceMinor); break;
            case "Lot": if (r.MinQuantity is < 2 or > 12 || r.PriceMinor <= 0) throw new RuleException(Code, "Lot : 2 à 12 unités et un prix du lot positif. / الحزمة: من 2 إلى 12 وحدة وسعر حزمة موجب.", 422); Rules.Money(r.PriceMinor); break;
            default: throw new RuleException(Code, "Type de promotion inconnu. / نوع العرض الترويجي غير معروف.", 422);
        }
        // Application days: distinct values 0..6. An explicit empty set is refused;
        // a set covering all 7 days is stored as null, the same as no restriction.
        var days = (r.Days ?? []).Distinct().Order().ToArray();
        if (days.Any(d => d is < 0 or > 6) || r.Days is not null && days.Length == 0)
            throw new RuleException(Code, "Choisissez au moins un jour d’application. / اختر يوم تطبيق واحدا على الأقل.", 422);
        if (r.LimitUnits is < 0 or > 99)
            throw new RuleException(Code, "Limite par client : de 0 (illimitée) à 99. / الحد لكل زبون: من 0 (بدون حد) إلى 99.", 422);
        if (r.MinPurchaseMinor is < 0 or > 10_000_000)
            throw new RuleException(Code, "Achat minimum : de 0 à 100 000 DA. / الحد الأدنى للشراء: من 0 إلى 100 000 دج.", 422);
        if (r.UpliftPct is < 0 or > 300)
            throw new RuleException(Code, "Hausse attendue : de 0 à 300 %. / الزيادة المتوقعة: من 0 إلى 300 %.", 422);
        if (r.Channel is not null and not "all" and not "fid")
            throw new RuleException(Code, "Canal inconnu. / قناة غير معروفة.", 422);
        // Only QtyPrice and Lot keep MinQuantity. PriceMinor is kept for those two kinds and for
        // Price.
        var gradeAware = r.Kind is "QtyPrice" or "Lot";
        // A Channel of "all" is stored as null, the same as no channel. Blank optional texts also
        // become null through Opt.
        return new(r.Id, version, name, r.Kind, ids, r.StartDate, r.EndDate, r.Active,
            r.Kind == "Bundle" ? r.BuyQuantity : 0, r.Kind == "Bundle" ? r.PayQuantity : 0,
            gradeAware ? r.MinQuantity : 0, gradeAware || r.Kind == "Price" ? r.PriceMinor : 0, r.Kind == "Percent" ? r.Bps : 0, at, by,
            Opt(r.NameAr, "Nom arabe", 80), days.Length is 0 or 7 ? null : days,
            r.LimitUnits, r.MinPurchaseMinor, r.Channel == "fid" ? "fid" : null, r.UpliftPct, Opt(r.Conditions, "Conditions", 120), null);
    }

    /// <summary>
    /// Returns null for null or whitespace text; otherwise Rules.Text applies label `l` and maximum
    /// length `m`.
    /// </summary>
    internal static string? Opt(string? v, string l, int m) => string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, l, m);

    /// <summary>Amount for `price` × `qty` less `bps` basis points. The quantity is
    /// in thousandths: 2 kg is 2 000, not 2.</summary>
    static long Net(long price, long qty, int bps = 0) => Rules.Round((decimal)price * qty * (10_000 - bps) / 10_000_000m);

    /// <summary>
    /// Bundle and Lot count only whole units. With 7 000 and a Bundle of 3 pay 2, 7 / 3 = 2 groups
    /// give 2 free units. A Lot of 3 for 500 at a unit price of 200 saves 2 × (600 − 500) = 200.
    /// The result is clamped between 0 and the full line amount.
    /// </summary>
    public static long Discount(Promotion p, long unitPrice, long qtyMilli) =>
        Math.Clamp(p.Kind switch
        {
            // `n` articles payent `m`: tout groupe de `n` en donne `n - m` gratuits.
            "Bundle" => qtyMilli / 1000 / p.BuyQuantity * (p.BuyQuantity - p.PayQuantity) * unitPrice,
            // Unité plus chère qu'au-delà du minimum → chaque unité prend le prix le plus bas.
            "QtyPrice" => qtyMilli >= p.MinQuantity * 1000L && p.PriceMinor < unitPrice
                ? Net(unitPrice, qtyMilli) - Net(p.PriceMinor, qtyMilli) : 0,
            "Percent" => Net(unitPrice, qtyMilli) - Net(unitPrice, qtyMilli, p.Bps),
            "Price" => p.PriceMinor >= unitPrice ? 0 : Net(unitPrice, qtyMilli) - Net(p.PriceMinor, qtyMilli),
            // x unités à y : le paquet remplace les unités en trop.
            "Lot" => p.MinQuantity > 0 && p.PriceMinor < unitPrice * p.MinQuantity
                ? qtyMilli / 1000 / p.MinQuantity * (unitPrice * p.MinQuantity - p.PriceMinor) : 0,
            _ => 0,
        }, 0, Net(unitPrice, qtyMilli));

    /// Applies the running promotions to the basket lines; the minimum purchase
    /// is checked against the full basket before promotions.
    public static IReadOnlyList<BasketLine> Apply(IReadOnlyList<BasketLine> lines, Func<BasketLine, long> unitPrice,
        IReadOnlyList<Promotion> promotions, DateOnly day, bool loyalCustomer = false)
    {
        // The basket total uses undiscounted unit prices for every line, including lines that
        // already carry a discount.
        var basket = lines.Sum(l => Net(unitPrice(l), l.QuantityMilli));
        // "fid" promotions apply only to loyal customers.
        var running = promotions.Where(p => Running(p, day) && (p.Channel != "fid" || loyalCustomer) && basket >= p.MinPurchaseMinor).ToArray();
        // Returns the same list instance when nothing runs.
        if (running.Length == 0) return lines;
        return [.. lines.Select(l =>
        {
            // A line that already has a discount or a price override is never given a promotion.
            if (l.DiscountBps != 0 || l.DiscountMinor != 0 || l.PriceMinor is not null) return l;
            // LimitUnits caps the quantity passed to Discount, so a limit of 2 prices at most 2
            // 000 thousandths.
            var price = unitPrice(l);
            // Best offer wins; among equal ones, the promotion with the lowest id.
            var best = running
                .Where(p => p.ProductIds.Contains(l.ProductId))
                .Select(p => (p, amount: Discount(p, price,
                    p.LimitUnits > 0 ? Math.Min(l.QuantityMilli, p.LimitUnits * 1000L) : l.QuantityMilli)))
                .Where(x => x.amount > 0)
                .OrderByDescending(x => x.amount).ThenBy(x => x.p.Id)
                .FirstOrDefault();
            // A default tuple has a null promotion when no offer is positive. The reason text is
            // cut to 120 characters.
            return best.p is null ? l
                : l with { DiscountMinor = best.amount, DiscountReason = ("Promotion : " + best.p.Name)[..Math.Min(120, ("Promotion : " + best.p.Name).Length)] };
        })];
    }
}
