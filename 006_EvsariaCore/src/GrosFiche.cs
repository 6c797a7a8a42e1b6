namespace Evsaria.Core;

// A gros client's tarif pick for one product: a tariff and the price that product has there.
public sealed record GrosTierPrice(string Tariff, long PriceMinor);

// One undeleted product as a gros back-office sees it: the public identity
// (Reference + Version) plus the gros information, with a price per tariff.
public sealed record GrosProductRow(
    Guid Id, string Reference, string Name, string NameAr, string Family, string Unit,
    long CostMinor, string Location, int? WeightGrams, int? VolumeCm3,
    IReadOnlyList<GrosTierPrice> Prices, int Version, int InfoVersion);
