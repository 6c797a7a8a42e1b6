/*
 * Declares immutable records for products, their extra prices, suppliers and per-product flags,
 * serialized with System.Text.Json; products point to suppliers by the nullable SupplierId and
 * flags to products by ProductId.
 */
namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Extras is omitted from JSON when null, its default; TaxBps and ExtraPrices default to 0 and
/// false.
/// </summary>
public sealed record SupProduct(
    Guid Id,
    string Reference,
    string Name,
    string NameAr,
    string Family,
    string Brand,
    Guid? SupplierId,
    string Barcode,
    long CostMinor,
    long PriceMinor,
    long StockMilli,
    long Sold30Milli,
    bool Regulated,
    bool Fresh,
    int Version,
    string Unit,
    int TaxBps = 0,
    bool ExtraPrices = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<SupExtraPrice>? Extras = null);

public sealed record SupExtraPrice(
    string Kind,
    string Name,
    long PriceMinor,
    long CostMinor,
    long QuantityMilli = 1000);

public sealed record SupSupplier(
    Guid Id,
    string Code,
    string Name,
    string NameAr,
    bool AcceptsReturns,
    string ReturnPolicy);

/// <summary>
/// CeilingMinor is left out of JSON output when null.
/// </summary>
public sealed record SupProductFlag(
    Guid ProductId,
    bool Regulated,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? CeilingMinor = null);
