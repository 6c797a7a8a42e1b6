using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// A bill of materials: the ordered components a product is built from.
/// </summary>
public sealed record ProductionRecipe(
    Guid Id,
    Guid ProductId,
    string Name,
    int Version,
    IReadOnlyList<RecipeComponent> Components,
    string ProductReference = "",
    string ProductName = "",
    string Unit = "",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Archived = false);

/// <summary>
/// The operator's edit of a recipe's header and component lines.
/// </summary>
public sealed record EditProductionRecipe(
    Guid Id,
    int ExpectedVersion,
    string Name,
    IReadOnlyList<RecipeComponent> Components);

/// <summary>
/// One line of a production batch: a product and the quantity it involves.
/// </summary>
public sealed record ProductionBatchLine(
    Guid ProductId,
    long QuantityMilli,
    string Reference = "",
    string Name = "",
    string Unit = "");

/// <summary>
/// A snapshot of a production batch and its component lines.
/// </summary>
public sealed record ProductionBatch(
    Guid Id,
    string Number,
    Guid RecipeId,
    int RecipeVersion,
    Guid ProductId,
    long ProducedMilli,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PostedAt,
    IReadOnlyList<ProductionBatchLine> Components,
    string ProductReference = "",
    string ProductName = "",
    string Unit = "",
    long ReversedMilli = 0);
