namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>Body sent by the client to register vendor serials.</summary>
public sealed record RegisterSerials(
    Guid ProductId,
    IReadOnlyList<string> Serials,
    string Origin,
    IReadOnlyList<string>? Serials2 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? WarehouseId = null);

/// <summary>One serial being linked to a sale. <see cref="Serial2"/> optional second code.</summary>
public sealed record SaleSerial(
    Guid ProductId,
    string Serial,
    string? Serial2 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? SerialId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExpectedVersion = null);

/// <summary>Body for setting the second code of a serial.</summary>
public sealed record SetSerial2(Guid Id, int ExpectedVersion, string Serial2);

/// <summary>Body for the batch endpoint.</summary>
public sealed record AttachSaleSerials(Guid SaleId, IReadOnlyList<SaleSerial> Serials);

/// <summary>Body sent for chronology actions (return / tech-return).</summary>
public sealed record ChangeSerial(Guid Id, int ExpectedVersion, string Action, string? Reason);

/// <summary>One product row in the tracking screen — aggregates that product's serial pool.</summary>
public sealed record SerialProductRow(
    Guid ProductId,
    string? Reference,
    string? Name,
    long StockMilli,
    int InStock,
    int Sold,
    int Out,
    int WarrantyMonths,
    int Missing);
