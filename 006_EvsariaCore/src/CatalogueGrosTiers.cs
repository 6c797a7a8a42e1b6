namespace Evsaria.Core;

public static partial class CatalogueGrosRules
{
    /// <summary>
    /// The margin and rounding a stored tier regenerates its prices with: the margin its
    /// coefficient reads as, and its own rounding, else the grid's.
    /// </summary>
    public static (int MarginBps, long RoundingMinor) TierEconomics(CatalogueSettings settings, TierCoefficient tier) =>
        (GrosRules.MarginBps(tier.CoefBps), tier.RoundingMinor ?? settings.RoundingMinor);
}
