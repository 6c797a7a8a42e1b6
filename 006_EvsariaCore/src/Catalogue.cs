namespace Evsaria.Core;

/// <summary>Recalculates the prices of one gros tariff from cost, with its margin and rounding.</summary>
public sealed record RecalcGrosTier(int ExpectedVersion, string Tariff, int MarginBps, long RoundingMinor, string Family);

/// <summary>Replaces the quantity breaks of the gros tariffs.</summary>
public sealed record SaveGrosBreaks(int ExpectedVersion, IReadOnlyList<TierBreak> Breaks);

/// <summary>Outcome of one mutation that touches the whole catalogue prices.</summary>
public sealed record GrosPricesChanged(CatalogueSettings Settings, int Products);

/// <summary>
/// The gros-sale tariff rules: prices from cost, margins and coefficients, and the
/// tariff prices of a product.
/// </summary>
public static class GrosRules
{
    public const int MaxTiers = 6;
    public const int MinTiers = 2;

    /// <summary>
    /// The gros price of a product, with a margin over cost (in basis points, zero = no margin)
    /// rounded up to the tier's own rounding.
    /// </summary>
    public static long FromCost(long costMinor, int marginBps, long roundingMinor)
    {
        // Price is the cost times (10000 + margin) / 10000, computed in decimal and rounded up to
        // a whole minor unit. A cost of 1234 with a 2500 bps margin gives 1542.5, which becomes
        // 1543.
        long price = (long)Math.Ceiling((decimal)costMinor * (10000 + marginBps) / 10000);
        // Rounds up to the next multiple of the rounding. With a rounding of 50, 1543 becomes
        // 1550. A rounding of zero or less leaves the price unrounded.
        return roundingMinor > 0 ? (price + roundingMinor - 1) / roundingMinor * roundingMinor : price;
    }

    /// <summary>The margin of a coefficient (base 10 000 — unity is zero margin).</summary>
    public static int MarginBps(int coefBps) => coefBps - 10000;

    /// <summary>The coefficient a margin reads as; the margin must lie between 0 and 100 %.</summary>
    public static int CoefBps(int marginBps)
    {
        if (marginBps < 0 || marginBps > 10000)
        {
            throw new RuleException(
                "INVALID_MARGIN",
                "Marge par défaut : de 0 à 100 %. / الهامش الافتراضي: من 0 إلى 100 %.",
                422);
        }

        // Valid margins give coefficients from 10000 to 20000.
        return 10000 + marginBps;
    }

    /// <summary>The tariffs of a price map with one name's price set or replaced, alphabetical.</summary>
    public static IReadOnlyList<ProductTariff> WithPrice(IReadOnlyList<ProductTariff> tariffs, string tariff, long price)
    {
        string key = Rules.Normalize(tariff);
        // A null tariff list counts as empty. Names are compared after Rules.Normalize, so a name
        // that differs only in normalized form replaces the old entry instead of duplicating it.
        var list = (tariffs ?? [])
            .Where(t => Rules.Normalize(t.Name) != key)
            .ToList();
        list.Add(new ProductTariff(tariff, price));
        return list.OrderBy(t => t.Name, StringComparer.CurrentCulture).ToArray();
    }
}
