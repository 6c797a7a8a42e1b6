namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async System.Threading.Tasks.Task<System.ValueTuple<Evsaria.Core.FreshWaste, System.Guid>> DeclareWasteAsync(Evsaria.Core.Scope scope, Evsaria.Core.DeclareWaste request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            // Both feature checks run inside the transaction before any waste is recorded, so a
            // disabled feature leaves nothing written.
            await RequireSupBoAsync(tx, ct);
            await RequireLotsAsync(tx, ct);
            var waste = await WasteCoreAsync(tx, scope, request, ct);
            return (waste, waste.Id);
        }, ct);
    }

    public async System.Threading.Tasks.Task<System.ValueTuple<Evsaria.Core.ProductModelView, System.Guid>> CreateModelAndVariantsAsync(Evsaria.Core.Scope scope, Evsaria.Core.CreateProductModel request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            RequireVariants(await tx.VariantsReadyAsync(ct));
            if (request is null || request.Id == Guid.Empty) throw new Evsaria.Core.RuleException("INVALID_ID", "Modèle requis. / الموديل مطلوب.", 422);
            var prefix = Evsaria.Core.VariantRules.Prefix(request.Reference);
            var name = Evsaria.Core.Rules.Text(request.Name, "Nom du modèle", 120); var unit = Evsaria.Core.Rules.Text(request.Unit, "Unité", ArchivePageSize);
            var axes = Evsaria.Core.VariantRules.Axes(request.Axes);
            var combos = Evsaria.Core.VariantRules.Combinations(axes);
            var seeds = Evsaria.Core.VariantRules.Seeds(request.Seeds, combos);
            var variants = await CreateVariantsAsync(tx, scope, prefix, name, unit, request.PriceMinor, request.CostMinor, request.TaxBps, combos, seeds, 0, ct);
            var model = new Evsaria.Core.ProductModel(request.Id, prefix, name, unit, 1, axes, variants, cok.GetUtcNow());
            // Expected revision 0 matches a model that has never been saved, with the new model
            // starting at revision 1.
            await tx.SaveProductModelAsync(model, 0, ct);
            return (await ModelViewAsync(tx, model, ct), model.Id);
        }, ct);
    }

}
