/*
 * Holds an immutable stocktake snapshot: its warehouse scope, counting options, status, creator,
 * and optional closing, document, cancellation and result data. JSON output leaves out
 * IdentityResults when it is null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Evsaria.Core;
/// <summary>
/// Only the parameters before ClosedAt are required, and the rest default to null or false, so an
/// open stocktake can be built without closing, document or result data.
/// </summary>
public sealed record Stocktake(Guid Id,
    int Version,
    string Name,
    Guid WarehouseId,
    string WarehouseName,
    string Family,
    bool OnlyInStock,
    bool Blind,
    string Status,
    DateTimeOffset CreatedAt,
    Guid CreatedBy,
    string CreatedByName,
    DateTimeOffset? ClosedAt = null,
    Guid? ClosedBy = null,
    string? ClosedByName = null,
    Guid? DocumentId = null,
    string? DocumentNumber = null,
    string? CancelReason = null,
    bool UncountedAsZero = false,
    StocktakeProgress? Result = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<IdentifiedWarehouseCountResult>? IdentityResults = null);
