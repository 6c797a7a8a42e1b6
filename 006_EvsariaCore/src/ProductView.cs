using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Positional parameters whose names match the redeclared properties below are bound to those
/// properties, so the JsonIgnore attributes there govern serialisation. Money is in minor units,
/// tax in basis points and stock in thousandths of a unit, keeping all of them integers.
/// </summary>
public sealed record ProductView(
    Guid Id, string Reference, string Name, string Unit, bool TrackStock, long PriceMinor, int TaxBps, int Version,
    IReadOnlyList<Identifier> Identifiers, long StockMilli,
    long? CostMinor = null,
    ProductClassification? Classification = null,
    IReadOnlyList<ProductTariff>? Tariffs = null,
    string? PhotoHash = null,
    bool Archived = false,
    IReadOnlyList<ProductPackaging>? Packagings = null,
    IReadOnlyList<PriceBreak>? PriceBreaks = null,
    string? TaxCode = null,
    string? TaxRef = null,
    string? FiscalNature = null)
{
    /// The cost — omitted from serialisation when unset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CostMinor { get; init; } = CostMinor;

    /// <summary>
    /// The classification — omitted from serialisation when unset, so readers must treat a missing
    /// field as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductClassification? Classification { get; init; } = Classification;

    /// <summary>
    /// The tariffs — omitted when null; an empty list is still written, so null and empty stay
    /// distinguishable in JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ProductTariff>? Tariffs { get; init; } = Tariffs;

    /// The photo's blob hash — omitted when no photo is set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhotoHash { get; init; } = PhotoHash;

    /// Archived products are out of the active catalogue (omitted from JSON when false).
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Archived { get; init; } = Archived;

    /// The packagings alternates with their conversion factors - omitted when none are defined.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ProductPackaging>? Packagings { get; init; } = Packagings;

    /// The volume price breaks - omitted when none are defined.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PriceBreak>? PriceBreaks { get; init; } = PriceBreaks;

    /// The specific TVA (invoice) code — omitted when unset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaxCode { get; init; } = TaxCode;

    /// The price under the till's pricing mode (Commerce.TillProductAndSessions CatalogueQueryAsync) — omitted when unset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? EffectivePriceMinor { get; init; }

    /// The VAT rate under the till's pricing mode (Commerce.TillProductAndSessions CatalogueQueryAsync) — omitted when unset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EffectiveTaxBps { get; init; }

    /// The reversed-charge (autoliquidation) reference — omitted when unset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaxRef { get; init; } = TaxRef;

    /// The fiscal nature — omitted when unset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FiscalNature { get; init; } = FiscalNature;
}
