// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{
// from Commerce.83.cs (body an earlier session wrote in place of .83's first-commit one; built copy: SaveUserAsync in Commerce.113.cs):76
    public Task<AppUser> CreateSetupManagerAsync(Scope scope, Guid commandId, NewAppUser request, CancellationToken ct = default)
    {
        return ExecuteAsync(scope, Permission.ManageUsers, commandId, "user.created.setup", Redacted(request),
            async tx =>
            {
                await Ready(tx, ct);
                await tx.LockAsync("users", ct);
                // When no user exists yet, the ManageUsers demand here is skipped. Once any
                // account exists, the caller must hold it.
                if (await tx.AppUsersCountAsync(ct) > 0)
                {
                    scope.Demand(Permission.ManageUsers);
                }
                var u = request!;
                // UserRules.Create checks the name, password and role and normalises the permissions.
                var user = UserRules.Create(u, cok.GetUtcNow());
                await tx.AddAppUserAsync(user, PasswordHasher.Hash(u.Password), ct);
                return (user, user.Id);
            }, ct);
    }
}
