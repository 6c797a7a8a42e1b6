/*
 * Handles password sign-in, silent sign-in from a remembered device, password changes, device
 * revocation, pairing codes and the switch to production. Login looks up a named account in the
 * database first and tries the built-in accounts only when no row has that name. Failures are
 * throttled per name and address. Every successful path builds its principal through the shared
 * sessions object and signs in under the "LabCookie" scheme. Each admin action checks role,
 * permission or local station first and throws RuleException before any state changes.
 */
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Microsoft.AspNetCore.Authentication;

// Connexion par mot de passe et comptes (le pendant « lab » de /api/login de l'ancien démarrage).
public partial class Program
{
    private sealed partial class ServerContext
    {
        /// <summary>Compte nommé de la base d'abord, sinon compte de départ ; échecs comptés (attente croissante).</summary>
        internal async Task<IResult> LoginAsync(Login req, HttpContext c, CancellationToken ct)
        {
            // A null request or username gives "", which later skips the database lookup and fails
            // as a bad login.
            var name = (req?.Username ?? "").Trim();
            var key = name.ToLowerInvariant() + "|" + c.Connection.RemoteIpAddress;
            // retryAfter is the wait rounded up to whole seconds, so 2.1 s becomes 3.
            if (LoginBackoff.Wait(key) is { } w)
                return Results.Json(new { code = "LOGIN_WAIT", message = $"Trop d’essais : réessayez dans {Math.Ceiling(w.TotalSeconds)} s. / محاولات كثيرة: أعد المحاولة بعد {Math.Ceiling(w.TotalSeconds)} ثانية.", retryAfter = (int)Math.Ceiling(w.TotalSeconds) }, statusCode: 429);
            Guid userId; Role role; IReadOnlyList<Permission>? grants = null; var mustChange = false;
            var found = name.Length == 0 ? null : await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, name, ct);
            // found is non-null only when the name is non-empty, which requires a non-null
            // request, so req! cannot be null here. An inactive account or a wrong password leaves
            // this branch.
            if (found is { } f && f.Item1.Active && PasswordHasher.Verify(req!.Password ?? "", f.Item2))
            {
                // The role is parsed from the stored text, and Enum.Parse throws if it names no
                // Role.
                userId = f.Item1.Id; role = Enum.Parse<Role>(f.Item1.Role); name = f.Item1.Username;
                grants = PermissionRules.Parse(f.Item1.Permissions ?? Array.Empty<string>()); mustChange = f.Item1.MustChangePassword;
            }
            else if (found is null && accounts.Verify(name, req?.Password ?? "") is { } builtin)
            {
                // Built-in accounts are tried only when no database row has this name, so a wrong
                // password for a named account never falls through to a built-in. "responsable"
                // maps to the fixed manager id, and every other built-in name to the seller id.
                userId = name == "responsable" ? LabIds.Manager : LabIds.Seller; role = builtin;
            }
            else
            {
                // Only this branch counts a failure. An unknown name and a wrong password get the
                // same 401.
                LoginBackoff.Failed(key);
                return Results.Json(new { code = "BAD_LOGIN", message = "Identifiant ou mot de passe incorrect. / المعرف أو كلمة السر غير صحيحة." }, statusCode: 401);
            }
            // The "distant" item marks a remote request. It is refused when no remote settings
            // exist or the account is not allowed, without counting a failure.
            if (c.Items.ContainsKey("distant") && (remote is null || !remote.Allowed(name)))
                return Results.Json(new { code = "REMOTE_DENIED", message = "Ce compte n’est pas autorisé par l’accès à distance. / هذا الحساب غير مسموح له بالوصول عن بعد." }, statusCode: 403);
            if (userId == LabIds.Seller && await SellerUsesDefaultPassword())
                return Results.Json(new { code = "SELLER_DEFAULT_PASSWORD", message = SellerDefault.Message }, statusCode: 403);
            // The throttle counter is reset only once every check has passed. The earlier 403
            // returns leave it unchanged.
            LoginBackoff.Succeeded(key);
            // The caller's existing session, if any, is revoked before the new one is created.
            sessions.Revoke(c.User);
            var ip = c.Connection.RemoteIpAddress;
            // « Rester connecté » : the browser keeps a random token (cookie), the base only its hash.
            Guid? trust = null;
            if (req?.Remember == true)
            {
                // 32 random bytes give a 64-character hex token. The browser keeps the token,
                // while the database keeps only TrustedDevices.Hash of it.
                var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                trust = await TrustedDevices.AddAsync(source, LabIds.Tenant, TrustedDevices.Hash(token), userId, name,
                    LabSessions.Describe(c.Request.Headers.UserAgent.ToString()), DateTimeOffset.UtcNow, DevicePosteCookie(c), ct);
                // The cookie is written only when the device row was created, and it expires at
                // now plus TrustedDevices.Lifetime.
                if (trust is not null) c.Response.Cookies.Append(TrustCookie.Name, token, TrustCookie.Options(c, DateTimeOffset.UtcNow + TrustedDevices.Lifetime));
            }
            var principal = sessions.Create(name, userId, role, ip is null ? "" : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString(),
                LabSessions.Describe(c.Request.Headers.UserAgent.ToString()), grants, c.Items.ContainsKey("distant"), trust, mustChange);
            await c.SignInAsync("LabCookie", principal);
            // Built-in accounts have no display name, so the username is returned in its place.
            // The role is sent in lowercase, for example "manager".
            return Results.Ok(new LoginResult<bool, string, string, string, bool>(true, name, found?.Item1.DisplayName ?? name, role.ToString().ToLowerInvariant(), mustChange));
        }

        /// <summary>A browser without a session but with its « Rester connecté » cookie is signed in again as the device's
        /// account (same rules as the password sign-in); the requests of one instant share the new session (TrustReuse).</summary>
        internal async Task TrustSignInAsync(HttpContext c)
        {
            // Nothing happens for an already signed-in request or one without a non-empty trust
            // cookie.
            if (c.User.Identity?.IsAuthenticated == true || !c.Request.Cookies.TryGetValue(TrustCookie.Name, out var token) || token.Length == 0) return;
            var (hash, now, ct) = (TrustedDevices.Hash(token), DateTimeOffset.UtcNow, c.RequestAborted);
            // A principal cached for the same token hash is reused while its session is still
            // active. This skips the database lookups and the cookie refresh below.
            if (TrustReuse.Get(hash, now) is { } reused && sessions.IsActive(reused)) { await c.SignInAsync("LabCookie", reused); c.User = reused; return; }
            // An unknown or expired token leaves the request anonymous and the cookie untouched.
            if (await TrustedDevices.FindAsync(source, LabIds.Tenant, hash, now, ct) is not { } d) return;
            var found = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, d.Username, ct);
            // A named account with the device's username must have the same id and be active.
            // Otherwise the fixed manager id maps to Manager, and the seller id to Seller unless
            // the default-password rule blocks it. For example, a seller device during a
            // default-password block gets null and no sign-in.
            Role? role = found is { } f ? (f.Item1.Id == d.UserId && f.Item1.Active ? Enum.Parse<Role>(f.Item1.Role) : null)
                : d.UserId == LabIds.Manager ? Role.Manager : d.UserId == LabIds.Seller && !await SellerUsesDefaultPassword() ? Role.Seller : null;
            // Because && binds tighter than ||, this returns when the role is null, or when a
            // remote request's account is not allowed.
            if (role is null || c.Items.ContainsKey("distant") && (remote is null || !remote.Allowed(d.Username))) return;
            var ip = c.Connection.RemoteIpAddress;
            var principal = sessions.Create(d.Username, d.UserId, role.Value, ip is null ? "" : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString(),
                LabSessions.Describe(c.Request.Headers.UserAgent.ToString()), found is { } g ? PermissionRules.Parse(g.Item1.Permissions ?? Array.Empty<string>()) : null,
                c.Items.ContainsKey("distant"), d.Id, found?.Item1.MustChangePassword == true);
            await c.SignInAsync("LabCookie", principal);
            // The cookie is reissued with the expiry returned by TouchAsync, so each silent
            // sign-in moves the device's expiry forward.
            c.Response.Cookies.Append(TrustCookie.Name, token, TrustCookie.Options(c, await TrustedDevices.TouchAsync(source, LabIds.Tenant, d, now, ct)));
            // Caching the principal lets simultaneous requests reuse it. Assigning c.User lets the
            // rest of this request run as the signed-in account.
            TrustReuse.Put(hash, principal, now);
            c.User = principal;
        }

        /// <summary>Mon mot de passe : compte nommé (Commerce) ou compte de départ (fichier des comptes).</summary>
        internal async Task<IResult> ChangeOwnPasswordAsync(ChangeOwnPassword req, HttpContext c, Commerce svc, CancellationToken ct)
        {
            var scope = ApiScope(c);
            var name = c.User.Identity?.Name ?? "";
            if (req is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            // The built-in branch applies only when the name is built-in and the scope carries one
            // of the two fixed ids. A named account with the same name goes to Commerce.
            if (LabAccounts.IsBuiltIn(name) && (scope.UserId == LabIds.Manager || scope.UserId == LabIds.Seller))
            {
                if (accounts.Verify(name, req.Current ?? "") is null)
                    throw new RuleException("BAD_PASSWORD", "Mot de passe actuel incorrect. / كلمة السر الحالية غير صحيحة.", 403);
                UserRules.Password(req.Next, name);
                // The new password must differ from the account's default, which is checked after
                // the shared password rules.
                if (req.Next == LabAccounts.DefaultOf(name))
                    throw new RuleException("WEAK_PASSWORD", "Ce mot de passe est celui de départ du compte : choisissez-en un autre. / هذه كلمة السر الأولية للحساب: اختر غيرها.", 422);
                accounts.SetPassword(name, req.Next);
                // Changing a built-in password also revokes every remembered device of that
                // account.
                await RevokeTrustedAsync(scope.UserId, "mot de passe changé");
            }
            else
                await svc.ChangeOwnPasswordAsync(scope, req, ct);
            // Both branches notify the sessions object about the change.
            sessions.PasswordChanged(c.User);
            return Results.Ok(new { ok = true });
        }

        /// <summary>Le responsable choisit le mot de passe du vendeur de départ.</summary>
        internal async Task<IResult> SellerPasswordAsync(SellerPassword req, HttpContext c)
        {
            RequireAdmin(ApiScope(c), "Les comptes de départ se règlent par le responsable. / حسابات البداية يضبطها المسؤول.");
            // The password must have 4 to 128 characters, must not be the seller default, and must
            // not contain "vendeur" in any case. For example, "monVENDEUR1" is rejected.
            if (req?.Password is not { Length: >= 4 and <= 128 } p || p == LabAccounts.DefaultSeller || p.Contains("vendeur", StringComparison.OrdinalIgnoreCase))
                throw new RuleException("INVALID_PASSWORD", "Mot de passe du vendeur : 4 caractères au moins, autre que 0000, sans « vendeur ». / كلمة سر البائع: 4 أحرف على الأقل، غير 0000، ودون « vendeur ».", 422);
            // A null confirmation skips the comparison.
            if (req.Confirmation is not null && req.Confirmation != p)
                throw new RuleException("PASSWORD_MISMATCH", "Les deux mots de passe ne sont pas identiques. / كلمتا السر غير متطابقتين.", 422);
            // The order is: store the password, revoke remembered devices, then end the seller's
            // live sessions, so every seller login has to use the new password.
            accounts.SetPassword("vendeur", p);
            await RevokeTrustedAsync(LabIds.Seller, "mot de passe du vendeur changé");
            sessions.RevokeUser(LabIds.Seller);
            return Results.Ok(new { ok = true });
        }

        internal async Task<IResult> RevokeTrustedDeviceAsync(TrustedRevoke req, HttpContext c)
        {
            // The device is revoked in the database, then the sessions created from that device id
            // are ended.
            ApiScope(c).Demand(Permission.ManageUsers);
            if (req?.Id is not { } id) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            await TrustedDevices.RevokeAsync(source, LabIds.Tenant, id, default);
            sessions.RevokeTrust(id);
            return Results.Ok(new { ok = true });
        }

        /// <summary>Code d'appairage d'un poste pour un compte (valable 5 minutes).</summary>
        internal IResult CreatePairing(PairingCreate req, HttpContext c)
        {
            var scope = ApiScope(c);
            RequireAdmin(scope, "L’appairage des postes se fait par le responsable. / ربط الأجهزة يقوم به المسؤول.");
            RequireLocalStation(c);
            var name = req?.Account ?? "";
            // Only "responsable" and "vendeur" can be paired. Any other name throws before a
            // pairing code is created.
            var (userId, role) = name == "responsable" ? (LabIds.Manager, Role.Manager) : name == "vendeur" ? (LabIds.Seller, Role.Seller)
                : throw new RuleException("PAIRING_ACCOUNT", "Compte inconnu. / حساب غير معروف.", 422);
            // The pairing is created with no extra permissions, so the paired device gets only
            // what its role grants.
            var (token, expires) = pairings.Create(name, userId, role, Array.Empty<Permission>());
            return Results.Ok(new { token, expires });
        }

        /// <summary>Passage en production : copie, puis effacement des données d'exemple des deux bases. Mode « garder » :
        /// les données de l'essai restent (rien n'est effacé). La configuration reste, sauf Reglages « effacer », qui
        /// emporte aussi ce qui a été ajouté depuis l'installation (à confirmer : ConfirmationAjouts).</summary>
        internal async Task<IResult> StartProductionAsync(ProductionStart req, HttpContext c, CancellationToken ct)
        {
            RequireAdmin(ApiScope(c), "Le passage en production se fait par le responsable. / الانتقال إلى الإنتاج يقوم به المسؤول.");
            RequireLocalStation(c);
            await RequirePasswordAsync(req?.MotDePasse, c, ct);
            // Mode "garder" returns after the password check without copying or erasing anything,
            // reporting no copies and zero tables.
            if (req!.Mode == "garder") return Results.Ok(new { ok = true, copies = Array.Empty<string>(), tables = 0 });
            RequireEraseConfirmation(req.Confirmation);
            var keepConfig = req.Reglages != "effacer";
            if (!keepConfig && req.ConfirmationAjouts != true)
                throw new RuleException("CONFIRM_ADDITIONS", "Les réglages effacés emportent aussi ce qui a été ajouté depuis l’installation (profil de l’entreprise, comptes nommés) : confirmez-le. / مسح الإعدادات يحذف أيضا ما أضيف منذ التثبيت (بطاقة المؤسسة، الحسابات المسماة): أكّد ذلك.", 422);
            // The current connection set is read once, so the backup, the erase and the template
            // preparation all act on the same databases.
            var d = hub.Current;
            var copies = await DataReset.BackupAsync(Environment.GetEnvironmentVariable("EVSARIA_INSTALL_ROOT") ?? Installation.DefaultRoot, d.Connection, d.DocumentConnection, ct, "avant-production");
            // The copy is made before anything is erased. keepConfig is false only when Reglages
            // is "effacer", and that case has already required ConfirmationAjouts.
            var tables = await DataReset.EraseAsync(d.Source, d.DocumentConnection, ct, keepConfig);
            // Commerce caches are dropped so that no data from the erased tables is served
            // afterwards.
            Commerce.ForgetCaches();
            // The default templates are laid again, as at start and after a restore.
            await CabinetRegistry.PrepareAsync(d, ct);
            return Results.Ok(new { ok = true, copies, tables });
        }

        /// <summary>Before an erase: the password of the signed-in account, or of the built-in manager.</summary>
        internal async Task RequirePasswordAsync(string? password, HttpContext c, CancellationToken ct)
        {
            // Either the built-in manager's password or the signed-in user's named-account
            // password is accepted, and the named account is looked up by the cookie's name.
            if (accounts.Verify("responsable", password ?? "") is null
                && !(await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, c.User.Identity?.Name ?? "", ct) is { } u && PasswordHasher.Verify(password ?? "", u.Item2)))
                throw new RuleException("BAD_PASSWORD", "Mot de passe incorrect. / كلمة السر غير صحيحة.", 403);
        }
    }
}
