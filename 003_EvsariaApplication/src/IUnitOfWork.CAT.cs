using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the catalogue pieces brought back from Unbuilt call; PgUnit.Gaps.CAT.cs implements them.
public partial interface IUnitOfWork
{
    /// <summary>Renames every variant product of a model after the model's new name; prices and the rest stay (Commerce.ProductModelVariants EditProductModelAsync).</summary>
    Task PropagateModelNameAsync(Guid modelId, string name, CancellationToken ct);

    /// <summary>Refuses while the corbeille's storage (the trade documents) is not installed (Commerce.ArticlesAndCorbeille corbeille and cancellations lists).</summary>
    Task EnsureCorbeilleMigratedAsync(Scope scope, DateTimeOffset now, CancellationToken ct);
}
