/*
 * Handles first-launch setup, device pairing, logout, the login-screen account list, interface
 * preferences, and the station, network and trusted-device views. CompleteSetupAsync validates its
 * request, then works under SetupLock.Gate. Under the gate it creates or reuses the named manager,
 * copies the chosen password onto the built-in "responsable" account, optionally sets or expires
 * the built-in "vendeur" password, revokes remembered devices and starts the trial. The methods
 * share the server's accounts, sessions, pairings and database handles (source, routed).
 * BuiltinAccountsAsync decides which built-in accounts still count, and the interface endpoints
 * pass that set to Commerce.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Evsaria.Server;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    private sealed partial class ServerContext
    {
        /// <summary>
        /// The checks run in this order: the caller must be the built-in manager signed in under
        /// the name "responsable" on the local station, setup must not already be done, and the
        /// request must carry a body and a non-empty command id. Only after the password rules pass
        /// does it take the lock and touch accounts.
        /// </summary>
        internal async Task<IResult> CompleteSetupAsync(Command<SetupAccount> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        {
            var scope = ApiScope(c);
            if (scope.UserId != LabIds.Manager || c.User.Identity?.Name != "responsable")
                throw new RuleException("FORBIDDEN", "Réservé à l’assistant de premier lancement. / مخصص لمساعد التشغيل الأول.", 403);
            RequireLocalStation(c);
            // This check runs without the lock and is only an early refusal; the new-account
            // branch repeats it under the gate so two concurrent submissions cannot both pass.
            if (await SetupDoneAsync())
                return Results.Json(new { code = "SETUP_DONE", message = "Evsaria est déjà configuré : les comptes se gèrent dans Réglages › Utilisateurs. / Evsaria مضبوط من قبل: الحسابات تدار في الإعدادات › المستخدمون." }, statusCode: 409);
            if (cmd?.Request is not { } r)
                throw new RuleException("INVALID_REQUEST", "Compte incomplet. / الحساب ناقص.", 422);
            if (cmd.CommandId == Guid.Empty)
                throw new RuleException("COMMAND_REQUIRED", "Demande incomplète : rechargez la page et recommencez. / الطلب ناقص: أعد تحميل الصفحة وأعد المحاولة.", 422);

            var username = UserRules.Username(r.Username);
            var display = UserRules.Display(string.IsNullOrWhiteSpace(r.DisplayName) ? username : r.DisplayName);
            // The password is checked against both names because the same password becomes the
            // built-in "responsable" password further down.
            UserRules.Password(r.Password, username);
            UserRules.Password(r.Password, "responsable");
            if (r.Password == LabAccounts.DefaultOf("responsable"))
                throw new RuleException("WEAK_PASSWORD", "Ce mot de passe est celui de départ du compte : choisissez-en un autre. / هذه كلمة السر الأولية للحساب: اختر غيرها.", 422);
            if (r.Password != r.Confirmation)
                throw new RuleException("PASSWORD_MISMATCH", "Les deux mots de passe ne sont pas identiques. / كلمتا السر غير متطابقتين.", 422);
            // The seller password is optional: empty leaves the seller account alone. For example
            // "1234" passes, while "0000", "abc" (3 characters) and "MonVendeur" are rejected.
            if (!string.IsNullOrEmpty(r.VendeurPassword)
                && (r.VendeurPassword.Length < 4 || r.VendeurPassword.Length > 128 || r.VendeurPassword == "0000"
                    || r.VendeurPassword.Contains("vendeur", StringComparison.OrdinalIgnoreCase)))
                throw new RuleException("INVALID_PASSWORD", "Mot de passe du vendeur : 4 caractères au moins, autre que 0000, sans « vendeur ». / كلمة سر البائع: 4 أحرف على الأقل، غير 0000، ودون « vendeur ».", 422);
            // This refusal comes before any user is created, so a named manager is never left
            // behind whose password could not also be set on "responsable".
            if (!accounts.CanChange)
                throw new RuleException("FALLBACK_UNAVAILABLE", "Le mot de passe du compte de secours « responsable » se règle dans la configuration de ce serveur : créez le compte dans Réglages › Utilisateurs après avoir changé ce mot de passe. / كلمة سر حساب الطوارئ « المسؤول » تضبط في إعدادات هذا الخادم: أنشئ الحساب في الإعدادات › المستخدمون بعد تغيير كلمة السر هذه.", 409);

            // WaitAsync sits outside the try, so a cancellation while waiting throws without
            // calling Release on a gate that was never entered.
            await SetupLock.Gate.WaitAsync(ct);
            try
            {
                // A resubmission with the same username, the Manager role and a matching password
                // reuses that account and still succeeds. Any other existing user with this name
                // is a DUPLICATE_USER conflict.
                var existing = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, username, default);
                AppUser user;
                if (existing is { } found)
                {
                    if (found.Item1.Role != "Manager" || !PasswordHasher.Verify(r.Password, found.Item2))
                        throw new RuleException("DUPLICATE_USER", "Cet identifiant est déjà utilisé. / هذا المعرف مستعمل من قبل.", 409);
                    user = found.Item1;
                }
                else
                {
                    if (await SetupDoneAsync())
                        return Results.Json(new { code = "SETUP_DONE", message = "Evsaria est déjà configuré : les comptes se gèrent dans Réglages › Utilisateurs. / Evsaria مضبوط من قبل: الحسابات تدار في الإعدادات › المستخدمون." }, statusCode: 409);
                    // Setup is refused once the built-in manager password has been changed and the
                    // check in NamedAccountsExistAsync reports true, so the wizard cannot be replayed after normal use
                    // has begun.
                    if (!accounts.StillDefault("responsable") && await NamedAccountsExistAsync(ct))
                        return Results.Json(new { code = "SETUP_DONE", message = "Le mot de passe de départ a déjà été changé et des comptes existent : les comptes se gèrent dans Réglages › Utilisateurs. / تم تغيير كلمة السر الأولية من قبل وتوجد حسابات: الحسابات تدار في الإعدادات › المستخدمون." }, statusCode: 409);
                    // The id is the MD5 of "setup-user|" plus the command id. The same CommandId
                    // therefore always yields the same 16-byte Guid, which keeps a retried command
                    // pointing at one user.
                    var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("setup-user|" + cmd.CommandId)));
                    user = await svc.CreateSetupManagerAsync(scope, cmd.CommandId,
                        new NewAppUser(id, username, display, "Manager", r.Password, null), ct);
                }

                // RevokeTrustedAsync drops the built-in manager's "Rester connecté" devices and
                // records how many were removed.
                accounts.SetPassword("responsable", r.Password);
                await RevokeTrustedAsync(LabIds.Manager, "mot de passe choisi dans l’assistant de premier lancement");
                var vend = false;
                // The new seller password is applied only while the built-in seller exists and
                // still has its starting password. vend records that it was set, and the seller's
                // devices and open sessions are revoked.
                if (!string.IsNullOrEmpty(r.VendeurPassword) && accounts.Has("vendeur") && accounts.StillDefault("vendeur"))
                {
                    accounts.SetPassword("vendeur", r.VendeurPassword);
                    vend = true;
                    await RevokeTrustedAsync(LabIds.Seller, "mot de passe du vendeur choisi dans l’assistant");
                    sessions.RevokeUser(LabIds.Seller);
                }
                // Without a new seller password, SansVendeur expires the built-in seller's default
                // right away. The key directory comes from EVSARIA_KEY_DIRECTORY.
                if (r.SansVendeur == true && !vend && accounts.Has("vendeur") && accounts.StillDefault("vendeur"))
                {
                    SellerDefault.ExpireNow(Environment.GetEnvironmentVariable("EVSARIA_KEY_DIRECTORY"), DateTimeOffset.UtcNow);
                    sessions.RevokeUser(LabIds.Seller);
                }
                // The setup ends here: the 7-day trial counts from now (once, before any activation).
                if (await LicenceStore.StartTrialAfterSetupAsync(source, DateTimeOffset.UtcNow, ct)) await licence.StatusAsync(true, ct);
                // seller is true when a seller password was set just now, or when the built-in
                // seller exists and no longer has its starting password.
                return Results.Ok(new
                {
                    ok = true,
                    username = user.Username,
                    displayName = user.DisplayName,
                    id = user.Id,
                    setup = true,
                    seller = vend || accounts.Has("vendeur") && !accounts.StillDefault("vendeur")
                });
            }
            finally
            {
                SetupLock.Gate.Release();
            }
        }

        /// <summary>
        /// The pairing token is taken before the login-block and seller checks, so a pairing
        /// refused by either check still consumes it.
        /// </summary>
        internal async Task<IResult> PairAsync(PairRequest request, HttpContext c)
        {
            var t = pairings.Take(request?.Token);
            if (t is null)
                return Results.Json(new { code = "PAIRING", message = "Code d’appairage inconnu, déjà utilisé ou expiré : demandez-en un nouveau au responsable. / رمز الربط غير معروف أو مستعمل أو منته: اطلب رمزا جديدا من المسؤول." }, statusCode: 401);
            var blocked = await LoginBlocked(c);
            if (blocked is not null)
                return blocked;
            // A device cannot be paired to the seller account while SellerUsesDefaultPassword reports true, which the
            // message ties to the starting password still being in place.
            if (t.UserId == LabIds.Seller && await SellerUsesDefaultPassword())
                return Results.Json(new { code = "SELLER_DEFAULT_PASSWORD", message = "Le compte « vendeur » a encore son mot de passe de départ (0000) : le responsable doit d’abord lui choisir un mot de passe dans Réglages › Utilisateurs. / حساب « البائع » لا يزال بكلمة السر الأولية (0000): على المسؤول أن يختار له كلمة سر في الإعدادات › المستخدمون." }, statusCode: 403);

            // Any session on this request is revoked before the paired one is created. mustChange
            // is set only if the stored user with the token's name also has the token's user id.
            sessions.Revoke(c.User);
            var found = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, t.Name, default);
            var mustChange = found is { } d && d.Item1.Id == t.UserId && d.Item1.MustChangePassword;
            var ip = c.Connection.RemoteIpAddress;
            var principal = sessions.Create(
                t.Name,
                t.UserId,
                t.Role,
                ip is null ? "" : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString(),
                LabSessions.Describe(c.Request.Headers.UserAgent.ToString()),
                t.Grants,
                false,
                null,
                mustChange);
            await c.SignInAsync("LabCookie", principal);
            return Results.Ok(new { ok = true, role = t.Role.ToString().ToLowerInvariant(), mustChange });
        }

        /// <summary>
        /// The device is looked up from the "EvsariaNG.Poste" cookie hash before that hash is
        /// revoked, so the journal entry can still name its account and poste. Trust attached to
        /// the session itself is revoked separately.
        /// </summary>
        internal async Task<IResult> LogoutAsync(HttpContext c)
        {
            TrustedDevices.Device? dev = null;
            if (c.Request.Cookies.TryGetValue("EvsariaNG.Poste", out var b) && b.Length > 0)
            {
                var hash = TrustedDevices.Hash(b);
                dev = await TrustedDevices.FindAsync(source, LabIds.Tenant, hash, DateTimeOffset.UtcNow, default);
                await TrustedDevices.RevokeHashAsync(source, LabIds.Tenant, hash, default);
            }
            if (sessions.TrustOf(c.User) is { } trust)
                await TrustedDevices.RevokeAsync(source, LabIds.Tenant, trust, default);
            if (dev is not null)
                await RecordAuthAsync(dev.UserId, Role.Seller, "trust.revoked",
                    $"Déconnexion · compte {dev.Username} · poste {dev.Poste} · {c.Connection.RemoteIpAddress}");
            // The cookie is deleted, the server session is revoked and the "LabCookie" sign-out
            // runs, in that order, after the trusted-device records are gone.
            c.Response.Cookies.Delete("EvsariaNG.Poste");
            sessions.Revoke(c.User);
            await c.SignOutAsync("LabCookie");
            return Results.Ok(new { ok = true });
        }

        /// <summary>
        /// Remote requests, marked by the "distant" item, get an empty list with recovery off.
        /// Local requests get named active users, plus the built-in accounts when no named manager
        /// exists.
        /// </summary>
        internal async Task<IResult> LoginUsersAsync(HttpContext c)
        {
            c.Response.Headers.CacheControl = "no-store";
            if (c.Items.ContainsKey("distant"))
                return Results.Ok(new { distant = true, showUsers = false, recovery = false, users = Array.Empty<object>() });

            var show = await ShowUsersAsync();
            var list = new List<object>();
            if (show)
            {
                var named = await TrustedDevices.ActiveUsersAsync(source, LabIds.Tenant, default);
                foreach (var u in named)
                    list.Add(new { username = u.Username, displayName = u.DisplayName, role = u.Role == "Manager" ? "manager" : "seller", builtin = false });
                if (!named.Any(u => u.Role == "Manager"))
                {
                    foreach (var (n, r) in new[] { ("responsable", "manager"), ("vendeur", "seller") })
                    {
                        // A built-in account is listed only if it is configured, is not already in
                        // the named list, and has no stored user of the same name.
                        if (accounts.Has(n)
                            && !named.Any(u => u.Username.Equals(n, StringComparison.OrdinalIgnoreCase))
                            && !(await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, n, default)).HasValue)
                            list.Add(new { username = n, displayName = n == "responsable" ? "Responsable" : "Vendeur", role = r, builtin = true });
                    }
                }
            }
            var done = recovery.LastDone(DateTimeOffset.UtcNow);
            return Results.Ok(new
            {
                distant = false,
                showUsers = show,
                recovery = true,
                users = list,
                lastRecovery = done is null ? null : new { done.At, done.SansCode }
            });
        }

        /// <summary>
        /// The journal gets an entry only when at least one device was revoked; a count of 0 writes
        /// nothing.
        /// </summary>
        internal async Task RevokeTrustedAsync(Guid userId, string why)
        {
            var count = await TrustedDevices.RevokeUserAsync(source, LabIds.Tenant, userId, default);
            if (count > 0)
                await RecordAuthAsync(userId, Role.Seller, "trust.revoked", $"{count} poste(s) « Rester connecté » révoqué(s) : {why}");
        }

        /// <summary>
        /// Each event is written through a fresh Commerce under a fixed tenant/site/seed-device
        /// scope. Any failure is printed to standard error and swallowed, so a journal problem
        /// never aborts the login or logout that called it.
        /// </summary>
        internal async Task RecordAuthAsync(Guid userId, Role role, string action, string detail)
        {
            try
            {
                await new Commerce(routed, TimeProvider.System, null).RecordAuthEventAsync(
                    new Scope(LabIds.Tenant, LabIds.Site, userId, LabIds.SeedDevice, role, null),
                    Guid.NewGuid(), new AuthEvent(action, detail), default);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Journal de connexion (" + action + ") : " + ex.Message);
            }
        }

        /// <summary>
        /// Users are shown unless the stored value is exactly JSON false. For example
        /// {"v":{"showUsers":false}} hides them, {"v":{"showUsers":0}} shows them, and a missing
        /// document or any exception also shows them.
        /// </summary>
        internal async Task<bool> ShowUsersAsync()
        {
            var scope = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Manager, null);
            try
            {
                var docs = await new Commerce(routed, TimeProvider.System, null).TradeDocsAsync(scope, "login.settings", CancellationToken.None);
                var item = docs.TryGetValue("login.settings", out var items) ? items.FirstOrDefault() : null;
                if (item is not null
                    && item.Data.ValueKind == JsonValueKind.Object
                    && item.Data.TryGetProperty("v", out var v) && v.ValueKind == JsonValueKind.Object
                    && v.TryGetProperty("showUsers", out var flag))
                    return flag.ValueKind != JsonValueKind.False;
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Setup counts as pending only while it is not marked done and no named account exists.
        /// </summary>
        internal async Task<bool> SetupPendingAsync(CancellationToken ct) =>
            !await SetupDoneAsync() && !await NamedAccountsExistAsync(ct);

        internal async Task<InterfaceState> SetOwnInterfaceAsync(Command<InterfaceChoice> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            await svc.SetOwnInterfaceAsync(ApiScope(c), cmd.CommandId, cmd.Request, await BuiltinAccountsAsync(), ct);

        /// <summary>
        /// The built-in manager and seller come first in the account list, each still counted as
        /// built-in, followed by every stored user with its active flag.
        /// </summary>
        internal async Task<IResult> InterfacesAsync(HttpContext c, Commerce svc, CancellationToken ct)
        {
            c.Response.Headers.CacheControl = "no-store";
            var scope = ApiScope(c);
            var builtin = await BuiltinAccountsAsync();
            var admin = await svc.InterfaceAdminAsync(scope, builtin, ct);
            var users = await svc.UsersAsync(scope, ct);
            var accountsList = new List<object>();
            if (builtin.Contains(LabIds.Manager))
                accountsList.Add(new { Id = LabIds.Manager, Username = "responsable", DisplayName = "Responsable (compte de départ)", Role = "Manager", Builtin = true, Active = true });
            if (builtin.Contains(LabIds.Seller))
                accountsList.Add(new { Id = LabIds.Seller, Username = "vendeur", DisplayName = "Vendeur (compte de départ)", Role = "Seller", Builtin = true, Active = true });
            accountsList.AddRange(users.Users.Select(x => (object)new { x.Id, x.Username, x.DisplayName, x.Role, Builtin = false, x.Active }));
            return Results.Ok(new { admin.Default, admin.Users, admin.Version, Accounts = accountsList });
        }

        internal async Task<InterfaceAdmin> SetUserInterfaceAsync(Command<InterfaceUserChoice> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            await svc.SetUserInterfaceAsync(ApiScope(c), cmd.CommandId, cmd.Request, await BuiltinAccountsAsync(), ct);

        internal async Task<InterfaceAdmin> SetDefaultInterfaceAsync(Command<InterfaceDefault> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            await svc.SetDefaultInterfaceAsync(ApiScope(c), cmd.CommandId, cmd.Request, await BuiltinAccountsAsync(), ct);

        /// <summary>
        /// An unknown dossier number n still gets an answer: the name "Dossier n" with a null Nif.
        /// </summary>
        internal async Task<object> DossierAsync(int n, CancellationToken ct)
        {
            var info = await cabinet.GetAsync(n, ct);
            return info is not null
                ? new { info.Numero, info.Nom, info.Nif }
                : new { Numero = n, Nom = "Dossier " + n, Nif = (string?)null };
        }

        /// <summary>
        /// A built-in account counts while it is configured and no stored user has taken its name.
        /// The result holds zero to two ids, the manager before the seller.
        /// </summary>
        internal async Task<Guid[]> BuiltinAccountsAsync()
        {
            var list = new List<Guid>();
            foreach (var (name, id) in new[] { ("responsable", LabIds.Manager), ("vendeur", LabIds.Seller) })
            {
                if (accounts.Has(name)
                    && !(await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, name, default)).HasValue)
                    list.Add(id);
            }
            return list.ToArray();
        }

        /// <summary>
        /// The station comes from the device's poste cookie, and each licensed poste's id, label
        /// and last-seen time are passed on.
        /// </summary>
        internal async Task<object> PosStationsAsync(HttpContext c, Commerce svc, CancellationToken ct)
        {
            var postes = await LicenceStore.PostesAsync(source, ct);
            var station = DevicePosteCookie(c);
            var stations = await svc.PosStationsAsync(ApiScope(c), postes.Select(p => (p.Id, p.Label, p.LastSeen)), ct);
            var layout = await svc.PosLayoutAsync(ApiScope(c), DevicePosteCookie(c), ct);
            return new { station, stations, layout };
        }

        /// <summary>
        /// Requires ManageUsers. EVSARIA_LAN_NAMES is split on commas, trimmed, and empty entries
        /// are dropped, so " a, ,b" gives ["a","b"].
        /// </summary>
        internal IResult Network(HttpContext c)
        {
            ApiScope(c).Demand(Permission.ManageUsers);
            return Results.Ok(new
            {
                lan = new
                {
                    enabled = lanMode,
                    port = lanPort,
                    names = (Environment.GetEnvironmentVariable("EVSARIA_LAN_NAMES") ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    any = lanAny
                },
                stations = sessions.List(c.User),
                now = DateTimeOffset.UtcNow
            });
        }

        /// <summary>
        /// Requires ManageUsers. Current marks the device whose id matches the trust attached to
        /// the caller's own session.
        /// </summary>
        internal async Task<IResult> TrustedDevicesAsync(HttpContext c)
        {
            ApiScope(c).Demand(Permission.ManageUsers);
            c.Response.Headers.CacheControl = "no-store";
            var cur = sessions.TrustOf(c.User);
            var devices = await TrustedDevices.ListAsync(source, LabIds.Tenant, DateTimeOffset.UtcNow, default);
            return Results.Ok(new
            {
                devices = devices.Select(d => new { d.Id, d.Username, d.Label, d.CreatedAt, d.LastUsed, d.ExpiresAt, Current = d.Id == cur })
            });
        }
    }
}
