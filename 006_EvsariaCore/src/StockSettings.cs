/*
 * Stock settings are one immutable, versioned record, and Default supplies the starting values at
 * version 0.
 */
namespace Evsaria.Core;

public sealed record StockSettings(int Version, string LotConsumption, string ExpiredLotSales, int LotAlertDays, bool RequireLotAtReceipt, string CancelledSaleLots, string ReorderBasis, int ReorderWindowDays, int ReorderSafetyDays, int ReorderTargetDays, bool ReorderRoundUnits, DateTimeOffset? UpdatedAt = null, Guid? UpdatedBy = null, string CostMethod = "Weighted")
{
    /// <summary>
    /// Uses a 30-day lot alert and a reorder window of 30, safety of 7 and target of 21 days, and
    /// CostMethod defaults to Weighted.
    /// </summary>
    public static readonly StockSettings Default = new(0, "UnassignedFirst", "Block", 30, false, "Unassigned", "Total", 30, 7, 21, true);
}
