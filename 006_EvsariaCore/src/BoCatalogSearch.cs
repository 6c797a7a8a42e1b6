using System.Text.Json.Serialization;

namespace Evsaria.Core;

// One undeleted product for the back-office, enough to browse and stock it.
public sealed record BoCatalogItem(
    Guid Id, string Reference, string Name, string NameAr, string Family, string Unit,
    bool TrackStock, long PriceMinor, int TaxBps, int Version,
    IReadOnlyList<ProductTariff> Tariffs,
    string Barcode, long StockMilli, long PackMilli, string Location,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CostMinor = null);

// One page of the catalogue plus the search itself: how many match before paging, and the
// families in the catalogue so the browse screen can offer a filter per family.
public sealed record BoCatalogSearch(
    IReadOnlyList<BoCatalogItem> Items, long Total, IReadOnlyList<string> Families);
