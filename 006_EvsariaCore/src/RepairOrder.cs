using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Service Management (SAV) records. A repair is the tech-shop equivalent of a sales
/// document: a customer + a device + a problem, a diagnosis, a list of chargeable lines
/// (parts and labour share one grid), and a lifecycle. Pure domain model — no I/O.
/// </summary>
public sealed record RepairOrder(
    Guid Id,
    string Number,
    int Version,
    string Status,
    Guid? CustomerId,
    string CustomerName,
    string? Phone,
    string Device,
    string? Brand,
    string? Model,
    string? Serial,
    string? Accessories,
    string? Condition,
    string Problem,
    DateTimeOffset ReceivedAt,
    DateOnly? PromisedDate,
    string? Diagnosis,
    IReadOnlyList<RepairLine> Lines,
    long EstimateMinor,
    bool UnderWarranty,
    Guid? WarrantyOf,
    string? WarrantyOfNumber,
    Guid? SaleId,
    string? SaleNumber,
    DateOnly? WarrantyUntil,
    IReadOnlyList<RepairEvent> Events,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Technician = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PricingMode = null);
