/*
 * Declares immutable positional records for a stock comparison: one row per cell, aggregate
 * totals, and a top-level comparison that bundles both with a link, a read time and the warehouse
 * code and name.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Evsaria.Core;

public sealed record HabillementStockRow(
    int HaColorIndex,
    string HaColor,
    string HaSize,
    Guid ProductId,
    string Reference,
    string Name,
    IReadOnlyList<string> CoreValues,
    long HaMilli,
    long CoreMilli,
    long DeltaMilli,
    int ProductVersion,
    long StockRevision);

public sealed record HabillementStockTotals(
    long HaMilli,
    long CoreMilli,
    long DeltaMilli,
    int MatchingCells,
    int DifferentCells);

/// <summary>
/// Rows and Totals are set independently, so nothing in this record keeps the totals consistent
/// with the rows.
/// </summary>
public sealed record HabillementStockComparison(
    int ConfigurationVersion,
    HabillementStockLink Link,
    DateTimeOffset ReadAt,
    IReadOnlyList<HabillementStockRow> Rows,
    HabillementStockTotals Totals,
    string WarehouseCode,
    string WarehouseName);
