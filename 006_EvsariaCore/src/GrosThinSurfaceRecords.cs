namespace Evsaria.Core;

/// <summary>
/// One product as the trader catalog sees it: identity, naming,
/// unit, storage location, physical attributes, base cost, and
/// its price tiers.
/// </summary>
public sealed record GrosProductInfo(
    Guid Id,
    string Reference,
    string Name,
    string NameAr,
    string Unit,
    string Location,
    int? WeightGrams,
    int? VolumeCm3,
    long CostMinor,
    int Version,
    IReadOnlyList<GrosTierPrice> Prices,
    string Family);

/// <summary>
/// Everything the corbeille screens (client + livreur) need in
/// ONE round trip: the installed flag, the logistics snapshot,
/// the orders, delivery tours, product catalog, active clients
/// and today's date.
/// </summary>
public sealed record GrosLogisticsData(
    bool Installed,
    Logistics Logistics,
    IReadOnlyList<GrosOrderRow> Orders,
    IReadOnlyList<DeliveryTour> Tours,
    IReadOnlyList<GrosProductInfo> Products,
    IReadOnlyList<GrosClientRow> Clients,
    DateOnly Today);

/// <summary>
/// The client corbeille Commander submit as ONE self-contained
/// payload: the resolved order plus its basket lines.
/// </summary>
public sealed record SaveGrosOrder(
    Guid Id,
    Guid CustomerId,
    DateOnly DeliveryDate,
    string Pay,
    IReadOnlyList<BasketLine> Lines,
    string Note,
    int ExpectedLogisticsVersion);

/// <summary>
/// One preparer state-machine transition on an order, with an
/// optional picker and optional per-line picks.
/// </summary>
public sealed record GrosPrepAction(
    Guid OrderId,
    int ExpectedVersion,
    string Action,
    Guid? PickerId = null,
    IReadOnlyList<OrderPick>? Picks = null);
