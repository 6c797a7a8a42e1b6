using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Npgsql;
using Evsaria.Application;
using Evsaria.Core;

// Serveur Evsaria = l'application elle-même : interface + API servies par un seul programme.
var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var defaultCs = cfg.GetConnectionString("Default")
    ?? Environment.GetEnvironmentVariable("EVSARIA_DB").OrEmpty();
// The host and port are taken from the connection string once, here, and then handed to BootGuard
// and ServerSupervisor, so both check the same database endpoint.
var (pgHost, pgPort) = ParseHostPort(defaultCs);

builder.Logging.ClearProviders();
builder.Logging.AddConsole().AddDebug();

builder.WebHost.UseKestrelCore();
// Only one endpoint is bound, and it takes its port from the configured URL. Any scheme or host in
// that URL is ignored.
builder.WebHost.ConfigureKestrel((ctx, kestrel) => {
    kestrel.AddServerHeader = false;      // pas de « Kestrel » dans les réponses — pas d'indication de version
    var port = ctx.Configuration.GetSection("Kestrel:Endpoints:Http:Url").Value?.Split(':').LastOrDefault() ?? "8443";
    // A value that is not a number, such as a URL with a trailing path, also falls back to 8443
    // rather than failing at startup.
    if (!int.TryParse(port, out var portNum)) portNum = 8443;
    // HTTP/1.1 and HTTP/2 are both accepted on the same port, so older clients keep working
    // without a second listener.
    kestrel.ListenAnyIP(portNum, lo => { lo.KestrelServerOptions.AllowResponseHeaderCompression = true; lo.Protocols = HttpProtocols.Http1AndHttp2; });
    // The body cap is 34 × 1024 × 1024 = 35,651,584 bytes. Any upload handled here, including
    // logo, stamp and import payloads, has to fit under it.
    kestrel.Limits.MaxRequestBodySize = 34 * 1024 * 1024;
    // Sans ce plafond un client peut épingler 100 flux × N connexions en simultané (mémoire non bornée).
    kestrel.Limits.Http2.MaxStreamsPerConnection = 100;
    // The connection window (1 MiB) is twice the stream window (512 KiB), so two streams can be at
    // full window on one connection before flow control holds the rest back.
    kestrel.Limits.Http2.InitialConnectionWindowSize = 1024 * 1024;
    kestrel.Limits.Http2.InitialStreamWindowSize = 512 * 1024;
    // The HPACK dynamic table is 64 KiB per connection. Together with the large header limit
    // below, this lets repeated big cookies compress across requests.
    kestrel.Limits.Http2.HeaderTableSize = 64 * 1024;
    // Le plafond Kestrel par défaut (32 Ko) renvoyait 431 « en-têtes trop volumineux » avant même d'atteindre le serveur
    // et le navigateur n'affichait rien du tout.
    kestrel.Limits.MaxRequestHeadersTotalSize = 256 * 1024;
    // This caps how many header lines are accepted, separately from the total byte limit above.
    kestrel.Limits.MaxRequestHeaderCount = 200;
    // A client has 30 seconds to send all of its headers before Kestrel drops the connection.
    kestrel.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(30);
});

// With synchronous I/O off, any code that reads or writes the body without await throws instead of
// blocking a thread.
builder.Services.Configure<KestrelServerOptions>(o => { o.AllowSynchronousIO = false; });
// Shutdown waits at most 2 seconds for hosted work to stop. Long background jobs are cut off past
// that point.
builder.Services.Configure<HostOptions>(o => { o.ShutdownTimeout = TimeSpan.FromSeconds(2); });

// Keys are stored on disk so that auth and antiforgery cookies still decrypt after a restart.
// Without this, every restart would sign all users out. The default directory is the same one used
// for the other data paths below.
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria"));
// The Strict, HttpOnly and Always-Secure settings mean this cookie is only sent over HTTPS and
// from this site's own pages.
builder.Services.AddAntiforgery(o => { o.Cookie.Name = ".Evsaria.Anti"; o.Cookie.SameSite = SameSiteMode.Strict; o.Cookie.HttpOnly = true; o.Cookie.SecurePolicy = CookieSecurePolicy.Always; });
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => {
    o.Cookie.Name = ".Evsaria.Auth"; o.Cookie.HttpOnly = true; o.Cookie.SameSite = SameSiteMode.Strict;
    // The session lasts exactly two hours from sign-in. Since sliding expiration is off, activity
    // does not extend it.
    o.Cookie.SecurePolicy = CookieSecurePolicy.Always; o.Cookie.Path = "/"; o.ExpireTimeSpan = TimeSpan.FromHours(2); o.SlidingExpiration = false;
    o.Events = new CookieAuthenticationEvents {
        OnValidatePrincipal = async ctx => {
            var conn = ctx.HttpContext.RequestServices.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>();
            var sid = ctx.Principal?.FindFirst("sid")?.Value;
            // A missing "sid" claim, one that is not a Guid, or a session the database no longer
            // accepts all count as not alive.
            var alive = sid is not null && Guid.TryParse(sid, out var sg) && await conn.ValidateSessionAsync(sg, default);
            // Rejecting the principal stops this request. Signing out also clears the cookie, so
            // the browser does not keep sending it.
            if (!alive) { ctx.RejectPrincipal(); await ctx.HttpContext.SignOutAsync(); }
        }
    };
});
// Registering TimeProvider lets services that take it from DI use a test clock. Services built
// with TimeProvider.System below always use the real clock.
builder.Services.AddSingleton(TimeProvider.System);
// Résumé de puissance pour l'onglet Serveur (aucune repartition — PC non garanti)
builder.Services.AddSingleton(_ => Evsaria.Server.MachineProbe.Describe());
// Démarrage immédiat (v1.8.6e) : la page d'état répond pendant que le serveur attend
builder.Services.AddSingleton(new Evsaria.Server.BootGuard(PgPort: pgPort));
// The backup folder is chosen in this order: configuration, then the environment variable, then a
// Backups folder next to the executable. The `backupDir` variable further down falls back to the
// temp folder instead.
builder.Services.AddSingleton(_ => new Evsaria.Server.DolibackupDriver(
    cfg["Evsaria:BackupDir"] ?? Environment.GetEnvironmentVariable("EVSARIA_BACKUP_DIR")
        ?? Path.Combine(AppContext.BaseDirectory, "Backups")));
// Restauration autonome (v1.8.9j) : état partagé de l'opération + liste des sauvegardes (titres récupérés sur disque)
builder.Services.AddSingleton<Evsaria.Server.RecoveryState>();
// The backup catalog lives under <DataDir>/Backups/config. It is the only data path here that also
// reads EVSARIA_DATA_DIR.
builder.Services.AddSingleton(_ => new Evsaria.Server.BackupCatalog(Path.Combine(
    cfg["Evsaria:DataDir"] ?? Environment.GetEnvironmentVariable("EVSARIA_DATA_DIR") ?? @"C:\ProgramData\Evsaria",
    Path.Combine("Backups", "config"))));
builder.Services.AddSingleton(_ => new Evsaria.Server.ServerSettingsStore(
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "server-settings.json")));
builder.Services.AddSingleton(_ => new Evsaria.Server.BootSettingsStore(
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "Backups")));
builder.Services.AddSingleton(_ => new Evsaria.Server.HotConfigSync(
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "config")));
builder.Services.AddSingleton<Evsaria.Server.OperationLog>();
builder.Services.AddSingleton<Evsaria.Server.SupervisionState>();
builder.Services.AddSingleton<ICloseChecker, CloseCheckerService>();
builder.Services.AddSingleton(_ => new Evsaria.Server.ServerSupervisor(pgHost, pgPort));
builder.Services.AddSingleton<Evsaria.Server.SignalFlag>();
builder.Services.AddSingleton<Evsaria.Server.IDriveSpaceService, Evsaria.Server.DriveSpaceService>();
builder.Services.AddSingleton<Evsaria.Monitoring.MonitoringService>();
// The callback cancels the shared SignalFlag and then notifies supervision, so a purge can
// interrupt the waiting scheduler and refresh the status.
builder.Services.AddSingleton(sp => new Evsaria.Server.PurgeService(sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>(),
    () => { sp.GetRequiredService<Evsaria.Server.SignalFlag>().Cancel(); sp.GetRequiredService<Evsaria.Server.SupervisionState>().Notify(); }));
builder.Services.AddSingleton(sp => new Evsaria.Server.ArchiveBuilder(sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>()));
// Same callback as for PurgeService: after archiving, the scheduler flag is cancelled and
// supervision is notified.
builder.Services.AddSingleton(sp => new Evsaria.Server.ArchivistService(sp.GetRequiredService<Evsaria.Server.ArchiveBuilder>(),
    sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<TimeProvider>(),
    () => { sp.GetRequiredService<Evsaria.Server.SignalFlag>().Cancel(); sp.GetRequiredService<Evsaria.Server.SupervisionState>().Notify(); }));
builder.Services.AddSingleton(sp => new Evsaria.Server.ArchiveBrowser(sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>()));
builder.Services.AddSingleton(sp => new Evsaria.Server.RetentionService(
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>(),
    sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton(sp => new Evsaria.Server.BackupService(sp.GetRequiredService<Evsaria.Server.DolibackupDriver>(),
        sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>(), sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton(sp => new Evsaria.Server.Archivage.ArchiveStateStore(
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria")));
// Supervision (v1.8.6) — registre partagé des tâches (sauvegarde + archive), alertes SMTP, surveillance serveur
builder.Services.AddSingleton<Evsaria.Server.AlertService>();
builder.Services.AddSingleton<Evsaria.Server.OpsEventService>();
builder.Services.AddSingleton<Evsaria.Server.RestoreSelector>();
builder.Services.AddSingleton<Evsaria.Server.RestoreActions>();
builder.Services.AddSingleton<Evsaria.Server.PreUpdateAction>();
builder.Services.AddSingleton<Evsaria.Server.PostUpdateAction>();
builder.Services.AddSingleton<Evsaria.Server.PortContention>();
builder.Services.AddSingleton<Evsaria.Server.ReviveResult>();
builder.Services.AddSingleton<Evsaria.Server.TaskRegistry>();
// Every scheduled backup is sent with the same fixed CommandId, so every run looks like the same
// command to anything that keys on that id.
builder.Services.AddSingleton(sp => new Evsaria.Server.BackupSchedule(
    sp.GetRequiredService<Evsaria.Server.SignalFlag>(), sp.GetRequiredService<TimeProvider>(),
    () => sp.GetRequiredService<Evsaria.Server.BackupService>().RunAsync(
        new Command<StartBackup>(Guid.Parse("44444444-4444-4444-4444-444444444444"),
            new StartBackup(sp.GetRequiredService<Evsaria.Server.HotConfigSync>().Current().Profile, null)),
        Evsaria.Core.Scope.System, default)));
// Contenu numérique — paths injectés depuis la configuration (v1.8.8v4 : plus de chemins fixes).
// L'hôte de test surcharge Evsaria:InvoicesDir / Evsaria:BackupDir via les AppSettings de la configuration.
var invoicesDir = cfg["Evsaria:InvoicesDir"] ?? Environment.GetEnvironmentVariable("EVSARIA_INVOICES_DIR")
    ?? Path.Combine(Path.GetTempPath(), "Evsaria", "invoices");
// This path feeds only BackupPurgeService. Its fallback is the temp folder, unlike the
// DolibackupDriver path above.
var backupDir = cfg["Evsaria:BackupDir"] ?? Environment.GetEnvironmentVariable("EVSARIA_BACKUP_DIR")
    ?? Path.Combine(Path.GetTempPath(), "Evsaria", "backups");
var documentsDir = cfg["Evsaria:DocumentsDir"] ?? Environment.GetEnvironmentVariable("EVSARIA_DOCUMENTS_DIR")
    ?? Path.Combine(Path.GetTempPath(), "Evsaria", "documents");
builder.Services.AddSingleton(new Evsaria.Documents.DocumentStorage(invoicesDir));
builder.Services.AddSingleton(_ => new Evsaria.Documents.StaticConsoleProducer());
builder.Services.AddSingleton<Evsaria.Documents.PdfDotNetRenderer>();
builder.Services.AddSingleton(sp => new Evsaria.Documents.FacturXGenerator(sp.GetRequiredService<Evsaria.Documents.PdfDotNetRenderer>()));
builder.Services.AddSingleton(sp => new Evsaria.Documents.DocumentingWorker(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Documents.StaticConsoleProducer>(), TimeProvider.System));
builder.Services.AddSingleton(_ => new Evsaria.Documents.FacturXParser());
builder.Services.AddSingleton(sp => new Evsaria.Documents.GedService(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>()));
builder.Services.AddSingleton(sp => new Evsaria.Documents.ImportService(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Documents.FacturXParser>()));
builder.Services.AddSingleton(sp => new Evsaria.Documents.HealthService(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Server.SupervisionState>(), documentsDir));
builder.Services.AddSingleton(sp => new Evsaria.Documents.FinishService(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Server.SupervisionState>(),
    sp.GetRequiredService<Evsaria.Documents.PdfDotNetRenderer>()));
builder.Services.AddSingleton(sp => new Evsaria.Documents.BackupPurgeService(backupDir));
builder.Services.AddSingleton(sp => new Evsaria.Documents.TrashService(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>()));
builder.Services.AddSingleton(sp => new Evsaria.Documents.DocumentingPlanService(
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(), sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(),
    TimeProvider.System));
builder.Services.AddSingleton(sp => new Evsaria.Documents.CatchupService(
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(), sp.GetRequiredService<Evsaria.Documents.StaticConsoleProducer>(), TimeProvider.System));
builder.Services.AddSingleton(sp => new Evsaria.Documents.DocumentingFinanceService(
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(), sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(),
    sp.GetRequiredService<Evsaria.Documents.StaticConsoleProducer>(), TimeProvider.System));
builder.Services.AddSingleton(sp => new Evsaria.Documents.DocumentingServices(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Documents.DocumentingWorker>(),
    sp.GetRequiredService<Evsaria.Documents.GedService>(), sp.GetRequiredService<Evsaria.Documents.ImportService>(),
    sp.GetRequiredService<Evsaria.Documents.HealthService>(), sp.GetRequiredService<Evsaria.Documents.FinishService>(),
    sp.GetRequiredService<Evsaria.Documents.BackupPurgeService>(), sp.GetRequiredService<Evsaria.Documents.TrashService>(),
    sp.GetRequiredService<Evsaria.Documents.DocumentingPlanService>(), sp.GetRequiredService<Evsaria.Documents.CatchupService>(),
    sp.GetRequiredService<Evsaria.Documents.DocumentingFinanceService>()));
builder.Services.AddSingleton(sp => new Evsaria.Documents.EmailService(
    sp.GetRequiredService<Evsaria.Documents.DocumentStorage>(), sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Server.AlertService>(), sp.GetRequiredService<Evsaria.Documents.PdfDotNetRenderer>(),
    async () => { var ap = sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>();
        var (host, smtp) = await Evsaria.Postgres.PostgresConnector.PostgresConnection.PrincipalEndpointAsync(ap, default);
        // Port 40879 is fixed here. A "localhost" endpoint is replaced with the machine name so
        // that links placed in emails can be reached from other computers.
        return $"http://{(host == "localhost" ? Environment.MachineName : host)}:40879"; }));
builder.Services.AddSingleton(sp => new Evsaria.Server.MailboxAutomation(
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(), sp.GetRequiredService<Evsaria.Documents.EmailService>(),
    sp.GetRequiredService<Evsaria.Server.SchedulerDriver>()));
// Validation de sauvegarde & sentinelle (v1.8.9u c) — lecture seule, le restaurateur reste inchangé
builder.Services.AddSingleton(_ => new Evsaria.Server.Backup.BorgClient());
builder.Services.AddSingleton(sp => new Evsaria.Server.Backup.ValidationService(
    sp.GetRequiredService<Evsaria.Server.Backup.BorgClient>(),
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Server.AlertService>(),
    cfg["Evsaria:DataDir"]!,
    AppContext.BaseDirectory));
builder.Services.AddSingleton(sp => new Evsaria.Server.Backup.LivenessMonitor(
    sp.GetRequiredService<Evsaria.Server.Backup.ValidationService>(),
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Server.AlertService>(),
    cfg["Evsaria:DataDir"]!));
builder.Services.AddSingleton(sp => new Evsaria.Server.CertificateRenewalService(
    sp.GetRequiredService<ICloseChecker>(), cfg["Evsaria:DataDir"]!,
    AppContext.BaseDirectory, sp.GetRequiredService<Evsaria.Server.AlertService>(),
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>()));
builder.Services.AddSingleton(sp => new Evsaria.Server.LogShipper(
    cfg["Evsaria:DataDir"]!,
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Server.AlertService>(),
    TimeProvider.System));

// TAR (v1.8.9u c) — définitions au démarrage
builder.Services.AddSingleton(sp => {
    var alerts = sp.GetRequiredService<Evsaria.Server.AlertService>();
    var registry = new Evsaria.Server.Backup.ValidationRegistry();
    var svc = sp.GetRequiredService<Evsaria.Server.Backup.ValidationService>();
    var monitor = sp.GetRequiredService<Evsaria.Server.Backup.LivenessMonitor>();
    var certs = sp.GetRequiredService<Evsaria.Server.CertificateRenewalService>();
    // The handler reads the health journal synchronously, inside the event, so that the "fresh"
    // flag is included in the alert.
    svc.OnHealthTransition += t => { alerts.Notify(Evsaria.Server.AlertCode.BackupValidation, (int)t.State, Evsaria.Server.Backup.HealthJournal.Read(Evsaria.Core.Scope.System, default).ConfigureAwait(false).GetAwaiter().GetResult().Fresh, t.State.ToString()); };
    // A sentinel change is sent three ways: as an alert, into the registry under job 0
    // "sentinelle", and as a validation outcome.
    monitor.OnSentinelTransition += t => { alerts.Notify(Evsaria.Server.AlertCode.BackupFreshness, (int)t.State, t.Fresh); registry.Record(0, "sentinelle", t.State.ToString()); svc.Emit(Evsaria.Server.Backup.BackupValidationOutcome.SentinelTransition, t.Detail); };
    // Every certificate state change raises an alert. Only a Critical state is also recorded as a
    // validation outcome.
    certs.OnStateChange += (label, state) => { alerts.Notify(Evsaria.Server.AlertCode.CertificateRenewal, (int)state, true); if (state == Evsaria.Server.CertificateState.Critical) svc.Emit(Evsaria.Server.Backup.BackupValidationOutcome.CertificateCritical, label); };
    // The numbers 360 and 1440 are intervals given to the definition; read as minutes, they would
    // be every 6 hours and once a day.
    registry.Define(new Evsaria.Server.Backup.ValidationJobDefinition(0, "sentinelle", "sauvegarde", "Sentinelle de sauvegarde",
        "Garde-fou : pas de succès depuis trop longtemps → alerte", 360, Evsaria.Server.AlertCode.BackupFreshness, "/sauvegardes"));
    registry.Define(new Evsaria.Server.Backup.ValidationJobDefinition(0, "AttestDonnees", "sauvegarde", "Attestation des sauvegardes",
        "Documents enregistrés dont la preuve a disparu ou se contredit", 1440, Evsaria.Server.AlertCode.BackupFreshness, "/sauvegardes"));
    // The jobs from TarPlanner are added after the two built-in definitions.
    foreach (var j in Evsaria.Server.Backup.TarPlanner.Jobs) registry.Define(j);
    return registry;
});

// Docker — sandbox (v1.8.9z) : moteur toléré, indispo DISTINCTE, prérequis tracés à chaque démarrage/lancement.
builder.Services.AddSingleton<Evsaria.Server.Xdcc.DockerClient>();
builder.Services.AddSingleton<Evsaria.Server.Xdcc.SandboxGuard>();
builder.Services.AddSingleton(_ => new Evsaria.Server.Xdcc.SandboxScripts(Path.Combine(AppContext.BaseDirectory, "Sandbox")));
builder.Services.AddSingleton<Evsaria.Server.Xdcc.SandboxService>();
// Docker is probed once, synchronously, the first time DockerGate is resolved. After that, the
// gate keeps that single probe result.
builder.Services.AddSingleton(sp => {
    var docker = sp.GetRequiredService<Evsaria.Server.Xdcc.DockerClient>();
    var probe = docker.ProbeAsync().GetAwaiter().GetResult();
    return new Evsaria.Server.Xdcc.DockerGate(probe, sp.GetRequiredService<TimeProvider>());
});
builder.Services.AddSingleton(sp => new Evsaria.Server.Xdcc.SandboxImageManager(
    sp.GetRequiredService<Evsaria.Server.Xdcc.DockerClient>(),
    sp.GetRequiredService<Evsaria.Server.Xdcc.DockerGate>(),
    Evsaria.Server.Xdcc.SandboxCatalog.Images,
    sp.GetRequiredService<Evsaria.Server.Xdcc.SandboxScripts>(),
    TimeProvider.System,
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "sandbox", "preview")));
builder.Services.AddSingleton<Evsaria.Server.Xdcc.SandboxOperation>();
builder.Services.AddSingleton(_ => new Evsaria.Server.Xdcc.ArtifactScanner { JarDenied = (path, fp) => false });

// SSE — diffuseur + approbations — interrogation (v1.8.9z) — service `Previews` indépendant (v1.8.9z)
builder.Services.AddSingleton<Evsaria.Server.Xdcc.ProgressHub>();
builder.Services.AddSingleton<Evsaria.Server.Xdcc.ProgressSampler>();
builder.Services.AddSingleton(sp => new Evsaria.Server.Xdcc.ProgressDispatcher(sp.GetRequiredService<Evsaria.Server.Xdcc.ProgressHub>(),
    new Evsaria.Server.Xdcc.PreviewState(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria")));
builder.Services.AddSingleton<Evsaria.Server.Xdcc.DocumentingSerialService>();
// This is the only Build call. Every AddSingleton has to come before this line.
var serviceProvider = builder.Build();
serviceProvider.Run();

public partial class Program {
    /// <summary>
    /// A missing body becomes INVALID_REQUEST with status 400 instead of reaching the service as
    /// null.
    /// </summary>
    internal static Task<CaissePriced> CaissePriceAsync(CaissePriceRequest? req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CaissePriceAsync(RequestScope(c), req ?? throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 400), ct);

    internal static Task<QuoteCounterPreview> QuoteCounterPreviewAsync(QuoteCounterPreviewRequest? req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.QuoteCounterPreviewAsync(RequestScope(c), req ?? throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 400), ct);

    /// <summary>
    /// A missing "all" flag is treated as false.
    /// </summary>
    internal static Task<CaisseDay> CaisseDayAsync(bool? all, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CaisseDayAsync(RequestScope(c), all.GetValueOrDefault(), ct);

    internal static Task<PosLayoutView> PosLayoutAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PosLayoutAsync(RequestScope(c), CurrentUserId(c), ct);

    /// <summary>
    /// Unlike the other handlers, a missing body here returns status 422, not 400.
    /// </summary>
    internal static Task<PosLayoutView> SetPosLayoutAsync(SetPosLayout? req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SetPosLayoutAsync(RequestScope(c), req ?? throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 422), CurrentUserId(c), ct);

    internal static Task<PayrollOverview> PayrollOverviewAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PayrollOverviewAsync(RequestScope(c), ct);

    internal static Task<PayrollRunView> PayrollRunAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PayrollRunAsync(RequestScope(c), id, ct);

    internal static Task<PayrollRun> StartPayrollAsync(Command<StartPayroll> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StartPayrollAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollRun> EditPayslipAsync(Command<EditPayslip> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.EditPayslipAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollRun> ClosePayrollAsync(Command<ClosePayroll> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ClosePayrollAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The two reads run one after the other, using the same scope. The Licensed flag comes from
    /// LicencePolicy and not from the service.
    /// </summary>
    internal static async Task<object> CompanyStatusAsync(HttpContext c, Commerce svc, CancellationToken ct) {
        var ready = await svc.CompanyReadyAsync(RequestScope(c), ct);
        var company = await svc.CompanyAsync(RequestScope(c), ct);
        return new { Ready = ready, Company = company, Licensed = LicencePolicy.Licensed() };
    }

    internal static async Task<IResult> CompanyLogoAsync(HttpContext c, Commerce svc, CancellationToken ct) {
        var logo = await svc.CompanyLogoAsync(RequestScope(c), ct);
        if (!logo.HasValue) return Results.NotFound();
        // With no-cache, the browser must check again before reusing the image, so a newly saved
        // logo shows up right away.
        c.Response.Headers.CacheControl = "no-cache";
        return Results.File(logo.Value.Item1, logo.Value.Item2);
    }

    internal static Task<CompanyProfile> SaveCompanyAsync(Command<SaveCompanyProfile> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaveCompanyAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<CompanyProfile> SaveCompanyLogoAsync(Command<SaveCompanyLogo> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaveCompanyLogoAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static async Task<IResult> CompanyStampAsync(HttpContext c, Commerce svc, CancellationToken ct) {
        var stamp = await svc.CompanyStampAsync(RequestScope(c), ct);
        if (!stamp.HasValue) return Results.NotFound();
        c.Response.Headers.CacheControl = "no-cache";
        return Results.File(stamp.Value.Item1, stamp.Value.Item2);
    }

    /// <summary>
    /// The stamp is saved with the same SaveCompanyLogo request shape as the logo.
    /// </summary>
    internal static Task<CompanyProfile> SaveCompanyStampAsync(Command<SaveCompanyLogo> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaveCompanyStampAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<AnnualPayroll> AnnualPayrollAsync(int year, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.AnnualPayrollAsync(RequestScope(c), year, ct);

    internal static Task<PayrollRun> PayPayrollAsync(Command<PayPayroll> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PayPayrollAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollRun> CancelPayrollPaymentAsync(Command<CancelPayrollPayment> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CancelPayrollPaymentAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollSettings> SavePayrollSettingsAsync(Command<SavePayrollSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SavePayrollSettingsAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SerialsOverview> SerialsOverviewAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SerialsOverviewAsync(RequestScope(c), ct);

    internal static Task<IReadOnlyList<SerialNumber>> SerialListAsync(Guid productId, string? status, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SerialListAsync(RequestScope(c), productId, status, ct);

    internal static Task<IReadOnlyList<SerialTrace>> SerialTraceAsync(string serial, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SerialTraceAsync(RequestScope(c), serial, ct);

    internal static Task<SerialSale> SaleSerialsAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaleSerialsAsync(RequestScope(c), id, ct);

    internal static Task<SerialProduct> SetSerialTrackingAsync(Command<SetSerialTracking> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SetSerialTrackingAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<IReadOnlyList<SerialNumber>> RegisterSerialsAsync(Command<RegisterSerials> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.RegisterSerialsAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SerialSale> AttachSaleSerialsAsync(Command<AttachSaleSerials> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.AttachSaleSerialsAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SerialNumber> ChangeSerialAsync(Command<ChangeSerial> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeSerialAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SerialNumber> SetSerial2Async(Command<SetSerial2> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SetSerial2Async(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Defaults for missing query values: 13 weeks, 30 days for unscheduled items and for orders,
    /// and counter, late, orders and salaries all set to true.
    /// </summary>
    internal static Task<CashForecast> CashForecastAsync(int? weeks, bool? counter, bool? late, int? unscheduledDays, bool? orders, int? orderDays, bool? salaries, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CashForecastAsync(RequestScope(c), new CashForecastOptions(weeks ?? 13, counter ?? true, late ?? true, unscheduledDays ?? 30, orders ?? true, orderDays ?? 30, salaries ?? true), ct);

    internal static Task<CashForecastItem> ChangeCashForecastItemAsync(Command<ChangeCashForecastItem> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeCashForecastItemAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<StocktakesView> StocktakesAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StocktakesAsync(RequestScope(c), ct);

    internal static Task<StocktakeView> StocktakeAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StocktakeAsync(RequestScope(c), id, ct);

    internal static Task<UsersView> UsersAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.UsersAsync(RequestScope(c), ct);

    internal static Task<AppUser> CreateUserAsync(Command<NewAppUser> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CreateUserAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// This is an internal alias for RequestScope, for callers outside these handlers.
    /// </summary>
    internal static Scope CurrentScope(HttpContext c) => RequestScope(c);

    internal static Task<IReadOnlyList<PurchaseRequest>> PurchaseRequestsAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PurchaseRequestsAsync(RequestScope(c), ct);

    internal static Task<PurchaseRequest> ChangePurchaseRequestAsync(Command<ChangePurchaseRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangePurchaseRequestAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<ProductionPurchasesPrepared> PrepareProductionPurchasesAsync(Command<PrepareProductionPurchases> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PrepareProductionPurchasesAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PurchaseRequest> RequestQuotesAsync(Command<RequestQuotes> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.RequestQuotesAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PurchaseRequest> RecordQuoteAsync(Command<RecordQuote> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.RecordQuoteAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PurchaseRequest> OrderFromQuotesAsync(Command<OrderFromQuotes> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.OrderFromQuotesAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<IReadOnlyList<Expense>> ExpensesAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ExpensesAsync(RequestScope(c), ct);

    internal static Task<Expense> ChangeExpenseAsync(Command<ChangeExpense> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeExpenseAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<object> StampPolicyViewAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StampPolicyViewAsync(RequestScope(c), ct);

    internal static Task<IReadOnlyList<StampDuty>> SaleStampDutiesAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaleStampDutiesAsync(RequestScope(c), id, ct);

    internal static Task<FiscalView> FiscalAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalAsync(RequestScope(c), ct);

    /// <summary>
    /// A null command or a null Request both give INVALID_REQUEST with status 400. The same check
    /// is used in the fiscal handlers below.
    /// </summary>
    internal static Task<FiscalRegimeEntry> SetFiscalRegimeAsync(Command<SetFiscalRegime>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.SetFiscalRegimeAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<FiscalParam> AddFiscalParamAsync(Command<AddFiscalParam>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.AddFiscalParamAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    /// <summary>
    /// This check call is given the request as it arrives, including whatever DryRun value the
    /// client sent.
    /// </summary>
    internal static Task<FiscalImportResult> CheckFiscalImportAsync(ImportFiscalParams? req, HttpContext c, Commerce svc, CancellationToken ct) {
        if (req is not null) return svc.CheckFiscalImportAsync(RequestScope(c), req, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<FiscalImportResult> ImportFiscalParamsAsync(Command<ImportFiscalParams>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        // DryRun is forced to false on a copy of the request, so this route always performs the
        // import, whatever the client sent.
        if (cmd?.Request is not null) return svc.ImportFiscalParamsAsync(RequestScope(c), cmd.CommandId, cmd.Request with { DryRun = false }, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> FiscalFrontContextAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalFrontContextAsync(RequestScope(c), ct);

    internal static Task<FiscalRegimeEntry> CancelPendingRegimeAsync(Command<CancelPendingRegime>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.CancelPendingRegimeAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    /// <summary>
    /// Here only the command itself must be present; it has no payload to check.
    /// </summary>
    internal static Task<object> CleanupPendingRegimesAsync(Command<FiscalNoArgs>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd is not null) return svc.CleanupPendingRegimesAsync(RequestScope(c), cmd.CommandId, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> FiscalBadgeAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalBadgeAsync(RequestScope(c), ct);

    internal static Task<FiscalControlSettings> AckClockAsync(Command<AckClock>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.AckClockAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> IfuTileAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.IfuTileAsync(RequestScope(c), ct);

    internal static Task<FiscalControlSettings> SaveFiscalControlSettingsAsync(Command<SaveFiscalControlSettings>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.SaveFiscalControlSettingsAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<IReadOnlyList<Echeance>> FiscalEcheancesAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalEcheancesAsync(RequestScope(c), ct);

    internal static Task<object> DismissEcheanceAsync(Command<DismissEcheance>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.DismissEcheanceAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<StampScale> StampScaleAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StampScaleAsync(RequestScope(c), ct);

    internal static Task<object> StampPreviewAsync(StampPreview req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StampPreviewAsync(RequestScope(c), req, ct);

    internal static Task<CustomerOrder> RecalcOrderNoVatAsync(Command<RecalcOrderNoVat>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.RecalcOrderNoVatAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<CompanyProfile> SetTicketStampAsync(Command<FiscalNoArgs>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        // When no request is given, On defaults to true, so an empty command turns the ticket
        // stamp on.
        if (cmd is not null) return svc.SetTicketStampAsync(RequestScope(c), cmd.CommandId, cmd.Request?.On ?? true, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> StampReportAsync(HttpContext c, Commerce svc, string? from, string? to, string? group, CancellationToken ct) {
        // Both dates must be exact yyyy-MM-dd values, for example 2024-01-31. If either one is
        // missing or malformed, the request fails with INVALID_PERIOD.
        if (!DateOnly.TryParseExact(from ?? "", "yyyy-MM-dd", out var start) || !DateOnly.TryParseExact(to ?? "", "yyyy-MM-dd", out var end))
            throw new RuleException("INVALID_PERIOD", "Choisissez une période (du … au …). / اختر فترة (من … إلى …).", 400);
        // When no grouping is given, the report is grouped by "jour".
        return svc.StampReportAsync(RequestScope(c), start, end, group ?? "jour", ct);
    }

    internal static Task<PosPricing> PosPricingAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PosPricingAsync(RequestScope(c), ct);

    internal static Task<PosPricing> ChangePosPricingAsync(Command<ChangePosPricing> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangePosPricingAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<IReadOnlyList<ProductView>> SearchAsync(HttpContext c, Commerce svc, string? q, CancellationToken ct)
        => svc.SearchAsync(RequestScope(c), q, ct);

    internal static Task<ProductView> ProductAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ProductAsync(RequestScope(c), id, ct);

    internal static async Task<IResult> ProductPhotoAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => Results.Bytes(Convert.FromBase64String((await svc.ReadProductPhotoAsync(RequestScope(c), id, ct)).Base64), "image/jpeg");

    internal static Task<EntityResult> CreateProductAsync(Command<NewProduct> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CreateProductAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SuperetteView> SuperetteAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SuperetteAsync(RequestScope(c), ct);

    internal static Task<SuperetteView> ChangeSuperetteSettingsAsync(Command<ChangeSuperetteSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeSuperetteSettingsAsync(RequestScope(c), cmd.CommandId, cmd.Request, ct);
}
