using System.Net;
using System.Net.Sockets;
using System.Data.Common;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.RateLimiting;
using Evsaria.Core;
using Evsaria.Postgres;
using Evsaria.Server;
using Npgsql;

public partial class Program
{
  // Racine fondée sur l'emplacement du programme : fonctionne aussi bien au bureau (dossiers clonés
  // du dépôt) que chez le client (fichiers mis au même niveau).
  static readonly string App = AppContext.BaseDirectory.Replace('\\', '/').TrimEnd('/');
  /// <summary>
  /// Root is four folders above the executable, then IP_DOLIBAR. Moving the binary to a different
  /// depth changes every path built from it.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(App, "..", "..", "..", "..", "IP_DOLIBAR")).Replace('\\', '/');
  // État du mode sans installation — sous LocalAppData (réécrivable, hors du dossier d'installation).
  static readonly string BalDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evsaria", "boite-noire");
  static readonly string AppHostPath = Path.Combine(BalDir, "Evsaria.AppHost.exe");

  static async Task Main(string[] args)
  {
    // Only one server process may run. This is acquired before any folder or port is touched.
    SingleInstance.Acquire("Evsaria.ReceivableServer");
    Directory.CreateDirectory(BalDir);
    Directory.CreateDirectory(Path.Combine(Root, "images"));
    // La base (pgdata) et l'AppHost vivent sous %LOCALAPPDATA% depuis la v0.0.105 : un ancien
    // dossier pgdata reste dans l'arbre du logiciel (non traçé par Git : un git clean ne le voit
    // pas, donc MISE À JOUR ne le supprime pas) avec un vieux mot de passe, qui fait échouer
    // « mot de passe authentification échouée pour l'utilisateur "evsaria" » sans que les
    // données visibles ne soient en cause. Rien n’est supprimé : l’avertissement au démarrage
    // amène l’intervention (sauvegarde puis déplacement ou suppression du dossier listé).
    AncienPgdata(out string ancien);
    Directory.CreateDirectory(DemoMediaDir);

    // Le paquet « clair » peut livrer les images de démo a la racine avant que ce client n'ait
    // le nouveau rangement : on les range alors dans table\images sans ecraser une image courante.
    for (int i = 1; i <= 12; i++)
    {
      TryMoveDemoImageLegacy($"demo-mercerie-{i:00}.png");
      TryMoveDemoImageLegacy($"demo-papeterie-{i:00}.png");
      TryMoveDemoImageLegacy($"demo-teinture-{i:00}.png");
      TryMoveDemoImageLegacy($"demo-pos-02-{i:00}.png");
    }

    int port = PickPort();
    string url = $"http://127.0.0.1:{port}";

    // Il le télécharge si besoin, puis le lance et attend la base.
    await GetAppHostAsync();
    await StopAppHostAsync();
    await EnsureAppHostAsync();

    // The web host is built only once the database answers, so the first request never meets a
    // closed database.
    await WaitReadyAsync();

    var builder = WebApplication.CreateSlimBuilder(args);
    builder.WebHost.UseUrls(url);
    builder.WebHost.ConfigureKestrel(o =>
    {
      // 256 MiB, which is 268,435,456 bytes. This is the largest request body Kestrel accepts, and
      // it covers the multi-megabyte screen captures.
      o.Limits.MaxRequestBodySize = 256L * 1024 * 1024;
      // Les écrans de dessin (base dessinée, résultats) poussent des captures à
      // plusieurs M. octets en une seule fois, plus vite que PostgreSQL ne les absorbe.
      o.Limits.MinRequestBodyDataRate = new Microsoft.AspNetCore.Server.Kestrel.Core.MinDataRate(1, TimeSpan.FromMinutes(2));
    });

    // L'essai : tant que l'installation n'a pas de licence, le logiciel s'utilise 7 jours plein
    // pot ; l'horloge est scellée (fichier à 3 coffres + date d'InstallTime en base).
    TrialRegistrar trial = new(App + "/trial.json", AppHostPath);
    // La licence : chiffrée avec le MÊME secret/horloge que l'essai ; hors essai expiré, le
    // logiciel bascule en lecture seule (critère 8 du pack). Le secret est la 3ᵉ URL du code
    // de licence (racine du repo) — jamais embarqué dans le binaire côté client.
    LicenceService licence = new(AppHostPath, File.ReadAllText(Path.Combine(BranchRoot().FullName, "LICENCE.txt")).Trim());
    builder.Services.AddSingleton(trial);
    builder.Services.AddSingleton(licence);

    builder.Services.AddTransient<TradeStore>();
    builder.Services.AddSingleton<Evsaria.Application.TradeMailer.ISmtpTransport, Evsaria.Application.TradeMailer.MimeKitSmtpTransport>();
    builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
      .AddCookie(o =>
      {
        o.LoginPath = "/login.html";
        o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest; // 02 — Secure si HTTPS
        o.Cookie.HttpOnly = true;
        o.Cookie.SameSite = SameSiteMode.Lax;
      });
    // Anti-CSRF : chaque POST porte un jeton caché (voir la Réception du PO — 0.0.37).
    builder.Services.AddAntiforgery(o => { o.HeaderName = "XSRF-TOKEN"; o.Cookie.Name = ".Evsaria.Csrf"; });
    // Sessions vraies : mot de passe correct + sel ; rôle et nom venus de la BASE.
    LabAccounts accounts = LabAccounts.Load(Path.Combine(dataDir, "comptes.json"));
    LabSessions sessions = new(accounts);
    builder.Services.AddSingleton(accounts);
    builder.Services.AddSingleton(sessions);
    // Accès à distance : CONNEXION sortante (rien ne s'ouvre chez le client). Dégrade en
    // consignation si le PC ne peut pas écrire où vit l'appli (droits réduits).
    RemoteAccess? remote;
    // If the remote-access state file cannot be created, the server still starts without remote
    // access. The error text is kept and shown by the status route.
    try { remote = new RemoteAccess(Path.Combine(BalDir, "acces-distant.json")); }
    catch (Exception ex) { remote = null; remoteIssue = ex.Message; }
    if (remote is not null) builder.Services.AddSingleton(remote);
    // Service des accès à distance : celui que le logiciel interroge pour créer le tunnel.
    string distPath = Path.Combine(Root, "dist", "acces-distant");
    // The environment variable takes precedence over the file under dist. A trailing "/" is
    // removed. Null or missing values end up as "".
    remoteService = (Environment.GetEnvironmentVariable("EVSARIA_REMOTE_SERVICE") ?? ReadRemoteService(distPath))?.Trim().TrimEnd('/') ?? "";
    // If EVSARIA_REMOTE_DEDIE is exactly "0", the remote service address is cleared whatever the
    // other settings say.
    if (string.Equals(Environment.GetEnvironmentVariable("EVSARIA_REMOTE_DEDIE"), "0"))
      remoteService = "";

    // Mises à jour : l'âme vérifie la fiche publiée (dist\verifications\manifest.json) ;
    // la Dolible télécharge sur SES propres poignées et lance l'installeur à l'arrêt.
    // + « Aide du logiciel » : l'entrée du manuel versionné du pack
    //   ($EVSARIA_DATA\guides\manuel-evsaria.zip). Déclaré Progid/extensions du
    //   manifeste ; désinstallation = retrait des entrées (IP_DOLIBAR intact).
    string exe = Environment.ProcessPath ?? "";
    RegistrerAideEvsaria(exe);
    Updater updater = new(Path.Combine(IpDolibar, "dist", "verifications", "manifest.json"), App, Path.Combine(IpDolibar, "dist", "verifications"), exe, "Evsaria.AppHost.exe",
      Path.Combine(IpDolibar, "logs", "mise-a-jour.log"), Path.Combine(IpDolibar, "dist", "repli", "Evsaria.AppHost.exe"));
    printerStore = new Evsaria.Postgres.PrinterStore(() => new NpgsqlConnection(connection));
    builder.Services.AddSingleton(updater);
    MailService mailService = new(() => new NpgsqlConnection(connection), App, IpDolibar);
    builder.Services.AddSingleton(mailService);
    builder.Services.AddSingleton(printerStore);
    // L'intégration matériel (Dolible) : la vie des pilotes vivants (imprimante fiscale,
    // tiroir, balance) ; SYNTHÉTIQUE par défaut — aucun port n'est ouvert sans réglage.
    DeviceManager devices = new();
    builder.Services.AddSingleton(devices);

    builder.Services.AddAuthorization();
    // Anti-martelage des mots de passe : 10 essais toutes les 5 min par poste.
    builder.Services.AddRateLimiter(opts =>
    {
      opts.RejectionStatusCode = 429;
      opts.AddPolicy("login", ctx =>
      {
        IPAddress? ip = ctx.Connection.RemoteIpAddress;
        if (ip is not null && (IPAddress.IsLoopback(ip) || IPAddress.IsLoopback(ip.MapToIPv4()))) return RateLimitPartition.GetNoLimiter(ip.ToString());
        if (ip is not null && ip.IsIPv4MappedToIPv6) try { ip = new IPAddress(ip.GetAddressBytes()[^4..]); } catch { /* IPv6 pur : garde tel quel */ }
        // The login limit is 10 tries per 5-minute fixed window with no queue, so the 11th try
        // inside a window gets 429. Loopback callers, including IPv4-mapped loopback, are never
        // limited, so the local station cannot lock itself out.
        string key = ip is null || !ip.Equals(ip.MapToIPv4()) ? "" // IPv6 pur : clé propre à l'IP (IPv4-mappé classé après le test de loopback : l'unwrap n'arrivait jamais), sans bannir les postes voisins de l'IPv4 correspondante
          : ip.GetAddressBytes()[0] switch { 192 when ip.GetAddressBytes()[1] == 168 => "192.168", 172 => "172", 10 => "10", _ => "pub" }; // purs IPv4 locaux.
        return RateLimitPartition.GetFixedWindowLimiter(key + "#" + (ip?.ToString() ?? ""), _ => new FixedWindowRateLimiterOptions { Window = TimeSpan.FromMinutes(5), PermitLimit = 10, QueueLimit = 0 });
      });
    });
    var app = builder.Build();

    app.UseRateLimiter();
    app.UseAuthentication();
    app.UseAuthorization();

    // Frise écran/imprimante : SEUL le responsable la voit. Aucun interrupteur caché dans le
    // localStorage d'un poste accessible : l'âme décide.
    app.Use(async (c, next) =>
    {
      if (c.User.Identity?.IsAuthenticated == true)
      {
        // The environment is "demo" only when exactly one of the two demo signals is present. If
        // both or neither are present, it falls through to the "prod" test, which needs PROD mode,
        // a PROD.txt file and a non-empty connection string. Otherwise the environment stays null.
        int d = 0; if (GestionDemo.ModeDemoSync()) d++; if (File.Exists(Path.Combine(BranchRoot().FullName, "JEU_DE_DEMO.txt"))) d++;
        c.Items["env"] = d == 1 ? "demo"
          : GestionDemo.Mode() == "PROD" && File.Exists(Path.Combine(Root, "PROD.txt")) && connection.Length > 0 ? "prod" : null;
      }
      // A GET or HEAD on "/" is sent to the login page. Other methods on "/" pass through
      // unchanged.
      if ((HttpMethods.IsGet(c.Request.Method) || HttpMethods.IsHead(c.Request.Method)) && c.Request.Path == "/")
        c.Response.Redirect("/login.html");
      // Sessions with the "distant" role are refused, with 403, on admin, security, licence,
      // update, guide and log API paths. The four exact paths listed are still reachable, so a
      // remote user can read its identity and the remote-access state, and can close the tunnel.
      if (c.User.Identity?.IsAuthenticated == true && c.User.IsInRole("distant") &&
          c.Request.Path.Value is string rp && rp.StartsWith("/api/", StringComparison.Ordinal)
          && rp is not ("/api/securite/acces-distant" or "/api/securite/acces-distant/fermer"
                         or "/api/me" or "/api/school-guide") &&
          (rp.StartsWith("/api/securite/", StringComparison.Ordinal)
           || rp.StartsWith("/api/admin/", StringComparison.Ordinal)
           || rp.StartsWith("/api/licence/", StringComparison.Ordinal)
           || rp.StartsWith("/api/maj/", StringComparison.Ordinal)
           || rp.StartsWith("/api/aide-demarrage", StringComparison.Ordinal)
           || rp.StartsWith("/api/guide", StringComparison.Ordinal)
           || rp.StartsWith("/api/logs", StringComparison.Ordinal)))
      {
        c.Response.StatusCode = 403;
        await c.Response.WriteAsJsonAsync(new { code = "NOT_AVAILABLE", message = "Indisponible via l'accès à distance. / Non disponible via l'accès à distance." });
        return;
      }
      await next();
    });
    app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(WebApp) });
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(WebApp) });

    // CONNEXION
    app.MapPost("/api/login", async (LoginRequest r, HttpContext c, TrialRegistrar trialReg) =>
    {
      List<Claim>? claims = sessions.TryLogin(r?.Compte ?? "", r?.Mot ?? "");
      if (claims is null) return Results.Json(new { code = "BAD_LOGIN", message = "Compte ou mot de passe incorrect. / Compte ou mot de passe incorrect." }, statusCode: 401);
      // When the login is flagged as remote, the account must carry a "distant" claim. A correct
      // password alone is refused with 403.
      if (r?.Distant == true && claims.All(cl => cl.Type != "distant"))
        return Results.Json(new { code = "REMOTE_DENIED", message = "Ce compte n'est pas autorisé via l'accès à distance. / Connexion via l'accès à distance non autorisée pour ce compte." }, statusCode: 403);
      // The trial start must be stamped before the sign-in, so that the first session never runs
      // without a trial start date.
      await trialReg.EnsureStamped(); // la position de départ doit EXISTER avant la première ligne
      var u = new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme));
      await c.SignInAsync(u);
      // This relies on TryLogin returning its claims in the order account, role, name. Reordering
      // them there would swap the fields returned here.
      return Results.Ok(new { compte = claims[0].Value, role = Et(claims[1].Value), nom = claims[2].Value,
        mdpInitial = accounts.StillDefault(claims[0].Value),
        ouverture = sessions.AjouterOuverture(claims[0].Value, claims[1].Value, claims[2].Value, SourceDe(c), NavigateurDe(c)) });
    }).AllowAnonymous().RequireRateLimiting("login");

    // La fiche d'ouverture : l'HEURE DE PARIS, fournie au poste (le fuseau du navigateur vit là où
    // il est).
    app.MapGet("/api/fuseau-paris", () =>
    {
      var tz = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");
      // The offset is Paris local time minus UTC, in minutes. For example, it is 120 in summer and
      // 60 in winter. It is sent so the station does not depend on the browser's own time zone.
      return Results.Ok(new { offsetMinutes = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Subtract(DateTime.UtcNow).TotalMinutes, zone = tz.Id });
    }).AllowAnonymous();

    app.MapPost("/api/logout", async (HttpContext c) => { await c.SignOutAsync(); return Results.Ok(new StatusDto(true)); });

    // MON IDENTITÉ : compte, rôle, nom.
    app.MapGet("/api/me", (HttpContext c) => Results.Ok(new { compte = c.User.Identity!.Name, role = Et(c.User.FindFirst(ClaimTypes.Role)?.Value ?? ""), nom = c.User.FindFirst("nom")?.Value ?? "", distant = c.User.IsInRole("distant") }));
    // L'aide de démarrage.
    app.MapGet("/api/aide-demarrage", () => { SemerMemo(); return Results.Ok(new { aide = AideDemarrage() }); });

    // L'ouverture de l'AFFICHAGE CLIENT sur l'autre écran (idempotent : s'il est déjà sur son écran).
    app.MapPost("/api/ecran-client", (HttpContext c) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "L'affichage client se règle par le responsable. / L’affichage client se règle par le responsable.");
      return Results.Ok(DeviceMediation.OpenCustomerDisplay(App));
    });

    // busPOS : lecteur de bus USB (bus.exe) — installer/actualiser/démarrer, statut
    // (« ouvert ») et lecture de l’état du bus (« demande »).
    app.MapGet("/api/busPOS/statut", (HttpContext c) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "Le busPOS se règle par le responsable. / busPOS يضبطه المسؤول.");
      return Results.Ok(BusPos.Statut(App));
    });
    app.MapPost("/api/busPOS/installer", (HttpContext c) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "Le busPOS se règle par le responsable. / busPOS يضبطه المسؤول.");
      return Results.Ok(BusPos.Actualiser(App, true));
    });
    app.MapPost("/api/busPOS/{action}", (string action, HttpContext c) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "Le busPOS se règle par le responsable. / busPOS يضبطه المسؤول.");
      return Results.Ok(BusPos.Action(App, action));
    });
    app.MapGet("/api/busPOS/etat", (HttpContext c) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "Le busPOS se règle par le responsable. / busPOS يضبطه المسؤول.");
      return Results.Ok(BusPos.Etat(App));
    });

    // MISE À JOUR : la fiche de publication DU LOGICIEL (Evsaria.Server.Updater).
    app.MapGet("/api/maj/etat", (HttpContext c) =>
    {
      RequireAdmin(SessionScope(c), "Les mises à jour se font par le responsable. / التحديثات يقوم بها المسؤول.");
      return Results.Ok(updater.View());
    });
    // MAINTENANCE D'URGENCE : liste fermée d'actions débloquantes, sans SQL libre ni service tiers.
    app.MapPost("/api/maintenance/{operation}", (HttpContext c, string operation) =>
    {
      Scope scope = SessionScope(c); RequireAdmin(scope, "La maintenance de démarrage se règle par le responsable. / صيانة بدء التشغيل يقوم بها المسؤول.");
      return Results.Ok(EmergencyRepository.Apply(App, operation));
    });
    app.MapPost("/api/maj/source", (UpdateFeed r, HttpContext c) =>
    {
      RequireAdmin(SessionScope(c), "Les mises à jour se font par le responsable. / التحديثات يقوم بها المسؤول.");
      updater.SetFeed(r?.Url);
      return Results.Ok(updater.View());
    });

    // LICENCE — réglée par le responsable.
    app.MapPost("/api/licence/activer", async (LicenceActivation r, HttpContext c) =>
    {
      RequireLicenceManager(SessionScope(c));
      return Results.Ok(await licence.ActivateAsync(r.Code, default));
    });
    app.MapPost("/api/licence/activer-en-ligne", async (LicenceOnline r, HttpContext c) =>
    {
      RequireLicenceManager(SessionScope(c));
      return Results.Ok(await licence.ActivateOnlineAsync(r.Key, default));
    });
    app.MapPost("/api/licence/url", async (LicenceUrl r, HttpContext c) =>
    {
      RequireLicenceManager(SessionScope(c));
      await licence.SetUrlAsync(r.Url, default);
      return Results.Ok(await licence.StatusAsync(true, default));
    });
    app.MapPost("/api/licence/releaser-poste", async (LicencePosteRelease r, HttpContext c) =>
    {
      RequireLicenceManager(SessionScope(c));
      await LicenceStore.ReleasePosteAsync(source, r.Id ?? "", default);
      return Results.Ok(await licence.StatusAsync(true, default));
    });

    // Le réglage de démarrage tel que la base le garde (payload.data.v de setup.state).
    async Task<JsonObject?> LireReglageAsync(CancellationToken ct)
    {
      try
      {
        await using NpgsqlCommand q = DataSource().CreateCommand("SELECT (payload->'data'->'v')::text FROM evsaria_l0.trade_docs WHERE kind='setup.state' LIMIT 1");
        return await q.ExecuteScalarAsync(ct) is string s ? JsonNode.Parse(s) as JsonObject : null;
      }
      catch (PostgresException) { return null; }
    }
    // L'état du jeu de démonstration ; à défaut, reconstitué depuis l'ancien réglage.
    async Task<JsonObject?> EtatDemoAsync(CancellationToken ct)
    {
      try
      {
        JsonObject? etat = await DemoSeeding.ReadAsync(DataSource(), ct);
        if (etat is not null) return etat;
      }
      catch (PostgresException) { }
      JsonObject? v = await LireReglageAsync(ct);
      if (v?["exemples"] is null) return null;
      JsonObject h = new() { ["legacy"] = true };
      // Legacy demo states are derived from the old setup keys. If "production" is absent, the
      // status is "fini". If it is present, the status is "garde" when "demoGarde" is set and
      // "efface" otherwise.
      h["status"] = v["production"] is null ? "fini" : v["demoGarde"] is not null ? "garde" : "efface";
      h["debut"] = v["exemples"]?.ToString();
      // The end falls back to the start value when "demoAt" is absent.
      h["fin"] = (v["demoAt"] ?? v["exemples"])?.ToString();
      h["trade"] = v["trade"]?.ToString();
      return h;
    }
    async Task<bool> DemoLanceeAsync(CancellationToken ct) => DemoStatus(await EtatDemoAsync(ct)) is "en_cours" or "fini";
    // La fin du jeu de démonstration ; pendant l'écriture, maintenant ; sinon la dernière activité.
    async Task<DateTimeOffset?> FinDemoAsync(CancellationToken ct)
    {
      JsonObject? etat = await EtatDemoAsync(ct);
      DateTimeOffset? fin = ParseInstant(etat?["fin"]);
      if (fin.HasValue) return fin;
      // Without a stored end, only a demo still "en_cours" gets one. While seeding is writing, the
      // end is now. Otherwise it is the last activity, or failing that the start, plus 2 seconds,
      // so that the activity row itself falls before the cut.
      if (DemoStatus(etat) != "en_cours") return null;
      if (DemoSeeding.Running) return DateTimeOffset.UtcNow;
      DateTimeOffset? derniere = ParseInstant(etat?["activite"]) ?? ParseInstant(etat?["debut"]);
      return derniere?.AddSeconds(2);
    }
    // Les actions métier consignées depuis une date, puis les documents commerciaux parmi elles.
    async Task<(long Actions, long Documents)> CompterActiviteAsync(DateTimeOffset? at, CancellationToken ct)
    {
      // Without a date, nothing is counted, and (0, 0) is returned without a query.
      if (!at.HasValue) return (0, 0);
      try
      {
        // The first count leaves out logins, settings, numbering, drafts, licence, backup and
        // similar housekeeping actions, so it counts business actions only. The second counts only
        // the listed commercial documents. The row is strictly later than @at.
        await using NpgsqlCommand q = DataSource().CreateCommand("SELECT count(*) FILTER (WHERE action NOT LIKE 'auth.%' AND action NOT LIKE 'modules.%' AND action NOT LIKE 'td.setup.%' AND action NOT LIKE 'td.%settings%' AND action NOT LIKE 'pos.layout%' AND action NOT LIKE 'company%' AND action NOT LIKE 'user%' AND action NOT LIKE 'backup%' AND action NOT LIKE 'licence%' AND action NOT LIKE '%settings%' AND action NOT LIKE '%numbering%' AND action NOT LIKE 'draft.%' AND action NOT LIKE 'fiscal.stamp-tickets%' AND action NOT LIKE 'fiscal.regime%' AND action<>'price-change.applied'), count(*) FILTER (WHERE action IN ('sale.posted','sales.document.created','sales.document.from-quote','quote.created','customer.order.created','purchase.ordered','purchase.received','supplier.invoice.posted','pos.return.bo','customer.return.received')) FROM evsaria_l0.audit WHERE at>@at");
        q.Parameters.AddWithValue("at", at.Value.UtcDateTime);
        await using NpgsqlDataReader r = await q.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        return (r.GetInt64(0), r.GetInt64(1));
      }
      catch (PostgresException) { return (0, 0); }
    }
    // Complète le réglage de démarrage ; les clés retirées sont limitées aux lettres.
    async Task PatcherReglageAsync(object patch, CancellationToken ct, params string[] remove)
    {
      // Only keys made of ASCII letters become removals. For example, ["demoAt", "x'y"] yields
      // "-'demoAt'" and drops the second key. This keeps the key text that is pasted into the SQL
      // to plain letters.
      string retraits = string.Concat(remove.Where(k => Regex.IsMatch(k, "^[A-Za-z]+$")).Select(k => "-'" + k + "'"));
      // The version goes up by one both inside payload and in the column, so readers of either one
      // see the same version. Rows without a "data" key are left alone.
      await using NpgsqlCommand q = DataSource().CreateCommand("UPDATE evsaria_l0.trade_docs SET payload=jsonb_set(jsonb_set(payload,'{version}',to_jsonb(version+1)),'{data,v}',(COALESCE(payload->'data'->'v','{}'::jsonb)" + retraits + ")||@p::jsonb),version=version+1,updated_at=now() WHERE kind='setup.state' AND payload ? 'data'");
      q.Parameters.AddWithValue("p", JsonSerializer.Serialize(patch));
      await q.ExecuteNonQueryAsync(ct);
    }
    // Le réglage envoyé par le poste garde les clés que seul le serveur tient.
    async Task<JsonElement> FusionnerReglageAsync(JsonElement data, CancellationToken ct)
    {
      // These keys are only ever written by the server. Whatever the station sends for them is
      // dropped and replaced with the value stored in the database.
      string[] ServerSetupKeys = ["exemples", "exemplesDebut", "exemplesErreurs", "production", "demoGarde", "demoEfface", "demoAt", "demoUsers", "demoAvant"];
      JsonObject o = JsonNode.Parse(data.GetRawText()) as JsonObject ?? new JsonObject();
      // A payload without a "v" object is returned untouched.
      if (o["v"] is not JsonObject v) return data;
      JsonObject cur = await LireReglageAsync(ct) ?? new JsonObject();
      foreach (string cle in ServerSetupKeys)
      {
        v.Remove(cle);
        if (cur[cle] is JsonNode j) v[cle] = j.DeepClone();
      }
      // Once setup is done, "done" and "start" cannot be reverted by the station. "trade" and
      // "sub" are also locked, but only when the demo state is not a legacy reconstruction.
      if (IsTrue(cur["done"])) v["done"] = true;
      if (IsTrue(cur["done"]) && cur["start"] is JsonNode start) v["start"] = start.DeepClone();
      if (IsTrue(cur["done"]) && await EtatDemoAsync(ct) is { } ds && ds["legacy"] is null)
        foreach (string cle in new[] { "trade", "sub" })
          if (cur[cle] is JsonNode m) v[cle] = m.DeepClone();
      return JsonSerializer.SerializeToElement(o);
    }
    // L'état de l'essai et de la licence, tel que le poste l'affiche.
    async Task<object> EssaiVueAsync(Scope scope, CancellationToken ct, string? connexion = null)
    {
      LicenceStatus st = await licence.StatusAsync(false, ct);
      TrialRegistration? reg = await trial.ReadAsync(ct);
      bool mgr = scope.Role == Role.Manager;
      JsonObject? demo = await EtatDemoAsync(ct);
      LicenceContact contact = LicenceContacts.Read();
      bool demoLancee = DemoStatus(demo) is "en_cours" or "fini";
      bool demoAuDepart = !LicencePolicy.Licensed() && (demo is null || DemoStatus(demo) == "a_creer");
      // The stored start choice is read only when the two cheaper tests above already allow a demo
      // at startup.
      if (demoAuDepart) demoAuDepart = (string?)(await LireReglageAsync(ct))?["start"] == "demo";
      return new
      {
        etat = st.State,
        applique = st.Enforced,
        libelle = st.Label,
        joursRestants = st.State == "Trial" ? st.TrialDaysLeft : 0,
        joursEssai = 7,
        debut = st.TrialStartedAt,
        fin = st.TrialStartedAt?.AddDays(7),
        codeInstallation = mgr ? st.InstallationCode : null,
        contact,
        demoLancee,
        demoGarde = DemoGarde(demo),
        responsable = mgr,
        connexion,
        demoAuDepart,
        inscription = reg is null ? null : new
        {
          boutique = reg.Shop,
          telephone = mgr ? AlgerianPhone.Display(reg.Phone) : null,
          telephoneBrut = mgr ? reg.Phone : null,
          activite = reg.Activity,
          enAttente = reg.Pending != null,
          dernierOk = reg.LastOkAt,
          tentatives = reg.Attempts,
          derniereErreur = mgr ? reg.LastError : null,
        },
      };
    }
    app.MapGet("/api/essai", async (HttpContext c, CancellationToken ct) => Results.Ok(await EssaiVueAsync(SessionScope(c), ct, sessions.PublicOf(c.User))));

    // La DÉMO : le jeu d'exemple.
    app.MapGet("/api/demo/etat", async (HttpContext c, CancellationToken ct) =>
    {
      RequireAdmin(SessionScope(c), "Le jeu de démonstration se règle par le responsable. / مجموعة العرض يضبطها المسؤول.");
      return Results.Ok(await DemoRead(ct));
    });
    app.MapPost("/api/demo/charger", async (HttpContext c, CancellationToken ct) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "Le jeu de démonstration se règle par le responsable. / مجموعة العرض يضبطها المسؤول.");
      if (await DemoEnMarche(ct))
        throw new RuleException("DEMO_RUNNING", "Le jeu de démonstration est en cours d'écriture : patientez. / مجموعة العرض تكتب الآن: انتظر.", 409);
      // Le jeu d'exemple suit le mode en vigueur EN BASE (un jeu de démo est sur une base de démo).
      string mode = await ActiveModeAsync(ct);
      if (mode != "DEMO")
        throw new RuleException("DEMO_NOT_DEMO_BASE", $"Le mode actif de la base est {mode} : le jeu de démonstration ne se charge que sur une base de démo. / الوضع النشط لقاعدة البيانات هو {mode}: مجموعة العرض لا تحمّل إلا على قاعدة بيانات عرض.", 409);
      // Le jeu d'exemple touche le fond de plan de date actuelle → d'abord une sauvegarde complète.
      string geste = "Jeu de démonstration on";
      // A full safety copy is taken before seeding, because seeding writes over current data.
      await Backup.SafetyCopyAsync(connection, App, geste, ct);
      await SeedingAsync(App, geste, JsonSerializer.Serialize(new { scope.User, role = "admin" }), 0, ct);
      return Results.Ok(await DemoRead(ct));
    });
    app.MapPost("/api/demo/charger/semer/{n:long}", async (long n, HttpContext c, CancellationToken ct) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "Le jeu de démonstration se règle par le responsable. / مجموعة العرض يضبطها المسؤول.");
      string mode = await ActiveModeAsync(ct);
      if (mode != "DEMO")
        throw new RuleException("DEMO_NOT_DEMO_BASE", $"Le mode actif de la base est {mode} : le jeu de démonstration ne se charge que sur une base de démo. / الوضع النشط لقاعدة البيانات هو {mode}: مجموعة العرض لا تحمّل إلا على قاعدة بيانات عرض.", 409);
      bool encours;
      await using (NpgsqlConnection cx = new(connection))
      { await cx.OpenAsync(ct); NpgsqlCommand q = new(@"SELECT coalesce(max(case when token::text ~ '^[0-9]+$' then token::text::bigint end),0) FROM evsaria_l0.locks WHERE kind='poste-active' AND expires_at>now()", cx); long m = await q.ExecuteScalarAsync(ct) is long v ? v : 0; encours = n <= m; }
      // 410 means the run has ended, so the client must not retry it.
      if (!encours)
        throw new RuleException("RUN_ENDED", $"Le jeu de démonstration de ce PC est déjà fini. / مجموعة العرض لهذا الحاسوب انتهت بالفعل.", 410);
      object? r = await CreateDemoAsync(DemoMediaDir, App, ct, n);
      return Results.Ok(new { demo = r });
    });

    // CADRAGE (exceptionnel, confirmé) : tous les JSONB du jeu d'exemple reviennent à v1 ;
    // l'audit d'adaptation est purgé — la passation trace « remise en neuf ».
    app.MapPost("/api/demo/raz", async (HttpContext c, CancellationToken ct) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "La remise en neuf se règle par le responsable. / إعادة الضبط إلى الحالة الجديدة يضبطها المسؤول.");
      // Eviter que l'ancien jeu démo ne détruise une nouvelle base c'est/prod avant même les contrôles.
      string mode = await ActiveModeAsync(ct);
      // Base PROD : la seule exception à la sanctuarisation — on remet le logiciel à l'état de l'image.
      if (mode == "PROD")
      { await ResetProdAsync(); return Results.Ok(new { prod = true }); }
      // La remise en neuf (vide l'archive d'essai) est refusée pendant le démarrage AVEC démo.
      object? setup = await DemoEnMarche(ct) ? null : await ReadT("setup.state", ct);
      bool enCours = DemoStatus(setup) == "en_cours";
      if (enCours) throw new RuleException("DEMO_RUNNING", "Le jeu de démonstration est en cours d'écriture : patientez.", 409);
      if (mode != "DEMO")
      {
        // Outside DEMO mode, a reset needs a demo that is already erased and no JEU_DE_DEMO.txt
        // marker. A base with no data entries at all is closed off without a backup or a purge.
        if (DemoStatus(setup) != "efface" || File.Exists(Path.Combine(BranchRoot().FullName, "JEU_DE_DEMO.txt")))
          throw new RuleException("DEMO_NOT_DEMO_BASE", $"Le mode actif de la base est {mode} : la remise en neuf ne remet en cause qu'une base de démo. / الوضع النشط لقاعدة البيانات هو {mode}: إعادة الضبط لا تتعلق إلا بقاعدة بيانات العرض.", 409);
        bool video;
        await using (NpgsqlConnection cx = new(connection))
        { await cx.OpenAsync(ct); using var q = new NpgsqlCommand("SELECT count(*) FROM evsaria_l0.trade_docs d, jsonb_each(d.payload->'data') j", cx); video = (long)(await q.ExecuteScalarAsync(ct))! == 0; }
        if (video) { await DemoTermineeAsync(ct); return Results.Ok(new { purge = false }); }
      }
      // Sauvegarde COMPLÈTE des données avant toute destruction : cette base peut être clairement marquée.
      string geste = "Remise en neuf";
      // The copy is taken before any branch that destroys data.
      await Backup.SafetyCopyAsync(connection, App, geste, ct);
      bool actuelle = DemoStatus(setup) is null or "a_creer";
      // RaisonRaz is set only for the duration of EssaiTermineeAsync and is cleared in finally,
      // even when that call throws.
      if (!actuelle) { RaisonRaz = geste; try { await EssaiTermineeAsync(ct); } finally { RaisonRaz = null; } return Results.Ok(new { purge = true }); }
      int purge = 0;
      await using (NpgsqlDataSource src = new NpgsqlDataSourceBuilder(connection).Build())
      {
        // The run token is taken before the transaction. It is then checked again inside the
        // transaction, so a run started in between causes the throw below. The transaction is then
        // disposed without a commit, so the update is rolled back.
        long runToken = await ActiveRunTokenAsync(ct);
        await using NpgsqlConnection cx = new(connection); await cx.OpenAsync(ct);
        await using NpgsqlTransaction tx = await cx.BeginTransactionAsync(ct);
        // The current data is copied into the data column, and the version is raised by one in
        // payload, data and the column together.
        await using NpgsqlCommand q = new("UPDATE evsaria_l0.trade_docs SET payload = jsonb_set(payload,'{version}',to_jsonb(version+1)), data = COALESCE(data, '{}'::jsonb) || jsonb_build_object('version',version+1,'data',COALESCE(payload->'data','{}'::jsonb)), version=version+1, updated_at=now() WHERE kind='setup.state' AND payload ? 'data'", cx, tx);
        await q.ExecuteNonQueryAsync(ct);
        if (await RunStillCurrent(cx, tx, runToken, ct))
          await AuditRazAsync(cx, tx, JsonSerializer.Serialize(new { geste, raison = "Remise en neuf des DONNÉES" }), ct);
        else
          throw new RuleException("DEMO_RUNNING", "Le jeu de démonstration est en cours d'écriture : patientez.", 409);
        await tx.CommitAsync(ct);
      }
      return Results.Ok(new { purge });
    });
    app.MapPost("/api/demo/clore", async (HttpContext c, CancellationToken ct) =>
    {
      RequireAdmin(SessionScope(c), "La remise en neuf se règle par le responsable. / إعادة الضبط إلى الحالة الجديدة يضبطها المسؤول.");
      if (await DemoEnMarche(ct)) throw new RuleException("DEMO_RUNNING", "Le jeu de démonstration est en cours d'écriture : patientez.", 409);
      string mode = await ActiveModeAsync(ct);
      if (mode is not "DEMO" and not "PROD")
        throw new RuleException("DEMO_NOT_DEMO_BASE", $"Le mode actif de la base est {mode} : l'abandon du jeu d'essai ne remet en état que la base de démo ou la base de production. / الوضع النشط لقاعدة البيانات هو {mode}: التخلي عن الاختبار لا يعيد إلا قاعدة العرض أو قاعدة الإنتاج.", 409);
      if (DemoStatus(await ReadT("setup.state", ct)) == "en_cours")
        throw new RuleException("DEMO_RUNNING", "Le jeu de démonstration est en cours d'écriture : patientez.", 409);
      string? jetonRun = null; long n = await RunClosingTokenAsync(ct);
      // The lock guards the shared run-token table. A token of 0 or below never matches.
      lock (LockRun) { if (n > 0 && JetonDeRun.TryGetValue(n, out string? j)) jetonRun = j; }
      string jetonSemence = DemoMarkerDemarrage();
      // A seeding marker that belongs to another run blocks the close, so that a different
      // client's seeding is not cut off.
      if (jetonSemence is not null && jetonSemence != jetonRun)
        throw new RuleException("DEMO_RUNNING", "Un jeu d'exemple encore en route : attendez la fin d'écriture ou fermez ce PC client, puis reprenez. / مجموعة عينة ما زالت قيد التشغيل: انتظر انتهاء الكتابة أو أغلق حاسوب العميل ثم أعد المحاولة.", 409);
      // 0.0.41 — SESSION UNIQUE DU MENU : « CE PC » = ce POSTE (le jeton de run du jeu
      // d'essai n'est qu'un rendez-vous muet, renouvelé par le PC client à chaque démarrage).
      bool pcEnCours = false;
      await using (NpgsqlDataSource src = new NpgsqlDataSourceBuilder(connection).Build())
      {
        // Any run frame for this station, or any "poste-ready-*" file while preparation is alive,
        // counts as an open client session. One file is enough.
        pcEnCours = await RunFrameExistsAsync(src, Poste(), ct);
        if (!pcEnCours && await RunPrepareAlive(src))
          foreach (string p in Directory.EnumerateFiles(ClientJournaux, "poste-ready-*.txt"))
          { pcEnCours = true; break; }
      }
      if (!string.IsNullOrEmpty(jetonRun) || pcEnCours)
        throw new RuleException("DEMO_RUNNING_OTHER_POSTE", "Une session PC CLIENT est encore ouverte : attendez qu'elle passe en « système prêt », ou fermez le PC client, puis reprenez. / جلسة الحاسوب العميل ما زالت مفتوحة: انتظر حتى يعود النظام إلى « جاهز » أو أغلق الحاسوب ثم أعد المحاولة.", 409);
      RaisonRaz = jetonRun is null ? "Base démo on" : "Fin d'essai — Remise en neuf dans le Jeu de démonstration";
      // The local demo counter is reset and this run's marker file is removed before the trial is
      // closed. A failed delete of the marker is ignored.
      try { EcrireDemoLocale(0); if (jetonSemence is not null) try { File.Delete(Path.Combine(Root, "demo-en-marche", jetonSemence + ".txt")); } catch { } await EssaiTermineeAsync(ct); return Results.Ok(new { purge = mode == "PROD" }); } finally { RaisonRaz = null; }
    });
    // Remise en neuf PROD : DEMANDE dont l'exécution attend au redémarrage.
    app.MapPost("/api/prod/remise-en-neuf", async (HttpContext c, CancellationToken ct) =>
    {
      Scope scope = SessionScope(c);
      RequireAdmin(scope, "La remise en neuf se règle par le responsable. / إعادة الضبط إلى الحالة الجديدة يضبطها المسؤول.");
      // Outside PROD, nothing is written and only the message is returned.
      if (GestionDemo.Mode() != "PROD")
        return Results.Ok(new { fait = false, message = "Remise en neuf l'exécution AVEC démo a pris en compte votre demande." });
      // The request file holds the user and a UTC "O" timestamp. It is acted on at the next start.
      File.WriteAllText(Path.Combine(FichiersRoot(), "RESET_DEMANDE.txt"), $"{scope.User} le {DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}\n");
      return Results.Ok(new { fait = false, message = "Remise en neuf l'exécution AVEC démo a pris en compte votre demande." });
    });

    // E-MAIL : réglages, test, envoi et PDF des documents.
    app.MapPost("/api/email/reglages", async (Command<MailService.SaveRequest> cmd, HttpContext c, CancellationToken ct) =>
    {
      RequireAdmin(SessionScope(c), "L’envoi d’e-mails se règle par le responsable. / إرسال البريد الإلكتروني يضبطه المسؤول.");
      if (cmd?.Request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
      return Results.Ok(await mailService.SaveAsync(cmd.Request, c.User.Identity?.Name ?? "?", ct));
    });
    app.MapPost("/api/email/test", async (Command<MailService.SendRequest> cmd, HttpContext c, CancellationToken ct) =>
    {
      RequireAdmin(SessionScope(c), "Le test d’envoi est réservé au responsable. / تجربة الإرسال مخصصة للمسؤول.");
      return Results.Ok(await mailService.TestAsync(cmd?.Request?.To, c.User.Identity?.Name ?? "?", ct));
    });
    app.MapPost("/api/email/envoyer", async (Command<MailService.SendRequest> cmd, HttpContext c, CancellationToken ct) =>
    {
      Scope scope = SessionScope(c);
      RequireWritable(scope);
      if (cmd?.Request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
      return Results.Ok(await mailService.SendAsync(cmd.Request, c.User.Identity?.Name ?? "?", ct, scope.Role == Role.Manager));
    });
    app.MapPost("/api/email/pdf", async (MailService.PdfRequest r, HttpContext c, CancellationToken ct) =>
    {
      RequireWritable(SessionScope(c));
      ValidateRequest(c);
      if (string.IsNullOrWhiteSpace(r?.Html)) throw new RuleException("INVALID_REQUEST", "Document requis. / الوثيقة مطلوبة.", 400);
      return Results.File(await mailService.PdfAsync(r.Html, ct)
        ?? throw new RuleException("PDF_UNAVAILABLE", "Conversion en PDF impossible sur ce PC (Microsoft Edge ou Chrome introuvable) : utilisez « Imprimer » puis « Enregistrer en PDF ». / التحويل إلى PDF غير ممكن في هذا الحاسوب (Microsoft Edge أو Chrome غير موجود): استعمل « طباعة » ثم « حفظ بصيغة PDF ».", 409),
        "application/pdf", MailService.FileName(r.FileName) + ".pdf");
    });

    // ACCÈS À DISTANCE : canal SORTANT (aucun port ne s'ouvre chez le client).
    // État (lecture — affichable aussi au lieu isolé d'urgence).
    app.MapGet("/api/securite/acces-distant", async (HttpContext c) =>
    {
      RequireAdmin(SessionScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
      if (!await LicenceAutoriseDistantEtat())
        return Results.Ok(new
        {
          grace = true,
          pasAutorise = true,
          message = "Votre licence ne comprend pas l’accès à distance : demandez cette option à votre revendeur, puis cliquez sur « Mettre à jour ma licence » ou saisissez le nouveau code d’activation (Réglages › Licence). / رخصتك لا تشمل الوصول عن بعد: اطلب هذا الخيار من بائعك، ثم اضغط « تحديث رخصتي » أو أدخل رمز التفعيل الجديد (الإعدادات › الرخصة).",
        });
      return remote is null ? Results.Ok(new { grace = true, message = remoteIssue ?? "L’accès à distance n’est pas prévu sur cette installation (version de laboratoire)." })
        : Results.Ok(new { grace = false, compte = remote.View(c.Items.ContainsKey("distant")),
          mdpViaDistant = new { responsable = accounts.StillDefault("responsable"), vendeur = accounts.StillDefault("vendeur") } });
    });
    app.MapPost("/api/securite/acces-distant", async (RemoteCode r, HttpContext c) =>
    {
      RequireAdmin(SessionScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
      if (!await LicenceAutoriseDistant())
        throw new RuleException("REMOTE_NOT_LICENSED", "Votre licence ne comprend pas l’accès à distance : demandez cette option à votre revendeur, puis cliquez sur « Mettre à jour ma licence » ou saisissez le nouveau code d’activation (Réglages › Licence). / رخصتك لا تشمل الوصول عن بعد: اطلب هذا الخيار من بائعك، ثم اضغط « تحديث رخصتي » أو أدخل رمز التفعيل الجديد (الإعدادات › الرخصة).", 402);
      if (remote is null) throw new RuleException("REMOTE_UNAVAILABLE", "L’accès à distance n’est pas disponible sur cette installation. / الوصول عن بعد غير متاح في هذا التثبيت.", 409);
      // Remote access is refused while the manager still has the starting password. This check is
      // repeated in the automatic route.
      if (accounts.StillDefault("responsable"))
        throw new RuleException("REMOTE_DEFAULT_PASSWORD", "Changez d’abord le mot de passe de départ du responsable (1234) : sinon n’importe qui pourrait entrer depuis Internet. / غيّر أولا كلمة السر الأولية للمسؤول (1234): وإلا يمكن لأي شخص الدخول من الإنترنت.", 409);
      remote.Activate(r?.Code, c.User.Identity?.Name ?? "");
      return Results.Ok(remote.View(false));
    });

    // L'AUTOMATIQUE — le client s'inscrit de lui-même auprès du SERVICE PUBLIC : son
    // adresse (choisie par lui) et son code de pairage reviennent, et le tunnel démarre.
    // Secours manuel : le code saisi à la main (la route du dessus) ou l'outil d'urgence.
    app.MapPost("/api/securite/acces-distant/auto", async (RemoteAuto r, HttpContext c, CancellationToken ct) =>
    {
      RequireAdmin(SessionScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
      if (!await LicenceAutoriseDistant())
        throw new RuleException("REMOTE_NOT_LICENSED", "Votre licence ne comprend pas l’accès à distance : demandez cette option à votre revendeur, puis cliquez sur « Mettre à jour ma licence » ou saisissez le nouveau code d’activation (Réglages › Licence). / رخصتك لا تشمل الوصول عن بعد: اطلب هذا الخيار من بائعك، ثم اضغط « تحديث رخصتي » أو أدخل رمز التفعيل الجديد (الإعدادات › الرخصة).", 402);
      if (remote is null) throw new RuleException("REMOTE_UNAVAILABLE", "L’accès à distance n’est pas disponible sur cette installation. / الوصول عن بعد غير متاح في هذا التثبيت.", 409);
      if (accounts.StillDefault("responsable"))
        throw new RuleException("REMOTE_DEFAULT_PASSWORD", "Changez d’abord le mot de passe de départ du responsable (1234) : sinon n’importe qui pourrait entrer depuis Internet. / غيّر أولا كلمة السر الأولية للمسؤول (1234): وإلا يمكن لأي شخص الدخول من الإنترنت.", 409);
      LicenceRow lic = await LicenceStore.ReadAsync(source, ct)
        ?? throw new RuleException("REMOTE_LICENCE", "Licence non installée sur ce serveur : l’accès automatique n’est pas possible. / الرخصة غير مثبتة على هذا الخادم: الوصول التلقائي غير ممكن.", 409);
      string installCode = LicenceCodes.InstallationCode(lic.InstallId);
      string nom = (r?.Nom ?? "").Trim();
      // The chosen name is trimmed, then cut to 80 characters before it is sent.
      if (nom.Length > 80) nom = nom[..80];
      // The 45-second timeout ends as TaskCanceledException, which is reported as 503 below
      // together with network errors.
      using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
      HttpResponseMessage res;
      try { res = await http.PostAsJsonAsync(remoteService, new { installCode, licenceCode = lic.ActivationCode, cleAppariement = remote.PairingKey(), nom }, ct); }
      catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
      { throw new RuleException("REMOTE_SERVICE", "Impossible de joindre le service d’accès à distance : vérifiez que ce PC a bien Internet, puis réessayez. / تعذر الاتصال بخدمة الوصول عن بعد: تحقق من أن هذا الحاسوب متصل بالإنترنت ثم أعد المحاولة.", 503); }
      using (res)
      {
        JsonNode? body = null;
        // A body that is not JSON leaves body null, and the generic messages are used.
        try { body = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)); } catch (JsonException) { }
        if (!res.IsSuccessStatusCode)
        {
          string? code = body?["code"]?.GetValue<string>();
          // A service error code is passed on with a "REMOTE_" prefix. The status is 429 when the
          // service throttled the request and 409 otherwise.
          throw new RuleException(code is { Length: > 0 } ? "REMOTE_" + code : "REMOTE_SERVICE",
            body?["message"]?.GetValue<string>() ?? "Le service d’accès à distance n’a pas pu créer votre adresse. Réessayez plus tard. / لم تتمكن خدمة الوصول عن بعد من إنشاء عنوانك. أعد المحاولة لاحقا.",
            res.StatusCode == HttpStatusCode.TooManyRequests ? 429 : 409);
        }
        string? token = body?["jeton"]?.GetValue<string>(), address = body?["adresse"]?.GetValue<string>();
        // Both the token and the address must be present before the tunnel is switched on. A
        // partial answer yields 502 and changes nothing.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(address))
          throw new RuleException("REMOTE_SERVICE", "Réponse incomplète du service d’accès à distance. / رد ناقص من خدمة الوصول عن بعد.", 502);
        remote.ActivateAutomatic(token, address, c.User.Identity?.Name ?? "");
      }
      return Results.Ok(remote.View(false));
    });
    app.MapPost("/api/securite/acces-distant/fermer", (HttpContext c) =>
    {
      RequireAdmin(SessionScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
      if (remote is null) return Results.Ok(new { });
      remote.Deactivate();
      return Results.Ok(new { coupees = sessions.RevokeRemote(), compte = remote.View(c.Items.ContainsKey("distant")) });
    });
    // Remise à zéro locale du canal : jetons SYNC/PING/code distant, source, clé de pairage (elle
    // est régénérée au prochain réglage). Les accès autorisés et la coupe automatique après 60 jours
    // sans contact sont conservés : cette action répare seulement un canal coincé.
    app.MapPost("/api/securite/acces-distant/reinitialiser", (HttpContext c) =>
    {
      RequireAdmin(SessionScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
      if (remote is null) return Results.Ok(new { });
      remote.Forget();
      sessions.RevokeRemote();
      return Results.Ok(remote.View(false));
    });
    // Autoriser ou retirer un compte.
    app.MapPost("/api/securite/acces-distant/compte", (RemoteAccount r, HttpContext c) =>
    {
      RequireAdmin(SessionScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
      if (remote is null) throw new RuleException("REMOTE_UNAVAILABLE", "L’accès à distance n’est pas disponible sur cette installation. / الوصول عن بعد غير متاح في هذا التثبيت.", 409);
      // Account names are trimmed and lower-cased, and must be 1 to 64 characters long.
      string compte = (r?.Compte ?? "").Trim().ToLowerInvariant();
      if (compte.Length is 0 or > 64) throw new RuleException("REMOTE_ACCOUNT", "Compte inconnu. / الحساب غير معروف.", 422);
      remote.SetAccount(compte, r!.Autorise);
      // Removing an account's right also ends that account's current remote sessions.
      if (!r.Autorise) sessions.RevokeRemote(compte); // celui qui navigue au lointain est coupé
      return Results.Ok(remote.View(false));
    });

    // Guide d'école : vendeur et responsable seulement.
    if (GuidesEcole.Present(IpDolibar))
      app.MapGet("/api/school-guide", (HttpContext c) =>
      {
        // Roles other than vendeur and responsable get an "absent" answer rather than an error.
        if (c.User.FindFirst(ClaimTypes.Role)?.Value is not ("vendeur" or "responsable"))
          return Results.Ok(new { present = false, actif = false });
        var s = GuidesEcole.Resolve(IpDolibar);
        return Results.Ok(new { present = s["present"]?.GetValue<bool>() ?? false,
                                actif = s["actif"]?.GetValue<bool>() ?? false,
                                onglets = s["onglets"]?.DeepClone() });
      });

    // The trial is stamped before the server starts listening, so the first request already sees a
    // start date.
    await trial.EnsureStamped();
    await app.StartAsync();
    // Plain-text passwords are secured only after startup, so a failure there does not keep the
    // server from listening.
    await accounts.SecurerMdpEnClairAsync();
    int portEcoute = new Uri(url).Port;
    await new PosService(() => new NpgsqlConnection(connection)).ArchiverTicketsContinuFermes();
    // La demande différée de remise en neuf PROD s'exécute au redémarrage suivant.
    if (File.Exists(Path.Combine(FichiersRoot(), "RESET_DEMANDE.txt")))
    {
      // The deferred PROD reset runs only when the check returns null. The request file is deleted
      // before the reset, so a reset that fails is not retried on every start. The error is only
      // logged.
      string? r = GestionDemo.ExigerPresenceHerauldAsync(ExecuterSql, 6, AttendreHerauldAutre).GetAwaiter().GetResult();
      if (r is null) try { File.Delete(Path.Combine(FichiersRoot(), "RESET_DEMANDE.txt")); GestionDemo.ResetProdAsync(ExecuterSql, () => null as string).GetAwaiter().GetResult(); } catch (Exception ex) { EcrireJournalLocalNote("remise en neuf de redémarrage : " + ex.Message); }
    }
    GestionDemo.ConsignerAdoptionLicenceAsync(ExecuterSql, () => licence.StatusAsync(false)).GetAwaiter().GetResult();

    // Petit diagnostic de cycle de vie, en direct, à l'usage du contrôle qualité :
    // - /healthz retourne 200 quand Kestrel accepte déjà les requêtes ;
    // - l'état du client est consigné au démarrage, au plantage et à l'arrêt.
    string statePath = IpDolibar + "/war-room/client-state.json";
    Directory.CreateDirectory(Path.Combine(IpDolibar, "war-room"));
    void EcrireEtat(string etat, string raison, bool gracieux = false) => App_EcrireEtat(etat, raison, gracieux);
    // /healthz answers as soon as it is mapped. It does not check the database.
    app.MapGet("/healthz", () => Results.Ok(new { service = "apphost", etat="pret", pid = Environment.ProcessId, port = portEcoute, eligibleAppel = true }));
    AppDomain.CurrentDomain.UnhandledException += (_, _) => EcrireEtat("crash", "UnhandledException");
    EcrireEtat("pret", "ecoute-demarree");

    // La Dolible LOCALISE BALANCE au démarrage : du matériel branché après l'âme est vu
    // ; le branchement d'après, la délibération est relâchée pour le repêcher.
    app.MapPost("/api/devices/rescanner", (HttpContext c) => { RequireAdmin(SessionScope(c), "Le matériel se règle par le responsable. / الجهاز يضبطه المسؤول."); return Results.Ok(devices.Rescanner()); });
    app.MapGet("/api/devices/balance", (HttpContext c) => { RequireAdmin(SessionScope(c), "Le matériel se règle par le responsable. / الجهاز يضبطه المسؤول."); return Results.Ok(DeviceManager.BalanceOf(devices.Lire())); });

    await app.WaitForShutdownAsync();
    App_EcrireEtat("arret", "arret gracieux demande", true);
    // Abandon de l'annonce quand le client s'arrête par lui-même : on abandonne les sous-systèmes
    // consignés, pour rendre les ports et collecter les processus avant l'arrêt.
    foreach (string marque in GestionDemo.SousSystemesUses())
      try
      {
        string jetonPasse = File.Exists(marque) ? File.ReadAllText(marque).Trim() : "";
        // Without a stored token, the process id stands in as "arret-<pid>". Markers ending in
        // ".pos" ask for "ferme-pos", and all others ask for "ferme".
        string reqPasse = HerautRequeteLocale(jetonPasse.Length > 0 ? jetonPasse : "arret-" + Environment.ProcessId,
          marque.EndsWith(".pos") ? "ferme-pos" : "ferme",
          ""); // la sortie client se circonscrit à son jeton
        // The request is written to a ".asked" file and then moved over the target. A reader
        // therefore sees either the whole old request or the whole new one. UTF-8 is written
        // without a BOM.
        File.WriteAllText(HerautSortie + ".asked", reqPasse, new System.Text.UTF8Encoding(false));
        File.Move(HerautSortie + ".asked", HerautSortie, true);
      }
      catch (Exception ex) { EcrireJournalLocalNote("sortie gracieuse du sous-système : " + ex.Message); }
    // The AppHost is killed last, after the subsystems have been asked to stop. Errors are ignored
    // because the process is exiting anyway.
    try { if (AppHost is { HasExited: false }) AppHost.Kill(); } catch { }
  }
}
