namespace Evsaria.Core;

/// <summary>One line quantity, in milli-units (3 decimals).</summary>
public sealed record RestaurantPartQuantity(Guid LineId, long QuantityMilli);

/// <summary>Command to prepare a payment part from chosen lines.</summary>
public sealed record PrepareRestaurantPart(Guid Id, int ExpectedVersion,
    IReadOnlyList<RestaurantPartQuantity> Lines);

/// <summary>The bill options of a part: pricing mode, price and per-line discounts.</summary>
public sealed record RestaurantBill(string? PricingMode, CaissePriced Price, IReadOnlyList<long>? LineDiscounts = null);

/// <summary>
/// A restaurant payment part: its lines, status, and the linked sale.
/// </summary>
public sealed record RestaurantPart(
    Guid Id,
    Guid OrderId,
    int Version,
    int DraftVersion,
    string Status,
    IReadOnlyList<RestaurantPartQuantity> Lines,
    DateTimeOffset At,
    Guid? SaleId = null,
    string? SaleNumber = null);
