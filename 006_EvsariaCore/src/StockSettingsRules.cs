using System;

namespace Evsaria.Core;

/// <summary>What the stock settings screen may set — never the timestamps, not the user.</summary>
public sealed record ChangeStockSettings(
    int ExpectedVersion,
    string LotConsumption,
    string ExpiredLotSales,
    int LotAlertDays,
    bool RequireLotAtReceipt,
    string CancelledSaleLots,
    string ReorderBasis,
    int ReorderWindowDays,
    int ReorderSafetyDays,
    int ReorderTargetDays,
    bool ReorderRoundUnits,
    string? CostMethod = null);

/// <summary>The settings together with the defaults, so the screen never repeats them.</summary>
public sealed record StockSettingsView(
    StockSettings Settings,
    StockSettings Defaults,
    bool Installed,
    bool WarehousesInstalled,
    bool LotsInstalled,
    bool ReorderInstalled);

/// <summary>
/// Rules for the stock settings: each value comes back to something the code knows.
/// Pure and stateless: inputs in, a verdict out.
/// </summary>
public static class StockSettingsRules
{
    private static string Pick(string? v, string field, params string[] allowed)
    {
        // Comparison is exact and case-sensitive; null is refused rather than defaulted.
        if (v is null || !Array.Exists(allowed, a => a == v))
            throw new RuleException("INVALID_SETTING", $"Valeur non reconnue pour « {field} ». / قيمة غير معروفة لـ « {field} ».", 422);
        return v;
    }

    private static int Range(int v, string field, int min, int max)
    {
        // Both bounds are inclusive.
        if (v < min || v > max)
            throw new RuleException("INVALID_SETTING", $"« {field} » doit être compris entre {min} et {max}. / « {field} » يجب أن يكون بين {min} و{max}.", 422);
        return v;
    }

    /// <summary>The weighted average cost after a receipt: what that stock and what those units
    /// cost, weighed together. The money rounds half away from zero — the product's arithmetic.
    /// Nothing on hand (or a first price) makes the new price simply this receipt's.</summary>
    public static long WeightedCost(long stockBeforeMilli, long currentCostMinor, long receivedMilli, long unitCostMinor)
    {
        // A zero or negative stock, or no current cost, would distort or divide by zero, so the
        // receipt's unit cost stands alone.
        if (stockBeforeMilli <= 0 || currentCostMinor <= 0 || receivedMilli <= 0)
            return unitCostMinor;
        // Both quantities are in thousandths, so the scale cancels in the ratio. Example: 2000
        // milli at 500 plus 1000 milli at 800 gives (1,000,000 + 800,000) / 3000 = 600.
        return (long)decimal.Round(
            ((decimal)stockBeforeMilli * currentCostMinor + (decimal)receivedMilli * unitCostMinor)
            / (stockBeforeMilli + receivedMilli),
            0, MidpointRounding.AwayFromZero);
    }

    /// <summary>The one complete settings object put into the database — shape and version.</summary>
    public static StockSettings Validate(ChangeStockSettings r, int version, DateTimeOffset at, Guid by)
    {
        // Each argument is checked in order, so the first bad field is the one reported.
        var s = new StockSettings(
            version,
            Pick(r.LotConsumption, "Ordre de sortie des lots",
                "UnassignedFirst", "LotsFirst"),
            Pick(r.ExpiredLotSales, "Vente des lots périmés",
                "Block", "Allow"),
            Range(r.LotAlertDays, "Alerte de péremption (jours)", 1, 365),
            r.RequireLotAtReceipt,
            Pick(r.CancelledSaleLots, "Annulation d’une vente",
                "Unassigned", "OriginalLots"),
            Pick(r.ReorderBasis, "Stock pris en compte",
                "Total", "Principal"),
            Range(r.ReorderWindowDays, "Période analysée (jours)", 7, 365),
            Range(r.ReorderSafetyDays, "Minimum suggéré (jours)", 1, 180),
            Range(r.ReorderTargetDays, "Niveau cible suggéré (jours)", 1, 365),
            r.ReorderRoundUnits,
            at, by,
            r.CostMethod is null
                ? "Weighted"
                : Pick(r.CostMethod, "Prix d’achat des articles",
                    "Weighted", "Last"));
        // Checked after the ranges, since both days must first be valid; the target may equal the
        // minimum but never fall below it.
        if (s.ReorderTargetDays < s.ReorderSafetyDays)
            throw new RuleException("INVALID_SETTING",
                "Le niveau cible suggéré doit couvrir au moins autant de jours que le minimum. / يجب أن يغطي المستوى المستهدف المقترح عددا من الأيام لا يقل عن الحد الأدنى.", 422);
        return s;
    }
}
