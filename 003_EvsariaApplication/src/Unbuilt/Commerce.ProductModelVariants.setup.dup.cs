// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{
// from Commerce.ProductModelVariants.cs (first-commit body; built copy: SaveUserAsync in Commerce.ProductModelCreation.cs, the first-run manager save):76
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
                // A scope without a tenant falls back to "local".
                var cmd = new NewUser(u.Id, u.Username, u.DisplayName, Rules.Text(u.Role, "Rôle", 60), u.Password, scope.Tenant ?? "local", u.Permissions);
                UserRules.New(cmd);
                // Null permissions take the defaults, while an empty list is passed through to
                // UserRules.Permissions.
                var picked = u.Permissions == null ? UserRules.DefaultPermissions : UserRules.Permissions(u.Permissions);
                var user = new AppUser(cmd.Id, cmd.Username, cmd.DisplayName, cmd.Role, cmd.Tenant, true, cok.GetUtcNow(), Version: 1, Permissions: picked);
                await tx.AddAppUserAsync(user, ct);
                await tx.SetAppUserSecretAsync(user.Id, PasswordHasher.Hash(cmd.Password), ct);
                return (user, user.Id);
            }, ct);
    }
}
