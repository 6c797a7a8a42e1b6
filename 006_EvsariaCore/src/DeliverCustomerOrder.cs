using System.Text.Json.Serialization;
namespace Evsaria.Core;

// =====================================================================
//  DeliverCustomerOrder — records a shipment against an order: the
//  shipment states the products and quantities actually sent.
// =====================================================================

/// <summary>A delivered product and the quantity actually shipped.</summary>
public sealed record DeliveryQuantity(
    Guid ProductId,
    long QuantityMilli);

/// <summary>
/// A shipment command against one order. ExpectedVersion is compared with the order's Version for
/// optimistic concurrency, and the quantities in Lines are milli-units, so 1500 means one and a
/// half units. ContainerPreferences and Serials are left out of JSON while null.
/// </summary>
public sealed record DeliverCustomerOrder(
    Guid OrderId,
    int ExpectedVersion,
    string Reference,
    IReadOnlyList<DeliveryQuantity> Lines,
    // Per-shipment container routing; omitted from JSON while unset.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ContainerPreference>? ContainerPreferences = null,
    // Serials the delivery moves out; omitted from JSON while unset.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<SaleSerial>? Serials = null);
