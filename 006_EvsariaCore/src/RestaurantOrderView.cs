namespace Evsaria.Core;

/// <summary>
/// A served table as the user sees it: its draft order, its active part, and the
/// part sales so far.
/// </summary>
public sealed record RestaurantOrderView(
    RestaurantOrder Order,
    Draft Draft,
    RestaurantPart? ActivePart = null,
    IReadOnlyList<RestaurantPartSale>? Sales = null);
