using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// One lot or untracked stock row being returned. A null LotId marks stock with no lot number.
/// QuantityMilli counts thousandths of a unit, so 2500 means 2.5 units. ExpectedVersion, Number and
/// ExpiryDate default to null when the caller does not supply them.
/// </summary>
public sealed record ReturnLotChoice(Guid ProductId, Guid? LotId, long QuantityMilli, int? ExpectedVersion = null, string? Number = null, DateOnly? ExpiryDate = null);

/// <summary>
/// Identifies the exact serial items and lot stock a customer is returning.
/// </summary>
public sealed record ReturnIdentification([property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? SaleId, IReadOnlyList<ReturnSerialChoice> Serials, IReadOnlyList<ReturnLotChoice> Lots, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? DeliveryId = null);

/// <summary>
/// A serial item that may be selected while preparing a return.
/// </summary>
public sealed record ReturnSerialOption(Guid Id, string Serial, string? Serial2, int Version);

/// <summary>
/// A lot or non-numbered stock row that may be selected while preparing a return.
/// </summary>
public sealed record ReturnLotOption(Guid? Id, string? Number, DateOnly? ExpiryDate, long AvailableMilli, int? Version);

/// <summary>
/// Identification state for one converted-sale product line during return entry.
/// </summary>
public sealed record ReturnProductIdentity(Guid ProductId, bool SerialTracked, bool LotTracked, bool LegacyReturn, IReadOnlyList<ReturnSerialOption> Serials, IReadOnlyList<ReturnLotOption> Lots);
