using Evsaria.Core;
namespace Evsaria.Application;

/// <summary>An edit offered when a motif's content diverged from the catalogue:
/// apply it to the catalogue, or ignore it.</summary>
public sealed record ResolveCatalogueEdit(Guid OriginalCommandId, Guid ProductId);

/// <summary>
/// Applied tells whether the edit went to the catalogue or was ignored.
/// </summary>
public sealed record CatalogueResolution(Guid Id, int Version, bool Applied);
