namespace Evsaria.Core;

/// <summary>One client for the credit-limit grid.</summary>
public sealed record GrosClientRow(
    Guid Id,
    string? Code,
    string Name,
    string NameAr,
    string Type,
    string? City,
    string? Phone,
    string? TaxId,
    string? Tariff,
    long? LimitMinor,
    int Version,
    int LimitVersion);

/// <summary>The data of the <c>gros</c> screen: settings, products, clients and whether trade costs are shown.</summary>
public sealed record GrosGrillesData(
    CatalogueSettings Settings,
    IReadOnlyList<GrosProductRow> Products,
    IReadOnlyList<GrosClientRow> Clients,
    bool Costs);

/// <summary>Authoring commands.</summary>
public sealed record SetGrosPrice(Guid ProductId, int ExpectedVersion, string Tariff, long PriceMinor);

/// <summary>
/// Saves a price tier named by Tariff; Create selects adding a new tier rather than changing an
/// existing one. MarginBps is in basis points, so 2500 means 25%. ExpectedVersion must match the
/// current version.
/// </summary>
public sealed record SaveGrosTier(
    int ExpectedVersion, string Tariff, bool Create, string NameAr, string? Description,
    int MarginBps, long RoundingMinor, bool Regenerate);

/// <summary>
/// Deletes the tier named by Tariff, only when ExpectedVersion matches the current version.
/// </summary>
public sealed record DeleteGrosTier(int ExpectedVersion, string Tariff);
