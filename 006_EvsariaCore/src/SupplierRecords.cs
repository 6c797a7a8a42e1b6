/*
 * Declares immutable records for suppliers and purchase orders. A purchase order refers to its
 * supplier by id and also carries the supplier's name. The optional trailing Details and
 * ExpectedOn values are left out of JSON output when null.
 */
namespace Evsaria.Core;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// A procurement partner.
/// </summary>
public sealed record Supplier(
    Guid Id,
    string Code,
    string Name,
    string TaxId,
    string Phone,
    string? Address,
    int Version,
    bool Active = true,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PartnerDetails? Details = null);

/// <summary>
/// Holds the same fields as Supplier up to Address, without Version, Active or Details.
/// </summary>
public sealed record NewSupplier(
    Guid Id,
    string Code,
    string Name,
    string TaxId,
    string Phone,
    string? Address);

/// <summary>
/// Quantity, cost and tax are whole numbers held in long and int fields, with no fractional type.
/// </summary>
public sealed record PurchaseOrderLine(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long OrderedMilli,
    long UnitCostMinor,
    int TaxBps);

/// <summary>
/// Status is free text, not an enum. Lines is exposed only as a read-only list.
/// </summary>
public sealed record PurchaseOrder(
    Guid Id,
    string Number,
    Guid SupplierId,
    string SupplierName,
    DateTimeOffset OrderedAt,
    string Status,
    int Version,
    IReadOnlyList<PurchaseOrderLine> Lines,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateOnly? ExpectedOn = null);
