/*
 * Holds one immutable record that describes a selection of model, shop and grids together with its
 * stock rows and warehouse.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Record equality compares the Sizes and Colors arrays and the Rows list by reference, so two
    /// states with equal contents are not equal.
    /// </summary>
    private sealed record HaSelectionState(
        TdItem Model,
        TdItem Shop,
        TdItem Grids,
        ProductModel Central,
        string ModelKey,
        string ShopKey,
        string[] Sizes,
        string[] Colors,
        string Signature,
        IReadOnlyList<HabillementStockRow> Rows,
        string WarehouseCode,
        string WarehouseName);
}
