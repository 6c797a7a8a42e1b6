/*
 * Defines a positional record that carries Kind, Key, two labels and an AmountMinor value.
 */
namespace Evsaria.Core;

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>
/// Product is written to JSON only when it is non-null.
/// </summary>
public sealed record FabWorkerRate(
    Guid Id, int Version, string Kind, string Key, string Label, string LabelAr,
    long AmountMinor, bool Active, DateTimeOffset UpdatedAt, Guid UpdatedBy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Product = null);
