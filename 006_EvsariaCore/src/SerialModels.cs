/*
 * Immutable records for per-product serial tracking settings, single serial numbers with sale,
 * warranty and event history, and a request to change tracking.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record SerialProduct(Guid ProductId, bool Enabled, int WarrantyMonths, DateTimeOffset Since, int Version);

public sealed record SerialEvent(string Action, Guid UserId, DateTimeOffset At, string Detail);

/// <summary>
/// The last four parameters default to null, and System.Text.Json leaves out their keys when
/// writing while they are null.
/// </summary>
public sealed record SerialNumber(
    Guid Id,
    Guid ProductId,
    string Serial,
    string Status,
    DateTimeOffset RegisteredAt,
    string Origin,
    Guid? SaleId,
    string SaleNumber,
    string Customer,
    DateTimeOffset? SoldAt,
    DateOnly? WarrantyUntil,
    int Version,
    IReadOnlyList<SerialEvent> History,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Serial2 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? DeliveryId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DeliveryNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DeliveryVersion = null);

/// <summary>
/// Holds the settable fields of SerialProduct, without Since and Version.
/// </summary>
public sealed record SetSerialTracking(Guid ProductId, bool Enabled, int WarrantyMonths);
