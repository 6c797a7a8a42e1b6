/*
 * Immutable records for receipts, customer measures and photos; only FabMeasures carries
 * System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record FabReceipt(string Number, DateTimeOffset At, string OrderNumber, string CustomerName,
    string Product, string Method, string Kind, long AmountMinor, long PriceMinor,
    long PaidAfterMinor, long RestAfterMinor, string ByName, string Reference, string Reason);

/// <summary>
/// Only CustomerId is required, and null optional members are omitted when serializing, so a record
/// built from just an id writes one property.
/// </summary>
public sealed record FabMeasures(
    Guid CustomerId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OrderNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? At = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, string>? Measures = null);

public sealed record FabPhoto(Guid Id, Guid OrderId, string Kind, string ContentType, int Size, DateTimeOffset At, Guid By, string ByName);
/// <summary>
/// Photo content arrives as Base64 text, whereas FabPhoto stores only an integer Size.
/// </summary>
public sealed record AddFabPhoto(Guid OrderId, Guid PhotoId, string Kind, string ContentType, string Base64);
