namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>One product + its info + optional stock thresholds, saved together.</summary>
public sealed record SaveCatalogueProduct(
    ProductSheet Sheet, WholesaleInfoInput Info, int InfoVersion, CatalogueStock? Stock = null);

/// <summary>
/// Returned after a save; the three versions are what the next save must echo back for optimistic
/// concurrency.
/// </summary>
public sealed record CatalogueSaved(Guid Id, int Version, int InfoVersion, int ReorderVersion);
