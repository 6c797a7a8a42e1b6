/*
 * Immutable records carry stock-issue data: a context bundling a product, its stock snapshot,
 * tracking flags, serial, lot and warehouse options, and the identities chosen for an issue.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// When omitted, WarehouseId is Guid.Empty and KnownSerialCount is zero.
/// </summary>
public sealed record StockIssueContext(
    StockIssueArticle Product,
    StockSnapshot Stock,
    bool SerialTracked,
    bool LotTracked,
    IReadOnlyList<ReturnSerialOption> Serials,
    bool MoreSerials,
    IReadOnlyList<StockIssueLotOption> Lots,
    IReadOnlyList<StockIssueWarehouse> Warehouses,
    Guid WarehouseId = default,
    int KnownSerialCount = 0);

public sealed record StockIssueLotLabel(Guid? Id, string Number, DateOnly? ExpiryDate, long QuantityMilli);

/// <summary>
/// Serialized JSON leaves out Purpose when it is null.
/// </summary>
public sealed record StockIssueIdentities(
    IReadOnlyList<ReturnSerialOption> Serials,
    IReadOnlyList<StockIssueLotLabel> Lots,
    Guid WarehouseId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Purpose = null);
