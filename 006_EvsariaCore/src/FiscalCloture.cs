using System.Text.Json;

namespace Evsaria.Core;

// IFU (art. 144 & 144 bis) : art. 144 = biens 5 % + autres activités 12 %, minimum fiscal
// 30 000 DH. art. 144 bis = régime auto-entrepreneur : taux unique 0,5 %, minimum fiscal 10 000 DH.
// Les taux, minimums et seuils viennent des paramètres fiscaux en vigueur à la date donnée.
public sealed record IfuTaxResult(string Regime, long GoodsMinor, long ServicesMinor,
    decimal GoodsRate, decimal ServicesRate, long ComputedMinor, long MinimumMinor,
    long TaxMinor, bool MinimumApplied);

/// <summary>
/// Amounts are in minor units (hundredths); rate parameters are percentages and minimums and
/// thresholds are read in whole units, then multiplied by 100.
/// </summary>
public static class IfuTax
{
    public static IfuTaxResult Compute(string regime, long goods, long services,
        IReadOnlyList<FiscalParam> ps, DateOnly day)
    {
        // Negative turnover is clamped to zero, so the tax is never below the minimum floor.
        goods = Math.Max(0, goods); services = Math.Max(0, services);
        if (regime == "IFU_AE")
        {
            // 0,5 % sur tout, minimum 10 000 DH.
            var t = FiscalRules.Number(FiscalRules.At(ps, "IFU_AE.taux", day), 0.5m);
            var min = (long)(FiscalRules.Number(FiscalRules.At(ps, "IFU_AE.minimum", day), 10000m) * 100m);
            // One rate applies to the combined turnover, e.g. 3 000 000 minor at 0.5 % gives 15
            // 000, below the 1 000 000 floor.
            var c = Rules.Round((goods + services) * t / 100m);
            return new("IFU_AE", goods, services, t, t, c, min, Math.Max(min, c), c < min);
        }
        var gr = FiscalRules.Number(FiscalRules.At(ps, "IFU.taux_biens", day), 5m);
        var sr = FiscalRules.Number(FiscalRules.At(ps, "IFU.taux_autres", day), 12m);
        var mn = (long)(FiscalRules.Number(FiscalRules.At(ps, "IFU.minimum", day), 30000m) * 100m);
        // Each base is rounded on its own before summing, e.g. goods 100 000 at 5 % gives 5 000,
        // plus services 50 000 at 12 % gives 6 000.
        var g = Rules.Round(goods * gr / 100m) + Rules.Round(services * sr / 100m);
        return new("IFU", goods, services, gr, sr, g, mn, Math.Max(mn, g), g < mn);
    }

    // Seuil du régime : CA HT annuel ≤ seuil → IFU.
    public static long ThresholdMinor(string regime, IReadOnlyList<FiscalParam> ps, DateOnly day) =>
        (long)(FiscalRules.Number(FiscalRules.At(ps,
            regime == "IFU_AE" ? "IFU_AE.seuil" : "IFU.seuil",
            day), regime == "IFU_AE" ? 5000000m : 8000000m) * 100m);
}
