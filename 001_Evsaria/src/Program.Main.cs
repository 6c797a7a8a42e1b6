/*
 * Main is the server's entry point. First it handles one-shot command lines (installer, module
 * init, installation code) and exits. Otherwise it reads its settings from environment variables
 * with defaults, holds one mutex per local port, and waits for PostgreSQL. It then builds the
 * dossier-1 stores, hub, sessions, accounts and licence into one ServerContext. The ASP.NET Core
 * services, static hooks and routes are wired only after Build, because several objects need the
 * built container. Startup jobs and a five-minute price and ticket loop run before app.Run. Two
 * endpoints are mapped inline: a password reset that needs no login, and the session's identity.
 */
using System.Text.Json.Nodes;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Evsaria.Server;
using Evsaria.Documents;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.FileProviders;
using Npgsql;

public partial class Program {
    public static void Main(string[] args) {
        // Lignes de commande : installation (Installation.RunAsync), modules (--init-*), code
        // d'installation, service (variables posées par Installation.ApplyService).
        if (args.Length > 0 && args[0] == "--installer") { Environment.ExitCode = Installation.RunAsync(args).GetAwaiter().GetResult(); return; }
        // RunModuleAsync's result becomes the process exit code, and Main returns without starting
        // the web host.
        if (args.Length > 0 && (Installation.Inits.Contains(args[0]) || args[0] == "--licence-code-installation")) { Environment.ExitCode = RunModuleAsync(args[0]).GetAwaiter().GetResult(); return; }
        // Unlike the checks above, which look only at args[0], --service is matched anywhere in
        // args. It runs before the Env reads below, so anything it sets is seen by them.
        if (args.Contains("--service")) Installation.ApplyService(args);

        // An unset variable and an empty one both fall back. For example, EVSARIA_LAN_MODE=""
        // yields "0", so LAN mode stays off.
        string Env(string key, string fallback) => Environment.GetEnvironmentVariable(key) is { Length: > 0 } v ? v : fallback;
        var connection = Env("EVSARIA_CONNECTION", "Host=127.0.0.1;Port=5432;Database=" + Installation.Database + ";Username=evsaria_app");
        // When not configured, the documents connection is derived from the main one for dossier
        // 1.
        var documentConnection = Env("EVSARIA_DOCUMENTS_CONNECTION", DossierHub.ConnectionFor(connection, 1, documents: true));
        // Stays null when unset. Key persistence, the starter-accounts file, remote access and the
        // mail folder all branch on this value.
        var keyDirectory = Environment.GetEnvironmentVariable("EVSARIA_KEY_DIRECTORY");
        // int.Parse throws on a non-numeric value, which stops startup before the mutex is taken.
        var labPort = int.Parse(Env("EVSARIA_LOCAL_PORT", "5163"));
        var lanMode = Env("EVSARIA_LAN_MODE", "0") == "1";
        var bind = Env("EVSARIA_BIND_ADDRESS", "*");
        // "*" selects IPAddress.Any. Any other value is parsed as an IP address when the context
        // is built, and an invalid one throws.
        var lanAny = bind == "*";
        var lanPort = int.Parse(Env("EVSARIA_PORT", "5443"));
        // A missing or non-numeric remote port becomes 0, which later disables remote access.
        var remotePort = int.TryParse(Environment.GetEnvironmentVariable("EVSARIA_REMOTE_PORT"), out var rp) ? rp : 0;

        // Une seule instance par port local.
        using var single = new Mutex(false, "EvsariaNG.Serveur." + labPort);
        // WaitOne(0) does not block. Because the port is part of the mutex name, servers on
        // different local ports can coexist. The using keeps the mutex held until Main returns
        // after app.Run.
        if (!single.WaitOne(0)) { Console.Error.WriteLine($"Un serveur Evsaria tourne déjà sur le port {labPort}."); Environment.ExitCode = 2; return; }
        // Startup is blocked here until PgReady's wait, bounded by PgReady.Limit(180), finishes;
        // progress goes to the console. PgVersion.RequireAsync then runs on the same connection.
        PgReady.WaitAsync(connection, Console.WriteLine, PgReady.Limit(180)).GetAwaiter().GetResult();
        PgVersion.RequireAsync(connection).GetAwaiter().GetResult();
        // ??= keeps a value already assigned and only fills in from the environment when it is
        // null.
        CabinetRegistry.AdminConnection ??= Environment.GetEnvironmentVariable("EVSARIA_ADMIN_CONNECTION");

        var source = NpgsqlDataSource.Create(connection);
        var documentSource = NpgsqlDataSource.Create(documentConnection);
        var store = new PostgresStore(source);
        // Dossier 1 is the master. Its DocumentStore gets its own Commerce over the unrouted store
        // and DemoClock.
        var master = new Dossier(1, connection, documentConnection, source, documentSource, store, new DraftSyncStore(source, null),
            new DocumentStore(documentSource, new Commerce(store, DemoClock.Instance, null), DemoClock.Instance, null));
        var hub = new DossierHub(master);
        // Unlike store, which is bound to dossier 1, this store dispatches through the hub. The
        // registered Commerce and the background jobs use it.
        IStore routed = new RoutingStore(hub);
        var cabinet = new CabinetRegistry(hub);
        var sessions = new LabSessions(TimeProvider.System);
        var accounts = new LabAccounts(Env("EVSARIA_MANAGER_PASSWORD", LabAccounts.DefaultManager), Env("EVSARIA_SELLER_PASSWORD", LabAccounts.DefaultSeller),
            keyDirectory is null ? null : Path.Combine(keyDirectory, "comptes-de-depart.json"));
        var licence = new LicenceService(source, Env("EVSARIA_LICENCE_URL", ""));
        // The context is also kept in the class's server field, so other members of Program share
        // this same instance.
        var ctx = server = new ServerContext
        {
            source = source, documentSource = documentSource, hub = hub, cabinet = cabinet, routed = routed, sessions = sessions, accounts = accounts,
            licence = licence, trial = new TrialRegistrar(source, licence), connection = connection, labPort = labPort, remotePort = remotePort,
            lanMode = lanMode, lanAny = lanAny, lanPort = lanPort, lanAddress = lanAny ? System.Net.IPAddress.Any : System.Net.IPAddress.Parse(bind),
            pairings = new Pairings(), trades = Array.Empty<string>(),
            updater = new Updater(Env("EVSARIA_INSTALL_ROOT", Installation.DefaultRoot)),
            webRoot = new PhysicalFileProvider(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "wwwroot")).FullName),
            contentTypes = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider(),
            remoteService = Environment.GetEnvironmentVariable("EVSARIA_REMOTE_SERVICE"),
        };
        cabinet.LoadAsync().GetAwaiter().GetResult();
        // Strict copies Enabled at this point, so the cabinet must be loaded first.
        hub.Strict = cabinet.Enabled;

        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(ctx.ConfigureKestrel);
        // With a fixed application name and a key directory, keys persist under
        // keyDirectory/protection. Without a directory, the default Data Protection storage
        // applies.
        var protection = builder.Services.AddDataProtection().SetApplicationName("EvsariaNG");
        if (keyDirectory is not null) protection.PersistKeysToFileSystem(Directory.CreateDirectory(Path.Combine(keyDirectory, "protection")));
        // The /api group mapped below requires authorization through this cookie scheme.
        builder.Services.AddAuthentication("LabCookie").AddCookie("LabCookie", ctx.ConfigureCookie);
        builder.Services.AddAuthorization();
        // Clients must send the antiforgery token in the X-CSRF header, and the token cookie is
        // SameSite=Strict.
        builder.Services.AddAntiforgery(o => { o.HeaderName = "X-CSRF"; o.Cookie.Name = "EvsariaNG.Csrf"; o.Cookie.SameSite = SameSiteMode.Strict; });
        // The Commerce shared by requests uses the routed store and DemoClock.Instance, while the
        // background jobs below build their own with TimeProvider.System.
        builder.Services.AddSingleton(new Commerce(routed, DemoClock.Instance, null, new DolibarrHabillement(Env("EVSARIA_DOLIBARR_URL", ""))));
        builder.Services.AddScoped(ctx.DraftSync);
        builder.Services.AddSingleton<BuiltinBackup>();
        // The factory resolves the singleton, so the hosted service and BackupActions share one
        // BuiltinBackup instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<BuiltinBackup>());
        builder.Services.AddSingleton(sp => new BackupActions(sp.GetRequiredService<BuiltinBackup>()));
        // Enums in minimal API JSON are read and written as their names, not numbers.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

        var app = builder.Build();
        // The context can only receive the app now, because it exists only after Build.
        ctx.app = app;
        var dp = app.Services.GetRequiredService<IDataProtectionProvider>();
        // Recovery needs the IDataProtectionProvider from the built container, so it is created
        // here. Its secret is then handed to the licence service.
        var recovery = ctx.recovery = new Recovery(keyDirectory, dp);
        licence.RecoverySecret = recovery.SecretBase64;
        // Remote access needs both a positive port and a key directory. Otherwise ctx.remote stays
        // null, and the null reaches PcChange and the ?.Start call below.
        if (remotePort > 0 && keyDirectory is not null) ctx.remote = new RemoteAccess(remotePort, keyDirectory, dp, Environment.GetEnvironmentVariable("EVSARIA_CLOUDFLARED") is { Length: > 0 } cf ? cf : null);
        else ctx.remoteIssue = "L’accès à distance n’est pas prévu sur cette installation (version de laboratoire).";
        // Without a key directory, mail data goes under the temp folder's evsaria-ng directory.
        ctx.mailService = new MailService(keyDirectory ?? Path.Combine(Path.GetTempPath(), "evsaria-ng"), dp.CreateProtector("Evsaria.Courriel"), ctx.ShopAsync, ctx.InstallAsync);
        var pcChange = ctx.pcChange = new PcChange(hub, cabinet, accounts, sessions, recovery, ctx.remote, licence, ctx.mailService, keyDirectory);
        // The incident root is EVSARIA_INSTALL_ROOT if set, else the key directory's parent, else
        // the temp folder.
        Incidents.Configure(Env("EVSARIA_INSTALL_ROOT", keyDirectory is null ? Path.GetTempPath() : Path.GetDirectoryName(keyDirectory)!), ctx.IncidentContextAsync);
        Incidents.Dossiers = ctx.DossierCountAsync;
        // These BuiltinBackup hooks are static, so they are set before BuiltinBackup.StartupAsync
        // below and before the host starts the hosted service in app.Run.
        BuiltinBackup.Hub = hub;
        BuiltinBackup.ClearPools = ctx.ClearPools;
        BuiltinBackup.AfterSwap = ctx.OnRestored;
        BuiltinBackup.Dossiers = ctx.DossierNumbersAsync;
        BuiltinBackup.Archived = ctx.ArchivedDossiersAsync;
        // These local wrappers over ctx are captured by the inline endpoints below.
        Task WriteAsync(Guid userId, Role role, string action, string detail) => ctx.RecordAuthAsync(userId, role, action, detail);
        Task AuditAsync(Guid userId, string text) => ctx.AuditAsync(userId, text);
        Task<object> PendingAsync() => ctx.PendingAsync();
        Task<object> SubjectAsync(int n, CancellationToken ct) => ctx.DossierAsync(n, ct);
        Task<System.Text.Json.Nodes.JsonNode?> SettingsAsync(CancellationToken ct) => ctx.SettingsAsync(ct);

        ConfigurePipeline(app, ctx);
        var relay = new ScanRelay();
        // The reset endpoint below is mapped on app, not on this group, so it is reachable without
        // a session.
        MapRoutes(app, app.MapGroup("/api").RequireAuthorization(), ctx, relay);

        // Démarrage : dossiers, sauvegardes, licence, essai, accès distant, découverte, prix dus (Program.LateChainAndRecords).
        BuiltinBackup.StartupAsync().GetAwaiter().GetResult();
        // A failure preparing dossier 1 is only logged, and startup continues.
        try { CabinetRegistry.PrepareAsync(master, CancellationToken.None).GetAwaiter().GetResult(); }
        catch (Exception e) { Console.Error.WriteLine("Dossier 1 au démarrage : " + e.Message); }
        ctx.PrepareDossiersAsync().GetAwaiter().GetResult();
        // Fire-and-forget. The trial, incident, remote and discovery tasks that follow are tied to
        // ApplicationStopping.
        _ = ctx.RunLicenceRefresh();
        ctx.trial.Start(app.Lifetime.ApplicationStopping);
        _ = Incidents.RunAsync(app.Lifetime.ApplicationStopping);
        ctx.remote?.Start(app.Lifetime.ApplicationStopping);
        if (Env("EVSARIA_DISCOVERY", "0") == "1")
            Discovery.Start(lanPort, AuthorityCertificatePath, app.Lifetime.ApplicationStopping);
        _ = Task.Run(async () => {
            // DueJobs returns two delegates, and this one-off catch-up runs as the manager in the
            // Administrateur role.
            var (priceChanges, ticketStamp) = DueJobs(new Commerce(routed, TimeProvider.System, null),
                new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Administrateur, null), app);
            // The ticket stamp runs only after price changes finish; if price changes throw, the
            // stamp is skipped and the error is logged.
            try { await priceChanges(); await ticketStamp(); }
            catch (Exception e) when (e is not OperationCanceledException) { Console.Error.WriteLine("Prix dus au démarrage : " + e.Message); }
        });

        // Prix planifiés puis timbre des tickets prévu, dossier par dossier, toutes les 5 minutes.
        _ = Task.Run(async () => {
            var commerce = new Commerce(routed, TimeProvider.System, null);
            var scope = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Administrateur, null);
            // The do-while runs one pass at once and then one per tick. When the application
            // stops, the wait is cancelled and the loop ends.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            do {
                // Dossier 1 is always processed. Others are added only in cabinet mode, numbered
                // above 1 and not archived. If listing fails, that round covers dossier 1 alone.
                var dossiers = new List<int> { 1 };
                try {
                    if (cabinet.Enabled)
                        dossiers.AddRange((await cabinet.ListAsync(app.Lifetime.ApplicationStopping))
                            .Where(d => d.Numero > 1 && !d.Archive).Select(d => d.Numero));
                } catch (Exception e) when (e is not OperationCanceledException) {
                    Console.Error.WriteLine("Prix planifiés (dossiers) : " + e.Message);
                }
                foreach (var dossier in dossiers) {
                    try {
                        // Each dossier runs inside its own DossierContext, and its failure is
                        // logged without stopping the others.
                        await DossierContext.RunAsync(dossier, () => commerce.ApplyScheduledPricesAsync(scope));
                    } catch (Exception e) when (e is not OperationCanceledException) {
                        Console.Error.WriteLine($"Prix planifiés (dossier {dossier}) : " + e.Message);
                    }
                }
                // Every dossier gets its scheduled prices before any dossier gets its ticket
                // stamp.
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
            // Without a licence row, recovery is refused with 409.
            var row = await LicenceStore.ReadAsync(source)
                ?? throw new RuleException("RECOVERY_UNAVAILABLE", "La récupération du mot de passe n’est pas disponible sur ce serveur. / استرجاع كلمة السر غير متاح على هذا الخادم.", 409);
            // When the manager password comes from server configuration, it cannot be changed
            // here.
            if (!accounts.CanChange)
                throw new RuleException("RECOVERY_UNAVAILABLE", "Le mot de passe du responsable se règle dans la configuration de ce serveur. / كلمة سر المسؤول تضبط في إعدادات هذا الخادم.", 409);
            // A null request or a missing SansCode means the code path.
            var unlicensed = req?.SansCode == true;
            // The no-code path needs both the unlicensed state and a request from the server PC itself
            // (LocalRecovery.OnServerPc). Either check alone is rejected with RECOVERY_CODE_REQUIRED.
            if (unlicensed && (!LocalRecovery.Unlicensed(row.ActivationCode, row.OnlineKey) || !OnServerPc(c)))
                throw new RuleException("RECOVERY_CODE_REQUIRED", "Ici, il faut un code de déblocage : sans code, le mot de passe se change seulement sur le PC du serveur, tant qu’aucune licence n’est activée. / هنا يلزم رمز فك الحظر: بدون رمز، تغيَّر كلمة السر على جهاز الخادم فقط، ما دامت لا توجد رخصة مفعّلة.", 403);
            // au nom d'UN compte : « responsable » sans autre — un compte nommé se change par Réglages
            var owner = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, "responsable");
            // If a named user with login "responsable" exists, the built-in reset is refused.
            if (owner != null)
                throw new RuleException("RECOVERY_NAMED", "Le compte « responsable » est un compte nommé : un autre responsable change son mot de passe dans Réglages › Utilisateurs. / حساب « المسؤول » حساب مسمى: يغير مسؤول آخر كلمة سره في الإعدادات › المستخدمون.", 409);
            UserRules.Password(req?.Nouveau, "responsable");
            // Reusing the built-in default password is rejected even when it passes the rules
            // above.
            if (req!.Nouveau == LabAccounts.DefaultOf("responsable"))
                throw new RuleException("WEAK_PASSWORD", "Ce mot de passe est celui de départ du compte : choisissez-en un autre. / هذه كلمة السر الأولية للحساب: اختر غيرها.", 422);
            if (req.Nouveau != req.Confirmation)
                throw new RuleException("PASSWORD_MISMATCH", "Les deux mots de passe ne sont pas identiques. / كلمتا السر غير متطابقتين.", 422);
            // The code is checked only on the licensed path. The message shows 5 minus the
            // recorded attempts; for example, after 2 attempts it shows 3.
            if (!unlicensed && !recovery.Check(LicenceCodes.InstallationCode(row.InstallId), req.Code, DateTimeOffset.UtcNow))
                throw new RuleException("RECOVERY_WRONG", $"Code de déblocage incorrect : vérifiez chaque caractère ({5 - recovery.Current(DateTimeOffset.UtcNow, false).Attempts} essai(s) restant(s)). / رمز فك الحظر غير صحيح: تحقق من كل حرف ({5 - recovery.Current(DateTimeOffset.UtcNow, false).Attempts} محاولة متبقية).", 409);
            var mode = unlicensed ? "sur le PC du serveur, sans code (aucune licence activée)" : "code de déblocage";
            // The password is set first, then recovery state is recorded, then existing manager
            // sessions are revoked so they must sign in again.
            accounts.SetPassword("responsable", req.Nouveau);
            if (unlicensed) recovery.Discard();
            recovery.NoteDone(DateTimeOffset.UtcNow, unlicensed);
            sessions.RevokeUser(LabIds.Manager);
            await AuditAsync(LabIds.Manager, "mot de passe du responsable réinitialisé (" + mode + ")");
            await WriteAsync(LabIds.Manager, Role.Administrateur, "password.recovered", "Mot de passe du compte « responsable » réinitialisé : " + mode + ".");
            // Clears the login backoff for "responsable" at this client address, so the new
            // password works at once.
            LoginBackoff.Succeeded("responsable|" + c.Connection.RemoteIpAddress);
            Console.WriteLine($"Mot de passe du responsable réinitialisé : {mode} ({DateTimeOffset.Now:O}).");
            return Results.Ok(new { done = true });
        });
        // Qui je suis : l'identité, les droits et l'espace (dossier) de la session.
        app.MapGet("/api/me", async (HttpContext c, CancellationToken ct) => {
            var s = ApiScope(c);
            var found = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, c.User.Identity!.Name ?? "");
            // A named account only counts if its Id matches the session's user id.
            var currentAccount = found is { } f && f.Item1.Id == s.UserId ? f.Item1 : null;
            // builtIn needs no matching named account, a built-in name, and the manager or seller
            // id.
            var builtIn = currentAccount == null && LabAccounts.IsBuiltIn(c.User.Identity.Name)
                && (s.UserId == LabIds.Manager || s.UserId == LabIds.Seller);
            // In cabinet mode a session with no dossier (0 or less) skips settings, so simple
            // becomes false.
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
        // Blocks until shutdown. The mutex is released afterwards when Main's using scope ends.
        app.Run();
    }
}
