/*
 * Defines a positional record whose Note, PaidThrough, CarryMinor and UpdatedAt parameters are
 * optional and are left out of System.Text.Json output when unset.
 */
namespace Evsaria.Core;

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>
/// CarryMinor uses WhenWritingDefault rather than WhenWritingNull, so a zero value is omitted from
/// JSON.
/// </summary>
public sealed record FabWorker(
    Guid Id, int Version, string Name, string Phone, string Rhythm,
    bool Active, DateTimeOffset CreatedAt, Guid CreatedBy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? PaidThrough = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long CarryMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? UpdatedAt = null);
