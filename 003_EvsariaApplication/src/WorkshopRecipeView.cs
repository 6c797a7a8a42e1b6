using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>A recipe with its workshop routing.</summary>
public sealed record WorkshopRecipeView(ProductionRecipe Recipe, WorkshopRouting Routing);
