/*
 * Validates a product's packagings and quantity price breaks, files packaging barcodes among the
 * product's identifiers, and computes automatic discounts for basket lines. Apply drives the
 * discounts. It first clears any discount whose reason starts with an automatic prefix. It then
 * computes the packaging discount, the product break and the tariff break, and keeps only the
 * largest. The reason prefixes act as shared markers: Discount and the break methods write them,
 * and Auto, IsAutomatic, Strip and Apply read them, so changing a prefix changes which discounts
 * count as recomputable. ForView and KeepCosts hide purchase costs from a view and restore them by
 * packaging name.
 */
using System.Globalization;
using System.Text;

namespace Evsaria.Core;

public static class PackagingRules
{
    /// <summary>
    /// Contexte du code-barres d'un conditionnement, rangé avec les codes de l'article (« Conditionnement : Carton »).
    /// </summary>

    public const string ContextPrefix = "Conditionnement : ";
    /// <summary>Même forme, pour le motif de la remise d'une ligne de facture (« Conditionnement : 2 × Carton »).</summary>

    public const string ReasonPrefix = "Conditionnement : ";

    /// <summary>
    /// Prefix for break discount reasons, recognised by Auto alongside the packaging prefix, which
    /// ContextPrefix, ReasonPrefix and PackagingHint all share.
    /// </summary>
    public const string BreakPrefix = "Prix dégressif : ";

    /// <summary>
    /// Quantité à imprimer : en conditionnements entiers quand l'un d'eux tombe juste (« 3 Carton », avec « (36 kg) »
    /// en détail) ; sinon la décomposition seule (« soit 4 Carton + 2 kg »).
    /// </summary>
    public static (string quantityEntiers, string detail) PrintQuantity(IReadOnlyList<PackHint> hints, Guid productId, long qtyMilli, string unit)
    {
        // Uses the first hint for the product; with no hint, no packagings, or a non-positive
        // quantity, both parts are null.
        var packs = hints?.FirstOrDefault(h => h.ProductId == productId)?.Packagings;
        if (packs == null || packs.Count == 0 || qtyMilli <= 0) return (null, null);
        var qty = qtyMilli / 1000m;
        var shown = qty.ToString("0.###", CultureInfo.GetCultureInfo("fr-FR"));
        // Picks the largest packaging that divides the quantity exactly: with packs of 12000 and
        // 5000 milli and 36000 ordered, 12000 fits three times, giving "3 Carton" and "(36 kg)".
        var exact = packs.OrderByDescending(p => p.QuantityMilli).FirstOrDefault(p => qtyMilli >= p.QuantityMilli && qtyMilli % p.QuantityMilli == 0);
        if (exact != null) return ($"{qtyMilli / exact.QuantityMilli} {exact.Name}", $"({shown} {unit})");
        // With no exact fit, falls back to the largest packaging not above the quantity: 42000
        // with a 12000 pack gives whole 3, rest 6000, "soit 3 Carton + 6 kg".
        var main = packs.OrderByDescending(p => p.QuantityMilli).FirstOrDefault(p => p.QuantityMilli <= qtyMilli);
        // A quantity smaller than every packaging has no decomposition.
        if (main == null) return (null, null);
        var whole = qtyMilli / main.QuantityMilli;
        var rest = qtyMilli - whole * main.QuantityMilli;
        return (null, $"soit {whole} {main.Name} + {(rest / 1000m).ToString("0.###", CultureInfo.GetCultureInfo("fr-FR"))} {unit}");
    }
    /// <summary>
    /// Returns an empty array for null and otherwise a cleaned copy sorted by quantity, throwing
    /// RuleException with status 422 on the first problem.
    /// </summary>
    public static IReadOnlyList<ProductPackaging> Validate(IReadOnlyList<ProductPackaging> list)
    {
        if (list == null) return Array.Empty<ProductPackaging>();
        if (list.Count > 10)
            throw new RuleException("INVALID_PACKAGING", "Au maximum dix conditionnements par article. / عشر تعبئات على الأكثر لكل مادة.", 422);
        var cleaned = list.Select(x =>
        {
            if (x == null) throw new RuleException("INVALID_PACKAGING", "Conditionnement incomplet. / تعبئة ناقصة.", 422);
            // The name is NFKC-normalized before Rules.Text applies its label and 40-character
            // limit, so compatibility forms of the same name end up equal.
            var name = Rules.Text(x.Name?.Normalize(NormalizationForm.FormKC), "Nom du conditionnement", 40);
            // A packaging must hold strictly more than one unit (above 1000 milli). This also
            // keeps the divisors used by Discount and Describe above zero for packagings cleaned
            // here.
            if (x.QuantityMilli <= 1000 || x.QuantityMilli > Rules.MaxQuantity)
                throw new RuleException("INVALID_PACKAGING", $"« {name} » : indiquez combien d'unités il contient (plus d'une). / « {name} »: اذكر عدد الوحدات التي يحتويها (أكثر من واحدة).", 422);
            var barcode = string.IsNullOrWhiteSpace(x.Barcode) ? null : Rules.Text(x.Barcode, "Code-barres du conditionnement", 100);
            if (x.PriceMinor != null)
            {
                if (x.PriceMinor <= 0)
                    throw new RuleException("INVALID_PACKAGING", $"« {name} » : le prix doit être positif, ou laissé vide. / « {name} »: يجب أن يكون السعر موجبا، أو اتركه فارغا.", 422);
                Rules.Money(x.PriceMinor.Value);
            }
            if (x.CostMinor != null)
            {
                if (x.CostMinor <= 0)
                    throw new RuleException("INVALID_PACKAGING", $"« {name} » : le prix d’achat doit être positif, ou laissé vide. / « {name} »: يجب أن يكون سعر الشراء موجبا، أو اتركه فارغا.", 422);
                Rules.Money(x.CostMinor.Value);
            }
            if (x.WeightGrams != null && (x.WeightGrams <= 0 || x.WeightGrams > 100000000L))
                throw new RuleException("INVALID_PACKAGING", $"« {name} » : poids invalide. / « {name} »: وزن غير صالح.", 422);
            // NotSold is stored only as true or null, never false.
            return new ProductPackaging(name, x.QuantityMilli, barcode, x.PriceMinor, x.CostMinor, x.WeightGrams, x.NotSold == true ? true : (bool?)null);
        }).ToArray();
        // Names are compared after Rules.Normalize with ordinal equality, so names differing only
        // in what Normalize removes count as duplicates.
        if (cleaned.Select(v => Rules.Normalize(v.Name)).Distinct(StringComparer.Ordinal).Count() != cleaned.Length)
            throw new RuleException("DUPLICATE_PACKAGING", "Chaque conditionnement doit avoir un nom différent. / يجب أن يكون لكل تعبئة اسم مختلف.", 422);
        // Quantities must be distinct too, which makes the ascending order below strict.
        if (cleaned.Select(v => v.QuantityMilli).Distinct().Count() != cleaned.Length)
            throw new RuleException("DUPLICATE_PACKAGING", "Deux conditionnements ne peuvent pas contenir la même quantité. / لا يمكن أن تحتوي تعبئتان على نفس الكمية.", 422);
        return cleaned.OrderBy(v => v.QuantityMilli).ToArray();
    }

    /// <summary>
    /// Valide l'ensemble *et* range le code-barres de chaque conditionnement avec ceux de l'article, sous le contexte
    /// « Conditionnement : … » ; les codes de conditionnement précédents sont remplacés.
    /// </summary>

    public static Product Attach(Product product, IReadOnlyList<ProductPackaging> list)
    {
        var cleaned = Validate(list);
        // Drops earlier packaging barcodes (kind "barcode" with the packaging context) and keeps
        // every other identifier, so the new set replaces the old one.
        var identifiers = product.Identifiers
            .Where(i => i.Kind != "barcode" || !i.Context.StartsWith(ContextPrefix, StringComparison.Ordinal))
            .ToList();
        foreach (var v in cleaned.Where(v => v.Barcode != null))
        {
            // Compares against the article's own codes and against codes added earlier in this
            // loop, so two packagings sharing a barcode are rejected as well.
            if (identifiers.Any(i => i.Kind == "barcode" && Rules.Normalize(i.Value) == Rules.Normalize(v.Barcode)))
                throw new RuleException("DUPLICATE_IDENTIFIER",
                    $"Le code-barres de « {v.Name} » est déjà celui de l'article ou d'un autre conditionnement. / الرمز الشريطي لـ « {v.Name} » هو نفسه رمز المادة أو رمز تعبئة أخرى.", 422);
            identifiers.Add(new Identifier("barcode", v.Barcode, ContextPrefix + v.Name));
        }
        // The limit of 40 is checked after the packaging codes are added.
        if (identifiers.Count > 40)
            throw new RuleException("INVALID_IDENTIFIERS", "Trop de codes sur cet article. / رموز كثيرة جدا على هذه المادة.", 422);
        // An empty packaging list is stored as null.
        return product with { Packagings = cleaned.Count == 0 ? null : cleaned, Identifiers = identifiers };
    }

    /// <summary>
    /// Amount for a quantity in thousandths: price 250 and 1500 milli give 250 × 1500 / 1000 = 375
    /// before Rules.Round.
    /// </summary>
    static long Net(long price, long qtyMilli) => Rules.Round((decimal)price * qtyMilli / 1000);

    /// <summary>
    /// La remise d'un conditionnement : les gros paquets d'abord, le reste au tarif de l'article.
    /// </summary>

    public static (long discount, string reason) Discount(Product p, long unitPrice, long qtyMilli)
    {
        // Greedy: only priced packagings, largest first, each taking as many whole packs as the
        // remaining quantity allows.
        if (p.Packagings is not { Count: > 0 }) return (0, "");
        var remaining = qtyMilli;
        long discount = 0;
        var lines = new List<string>();
        foreach (var packaging in p.Packagings.Where(x => x.PriceMinor != null).OrderByDescending(x => x.QuantityMilli))
        {
            // Unit price 100, 25000 milli, a 12000 pack priced 1000: count 2, full Net(100, 24000)
            // = 2400, cheaper 2000, discount 400, remaining 1000.
            var count = remaining / packaging.QuantityMilli;
            if (count <= 0) continue;
            var full = Net(unitPrice, checked(count * packaging.QuantityMilli));
            var cheaper = checked(count * packaging.PriceMinor!.Value);
            // A pack that is not cheaper is skipped, and its quantity stays available for smaller
            // packs.
            if (cheaper >= full) continue;
            discount += full - cheaper;
            remaining -= count * packaging.QuantityMilli;
            lines.Add($"{count} × {packaging.Name}");
        }
        if (discount <= 0) return (0, "");
        // The total discount is capped at the line's full amount, and the reason lists each pack
        // count used, joined by " + ".
        return (Math.Min(discount, Net(unitPrice, qtyMilli)), PackagingHint + string.Join(" + ", lines));
    }
    const string PackagingHint = ContextPrefix;

    /// <summary>
    /// A null reason counts as empty. Any reason with either prefix is treated as produced here.
    /// </summary>
    static bool Auto(string reason) => (reason ?? "").StartsWith(PackagingHint, StringComparison.Ordinal) ||
        (reason ?? "").StartsWith(BreakPrefix, StringComparison.Ordinal);

    /// <summary>Les paliers de prix dégressif d'un article : cinq au plus, chacun plus haut et plus remisé que le précédent.</summary>
    public static IReadOnlyList<PriceBreak> ValidateBreaks(IReadOnlyList<PriceBreak> list)
    {
        // Null or empty gives null rather than an empty array.
        if (list == null || list.Count == 0) return null;
        if (list.Count > 5)
            throw new RuleException("INVALID_PRICE_BREAKS", "Cinq paliers au plus par article. / خمس شرائح على الأكثر لكل مادة.", 422);
        var ordered = list.OrderBy(x => x.FromMilli).ToArray();
        for (var i = 0; i < ordered.Length; i++)
        {
            var b = ordered[i];
            if (b.FromMilli <= 1000 || b.FromMilli > 1000000000000L)
                throw new RuleException("INVALID_PRICE_BREAKS", "Un palier commence au-delà d'une unité. / تبدأ الشريحة بأكثر من وحدة واحدة.", 422);
            if (b.DiscountBps < 1 || b.DiscountBps > 9000)
                throw new RuleException("INVALID_PRICE_BREAKS", "La remise d'un palier va de 0,01 % à 90 %. / تخفيض الشريحة من 0,01 % إلى 90 %.", 422);
            // After sorting by threshold, each tier must start strictly higher and carry strictly
            // more basis points than the one before.
            if (i > 0 && (b.FromMilli == ordered[i - 1].FromMilli || b.DiscountBps <= ordered[i - 1].DiscountBps))
                throw new RuleException("INVALID_PRICE_BREAKS", "Chaque palier doit commencer plus haut et donner une remise plus forte que le précédent. / يجب أن تبدأ كل شريحة أعلى من السابقة وأن تعطي تخفيضا أكبر منها.", 422);
        }
        return ordered;
    }

    /// <summary>
    /// La remise d'un palier : le plus grand palier dont la quantité commandée atteint le seuil.
    /// </summary>

    public static (long discount, string reason) BreakDiscount(Product p, long unitPrice, long qtyMilli)
    {
        // Takes the highest threshold the quantity reaches; with no breaks or none reached, there
        // is no discount.
        var tier = (p.PriceBreaks ?? Array.Empty<PriceBreak>()).Where(x => qtyMilli >= x.FromMilli).OrderByDescending(x => x.FromMilli).FirstOrDefault();
        if (tier == null) return (0, "");
        // Basis points of 10000: a net of 10000 at 500 bps gives 500.
        var discount = Rules.Round((decimal)Net(unitPrice, qtyMilli) * tier.DiscountBps / 10000);
        // The reason is formatted in French, for example "Prix dégressif : dès 2,5 kg −12,5 %".
        return discount > 0 ? (discount, BreakPrefix + "dès " + ((decimal)tier.FromMilli / 1000).ToString("0.###", Fr) + " " + p.Unit + " −" + ((decimal)tier.DiscountBps / 100).ToString("0.##", Fr) + " %") : (0, "");
    }


    /// <summary>
    /// Shared fr-FR culture for number formatting in break reasons.
    /// </summary>
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Une remise imposée par un caractère de l'article — conditionnement, palier — porte notre marque et peut être
    /// recalculée ; une remise en pourcentage ne l'est pas.
    /// </summary>

    public static bool IsAutomatic(BasketLine l) => l.DiscountBps == 0 && Auto(l.DiscountReason);

    /// <summary>
    /// Les lignes, remises automatiques retirées.
    /// </summary>

    public static IReadOnlyList<BasketLine> Strip(IReadOnlyList<BasketLine> lines) =>
        lines.Select(l => IsAutomatic(l) ? l with { DiscountMinor = 0, DiscountReason = null } : l).ToArray();
    /// <summary>
    /// Like BreakDiscount, but the breaks are shared, and each applies only when one of its tariff
    /// names matches the line's tariff after Rules.Normalize (a null tariff becomes empty).
    /// </summary>
    public static (long discount, string reason) TierBreakDiscount(Product p, string tariff, long unitPrice, long qtyMilli, IReadOnlyList<TierBreak> breaks)
    {
        if (breaks == null || breaks.Count == 0) return (0, "");
        var tariffKey = Rules.Normalize(tariff ?? "");
        var tier = breaks.Where(x => qtyMilli >= x.MinMilli && x.Tariffs.Any(n => Rules.Normalize(n) == tariffKey))
                         .OrderByDescending(x => x.MinMilli).FirstOrDefault();
        if (tier == null) return (0, "");
        var net = Net(unitPrice, qtyMilli);
        var discount = Rules.Round((decimal)net * tier.Bps / 10000);
        // Floor at cost: selling at 100 with cost 80 on 10 units gives net 1000 and floor 800, so
        // a 30% discount (300) is cut to 200. If the unit price is below cost, the floor is the
        // net itself and any discount drops to zero.
        var cost = unitPrice >= p.CostMinor ? Net(p.CostMinor, qtyMilli) : net;
        var capped = net - discount < cost;
        if (capped) discount = Math.Max(0, net - cost);
        return discount > 0
            ? (discount, BreakPrefix + "dès " + ((decimal)tier.MinMilli / 1000).ToString("0.###", Fr) + " " + p.Unit + " −" + ((decimal)tier.Bps / 100).ToString("0.##", Fr) + " %" + (capped ? " (plafonné au coût)" : ""))
            : (0, "");
    }

    public static IReadOnlyList<BasketLine> Apply(IReadOnlyList<BasketLine> lines, Func<BasketLine, long> unitPrice, IReadOnlyDictionary<Guid, Product> products) =>
        Apply(lines, unitPrice, products, null);

    /// <summary>
    /// Automatic discounts are cleared first, including DiscountBps, so a line is recomputed from
    /// zero rather than compared against its stale value.
    /// </summary>
    public static IReadOnlyList<BasketLine> Apply(IReadOnlyList<BasketLine> lines, Func<BasketLine, long> unitPrice, IReadOnlyDictionary<Guid, Product> products, IReadOnlyList<TierBreak> tierBreaks) =>
        lines.Select(l =>
        {
            if (Auto(l.DiscountReason)) l = l with { DiscountMinor = 0, DiscountBps = 0, DiscountReason = null };
            // Une ligne qui porte son propre prix ne se recalcule pas.
            if (l.PriceMinor != null) return l;
            // Une remise laissée par le poste ne se recalcule pas ; celle d'une promotion se recalcule.
            if (l.DiscountBps != 0) return l;
            // A manual amount discount is left untouched unless its reason marks a promotion.
            if (l.DiscountMinor != 0 && !(l.DiscountReason ?? "").StartsWith("Promotion : ", StringComparison.Ordinal)) return l;
            // Lines whose product is not in the dictionary are returned unchanged. This also means
            // unitPrice runs only for known products.
            if (!products.TryGetValue(l.ProductId, out var p)) return l;
            var (discount, reason) = Discount(p, unitPrice(l), l.QuantityMilli);
            var (extra, extraReason) = BreakDiscount(p, unitPrice(l), l.QuantityMilli);
            // The candidates are not added together. Strict comparisons mean a tie keeps the
            // packaging discount over the product break, and that over the tariff break.
            if (extra > discount) { discount = extra; reason = extraReason; }
            var (tier, tierReason) = TierBreakDiscount(p, l.TariffName, unitPrice(l), l.QuantityMilli, tierBreaks);
            if (tier > discount) { discount = tier; reason = tierReason; }
            // Jamais en dessous de la remise déjà accordée.
            if (discount <= l.DiscountMinor) return l;
            // The reason is cut to 120 characters.
            return l with { DiscountMinor = discount, DiscountReason = reason.Length > 120 ? reason[..120] : reason };
        }).ToArray();

    /// <summary>Les lignes d'une facture, remises automatiques recalculées au tarif de chaque ligne.</summary>

    public static IReadOnlyList<BasketLine> Lines(IReadOnlyList<BasketLine> lines, IReadOnlyDictionary<Guid, Product> products, IReadOnlyList<TierBreak> tierBreaks = null)
    {
        // The price is the tariff price resolved for the line's tariff, or the product's base
        // price when none resolves. The indexer is safe here because Apply calls it only after
        // finding the product.
        return Apply(lines, l =>
        {
            var p = products[l.ProductId];
            return ProductTariffRules.Resolve(p, l.TariffName)?.PriceMinor ?? p.PriceMinor;
        }, products, tierBreaks);
    }

    /// <summary>
    /// Les conditionnements tels qu'ils sont montrés : sans le prix d'achat quand la vue n'a pas le droit de le lire.
    /// </summary>

    public static IReadOnlyList<ProductPackaging> ForView(IReadOnlyList<ProductPackaging> list, bool costs) =>
        !costs && list != null ? list.Select(x => x with { CostMinor = null }).ToArray() : list;
    /// <summary>
    /// Les conditionnements envoyés, chacun avec le prix d'achat du conditionnement de même nom déjà enregistré.
    /// </summary>

    public static IReadOnlyList<ProductPackaging> KeepCosts(IReadOnlyList<ProductPackaging> sent, IReadOnlyList<ProductPackaging> previous) =>
        sent?.Select(x => x with { CostMinor = (previous?.FirstOrDefault(p => Rules.Normalize(p.Name) == Rules.Normalize(x.Name)))?.CostMinor }).ToArray();

    /// <summary>
    /// Unlike PrintQuantity, there is no search for an exact fit, and formatting uses the current
    /// culture: with packs of 12000 and 5000 and 15000 ordered, this gives "1 Carton + 3 kg", where
    /// PrintQuantity would give three of the 5000 pack.
    /// </summary>
    public static string Describe(Product p, long qtyMilli)
    {
        var main = p.Packagings?.OrderByDescending(x => x.QuantityMilli).FirstOrDefault(x => x.QuantityMilli <= qtyMilli);
        // With no packaging, or a quantity below the smallest one, only the plain quantity and
        // unit are shown.
        if (main == null) return $"{qtyMilli / 1000m:0.###} {p.Unit}";
        var whole = qtyMilli / main.QuantityMilli;
        var rest = qtyMilli - whole * main.QuantityMilli;
        return rest == 0 ? $"{whole} {main.Name}" : $"{whole} {main.Name} + {rest / 1000m:0.###} {p.Unit}";
    }
}
