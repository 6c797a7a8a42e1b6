/*
 * Records describing a stock selection for one variant model: the document, shop, grid, variant
 * model and warehouse ids with the versions each is expected to have, optional axes, and explicit
 * links from HA colour indexes and sizes to core values.
 */
namespace Evsaria.Core;

/// <summary>
/// Explicit value links for one HA variant model.
/// </summary>
public sealed record HabillementStockSelection(
    Guid HaModelDocumentId, int ExpectedHaModelVersion,
    Guid HaShopDocumentId, int ExpectedHaShopVersion, int ExpectedHaGridsVersion,
    Guid VariantModelId, int ExpectedVariantModelVersion,
    Guid WarehouseId, int ExpectedWarehouseVersion,
    int? ColorAxis, int? SizeAxis,
    IReadOnlyList<HaStockColorLink> ColorLinks,
    IReadOnlyList<HaStockSizeLink> SizeLinks,
    IReadOnlyList<HaStockCellLink> CellLinks);

/// <summary>
/// Each cell link names the product for one colour index and size pair of the grid.
/// </summary>
public sealed record HaStockColorLink(int HaColorIndex, string CoreValue);
public sealed record HaStockSizeLink(string HaSize, string CoreValue);
public sealed record HaStockCellLink(int HaColorIndex, string HaSize, Guid ProductId);
