using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// The full saved state of one import.
/// </summary>
/// <remarks>
/// <para>Optional members are left out of the JSON when they are null.</para>
/// </remarks>
public sealed record ImpFile(
    /* 0 */ Guid Id,
    /* 1 */ int Version,
    /* 2 */ string Number,
    /* 3 */ string State,
    /* 4 */ DateOnly Day,
    /* 5 */ string SupplierName,
    /* 6 */ string Currency,
    /* 7 */ decimal Rate,
    /* 8 */ string Incoterm,
    /* 9 */ IReadOnlyList<ImpLine> Lines,
    /* 10 */ IReadOnlyList<ImpCharge> Charges,
    /* 11 */ DateTimeOffset CreatedAt,
    /* 12 */ Guid CreatedBy,
    /* 13 */ DateTimeOffset UpdatedAt,
    /* 14 */ Guid UpdatedBy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? SupplierId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Container = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? BillOfLading = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? D10 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateOnly? Arrival = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? CustomsValueMinor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ImpResult? Result = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? ComputedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ComputedByName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? CancelledAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CancelReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CancelledByName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ImpReceived? Received = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ImpUndo>? Undone = null
    );
