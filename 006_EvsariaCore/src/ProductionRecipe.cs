namespace Evsaria.Core;

/// <summary>Recipe head: one finished product and the components it is made of.</summary>
public sealed record CreateProductionRecipe(Guid Id, Guid ProductId, string Name, IReadOnlyList<RecipeComponent> Components);

/// <summary>Request to produce a quantity from a given recipe version.</summary>
public sealed record CreateProductionBatch(Guid Id, Guid RecipeId, int RecipeVersion, long ProducedMilli);
