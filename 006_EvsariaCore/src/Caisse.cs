/*
 * Declares immutable records for the shop's receipt header and for a sellable product, with its
 * price, tax, stock, codes, tariffs and packagings.
 */
namespace Evsaria.Core;

public sealed record CaisseShop(string Name, string Address, string Phone, string Footer);
/// <summary>
/// CeilingMinor is dropped from JSON output when null, and Specs and CeilingMinor default to null.
/// </summary>
public sealed record CaisseProduct(
    Guid Id, string Reference, string Name, string NameAr, string Family, string Unit,
    bool TrackStock, long PriceMinor, int TaxBps, int Version, long StockMilli,
    IReadOnlyList<string> Codes, bool Regulated, string? PhotoHash, string? Brand,
    IReadOnlyList<ProductTariff> Tariffs, IReadOnlyList<ProductPackaging> Packagings,
    IReadOnlyList<string>? Specs = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    long? CeilingMinor = null);
