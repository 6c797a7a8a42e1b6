using System;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Ligne de vente normalisée (centimes).</summary>
public sealed record SaleLine(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long QuantityMilli,
    long PriceMinor,
    int TaxBps,
    long NetMinor,
    long TaxMinor,
    long TotalMinor,
    bool TrackStock,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TariffName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int DiscountBps = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DiscountReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    long DiscountMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    long BasketDiscountMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? ListPriceMinor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TaxCode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TaxRef = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TaxForced = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? FiscalNature = null);
