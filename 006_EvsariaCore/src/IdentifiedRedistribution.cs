/*
 * Declares immutable records for reconciling stock: a stored reconciliation document with before
 * and after identity maps, a paged history of those documents, and a command that counts one
 * warehouse for one product against expected versions and quantities.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record WarehouseReconciliationDocument(Guid Id, Guid ProductId, DateTimeOffset At, Guid UserId, string Reason, string Snapshot, long TotalMilli, WarehouseIdentityMap Before, WarehouseIdentityMap After, IReadOnlyList<WarehouseReconciliationDepot> Warehouses, IReadOnlyList<ReturnSerialOption> Devices, IReadOnlyList<WarehouseReconciliationLot> Lots, StockIssueArticle Product);

public sealed record WarehouseReconciliationHistory(IReadOnlyList<WarehouseReconciliationDocument> Items, long Total, int Offset, int Limit);

/// <summary>
/// The three optional members are left out of serialized JSON when null or false, so payloads that
/// leave them unset carry no such properties.
/// </summary>
public sealed record CountIdentifiedWarehouse(
    Guid ProductId,
    int ExpectedProductVersion,
    long ExpectedRevision,
    Guid WarehouseId,
    long ExpectedAvailableMilli,
    long CountedMilli,
    string Reason,
    IReadOnlyList<StockIssueSerialChoice> MissingSerials,
    IReadOnlyList<StockIssueLotChoice> MissingLots,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? FoundSerials = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? FoundSerials2 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool UnidentifiedGainConfirmed = false);
