/*
 * Builds and runs the web host. The database host and port are parsed from the "Default"
 * connection string, or from EVSARIA_DB when that string is absent. Kestrel's listener and limits
 * are configured next, then cookie authentication, which rechecks the session id against the
 * database on every validation. Singletons for backups, archives, documents, supervision, alerts
 * and the Docker sandbox follow. Most singletons come from factory lambdas that resolve their
 * dependencies from the container, so each is built on first resolution and not at registration.
 * Everything must be registered before Build at the end, and Run then blocks until the host shuts
 * down.
 */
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
// The connection string comes from configuration first and from the EVSARIA_DB environment
// variable only when the "Default" entry is null.
var defaultCs = cfg.GetConnectionString("Default")
    ?? Environment.GetEnvironmentVariable("EVSARIA_DB").OrEmpty();
// The parsed pair feeds BootGuard (port only) and ServerSupervisor (host and port) below, so both
// see the same endpoint as the connection string.
var (pgHost, pgPort) = ParseHostPort(defaultCs);

// Removing the default providers leaves only the console and debug loggers added on the next line.
builder.Logging.ClearProviders();
builder.Logging.AddConsole().AddDebug();

builder.WebHost.UseKestrelCore();
builder.WebHost.ConfigureKestrel((ctx, kestrel) => {
    kestrel.AddServerHeader = false;      // pas de « Kestrel » dans les réponses — pas d'indication de version
    var port = ctx.Configuration.GetSection("Kestrel:Endpoints:Http:Url").Value?.Split(':').LastOrDefault() ?? "8443";
    // Any port text that is not an integer falls back to 8443 rather than failing startup.
    if (!int.TryParse(port, out var portNum)) portNum = 8443;
    // This sets up one listener on every interface, serving both HTTP/1.1 and HTTP/2 on the same
    // port.
    kestrel.ListenAnyIP(portNum, lo => { lo.KestrelServerOptions.AllowResponseHeaderCompression = true; lo.Protocols = HttpProtocols.Http1AndHttp2; });
    // 34 × 1024 × 1024 = 35,651,584 bytes. Request bodies above this size are rejected by Kestrel
    // before any handler reads them.
    kestrel.Limits.MaxRequestBodySize = 34 * 1024 * 1024;
    // Sans ce plafond un client peut épingler 100 flux × N connexions en simultané (mémoire non bornée).
    kestrel.Limits.Http2.MaxStreamsPerConnection = 100;
    // HTTP/2 flow-control windows are 1 MiB for the whole connection and 512 KiB per stream. The
    // header compression table is limited to 64 KiB.
    kestrel.Limits.Http2.InitialConnectionWindowSize = 1024 * 1024;
    kestrel.Limits.Http2.InitialStreamWindowSize = 512 * 1024;
    kestrel.Limits.Http2.HeaderTableSize = 64 * 1024;
    // Le plafond Kestrel par défaut (32 Ko) renvoyait 431 « en-têtes trop volumineux » avant même d'atteindre le serveur
    // et le navigateur n'affichait rien du tout.
    kestrel.Limits.MaxRequestHeadersTotalSize = 256 * 1024;
    // A request may carry at most 200 headers, and all of them must arrive within 30 seconds of
    // the request starting.
    kestrel.Limits.MaxRequestHeaderCount = 200;
    kestrel.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(30);
});

// With synchronous I/O disabled, any synchronous read or write on request or response streams
// throws, so handlers and formatters must use the async APIs.
builder.Services.Configure<KestrelServerOptions>(o => { o.AllowSynchronousIO = false; });
// On shutdown, hosted services get two seconds to stop before the host gives up waiting on them.
builder.Services.Configure<HostOptions>(o => { o.ShutdownTimeout = TimeSpan.FromSeconds(2); });

// Data-protection keys are kept under DataDir. Authentication and antiforgery cookies are
// encrypted with these keys, so they stay readable after a restart only while this directory
// persists.
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria"));
builder.Services.AddAntiforgery(o => { o.Cookie.Name = ".Evsaria.Anti"; o.Cookie.SameSite = SameSiteMode.Strict; o.Cookie.HttpOnly = true; o.Cookie.SecurePolicy = CookieSecurePolicy.Always; });
// The cookie lifetime is an absolute two hours. Because sliding expiration is off, activity never
// pushes the expiry back.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => {
    o.Cookie.Name = ".Evsaria.Auth"; o.Cookie.HttpOnly = true; o.Cookie.SameSite = SameSiteMode.Strict;
    o.Cookie.SecurePolicy = CookieSecurePolicy.Always; o.Cookie.Path = "/"; o.ExpireTimeSpan = TimeSpan.FromHours(2); o.SlidingExpiration = false;
    o.Events = new CookieAuthenticationEvents {
        OnValidatePrincipal = async ctx => {
            // For each request carrying the cookie, the "sid" claim must parse as a Guid and the
            // connector must confirm that session. Short-circuiting means the database is queried
            // only when the parse succeeds. A missing claim, an unparsable value or a dead session
            // rejects the principal and signs out, so the request continues unauthenticated.
            var conn = ctx.HttpContext.RequestServices.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>();
            var sid = ctx.Principal?.FindFirst("sid")?.Value;
            var alive = sid is not null && Guid.TryParse(sid, out var sg) && await conn.ValidateSessionAsync(sg, default);
            if (!alive) { ctx.RejectPrincipal(); await ctx.HttpContext.SignOutAsync(); }
        }
    };
});
// This TimeProvider is shared by factories that resolve it. Several others below pass
// TimeProvider.System directly instead of taking it from the container.
builder.Services.AddSingleton(TimeProvider.System);
// Résumé de puissance pour l'onglet Serveur (aucune repartition — PC non garanti)
builder.Services.AddSingleton(_ => Evsaria.Server.MachineProbe.Describe());
// Démarrage immédiat (v1.8.6e) : la page d'état répond pendant que le serveur attend
builder.Services.AddSingleton(new Evsaria.Server.BootGuard(PgPort: pgPort));
// The backup directory falls back to a Backups folder beside the executable. The invoices/backups
// variable further down falls back to the temp folder instead, so the two can differ when neither
// the setting nor EVSARIA_BACKUP_DIR is set.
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
// When Evsaria:DataDir is unset, these stores fall back to C:\ProgramData\Evsaria, the same
// directory used by data protection.
builder.Services.AddSingleton(_ => new Evsaria.Server.ServerSettingsStore(
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "server-settings.json")));
builder.Services.AddSingleton(_ => new Evsaria.Server.BootSettingsStore(
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "Backups")));
builder.Services.AddSingleton(_ => new Evsaria.Server.HotConfigSync(
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "config")));
builder.Services.AddSingleton<Evsaria.Server.OperationLog>();
builder.Services.AddSingleton<Evsaria.Server.SupervisionState>();
builder.Services.AddSingleton<ICloseChecker, CloseCheckerService>();
// The supervisor receives the host and port parsed from the connection string at startup. A later
// change to the configuration does not reach it.
builder.Services.AddSingleton(_ => new Evsaria.Server.ServerSupervisor(pgHost, pgPort));
builder.Services.AddSingleton<Evsaria.Server.SignalFlag>();
builder.Services.AddSingleton<Evsaria.Server.IDriveSpaceService, Evsaria.Server.DriveSpaceService>();
builder.Services.AddSingleton<Evsaria.Monitoring.MonitoringService>();
// The last argument is a callback that cancels the shared SignalFlag and then notifies
// SupervisionState. Both are resolved inside the callback, so each call reaches the same singleton
// instances. ArchivistService receives the identical callback.
builder.Services.AddSingleton(sp => new Evsaria.Server.PurgeService(sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>(),
    () => { sp.GetRequiredService<Evsaria.Server.SignalFlag>().Cancel(); sp.GetRequiredService<Evsaria.Server.SupervisionState>().Notify(); }));
builder.Services.AddSingleton(sp => new Evsaria.Server.ArchiveBuilder(sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(),
    sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>()));
builder.Services.AddSingleton(sp => new Evsaria.Server.ArchivistService(sp.GetRequiredService<Evsaria.Server.ArchiveBuilder>(),
    sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<TimeProvider>(),
    () => { sp.GetRequiredService<Evsaria.Server.SignalFlag>().Cancel(); sp.GetRequiredService<Evsaria.Server.SupervisionState>().Notify(); }));
builder.Services.AddSingleton(sp => new Evsaria.Server.ArchiveBrowser(sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>()));
builder.Services.AddSingleton(sp => new Evsaria.Server.RetentionService(
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>(),
    sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton(sp => new Evsaria.Server.BackupService(sp.GetRequiredService<Evsaria.Server.DolibackupDriver>(),
        sp.GetRequiredService<Evsaria.Server.OperationLog>(), sp.GetRequiredService<Evsaria.Server.IDriveSpaceService>(), sp.GetRequiredService<TimeProvider>()));
// Path.Combine with a single argument returns the DataDir value unchanged, so the archive state
// lives directly in DataDir.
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
// The delegate reads the current profile from HotConfigSync each time it runs, not once at
// registration, so a profile change applies to the next scheduled backup. Every run uses the same
// fixed command id, the System scope and no cancellation token.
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
// The invoices and documents directories, like this one, fall back to Evsaria subfolders of the
// user's temp path.
var backupDir = cfg["Evsaria:BackupDir"] ?? Environment.GetEnvironmentVariable("EVSARIA_BACKUP_DIR")
    ?? Path.Combine(Path.GetTempPath(), "Evsaria", "backups");
var documentsDir = cfg["Evsaria:DocumentsDir"] ?? Environment.GetEnvironmentVariable("EVSARIA_DOCUMENTS_DIR")
    ?? Path.Combine(Path.GetTempPath(), "Evsaria", "documents");
// DocumentStorage is built immediately with the invoices directory and is then shared by every
// document service below.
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
// Resolving this aggregate constructs all eleven document services it takes, including each one's
// own dependencies.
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
        return $"http://{(host == "localhost" ? Environment.MachineName : host)}:40879"; }));
builder.Services.AddSingleton(sp => new Evsaria.Server.MailboxAutomation(
    sp.GetRequiredService<Evsaria.Application.DbConnector.IDbConnector>(), sp.GetRequiredService<Evsaria.Documents.EmailService>(),
    sp.GetRequiredService<Evsaria.Server.SchedulerDriver>()));
// Validation de sauvegarde & sentinelle (v1.8.9u c) — lecture seule, le restaurateur reste inchangé
builder.Services.AddSingleton(_ => new Evsaria.Server.Backup.BorgClient());
// DataDir is passed here without the C:\ProgramData\Evsaria fallback used elsewhere. The same
// applies to LivenessMonitor, CertificateRenewalService and LogShipper below.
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
    // Besides building the registry, this factory subscribes alert handlers to the validation,
    // liveness and certificate services. Those handlers are attached only once ValidationRegistry
    // is first resolved, and not when the three services are built.
    var alerts = sp.GetRequiredService<Evsaria.Server.AlertService>();
    var registry = new Evsaria.Server.Backup.ValidationRegistry();
    var svc = sp.GetRequiredService<Evsaria.Server.Backup.ValidationService>();
    var monitor = sp.GetRequiredService<Evsaria.Server.Backup.LivenessMonitor>();
    var certs = sp.GetRequiredService<Evsaria.Server.CertificateRenewalService>();
    // Each health transition raises a BackupValidation alert with the state's numeric value. The
    // freshness flag is read from HealthJournal synchronously, which blocks the thread raising the
    // event until the read completes.
    svc.OnHealthTransition += t => { alerts.Notify(Evsaria.Server.AlertCode.BackupValidation, (int)t.State, Evsaria.Server.Backup.HealthJournal.Read(Evsaria.Core.Scope.System, default).ConfigureAwait(false).GetAwaiter().GetResult().Fresh, t.State.ToString()); };
    // A sentinel transition raises a freshness alert, records the new state in the registry built
    // just above (job 0, "sentinelle"), and emits a SentinelTransition outcome carrying the
    // detail.
    monitor.OnSentinelTransition += t => { alerts.Notify(Evsaria.Server.AlertCode.BackupFreshness, (int)t.State, t.Fresh); registry.Record(0, "sentinelle", t.State.ToString()); svc.Emit(Evsaria.Server.Backup.BackupValidationOutcome.SentinelTransition, t.Detail); };
    // Every certificate state change raises an alert. Only the Critical state also emits a
    // CertificateCritical outcome carrying the certificate label.
    certs.OnStateChange += (label, state) => { alerts.Notify(Evsaria.Server.AlertCode.CertificateRenewal, (int)state, true); if (state == Evsaria.Server.CertificateState.Critical) svc.Emit(Evsaria.Server.Backup.BackupValidationOutcome.CertificateCritical, label); };
    // Two fixed jobs are defined first, both with id 0, the freshness alert code and the
    // "/sauvegardes" page. Every job listed by TarPlanner is added after them.
    registry.Define(new Evsaria.Server.Backup.ValidationJobDefinition(0, "sentinelle", "sauvegarde", "Sentinelle de sauvegarde",
        "Garde-fou : pas de succès depuis trop longtemps → alerte", 360, Evsaria.Server.AlertCode.BackupFreshness, "/sauvegardes"));
    registry.Define(new Evsaria.Server.Backup.ValidationJobDefinition(0, "AttestDonnees", "sauvegarde", "Attestation des sauvegardes",
        "Documents enregistrés dont la preuve a disparu ou se contredit", 1440, Evsaria.Server.AlertCode.BackupFreshness, "/sauvegardes"));
    foreach (var j in Evsaria.Server.Backup.TarPlanner.Jobs) registry.Define(j);
    return registry;
});

// Docker — sandbox (v1.8.9z) : moteur toléré, indispo DISTINCTE, prérequis tracés à chaque démarrage/lancement.
builder.Services.AddSingleton<Evsaria.Server.Xdcc.DockerClient>();
builder.Services.AddSingleton<Evsaria.Server.Xdcc.SandboxGuard>();
builder.Services.AddSingleton(_ => new Evsaria.Server.Xdcc.SandboxScripts(Path.Combine(AppContext.BaseDirectory, "Sandbox")));
builder.Services.AddSingleton<Evsaria.Server.Xdcc.SandboxService>();
builder.Services.AddSingleton(sp => {
    var docker = sp.GetRequiredService<Evsaria.Server.Xdcc.DockerClient>();
    // Docker is probed synchronously the first time DockerGate is resolved, which blocks that
    // resolution until the probe returns. The gate keeps this single probe result together with
    // the time provider.
    var probe = docker.ProbeAsync().GetAwaiter().GetResult();
    return new Evsaria.Server.Xdcc.DockerGate(probe, sp.GetRequiredService<TimeProvider>());
});
// Sandbox previews go under DataDir/sandbox/preview, using the same fallback root as the other
// data paths.
builder.Services.AddSingleton(sp => new Evsaria.Server.Xdcc.SandboxImageManager(
    sp.GetRequiredService<Evsaria.Server.Xdcc.DockerClient>(),
    sp.GetRequiredService<Evsaria.Server.Xdcc.DockerGate>(),
    Evsaria.Server.Xdcc.SandboxCatalog.Images,
    sp.GetRequiredService<Evsaria.Server.Xdcc.SandboxScripts>(),
    TimeProvider.System,
    Path.Combine(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria", "sandbox", "preview")));
builder.Services.AddSingleton<Evsaria.Server.Xdcc.SandboxOperation>();
// JarDenied returns false for every path and fingerprint.
builder.Services.AddSingleton(_ => new Evsaria.Server.Xdcc.ArtifactScanner { JarDenied = (path, fp) => false });

// SSE — diffuseur + approbations — interrogation (v1.8.9z) — service `Previews` indépendant (v1.8.9z)
builder.Services.AddSingleton<Evsaria.Server.Xdcc.ProgressHub>();
builder.Services.AddSingleton<Evsaria.Server.Xdcc.ProgressSampler>();
// PreviewState is created inline rather than registered, so this dispatcher holds the only
// instance built here.
builder.Services.AddSingleton(sp => new Evsaria.Server.Xdcc.ProgressDispatcher(sp.GetRequiredService<Evsaria.Server.Xdcc.ProgressHub>(),
    new Evsaria.Server.Xdcc.PreviewState(cfg["Evsaria:DataDir"] ?? @"C:\ProgramData\Evsaria")));
builder.Services.AddSingleton<Evsaria.Server.Xdcc.DocumentingSerialService>();
var serviceProvider = builder.Build();
// Run starts the server and blocks until the host stops.
serviceProvider.Run();
