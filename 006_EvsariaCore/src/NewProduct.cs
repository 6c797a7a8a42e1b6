namespace Evsaria.Core;

/// A product to create, with its opening stock.
public sealed record NewProduct(
    Guid Id, string Reference, string Name, string Unit, bool TrackStock, long PriceMinor, long CostMinor,
    int TaxBps, long OpeningStockMilli, IReadOnlyList<Identifier> Identifiers);
