using System.Text.Json.Nodes;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Evsaria.Server;

public partial class Program {
    public static void Main(string[] args) {
        var builder = WebApplication.CreateBuilder(args);

        var app = builder.Build();

        // Prix planifiés puis timbre des tickets prévu, dossier par dossier, toutes les 5 minutes.
        _ = Task.Run(async () => {
            var commerce = new Commerce(routed, TimeProvider.System, null);
            var scope = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Administrateur, null);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            do {
                var dossiers = new List<int> { 1 };
                try {
                    // Only dossier 1 is always present; the others are added only when the cabinet
                    // is enabled. A listing failure is logged and the run still covers dossier 1.
                    if (cabinet.Enabled)
                        dossiers.AddRange((await cabinet.ListAsync(app.Lifetime.ApplicationStopping))
                            .Where(d => d.Numero > 1 && !d.Archive).Select(d => d.Numero));
                } catch (Exception e) when (e is not OperationCanceledException) {
                    Console.Error.WriteLine("Prix planifiés (dossiers) : " + e.Message);
                }
                // Each dossier has its own try, so one that fails does not stop the rest, and
                // every dossier gets its prices before any ticket is stamped.
                foreach (var dossier in dossiers) {
                    try {
                        await DossierContext.RunAsync(dossier, () => commerce.ApplyScheduledPricesAsync(scope));
                    } catch (Exception e) when (e is not OperationCanceledException) {
                        Console.Error.WriteLine($"Prix planifiés (dossier {dossier}) : " + e.Message);
                    }
                }
                foreach (var dossier in dossiers) {
                    try {
                        await DossierContext.RunAsync(dossier, () => commerce.StampScheduledTicketsAsync(scope));
                    } catch (Exception e) when (e is not OperationCanceledException) {
                        Console.Error.WriteLine($"Timbre des tickets prévu (dossier {dossier}) : " + e.Message);
                    }
                }
            } while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping).ConfigureAwait(false));
        });

        // Mot de passe du responsable oublié : sans connexion. Le code réinitialise le
        // responsable seul, sans jamais révéler l'ancien.
        app.MapPost("/api/recovery/reset", async (RecoveryRequest req, HttpContext c) => {
            var row = await LicenceStore.ReadAsync(source)
                ?? throw new RuleException("RECOVERY_UNAVAILABLE", "La récupération du mot de passe n’est pas disponible sur ce serveur. / استرجاع كلمة السر غير متاح على هذا الخادم.", 409);
            if (!accounts.CanChange)
                throw new RuleException("RECOVERY_UNAVAILABLE", "Le mot de passe du responsable se règle dans la configuration de ce serveur. / كلمة سر المسؤول تضبط في إعدادات هذا الخادم.", 409);
            var unlicensed = req?.SansCode == true;
            // The no-code path needs both the unlicensed state and a loopback connection. Either
            // check alone is rejected with RECOVERY_CODE_REQUIRED.
            if (unlicensed && (!LocalRecovery.Unlicensed(row.ActivationCode, row.OnlineKey) || !IsLoopback(c)))
                throw new RuleException("RECOVERY_CODE_REQUIRED", "Ici, il faut un code de déblocage : sans code, le mot de passe se change seulement sur le PC du serveur, tant qu’aucune licence n’est activée. / هنا يلزم رمز فك الحظر: بدون رمز، تغيَّر كلمة السر على جهاز الخادم فقط، ما دامت لا توجد رخصة مفعّلة.", 403);
            // au nom d'UN compte : « responsable » sans autre — un compte nommé se change par Réglages
            var owner = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, "responsable");
            // When a real user row is named « responsable », that user is a named account, not the
            // built-in one, so recovery must not touch it.
            if (owner != null)
                throw new RuleException("RECOVERY_NAMED", "Le compte « responsable » est un compte nommé : un autre responsable change son mot de passe dans Réglages › Utilisateurs. / حساب « المسؤول » حساب مسمى: يغير مسؤول آخر كلمة سره في الإعدادات › المستخدمون.", 409);
            // Password rules run before the comparison with the default password and the
            // confirmation check, so a weak password is reported first.
            UserRules.Password(req?.Nouveau, "responsable");
            if (req!.Nouveau == LabAccounts.DefaultOf("responsable"))
                throw new RuleException("WEAK_PASSWORD", "Ce mot de passe est celui de départ du compte : choisissez-en un autre. / هذه كلمة السر الأولية للحساب: اختر غيرها.", 422);
            if (req.Nouveau != req.Confirmation)
                throw new RuleException("PASSWORD_MISMATCH", "Les deux mots de passe ne sont pas identiques. / كلمتا السر غير متطابقتين.", 422);
            // The unlock code is checked only after every input check passes, so a mistyped
            // confirmation does not use up one of the 5 attempts. For example, with 2 attempts
            // recorded, the message shows 3 remaining.
            if (!unlicensed && !recovery.Check(LicenceCodes.InstallationCode(row.InstallId), req.Code, DateTimeOffset.UtcNow))
                throw new RuleException("RECOVERY_WRONG", $"Code de déblocage incorrect : vérifiez chaque caractère ({5 - recovery.Current(DateTimeOffset.UtcNow, false).Attempts} essai(s) restant(s)). / رمز فك الحظر غير صحيح: تحقق من كل حرف ({5 - recovery.Current(DateTimeOffset.UtcNow, false).Attempts} محاولة متبقية).", 409);
            var mode = unlicensed ? "sur le PC du serveur, sans code (aucune licence activée)" : "code de déblocage";
            accounts.SetPassword("responsable", req.Nouveau);
            // The pending code state is cleared only on the no-code path. With a code, the state
            // is left to recovery.Check and NoteDone.
            if (unlicensed) recovery.Discard();
            recovery.NoteDone(DateTimeOffset.UtcNow, unlicensed);
            // Every session of the manager is revoked, so anyone who held the old password is
            // signed out at once.
            sessions.RevokeUser(LabIds.Manager);
            await AuditAsync(LabIds.Manager, "mot de passe du responsable réinitialisé (" + mode + ")");
            await WriteAsync(LabIds.Manager, Role.Administrateur, "password.recovered", "Mot de passe du compte « responsable » réinitialisé : " + mode + ".");
            // A successful reset clears the login backoff for this account and this address, so
            // the new password can be used right away.
            LoginBackoff.Succeeded("responsable|" + c.Connection.RemoteIpAddress);
            Console.WriteLine($"Mot de passe du responsable réinitialisé : {mode} ({DateTimeOffset.Now:O}).");
            return Results.Ok(new { done = true });
        });
        // Qui je suis : l'identité, les droits et l'espace (dossier) de la session.
        app.MapGet("/api/me", async (HttpContext c, CancellationToken ct) => {
            var s = Passport(c);
            var found = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, c.User.Identity!.Name ?? "");
            // The account counts as named only if the stored user's Id matches the session's
            // UserId. A row with the same name but a different Id is ignored.
            var currentAccount = found is { } f && f.Item1.Id == s.UserId ? f.Item1 : null;
            var builtIn = currentAccount == null && LabAccounts.IsBuiltIn(c.User.Identity.Name)
                && (s.UserId == LabIds.Manager || s.UserId == LabIds.Seller);
            // Under the cabinet, a session with no dossier yet (DossierOf <= 0) gets no settings,
            // so "simple" comes out false.
            var settings = cabinet.Enabled && sessions.DossierOf(c.User) <= 0 ? null : await SettingsAsync(ct);
            return Results.Ok(new {
                user = c.User.Identity.Name,
                displayName = currentAccount?.DisplayName ?? c.User.Identity.Name,
                named = currentAccount != null,
                builtIn,
                changeable = currentAccount != null || (builtIn && accounts.CanChange),
                stillDefault = builtIn && accounts.StillDefault(c.User.Identity.Name),
                mustChangePassword = currentAccount?.MustChangePassword == true,
                pending = s.Role == Role.Administrateur ? await PendingAsync() : null,
                userId = s.UserId,
                tenantId = s.TenantId,
                siteId = s.SiteId,
                dossier = DossierContext.Current,
                role = s.Role.ToString().ToLowerInvariant(),
                permissions = Enum.GetValues<Permission>().Where(s.Can).Select(p => p.ToString()).ToArray(),
                engine = "server-lab",
                version = "0.37.0-l1d-draftsync",
                cabinet = cabinet.Enabled,
                subject = cabinet.Enabled && sessions.DossierOf(c.User) is var dossierOf && dossierOf > 0 ? await SubjectAsync(dossierOf, ct) : null,
                managesAll = cabinet.Enabled && await cabinet.ManagesAllAsync(s, ct),
                changeNotice = s.Role == Role.Administrateur ? pcChange.Notice() : null,
                simple = s.Role == Role.Administrateur && IsTrue(settings?["simple"]),
                qa = false,
            });
        }).RequireAuthorization();
        app.Run();
    }
}
