/*
 * Applies an edit to a product model inside one unit of work. The command overload runs under the
 * ManageCatalog permission with a command id; the inner overload loads the model locked and
 * computes the edit with VariantRules.Edit. It then retires removed variants, renames matching
 * variants and saves the model against its read version. It returns a view with counts.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>The model edit as a command (route /change-product-model), with the right of EditProductModelAsync.</summary>
    public Task<ModelChangeResult> ChangeModelAsync(Scope scope, Guid commandId, EditProductModel request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageCatalog, commandId, "variants.model.changed", request, tx => ChangeModelAsync(tx, request, ct), ct);

    public async Task<(ModelChangeResult Result, Guid Id)> ChangeModelAsync(IUnitOfWork tx, EditProductModel request, CancellationToken ct)
    {
        RequireVariants(await tx.VariantsReadyAsync(ct));
        if (request is null)
            throw new RuleException("INVALID_REQUEST",
                "Modification requise. / التعديل مطلوب.", 422);
        var model = await tx.ProductModelAsync(request.Id, locked: true, ct)
            ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
        var edit = VariantRules.Edit(model, request);
        var (affected, retirable) = await RetireVariantsAsync(tx, edit.Removed, ct);
        var updated = 0;
        // Sorting by id means variants are locked and updated in the same order on every call.
        foreach (var (id, names) in edit.Names.OrderBy(x => x.Key))
        {
            var variant = await tx.ProductAsync(id, locked: true, ct);
            // A variant is renamed only if its name still equals the expected old name; missing or
            // already-renamed variants are skipped and not counted in updated.
            if (variant is not null && variant.Name == names.From)
            {
                await tx.UpdateProductAsync(variant with { Name = names.To, Version = variant.Version + 1 }, variant.Version, ct);
                updated++;
            }
        }
        await tx.SaveProductModelAsync(edit.Next, expectedVersion: model.Version, ct);
        return (new ModelChangeResult(await ModelViewAsync(tx, edit.Next, ct), updated,
            affected, retirable, edit.Next.Variants.Count), model.Id);
    }
}
