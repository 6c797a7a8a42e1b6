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
}
