/*
 * Immutable records describe a stock valuation: per-product rows, per-warehouse and per-family
 * totals, and counts of products without cost or price, with every amount held as a long integer.
 */
namespace Evsaria.Postgres;

public sealed record StockValueRow(
    Guid ProductId, string Reference, string? Name, string Unit, long QuantityMilli, long UnitCostMinor, long ValueMinor,
    string? Family = null, long PriceMinor = 0L, int TaxBps = 0, long SaleValueMinor = 0L, long PriceHtMinor = 0L);

public sealed record StockValueByFamily(string? Family, long Items, long ValueMinor, long SaleValueMinor);

public sealed record StockValueByWarehouse(Guid WarehouseId, string Code, string Name, long ValueMinor);

/// <summary>
/// Parameters from SaleValueMinor onward have defaults, so positional construction can stop after
/// Truncated, and Families stays null unless supplied.
/// </summary>
public sealed record StockValueResult(
    DateTimeOffset At, long TotalValueMinor, long TotalItems,
    int ProductsWithoutCost, long QuantityWithoutCostMilli,
    IReadOnlyList<StockValueByWarehouse> Warehouses,
    IReadOnlyList<StockValueRow> Products, bool Truncated,
    long SaleValueMinor = 0L, long SaleValueTtcMinor = 0L,
    IReadOnlyList<StockValueByFamily>? Families = null,
    int ProductsWithoutPrice = 0,
    string PricingMode = "ht");
