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

    public async Task EnsureCorbeilleMigratedAsync(Scope scope, DateTimeOffset now, CancellationToken ct)
    {
        // The corbeille lives in the trade documents; before their migration is applied there is nothing to list.
        if (!await TradeDocsReadyAsync(ct))
            throw new RuleException("CORBEILLE_NOT_INSTALLED", "Corbeille non installée : appliquez la mise à jour de la base. / سلة المحذوفات غير مثبتة: طبّق تحديث قاعدة البيانات.", 409);
    }
}
