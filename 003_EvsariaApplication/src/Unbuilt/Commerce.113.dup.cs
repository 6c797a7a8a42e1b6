namespace Evsaria.Application;

// Second copy of an operation whose canonical form is built (see /work/combo/003-joins.md); moved unchanged.
public sealed partial class Commerce
{
    public async System.Threading.Tasks.Task<System.ValueTuple<Evsaria.Core.AppUser, System.Guid>> SaveUserAsync(Evsaria.Core.NewAppUser request, CancellationToken ct)
    {
        return await _data.WriteAsync(async tx =>
        {
            await Ready(tx, ct);
            // Takes the users lock before the duplicate-name check below, so two concurrent
            // registrations of the same username within it cannot both pass the check and both
            // insert.
            await tx.LockAsync("users", ct);
            // The role is forced to "Manager" whatever the request carries, and the empty `with {
            // }` copy keeps the change to MustChangePassword off the value UserRules returned.
            var user = Evsaria.Core.UserRules.Create(request with { Role = "Manager" }, cok.GetUtcNow()) with { };
            user.MustChangePassword = false;
            // The duplicate check runs after UserRules.Create, so the lookup uses the username as
            // Create produced it, and a clash fails with 409 before any row or password hash is
            // written.
            if (await tx.AppUserByNameAsync(user.Username, ct) is not null) throw new Evsaria.Core.RuleException("DUPLICATE_USER", "Cet identifiant est déjà utilisé. / هذا المعرف مستعمل مسبقا.", 409);
            await tx.AddAppUserAsync(user, Evsaria.Core.PasswordHasher.Hash(request.Password), ct);
            return (user, user.Id);
        }, ct);
    }

    // from Commerce.113 ExtendModelAsync (uncalled):38
    public async System.Threading.Tasks.Task<System.ValueTuple<Evsaria.Core.ProductModelView, System.Guid>> ExtendModelAsync(Evsaria.Core.Scope scope, Evsaria.Core.ExtendProductModel request, CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            RequireVariants(await tx.VariantsReadyAsync(ct));
            var model = await tx.LoadProductModelAsync(scope, request.Id, ct);
            if (model is null) throw new Evsaria.Core.RuleException("NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
            var axes = Evsaria.Core.VariantRules.Extend(model.Axes, request.Axes);
            var combos = Evsaria.Core.VariantRules.Combinations(axes);
            var seeds = Evsaria.Core.VariantRules.Seeds(request.Seeds, combos, allowIndependentNewAxes: true);
            // Price, cost and tax are passed as given; new variants
            // are tagged with the current revision.
            var created = await CreateVariantsAsync(tx, scope, model.Prefix, model.Name, model.Unit, request.PriceMinor, request.CostMinor, request.TaxBps, combos, seeds, model.Revision, ct);
            var extended = new Evsaria.Core.ProductModel(model.Id, model.Prefix, model.Name, model.Unit, model.Revision + 1, axes, created, cok.GetUtcNow());
            // Saves against model.Revision as the expected revision and stores Revision + 1, so a
            // model extended concurrently since it was loaded is not silently overwritten.
            await tx.SaveProductModelAsync(extended, model.Revision, ct);
            return (await ModelViewAsync(tx, extended, ct), extended.Id);
        }, ct);
    }
}
