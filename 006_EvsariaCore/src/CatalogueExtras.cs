namespace Evsaria.Core;

/// <summary>
/// Per-row extras a real catalogue view carries but the catalogue queries do
/// not: wholesale-info (bonus / réf usine), the reorder rule (min-stock alert /
/// security stock), and the lot-ready marks.
/// </summary>
public sealed record CatalogueExtras(Guid ProductId, WholesaleInfo Info,
    ReorderRule Reorder, bool LotTracked, bool LotsReady, bool ReorderReady);

/// <summary>Minimal per-product catalogue row: id, Arabic name and minimum quantity.</summary>
public sealed record CatalogueRow(Guid Id, string NameAr, long? MinMilli);
