namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>A product's catalogue stock thresholds + optimistic version.</summary>
public sealed record CatalogueStock(long? MinMilli, long? MaxMilli, int ReorderVersion, bool? TrackLots = null);
