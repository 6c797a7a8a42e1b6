using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.CAT.cs (the catalogue pieces, helper catalogue).
internal sealed partial class PgUnit
{
    public async Task PropagateModelNameAsync(Guid modelId, string name, CancellationToken ct)
    {
        // Each variant keeps its values; only the model-name part of its product name changes.
        var model = await ProductModelAsync(modelId, false, ct);
        foreach (var variant in model?.Variants ?? [])
        {
            var product = await ProductAsync(variant.ProductId, true, ct);
            if (product is null) continue;
            var renamed = VariantRules.VariantName(name, variant.Values);
            if (renamed != product.Name)
                await UpdateProductAsync(product with { Name = renamed, Version = product.Version + 1 }, product.Version, ct);
        }
    }
}
