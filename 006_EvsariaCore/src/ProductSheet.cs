/*
 * Declares the product sheet record that System.Text.Json reads and writes. The optional trailing
 * members carry JsonIgnore, so unset values are left out of the JSON that gets written.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// OpeningStockMilli uses WhenWritingDefault, so a zero is never written. A missing property binds
/// back to the parameter default of 0 when read.
/// </summary>
public sealed record ProductSheet(
    Guid Id, int ExpectedVersion, string Reference, string Name, long PriceMinor, long CostMinor, int TaxBps,
    IReadOnlyList<Identifier> Identifiers, ProductClassification Classification, IReadOnlyList<ProductTariff> Tariffs,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ProductPhotoChange? Photo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Unit = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? TrackStock = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long OpeningStockMilli = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ProductPackaging>? Packagings = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PriceBreak>? PriceBreaks = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TaxCode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TaxRef = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FiscalNature = null);
