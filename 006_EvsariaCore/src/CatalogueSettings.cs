/*
 * Records for catalogue pricing settings: one for reading, one for saving, and a view that bundles
 * the settings with tariff names and supplier references. The save shape carries ExpectedVersion
 * where the read shape carries Version.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Breaks defaults to null, and the attribute leaves it out of JSON output when null.
/// </summary>
public sealed record CatalogueSettings(
    IReadOnlyList<TierCoefficient> Coefficients,
    long RoundingMinor,
    int LandingBps,
    int Version,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<TierBreak>? Breaks = null);

public sealed record SaveCatalogueSettings(
    IReadOnlyList<TierCoefficient> Coefficients,
    long RoundingMinor,
    int LandingBps,
    int ExpectedVersion,
    IReadOnlyList<TierBreak>? Breaks = null);

public sealed record SupplierRef(Guid Id, string Code, string Name, bool Active);

public sealed record CatalogueSettingsView(
    CatalogueSettings Settings,
    IReadOnlyList<string> Tariffs,
    IReadOnlyList<SupplierRef> Suppliers);
