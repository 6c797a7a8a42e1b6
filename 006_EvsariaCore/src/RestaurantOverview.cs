namespace Evsaria.Core;

/// <summary>
/// Everything the restaurant map needs in one round-trip: all tables and the recent orders,
/// with the history paging position, whether more history exists, the day shown, and an in-use flag.
/// </summary>
public sealed record RestaurantOverview(IReadOnlyList<RestaurantTable> Tables, IReadOnlyList<RestaurantOrder> Orders,
    int HistoryOffset = 0, bool HasMore = false, DateOnly? Day = null, bool InUse = false);
