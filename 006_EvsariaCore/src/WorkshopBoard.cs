namespace Evsaria.Core;

/// <summary>
/// The workshop board: the orders, the count per state, the
/// number of late orders and the shortages per order.
/// </summary>
public sealed record WorkshopBoard(
    IReadOnlyList<WorkOrder> Items,
    IReadOnlyDictionary<string, int> Counts,
    int Late,
    IReadOnlyDictionary<Guid, IReadOnlyList<WorkOrderShortage>> Shortages);
