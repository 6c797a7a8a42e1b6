/*
 * Runs commerce operations inside a transaction: declaring waste, creating a product model with
 * its variants, extending a model with new axis values, and saving a user. Each public method
 * passes its work to InTransactionAsync with the caller's scope and returns the result paired with
 * its id. The work first checks that the required stores are ready. Model updates use a version
 * number: ExtendModelAsync rejects a stale ExpectedVersion and saves with the version it read.
 */
namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async System.Threading.Tasks.Task<System.ValueTuple<Evsaria.Core.FreshWaste, System.Guid>> DeclareWasteAsync(Evsaria.Core.Scope scope, Evsaria.Core.DeclareWaste request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            // Both readiness checks run before any waste is recorded.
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
            // A missing request or an empty id is rejected with 422 before any rule reads its
            // fields.
            if (request is null || request.Id == Guid.Empty) throw new Evsaria.Core.RuleException("INVALID_ID", "Modèle requis. / الموديل مطلوب.", 422);
            var prefix = Evsaria.Core.VariantRules.Prefix(request.Reference);
            // The model name is limited to 120 characters.
            var name = Evsaria.Core.Rules.Text(request.Name, "Nom du modèle", 120); var unit = Evsaria.Core.Rules.Text(request.Unit, "Unité", ArchivePageSize);
            var axes = Evsaria.Core.VariantRules.Axes(request.Axes);
            // Every combination of the axis values becomes one variant, and the seeds are matched
            // to those combinations.
            var combos = Evsaria.Core.VariantRules.Combinations(axes);
            var seeds = Evsaria.Core.VariantRules.Seeds(request.Seeds, combos);
            // A new model holds no variants, so numbering starts at 0.
            var variants = await CreateVariantsAsync(tx, scope, prefix, name, unit, request.PriceMinor, request.CostMinor, request.TaxBps, combos, seeds, 0, ct);
            // A fresh model starts at version 1.
            var model = new Evsaria.Core.ProductModel(request.Id, prefix, name, unit, 1, axes, variants, _timeProvider.GetUtcNow());
            // Passes 0 as the expected stored version, where ExtendModelAsync passes the version
            // it read.
            await tx.SaveProductModelAsync(model, 0, ct);
            return (await ModelViewAsync(tx, model, ct), model.Id);
        }, ct);
    }

    public async System.Threading.Tasks.Task<System.ValueTuple<Evsaria.Core.ProductModelView, System.Guid>> ExtendModelAsync(Evsaria.Core.Scope scope, Evsaria.Core.ExtendProductModel request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            RequireVariants(await tx.VariantsReadyAsync(ct));
            var model = await tx.ProductModelAsync(request.Id, true, ct);
            if (model is null) throw new Evsaria.Core.RuleException("NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
            // A request built on version 2 while the stored model is at 3 fails here with 409, and
            // nothing is created.
            if (model.Version != request.ExpectedVersion) throw new Evsaria.Core.RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير الموديل في الأثناء. أعد تحميله.", 409);
            var axes = Evsaria.Core.VariantRules.Extend(model.Axes, request.Axes);
            // Only the combinations the model does not hold yet are created; the variants it had stay.
            var held = model.Variants.Select(v => Evsaria.Core.VariantRules.Key(v.Values)).ToHashSet(StringComparer.Ordinal);
            // Example: if axes color {red, blue} and size {S} are extended to size {S, M}, there
            // are four combinations, two are already held, and two are created.
            var combos = Evsaria.Core.VariantRules.Combinations(axes).Where(c => !held.Contains(Evsaria.Core.VariantRules.Key(c))).ToArray();
            var seeds = Evsaria.Core.VariantRules.Seeds(request.Seeds, combos, allowIndependentNewAxes: true);
            // Price, cost and tax are passed as given; new variants
            // are numbered after the existing ones.
            var created = await CreateVariantsAsync(tx, scope, model.Reference, model.Name, model.Unit, request.PriceMinor, request.CostMinor, request.TaxBps, combos, seeds, model.Variants.Count, ct);
            // Existing variants keep their order and the new ones are appended, under the next
            // version.
            var extended = new Evsaria.Core.ProductModel(model.Id, model.Reference, model.Name, model.Unit, model.Version + 1, axes, [.. model.Variants, .. created], _timeProvider.GetUtcNow());
            await tx.SaveProductModelAsync(extended, model.Version, ct);
            return (await ModelViewAsync(tx, extended, ct), extended.Id);
        }, ct);
    }


    private async System.Threading.Tasks.Task<System.ValueTuple<Evsaria.Core.AppUser, System.Guid>> SaveUserAsync(IUnitOfWork tx, Evsaria.Core.NewAppUser request, CancellationToken ct)
    {
        {
            await Ready(tx, ct);
            // The lock is taken before the duplicate-name check, so the check and the insert
            // happen while it is held.
            await tx.LockAsync("users", ct);
            // The role is forced to "Manager" whatever the request carries, and the `with` copy
            // keeps the change to MustChangePassword off the value UserRules returned.
            var user = Evsaria.Core.UserRules.Create(request with { Role = "Manager" }, _timeProvider.GetUtcNow()) with { MustChangePassword = false };
            // A username that is already taken fails with 409 before anything is stored.
            if (await tx.AppUserByNameAsync(user.Username, ct) is not null) throw new Evsaria.Core.RuleException("DUPLICATE_USER", "Cet identifiant est déjà utilisé. / هذا المعرف مستعمل مسبقا.", 409);
            // The hash is computed from the plain password in the request, which the returned user
            // does not carry.
            await tx.AddAppUserAsync(user, Evsaria.Core.PasswordHasher.Hash(request.Password), ct);
            return (user, user.Id);
        }
    }
}
