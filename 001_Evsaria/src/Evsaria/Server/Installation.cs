/*
 * Installs, upgrades and reports on the server. The "configurer" verb creates or reuses a
 * PostgreSQL cluster, sets up the application role and databases, runs every schema module as a
 * child process of this same executable, registers the Windows scheduled task and firewall rules,
 * and waits until the HTTP server answers with the expected version. Progress goes to the console
 * and to a per-run log through Say and Log, and the static step field names the current phase for
 * the incident report if anything throws. Generated secrets are stored protected in config.json,
 * which later runs, backups and ApplyService read back. installation.json records the start, the
 * module completion and the final result, so an interrupted run can be recognised.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Diagnostics;
using Npgsql;
using System.Security.Cryptography;
using System.Text.Json;

namespace Evsaria.Server;

static class Installation
{
    /// <summary>
    /// Database of dossier 1. Secondary dossiers get their names through DossierHub.DatabaseName
    /// from this value. Each main database has a documents twin whose name adds "_docs".
    /// </summary>
    public const string Database = "evsaria_ng_lab_l1d_draftsync_magasin";
    public const string AppRole = "evsaria_app";
    public const string AdminRole = "evsaria_admin";
    public const string PgService = "EvsariaNG-PostgreSQL";
    public const string TaskName = "Evsaria NG Serveur";
    /// <summary>
    /// Opened in the firewall as a UDP rule, next to the TCP rule for the LAN HTTPS port.
    /// </summary>
    public const int DiscoveryPort = 5165;

    /// <summary>
    /// Open only while a "configurer" run is in progress and null otherwise. Say and Log therefore
    /// write to the console only, or to nothing, when called from the other verbs or from
    /// ApplyService.
    /// </summary>
    static StreamWriter? log;
    public const string ErrorFile = "installation-erreur.txt";
    public const string WarningFile = "installation-avertissement.txt";
    /// <summary>
    /// Reset to false at the start of ConfigureAsync and set to true only after the module loops
    /// finish. The failure handler in RunAsync copies it into installation.json as "OK" or "ECHEC".
    /// </summary>
    static bool initsOk;
    static string? logPath;

    /// <summary>
    /// Carries a message meant for the operator. The catch in RunAsync prints only the message for
    /// this type and for Npgsql errors, and the full stack trace for anything else.
    /// ReportFailureAsync files it under "Échec" instead of under a type name.
    /// </summary>
    sealed class InstallFailure(string message) : Exception(message);
    /// <summary>
    /// Lets BackupAsync tell a failed secondary-dossier copy apart from a failure of the built-in
    /// backup, so that the secondary-dossier failure propagates instead of triggering the pg_dump
    /// fallback.
    /// </summary>
    sealed class DossierBackupFailure(string m, Exception inner) : Exception(m, inner);

    /// <summary>
    /// Phase label sent with the incident report. It is reassigned before each phase, and inside
    /// loops before each module, so a failure names the last phase that was entered.
    /// </summary>
    static string step = "début";

    public sealed record Secrets(string PgAdmin, string App, string Manager, string Seller);
    /// <summary>
    /// Serialized as config.json. Protected holds the Secrets record in the form produced by
    /// Protect, and PgBin is rewritten on every upgrade.
    /// </summary>
    public sealed record Config(int Version, string PgBin, string PgData, int PgPort, int LocalPort, int LanPort,
                                string Protected, string InstalledAt);

    public static string DefaultRoot => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evsaria NG")
        : "/var/lib/evsaria-ng";

    /// <summary>
    /// Returns the argument right after the flag name. When the flag is absent, or is the last
    /// argument, it returns the fallback. A null fallback makes the flag mandatory: for example
    /// ["x", "configurer", "--pgsql"] throws, because nothing follows "--pgsql". An empty-string
    /// fallback is not null and is returned as is.
    /// </summary>
    static string Arg(string[] args, string name, string? fallback = null)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback ?? throw new InstallFailure($"Paramètre manquant : {name}.");
    }

    /// <summary>
    /// Flushes after each line, so the log stays complete if the process dies and
    /// ReportFailureAsync can read the latest lines while the writer is still open.
    /// </summary>
    static void Say(string text)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {text}";
        Console.WriteLine(line);
        log?.WriteLine(line);
        log?.Flush();
    }

    /// <summary>
    /// args[1] is the verb and args[0] is skipped. The data root is resolved to a full path first,
    /// so every verb, including the failure handler, works on the same folder. Returns 0 on success
    /// and 1 on failure.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var verb = args.Length > 1 ? args[1] : "";
        var root = Path.GetFullPath(Arg(args, "--donnees", DefaultRoot));
        try
        {
            if (verb == "etat")
            {
                Console.WriteLine(JsonSerializer.Serialize(await StateAsync(root)));
                return 0;
            }
            if (verb == "tache")
            {
                Console.WriteLine(TaskXml(Arg(args, "--exe", Environment.ProcessPath), root));
                return 0;
            }
            if (verb == "tache-mise-a-jour")
            {
                Console.WriteLine(UpdateTaskFile.Xml(Arg(args, "--exe", null)));
                return 0;
            }
            if (verb != "configurer") throw new InstallFailure("Commande inconnue. Utiliser : --installer configurer | etat | tache.");
            // The journaux folder must exist before the log stream is opened below.
            Directory.CreateDirectory(Path.Combine(root, "journaux"));
            /// Un verrou persistant sur un ancien marqueur bloquait ÉCHEC/AVERTISSEMENT à l'infini :
            /// seule cette installation, qui débute, supprime et pose ses marqueurs.
            foreach (var file in new[] { ErrorFile, WarningFile })
                try { File.Delete(Path.Combine(root, file)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // One log file per run, named to the second. FileShare.ReadWrite lets
            // ReportFailureAsync open the same file for reading while this writer still holds it.
            logPath = Path.Combine(root, "journaux", $"installation-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            log = new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new System.Text.UTF8Encoding(false));
            await ConfigureAsync(root, args);
            return 0;
        }
        catch (Exception ex)
        {
            // Every verb that fails overwrites installation.json with an ECHEC record. Only
            // "configurer" also writes the error marker file and sends an incident report.
            Say("ÉCHEC : " + (ex is InstallFailure or Npgsql.NpgsqlException ? ex.Message : ex.ToString()));
            if (verb == "configurer") WriteNote(root, ErrorFile, ex.Message);
            WriteResult(root, new { status = "ECHEC", message = ex.Message, version = Updater.CurrentVersion, initsOk = initsOk ? "OK" : "ECHEC", at = DateTimeOffset.Now });
            if (verb == "configurer") await ReportFailureAsync(root, ex);
            return 1;
        }
        finally
        {
            // Disposed and cleared here, after the failure report has read the log, so that later
            // Say calls stop writing to a closed stream.
            log?.Dispose();
            log = null;
        }
    }

    /// <summary>
    /// Writes the message as a single line, capped through InstallRules.OneLine at 1000, in UTF-16
    /// little-endian without a byte-order mark. I/O and access errors are ignored, so a marker that
    /// cannot be written never hides the original failure.
    /// </summary>
    static void WriteNote(string root, string file, string message)
    {
        try
        {
            File.WriteAllText(Path.Combine(root, file), InstallRules.OneLine(message, 1000),
                new System.Text.UnicodeEncoding(false, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// Échec d'installation : le constructeur est prévenu quoi qu'il arrive de
    /// l'installeur — plantage en plein milieu (classe imprévue) compris —, avec les
    /// dernières lignes du journal. L'installation a déjà échoué : un envoi qui
    /// échoue ne doit plus rien casser.
    static async Task ReportFailureAsync(string root, Exception ex)
    {
        // Every exception in this method is swallowed. The log is flushed before it is read, so
        // the report includes the line Say wrote just before. The read uses ReadWrite|Delete
        // sharing because the writer is still open.
        try
        {
            Incidents.Configure(root, null);
            string? journal = null;
            if (logPath is not null && File.Exists(logPath))
            {
                log?.Flush();
                using var logFile = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var logReader = new StreamReader(logFile, System.Text.Encoding.UTF8);
                // Keeps the last 60 lines and then at most the last 3800 characters, prefixed with
                // an ellipsis. For example, 100 lines skip the first 40. When there is no log
                // file, the full exception text is sent instead.
                var lines = (await logReader.ReadToEndAsync()).Split('\n');
                journal = string.Join('\n', lines.Skip(Math.Max(0, lines.Length - 60)));
                if (journal.Length > 3800) journal = "…" + journal[^3800..];
            }
            Incidents.Record("installation", ex is InstallFailure ? "Échec" : ex.GetType().Name,
                step, ex.Message, journal ?? ex.ToString());
            Incidents.Flush();
            // The send is cut off after 10 seconds, so an unreachable network cannot hold the
            // failed installer open.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await Incidents.SendAsync(limit.Token, urgent: true);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns null when installation.json is absent or is not valid JSON. Each requested property
    /// that is absent or not a string comes back as null inside the tuple.
    /// </summary>
    public static (string? Version, string? Inits, string? Resultat)? ReadMark(string root)
    {
        try
        {
            var file = Path.Combine(root, "installation.json");
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            string? Str(string k) => doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            return (Str("version"), Str("inits"), Str("resultat"));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Replaces the whole file on each call, so only the latest status remains. Only IOException is
    /// swallowed; an access-denied error propagates to the caller.
    /// </summary>
    static void WriteResult(string root, object value)
    {
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "installation.json"),
                JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Runs the install from end to end. Any failure throws, and RunAsync turns it into the ECHEC
    /// record and the incident report.
    /// </summary>
    static async Task ConfigureAsync(string root, string[] args)
    {
        var configFile = Path.Combine(root, "config.json");
        var pg = Path.GetFullPath(Arg(args, "--pgsql", null));
        // Accepts either the PostgreSQL folder or its bin folder: C:\pg becomes C:\pg\bin when
        // that folder exists, otherwise C:\pg itself is used. initdb must be found there, or the
        // install stops before it touches anything.
        var pgBin = Path.Combine(pg, "bin") is var b && Directory.Exists(b) ? b : pg;
        if (!File.Exists(Path.Combine(pgBin, Exe("initdb")))) throw new InstallFailure($"PostgreSQL introuvable dans {pgBin}.");

        Directory.CreateDirectory(root);
        // Removes inherited permissions from the data root and grants full control, inherited by
        // files and subfolders, only to Administrators (S-1-5-32-544) and LocalSystem (S-1-5-18).
        // The output is not printed on failure.
        if (OperatingSystem.IsWindows())
            await RunAsync("icacls", [root, "/inheritance:r", "/grant:r", "*S-1-5-32-544:(OI)(CI)F", "*S-1-5-18:(OI)(CI)F"], quiet: true);
        // Applies only to a first Windows install with a service. PostgreSQL binaries placed under
        // a user-profile folder are refused; upgrades, where config.json already exists, skip this
        // check.
        if (OperatingSystem.IsWindows() && !args.Contains("--sans-service") && !File.Exists(configFile)
            && InstallRules.UnderProfiles(pg, ProfileRoots()))
            throw new InstallFailure(InstallRules.ProfileFolderMessage(Path.GetDirectoryName(pg) ?? pg));

        var upgrading = File.Exists(configFile);
        // The previous version comes from --ancienne-version, then from installation.json, then
        // falls back to empty. It is filtered to ASCII letters, digits, '-' and '.' because it
        // ends up in backup file names: "1.2 beta/x" becomes "1.2betax".
        var previous = Arg(args, "--ancienne-version", "") is { Length: > 0 } pv ? pv : ReadMark(root)?.Version ?? "";
        previous = new string([.. previous.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '.')]);
        initsOk = false;

        Config config;
        Secrets secrets;
        if (upgrading)
        {
            // An upgrade keeps the ports, the data folder and the secrets from config.json. Only
            // PgBin moves to the newly supplied PostgreSQL. If the secrets cannot be decrypted,
            // the install stops here.
            config = Read(root);
            secrets = Unprotect(config.Protected);
            config = config with { PgBin = pgBin };
            Say("Installation existante trouvée : mise à jour (données conservées).");
        }
        else
        {
            // A fresh install creates two random tokens, one for the PostgreSQL superuser and one
            // for the application role. int.Parse throws FormatException on a non-numeric port
            // argument, which the caller reports with its stack trace.
            var (manager, seller) = ReadPasswords(Arg(args, "--mots-de-passe", ""));
            secrets = new(Token(), Token(), manager, seller);
            var requestedPort = int.Parse(Arg(args, "--port-pg", "55433"));
            // Only the PostgreSQL port is probed for availability, starting from the requested
            // one. The local and LAN ports are stored exactly as given.
            config = new(1, pgBin, Path.Combine(root, "pgdata"), FreePort(requestedPort),
                         int.Parse(Arg(args, "--port-local", "5163")), int.Parse(Arg(args, "--port-reseau", "5443")),
                         Protect(secrets), DateTimeOffset.Now.ToString("O"));
            Say("Nouvelle installation.");
        }
        // Written in both branches, so an upgrade saves the new PgBin before PostgreSQL is started
        // from it.
        File.WriteAllText(configFile, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        Restrict(configFile);

        // PG_VERSION marks an initialised cluster. Without it, the data folder is wiped and initdb
        // runs again, because initdb refuses a non-empty directory left behind by an interrupted
        // earlier attempt.
        if (!File.Exists(Path.Combine(config.PgData, "PG_VERSION")))
        {
            Say("Création de la base PostgreSQL…"); step = "initdb";
            Directory.CreateDirectory(config.PgData);
            Empty(config.PgData);
            var initDir = Directory.CreateDirectory(Path.Combine(root, "initdb")).FullName;
            Empty(initDir);
            string? initAccount = null;
            if (OperatingSystem.IsWindows())
            {
                // initdb runs as the installer's own account, so that account gets rights on the
                // folders. NetworkService (S-1-5-20) also gets full control of the data, because
                // that is the account the PostgreSQL service is registered under.
                initAccount = $@"{Environment.UserDomainName}\{Environment.UserName}";
                await RunAsync("icacls", [config.PgData, "/grant", "*S-1-5-20:(OI)(CI)F", "/grant", $"{initAccount}:(OI)(CI)F"], quiet: true);
                await RunAsync("icacls", [initDir, "/grant", $"{initAccount}:(OI)(CI)F"], quiet: true);
            }
            // The superuser password reaches initdb through a file, not the command line. The
            // finally block deletes the file and the whole initdb folder even when initdb fails.
            var pwFile = Path.Combine(initDir, "pw.tmp");
            File.WriteAllText(pwFile, secrets.PgAdmin);
            Restrict(pwFile);
            try
            {
                // Creates the superuser AdminRole with UTF8 encoding and scram-sha-256
                // authentication. The first attempt asks for ICU French collation and uses check:
                // false, so a non-zero exit is handled below instead of throwing.
                var args0 = new List<string> { "-D", config.PgData, "-U", AdminRole, $"--pwfile={pwFile}", "-E", "UTF8", "-A", "scram-sha-256" };
                /// initdb : tri ICU français (avec repli en tri standard en cas d'échec).
                var initdb = await RunCommandAsync(Path.Combine(pgBin, Exe("initdb")), [.. args0, "--locale-provider=icu", "--icu-locale=fr", "--locale=C"], check: false);
                // A timeout is fatal, but any other failure retries with plain C collation. The
                // data folder is emptied first, because the failed attempt may have left files.
                // The retry uses the default check, so its own failure throws.
                if (initdb.TimedOut)
                    throw new InstallFailure(InstallRules.TimeoutMessage("initdb", InstallRules.TimeLimit("initdb")));
                if (initdb.Code != 0)
                {
                    Say("Tri français indisponible : tri standard.");
                    Empty(config.PgData);
                    await RunAsync(Path.Combine(pgBin, Exe("initdb")), [.. args0, "--locale=C"]);
                }
            }
            finally { File.Delete(pwFile); Directory.Delete(initDir, true); }

            // Appended to the end of postgresql.conf, so these values override earlier ones: the
            // server listens on loopback only, on the configured port, and its logs rotate every 7
            // days, overwriting old files.
            File.AppendAllText(Path.Combine(config.PgData, "postgresql.conf"),
                $"\n# Evsaria NG\nlisten_addresses = '127.0.0.1'\nport = {config.PgPort}\nlogging_collector = on\nlog_directory = 'log'\nlog_rotation_age = '7d'\nlog_truncate_on_rotation = on\n");
            File.WriteAllText(Path.Combine(config.PgData, "pg_hba.conf"),
                "# Evsaria NG : connexions locales uniquement, mot de passe obligatoire.\nhost all all 127.0.0.1/32 scram-sha-256\nhost all all ::1/128 scram-sha-256\n");
        }
        else
        {
            // An existing cluster is checked against the major version of the supplied binaries
            // before anything starts it.
            step = "version de PostgreSQL"; await CheckPgMajorAsync(config);
        }

        step = "démarrage de PostgreSQL"; await StartPostgresAsync(config, args);
        step = "attente de PostgreSQL";
        try
        {
            // Waits up to PgReady.Limit(180) for a working superuser login. The callback asks
            // StartPostgresAsync for a start without waiting. Its errors, other than cancellation,
            // are only logged, and even a failed log write is ignored, so the wait keeps going.
            await PgReady.WaitAsync(Conn(config, "postgres", AdminRole, secrets.PgAdmin), Say,
                PgReady.Limit(180), async () =>
                {
                    try { await StartPostgresAsync(config, args, wait: false); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        try { Say("Nouveau démarrage de PostgreSQL : " + ex.Message); }
                        catch (Exception) { }
                    }
                });
        }
        catch (TimeoutException ex) { throw new InstallFailure(ex.Message); }

        step = "bases";
        // The application role is created, or has its password reset, on every run, so the role
        // always matches the App secret stored in config.json. Single quotes are doubled for the
        // SQL literal.
        var admin = Conn(config, "postgres", AdminRole, secrets.PgAdmin);
        await using (var conn = new NpgsqlConnection(admin))
        {
            await conn.OpenAsync();
            if (await Scalar(conn, "SELECT 1 FROM pg_roles WHERE rolname='evsaria_app'") is null)
                await Exec(conn, $"CREATE ROLE {AppRole} LOGIN PASSWORD '{secrets.App.Replace("'", "''")}'");
            else
                await Exec(conn, $"ALTER ROLE {AppRole} LOGIN PASSWORD '{secrets.App.Replace("'", "''")}'");
            // Both the main and the documents databases are created from template0 and owned by
            // AppRole when absent. Existing databases are left as they are.
            foreach (var db in new[] { Database, "evsaria_ng_lab_l1d_draftsync_magasin_docs" })
                if (await Scalar(conn, $"SELECT 1 FROM pg_database WHERE datname='{db}'") is null)
                {
                    await Exec(conn, $"CREATE DATABASE {db} OWNER {AppRole} TEMPLATE template0");
                    Say($"Base {db} créée.");
                }
        }

        step = "copie avant mise à jour";
        // The backup happens only on upgrades and before any module runs. A backup failure stops
        // the upgrade.
        if (upgrading) await BackupBeforeInitsAsync(root, previous);
        /// Marqueur de départ : une installation interrompue pendant les modules est ainsi
        /// repérable (résultat « EN_COURS »).
        WriteResult(root, new { status = "EN_COURS", version = Updater.CurrentVersion, initsOk = "EN_COURS", at = DateTimeOffset.Now });
        // Built with lan = false, so modules run with LAN mode and discovery off. Modules run in
        // the order of Inits and the first failure aborts. The licence module's output is echoed
        // to the console.
        var env = ServerEnv(config, secrets, root, false);
        foreach (var flag in Inits)
        {
            step = flag; Log($"Module {flag}…");
            var (code, output) = await InitStepAsync(flag, env);
            if (code != 0) throw new InstallFailure($"Installation du module {flag} en échec : {output.Trim()}");
            if (flag == "--init-licence") Say(output.Trim());
        }

        /// Deuxième phase : les mêmes modules sur chaque dossier de plus (n° > 1).
        var dossiers = await DossiersAsync(config, secrets);
        // For each secondary dossier, an absent database is reported and skipped. A module failure
        // on an archived dossier stops that dossier's modules with a warning, while a failure on
        // an active dossier aborts the install.
        foreach (var (numero, archive) in dossiers)
        {
            var db = DossierHub.DatabaseName(Database, numero);
            if (!await DatabaseExistsAsync(config, secrets, db))
            {
                Say($"ATTENTION : dossier n° {numero} : base introuvable, modules non installés (à réparer).");
                continue;
            }
            // Copies the dossier-1 environment and points only the two connection strings at this
            // dossier's databases.
            var dossierEnv = new Dictionary<string, string>(env)
            {
                ["EVSARIA_CONNECTION"] = Conn(config, db, AppRole, secrets.App),
                ["EVSARIA_DOCUMENTS_CONNECTION"] = Conn(config, db + "_docs", AppRole, secrets.App),
            };
            var complete = true;
            foreach (var flag in Inits)
            {
                step = $"dossier {numero} {flag}";
                Log($"Dossier n° {numero} : module {flag}…");
                var (code, output) = await InitStepAsync(flag, dossierEnv);
                if (code != 0)
                {
                    /// Dossier archivé : un module en échec ne bloque pas la mise à jour.
                    if (archive) { Say($"ATTENTION : dossier archivé n° {numero} : module {flag} en échec ({output.Trim()}) : à réparer avant de le désarchiver."); complete = false; break; }
                    throw new InstallFailure($"Dossier n° {numero} : installation du module {flag} en échec : {output.Trim()}");
                }
            }
            if (complete) Say($"Dossier n° {numero} : modules installés.");
        }
        initsOk = true;
        WriteResult(root, new { status = "MODULES_OK", version = Updater.CurrentVersion, initsOk = "OK", at = DateTimeOffset.Now });
        Say("Modules installés.");
        step = "certificat";
        // Certificates are built for the machine name and the private IPv4 addresses returned by
        // Names.
        var certificates = LanNetwork.Certificates(Path.Combine(root, "certificats"), string.Join(',', Names()));
        Say($"Certificat du réseau local prêt ({string.Join(", ", certificates.Names)}).");

        step = "service Windows";
        // Both values stay "sans service" when no task is set up, and are saved in the final
        // installation.json.
        string ruleState = "sans service", taskState = "sans service";
        if (OperatingSystem.IsWindows() && !args.Contains("--sans-service"))
        {
            /// Un refus de Windows ne bloque pas : un avertissement dit seulement de vérifier.
            var missRules = new List<string>();
            // Two inbound rules: TCP on the LAN port and UDP on the discovery port, limited to the
            // local subnet. A rule that cannot be added is listed in the warning file instead of
            // stopping the install.
            foreach (var (name, protocol, port) in new[]
                     {
                         ("Evsaria NG (HTTPS)", "TCP", config.LanPort),
                         ("Evsaria NG (découverte)", "UDP", DiscoveryPort),
                     })
                if (!await InstallRules.FirewallRuleAsync(Netsh, name, [
                        "dir=in", "action=allow", $"protocol={protocol}", $"localport={port}",
                        "profile=any", "remoteip=localsubnet"], Say))
                    missRules.Add(name);
            if (missRules.Count > 0)
            {
                ruleState = "incomplet";
                WriteNote(root, WarningFile, InstallRules.FirewallWarning(missRules));
            }
            else ruleState = "ok";
            // Saved as UTF-16 to match the encoding declared at the top of the XML.
            var taskFile = Path.Combine(root, "tache-serveur.xml");
            File.WriteAllText(taskFile, TaskXml(Environment.ProcessPath!, root), System.Text.Encoding.Unicode);
            // Stops any running instance of the task and then waits up to 10 seconds, one second
            // at a time, for the local port to close. If it is still open, another program holds
            // it, and ForeignAsync adds its identity when it answers lab-status.
            await RunAsync("schtasks", ["/End", "/TN", TaskName], quiet: true, check: false);
            for (var i = 0; i < 10 && await PortOpenAsync(config.LocalPort); i++) await Task.Delay(1000);
            if (await PortOpenAsync(config.LocalPort))
            {
                var other = await ForeignAsync(config.LocalPort);
                throw new InstallFailure($"Le port {config.LocalPort} est déjà utilisé par un autre programme{other}. " +
                                         "Fermez ce programme (par exemple une fenêtre noire d’un ancien serveur Evsaria de test), puis relancez l’installeur. Vos données ne sont pas touchées.");
            }
            // /F replaces an existing task of the same name. The deletion that follows removes a
            // separately named task and ignores the result.
            await SchtasksRetryAsync(["/Create", "/TN", TaskName, "/XML", taskFile, "/F"], "créer");
            await RunAsync("schtasks", ["/Delete", "/TN", "Evsaria 5163 - sauvegarde quotidienne", "/F"], quiet: true, check: false);
            await SchtasksRetryAsync(["/Run", "/TN", TaskName], "lancer");
            var warned = false;
            // Retries when, after 20 seconds, none of these signs of life appear: another process
            // of the same name, an open local port, or the task running (state 4). Each sign is
            // then checked once more. The task is deleted, created again and relaunched with a
            // 30-second wait. If that also fails, the scheduler events are logged and the install
            // only warns.
            if (!await StartedAsync(config.LocalPort, TimeSpan.FromSeconds(20)) &&
                !ServiceRunning() && TaskState() != 4 && !await PortOpenAsync(config.LocalPort))
            {
                taskState = "tache recreee";
                Say($"Tâche Windows « {TaskStateName(TaskState())} » 20 s après le lancement, programme pas lancé : tâche recréée puis relancée.");
                await RunAsync("schtasks", ["/End", "/TN", TaskName], quiet: true, check: false);
                await RunAsync("schtasks", ["/Delete", "/TN", TaskName, "/F"], quiet: true, check: false);
                await SchtasksRetryAsync(["/Create", "/TN", TaskName, "/XML", taskFile, "/F"], "créer");
                await SchtasksRetryAsync(["/Run", "/TN", TaskName], "lancer");
                if (!await StartedAsync(config.LocalPort, TimeSpan.FromSeconds(30)))
                {
                    Say($"Tâche Windows toujours « {TaskStateName(TaskState())} » après avoir été recréée.");
                    await TaskEventsAsync();
                    warned = true;
                }
            }
            else taskState = "tache";
            Say(warned
                ? "Service Evsaria programmé au démarrage de Windows, mais Windows ne l'a pas encore lancé : attente."
                : "Service Evsaria programmé au démarrage de Windows et lancé.");
            // The server counts as up when lab-status returns a 2xx status within 120 seconds. If
            // it does not, but a process exists or the task is queued (2) or running (4), three
            // more minutes are granted before diagnostics run and the install fails.
            var url = $"http://127.0.0.1:{config.LocalPort}/api/lab-status";
            var up = await WaitHttpAsync(url, TimeSpan.FromSeconds(120));
            if (!up && (ServiceRunning() || TaskState() is 2 or 4))
            {
                Say($"{(warned ? "La tâche Windows attend encore son lancement : 3 minutes d'attente de plus." : "Premier démarrage plus long que prévu (PC lent ou antivirus qui vérifie les fichiers) : 3 minutes d'attente de plus.")}");
                up = await WaitHttpAsync(url, TimeSpan.FromSeconds(180));
            }
            if (!up)
            {
                await ServiceDiagnosticsAsync(config, root);
                throw new InstallFailure($"Le serveur Evsaria ne démarre pas. Redémarrez l'ordinateur puis relancez l'installeur (vos données sont gardées). Si cela recommence, appelez le 0000 00 00 00. Journal : {Path.Combine(root, "journaux")} / خادم نوفيكس لا يشتغل. أعد تشغيل الحاسوب ثم أعد تشغيل برنامج التثبيت (بياناتك محفوظة). إذا تكرر ذلك، اتصل بالرقم 0000 00 00 00.");
            }
            // An answer with a different "app" version, or with none, means an older server holds
            // the port, and the install stops.
            var runningVersion = await AppVersionAsync(config.LocalPort);
            if (runningVersion != Updater.CurrentVersion)
                throw new InstallFailure($"Un autre serveur Evsaria répond sur le port {config.LocalPort} (version {runningVersion ?? "ancienne"}, au lieu de {Updater.CurrentVersion}). " +
                                         "Fermez l’ancien serveur (fenêtre noire de test), puis relancez l’installeur.");
            Say("Serveur Evsaria en marche.");
        }

        step = "code d'installation";
        // The install code is read by running this executable with the licence flag and the
        // dossier-1 environment. Its trimmed output is the code.
        var licence = await SelfAsync("--licence-code-installation", env);
        if (licence.Code != 0) throw new InstallFailure("Lecture du code d'installation en échec : " + licence.Output.Trim());
        var installCode = licence.Output.Trim();

        // Final record. "localhost" is left out of the LAN URLs. installation.txt then holds the
        // code on its first line, the local URL on its second, and then each LAN URL.
        WriteResult(root, new
        {
            status = "INSTALLE",
            url = $"http://127.0.0.1:{config.LocalPort}/",
            lanUrls = certificates.Names.Where(n => n != "localhost").Select(n => $"https://{n}:{config.LanPort}/").ToArray(),
            licenceCode = installCode,
            dataRoot = root,
            at = DateTimeOffset.Now,
            version = Updater.CurrentVersion,
            initsOk = "OK",
            taskState = taskState,
            ruleState = ruleState,
        });
        var resume = Path.Combine(root, "installation.txt");
        File.WriteAllLines(resume, new[] { installCode, $"http://127.0.0.1:{config.LocalPort}/" }
            .Concat(certificates.Names.Where(n => n != "localhost").Select(n => $"https://{n}:{config.LanPort}/")).ToArray());
        Say($"Installation terminée. Code d’installation (licence) : {installCode}");
    }

    /// <summary>
    /// Deletes everything inside the folder but keeps the folder itself.
    /// </summary>
    static void Empty(string folder)
    {
        foreach (var entry in Directory.GetFileSystemEntries(folder))
        {
            if (Directory.Exists(entry)) Directory.Delete(entry, true);
            else File.Delete(entry);
        }
    }

    /// Mots de passe du gérant et du vendeur, lus puis effacés ; par défaut, ceux d'usine.
    static (string Manager, string Seller) ReadPasswords(string file)
    {
        // When no file is given, or the file does not exist, the factory passwords are returned
        // and nothing is deleted. Otherwise the file is deleted in every case, accepted or
        // rejected.
        if (file.Length == 0 || !File.Exists(file)) return ("1234", "0000");
        try
        {
            // The '\r' is stripped so that files with Windows line endings give the same
            // passwords. Both passwords must be 14 to 256 characters long and must differ.
            var lines = File.ReadAllLines(file).Select(l => l.TrimEnd('\r')).ToArray();
            if (lines.Length < 2) throw new InstallFailure("Fichier des mots de passe incomplet.");
            var manager = lines[0];
            var seller = lines[1];
            if (manager.Length is < 14 or > 256 || seller.Length is < 14 or > 256)
                throw new InstallFailure("Chaque mot de passe doit compter au moins 14 caractères.");
            if (manager == seller) throw new InstallFailure("Les deux mots de passe doivent être différents.");
            return (manager, seller);
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// Returns at once when something already answers on the PostgreSQL port; what answers is not
    /// checked. With wait set to false, it only issues the start and returns.
    /// </summary>
    static async Task StartPostgresAsync(Config config, string[] args, bool wait = true)
    {
        if (await PortOpenAsync(config.PgPort)) return;
        var pgCtl = Path.Combine(config.PgBin, Exe("pg_ctl"));

        if (OperatingSystem.IsWindows() && !args.Contains("--sans-service"))
        {
            // A non-zero "sc query" means the service is not registered, so pg_ctl registers it
            // for automatic start under NetworkService. An existing service has its paths checked,
            // but only on waiting calls.
            var q = await RunCommandAsync("sc", ["query", PgService], quiet: true, check: false);
            if (q.TimedOut)
                throw new InstallFailure(InstallRules.TimeoutMessage("sc query EvsariaNG-PostgreSQL", InstallRules.TimeLimit("sc")));
            if (q.Code != 0)
                await RunAsync(pgCtl, ["register", "-N", PgService, "-D", config.PgData, "-S", "auto", "-U", "NT AUTHORITY\\NetworkService", "-w"], check: true);
            else if (wait)
                await CheckServicePathAsync(config);
            var started = await RunCommandAsync("sc", ["start", PgService], quiet: true, check: false);
            // InstallRules.StartServiceMessage returns null when the result of "sc start" is
            // acceptable. Otherwise the service configuration is logged, on waiting calls only,
            // and the returned message stops the install.
            if (InstallRules.StartServiceMessage(started.Code, config.PgBin,
                    InstallRules.UnderProfiles(config.PgBin, ProfileRoots())) is { } lockouts)
            {
                if (wait) await RunAsync("sc", ["qc", PgService], quiet: true, check: false);
                throw new InstallFailure(lockouts);
            }
        }
        else
        {
            // Used off Windows or with --sans-service. A waiting start gets "-w -t 120", a
            // non-waiting one gets "-W". Empty strings are dropped, so wait = false gives start -W
            // -D … -l … -o …. The socket directory is the temp path without its trailing slash.
            var args0 = new[] { "start", wait ? "-w" : "-W", wait ? "-t" : "", wait ? "120" : "", "-D", config.PgData, "-l", Path.Combine(config.PgData, "demarrage.log"), "-o", $"-p {config.PgPort} -k \"{Path.GetTempPath().TrimEnd('/')}\"" }.Where(a => a.Length > 0).ToArray();
            await RunAsync(pgCtl, args0, check: true);
        }

        if (!wait) return;
        // Polls up to 120 times, one second apart. Each probe itself may take up to 1.5 seconds.
        for (var i = 0; i < 120 && !await PortOpenAsync(config.PgPort); i++) await Task.Delay(1000);
        if (!await PortOpenAsync(config.PgPort)) throw new InstallFailure($"PostgreSQL ne démarre pas (port {config.PgPort}).");
        Say($"PostgreSQL en marche (port {config.PgPort}).");
    }

    /// Le service PostgreSQL déjà inscrit doit utiliser les programmes et les données
    /// de cette installation ; sinon, avertissement ou arrêt selon InstallRules.
    static async Task CheckServicePathAsync(Config config)
    {
        // Compares the registry ImagePath of the registered service with the long-form paths of
        // this installation. When InstallRules.ServiceMismatch returns no tuple, the paths agree
        // and nothing is logged. An unreadable registry value skips the check.
        if (!OperatingSystem.IsWindows()) return;
        string? image = null;
        try { image = Microsoft.Win32.Registry.GetValue(
                $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{PgService}", "ImagePath", null) as string; }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or IOException or UnauthorizedAccessException) { }
        if (image is null) { Say("Service PostgreSQL : chemin illisible dans le registre (contrôle sauté)."); return; }

        if (InstallRules.ServiceMismatch(image, LongPath(config.PgBin), LongPath(config.PgData), LongPath) is not
            (var serviceDir, var expectedDir, var dataParent))
            return;
        await RunAsync("sc", ["qc", PgService], quiet: true, check: false);
        // learnt records whether the pg_ctl named by the service still exists. Together with
        // dataParent and whether that pg_ctl lies under a user profile,
        // InstallRules.MismatchBlocks decides between stopping and only warning.
        var servicePgCtl = InstallRules.ParseServiceImage(image).Item1 ?? "";
        var learnt = File.Exists(servicePgCtl);
        Say($"ATTENTION : le service {PgService} utilise {(dataParent ? "les données" : "les programmes")} de {serviceDir} au lieu de {expectedDir}.");
        if (InstallRules.MismatchBlocks(dataParent, learnt, InstallRules.UnderProfiles(servicePgCtl, ProfileRoots())))
            throw new InstallFailure(InstallRules.ServiceMismatchMessage(serviceDir, expectedDir));
        Say("Anciens programmes de PostgreSQL encore présents : installation poursuivie " +
            $"(réparation conseillée : sc stop {PgService}   puis   sc delete {PgService}, puis relancer l'installeur).");
    }

    /// <summary>
    /// Wraps netsh with a time limit chosen by the caller. It never throws on a non-zero exit, so
    /// the firewall helper can read the result itself.
    /// </summary>
    internal static Task<CommandResult> Netsh(string[] args, TimeSpan limit)
        => RunCommandAsync("netsh", args, quiet: true, check: false, limit: limit);

    /// <summary>
    /// Candidate profile parents: %SystemDrive%\Users, the parent of the current profile, and the
    /// registry ProfilesDirectory with variables expanded. Blank entries, and entries inside the
    /// Windows folder (where system-account profiles live), are removed.
    /// </summary>
    static string[] ProfileRoots()
    {
        var roots = new List<string>();
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
        if (systemDrive is { Length: > 0 }) roots.Add(systemDrive + @"\Users");
        roots.Add(Path.GetDirectoryName(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile))!);
        if (OperatingSystem.IsWindows())
            try
            {
                roots.Add(Environment.ExpandEnvironmentVariables(Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList",
                    "ProfilesDirectory", null) as string ?? ""));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                         or IOException or UnauthorizedAccessException) { }
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return roots.Where(p => !string.IsNullOrWhiteSpace(p)
            && (windows.Length == 0 || !InstallRules.IsInside(p, windows))).ToArray();
    }

    /// Forme longue du chemin (appellation 8.3) : un même dossier peut être écrit de deux façons.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern uint GetLongPathNameW(string shortPath, System.Text.StringBuilder longPath, uint size);

    /// <summary>
    /// Expands 8.3 short names, so two spellings of the same folder compare equal. A zero result
    /// means failure, and a result at or above the capacity means the buffer was too small; both
    /// return the input unchanged, as does any non-Windows system.
    /// </summary>
    static string LongPath(string path)
    {
        if (!OperatingSystem.IsWindows()) return path;
        try
        {
            var buffer = new System.Text.StringBuilder(1024);
            var n = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
            return n > 0 && n < buffer.Capacity ? buffer.ToString() : path;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return path; }
    }

    /// Données d'une autre version majeure de PostgreSQL que celle fournie : la mise à
    /// jour s'arrête avant de démarrer le service.
    static async Task CheckPgMajorAsync(Config config)
    {
        // Skips the check when PG_VERSION is absent or not an integer, when postgres cannot be
        // launched, or when no major version can be parsed from its output. Only two known,
        // different versions stop the upgrade.
        var versionFile = Path.Combine(config.PgData, "PG_VERSION");
        if (!File.Exists(versionFile) || !int.TryParse(File.ReadAllText(versionFile).Trim(), out var data)) return;
        string report;
        try { report = (await InstallRules.RunAsync(Path.Combine(config.PgBin, Exe("postgres")), ["--version"],
            TimeSpan.FromSeconds(60), Log)).Output; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return; }
        if (PgVersion.MajorOf(report) is { } engine && engine != data)
            throw new InstallFailure(
                $"Les données de Evsaria sont en PostgreSQL {data}, mais cet installeur fournit PostgreSQL {engine} : " +
                $"la mise à jour est arrêtée, vos données ne sont pas touchées. Appelez votre installateur. / " +
                $"بيانات نوفيكس بإصدار PostgreSQL {data} لكن هذا المثبّت يوفر PostgreSQL {engine} : " +
                $"توقف التحديث ولم تُمس بياناتك. اتصل بمن قام بالتثبيت.");
    }

    /// Copie de sécurité automatique avant d'exécuter une mise à jour, dossier par dossier.
    static async Task BackupBeforeInitsAsync(string root, string previous)
    {
        // Copies dossier 1 into sauvegardes, then each secondary dossier into its own subfolder
        // numbered on four digits (dossier 7 goes to dossier-0007). The label is
        // avant-mise-a-jour- followed by the previous version, or by inconnue when it is empty.
        // The listed exceptions become an InstallFailure that stops the upgrade before the modules
        // run.
        var folder = Path.Combine(root, "sauvegardes");
        Say("Copie de sécurité des données avant la mise à jour…");
        try
        {
            var lieux = await DirectBackupAsync(root, folder, "avant-mise-a-jour-" + (previous.Length > 0 ? previous : "inconnue"), 1);
            Say("Copie faite : " + string.Join(", ", lieux.Select(Path.GetFileName)));
            var config = Read(root);
            var secrets = Unprotect(config.Protected);
            foreach (var (numero, _) in await DossiersAsync(config, secrets))
            {
                if (!await DatabaseExistsAsync(config, secrets, DossierHub.DatabaseName(Database, numero)))
                {
                    Say($"ATTENTION : dossier n° {numero} : base introuvable, pas de copie.");
                    continue;
                }
                var copies = await DirectBackupAsync(root, Path.Combine(folder, $"dossier-{numero:0000}"),
                    "avant-mise-a-jour-" + (previous.Length > 0 ? previous : "inconnue"), numero);
                Say($"Dossier n° {numero} : copie faite ({string.Join(", ", copies.Select(Path.GetFileName))}).");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            throw new InstallFailure("Copie de sécurité impossible avant la mise à jour (" + ex.Message +
                ") : la mise à jour est arrêtée, vos données ne sont pas touchées. Libérez de la place sur le disque puis relancez l’installeur. / " +
                "تعذرت النسخة الاحتياطية قبل التحديث : توقف التحديث ولم تُمس بياناتك. حرّر مساحة في القرص ثم أعد تشغيل المثبّت.");
        }
    }

    /// Dossiers de plus (n° > 1) et leur archivage ; aucun si le registre n'existe pas encore.
    static async Task<(int Numero, bool Archive)[]> DossiersAsync(Config config, Secrets secrets)
    {
        // Lists the secondary dossiers in ascending order. An absent registry database (3D000),
        // table (42P01) or schema (3F000) gives an empty list, as on a fresh install. Any other
        // error propagates.
        var reg = Conn(config, "evsaria_ng_lab_l1d_draftsync_magasin_registre", AdminRole, secrets.PgAdmin);
        try
        {
            await using var conn = new NpgsqlConnection(reg);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand("SELECT numero, archive FROM cabinet.dossiers WHERE numero>1 ORDER BY numero", conn);
            await using var read = await cmd.ExecuteReaderAsync();
            var list = new List<(int, bool)>();
            while (await read.ReadAsync()) list.Add((read.GetInt32(0), read.GetBoolean(1)));
            return [.. list];
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState is "3D000" or "42P01" or "3F000") { return []; }
    }

    /// <summary>
    /// The database name is passed as a parameter, and any returned row means the database exists.
    /// </summary>
    static async Task<bool> DatabaseExistsAsync(Config config, Secrets secrets, string db)
    {
        var conn = Conn(config, "postgres", AdminRole, secrets.PgAdmin);
        await using var c = new NpgsqlConnection(conn);
        await c.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname=@d", c);
        cmd.Parameters.AddWithValue("d", db);
        return await cmd.ExecuteScalarAsync() is not null;
    }

    /// Prépare l'environnement du service : compte au démarrage, attente de PostgreSQL,
    /// certificats et variables d'environnement.
    public static void ApplyService(string[] args)
    {
        // Reads the configuration and decrypts the secrets, recording an incident before
        // rethrowing when they are unreadable. It then blocks for up to 180 port probes waiting
        // for PostgreSQL, but continues even if PostgreSQL never answers.
        var root = Path.GetFullPath(Arg(args, "--donnees", DefaultRoot));
        ServiceLog.Start(root);
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Compte : " +
            $"{(OperatingSystem.IsWindows() && System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem ? "système" : "utilisateur")} ; attente de PostgreSQL…");
        var config = Read(root);
        Secrets secrets;
        try { secrets = Unprotect(config.Protected); }
        catch (InstallFailure ex)
        {
            UnreadableSecrets.Report(root, "service : configuration", ex.Message);
            throw;
        }
        for (var i = 0; i < 180 && !PortOpenAsync(config.PgPort).GetAwaiter().GetResult(); i++) Thread.Sleep(1000);
        /// Certificats reconstruits : IP actuelles + localhost.
        var certificates = LanNetwork.Certificates(Path.Combine(root, "certificats"), string.Join(',', Names()));
        // Called with lan = true, unlike during installation, so LAN mode and discovery are
        // switched on for the running server.
        foreach (var (key, value) in ServerEnv(config, secrets, root, true))
            Environment.SetEnvironmentVariable(key, value);
        CabinetRegistry.AdminConnection = Conn(config, "postgres", AdminRole, secrets.PgAdmin);
        Environment.SetEnvironmentVariable("EVSARIA_HTTPS_CERT_PATH", certificates.ServerPfx);
        Environment.SetEnvironmentVariable("EVSARIA_HTTPS_CERT_PASSWORD", certificates.Password);
        Environment.SetEnvironmentVariable("EVSARIA_LAN_NAMES", string.Join(',', certificates.Names));
        Environment.SetEnvironmentVariable("EVSARIA_INSTALL_ROOT", root);
        // 5171 is set only when EVSARIA_REMOTE_PORT is not already present in the environment.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVSARIA_REMOTE_PORT")))
            Environment.SetEnvironmentVariable("EVSARIA_REMOTE_PORT", RemoteAccess.DefaultPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// Sauvegarde intégrée si elle est disponible, sinon pg_dump direct ; puis les autres dossiers.
    public static async Task<string[]> BackupAsync(string root, string folder, string label)
    {
        // Tries the built-in backup of dossier 1 first. Any failure except low disk space or a
        // DossierBackupFailure is logged and falls back to pg_dump of dossier 1. Those two kinds
        // propagate. The secondary dossiers are then copied through the built-in backups in either
        // case.
        var builtin = BuiltinBackup.Instance;
        if (builtin is not null && builtin.Available)
        {
            try
            {
                var main = await builtin.BackupBehindLockAsync(label, CancellationToken.None);
                return [.. main, .. await OtherDossiersAsync(label)];
            }
            catch (Exception ex) when (!BuiltinBackup.IsLowDisk(ex) && ex is not DossierBackupFailure)
            {
                BuiltinBackup.LogFallback(label, ex);
            }
        }
        var direct = await DirectBackupAsync(root, folder, label, 1);
        return [.. direct, .. await OtherDossiersAsync(label)];
    }

    /// <summary>
    /// Returns nothing when no dossier source is set. Dossier 1 and dossiers whose backup is
    /// unavailable are skipped. A failed copy of an archived dossier is only written to stderr, and
    /// any other failed copy throws DossierBackupFailure.
    /// </summary>
    static async Task<string[]> OtherDossiersAsync(string label)
    {
        if (BuiltinBackup.Dossiers is null) return [];
        var all = new List<string>();
        foreach (var n in await BuiltinBackup.Dossiers())
        {
            if (n <= 1) continue;
            var backup = BuiltinBackup.For(n);
            if (backup is null || !backup.Available) continue;
            try
            {
                all.AddRange(await backup.BackupBehindLockAsync(label, CancellationToken.None));
            }
            catch (Exception ex)
            {
                if (BuiltinBackup.Archived is not null && (await BuiltinBackup.Archived()).Contains(n))
                    Console.Error.WriteLine($"Copie du dossier archivé n° {n} impossible ({ex.Message}) : mise à jour poursuivie.");
                else
                    throw new DossierBackupFailure($"Sauvegarde du dossier n° {n} impossible : {ex.Message} / تعذر النسخ الاحتياطي للملف رقم {n}", ex);
            }
        }
        return [.. all];
    }

    /// <summary>
    /// Writes two custom-format dumps per dossier, named label-stamp-magasin.dump and
    /// label-stamp-documents.dump. The password goes through PGPASSWORD rather than the command
    /// line. Each dump must exit with 0 and leave a non-empty file; the first failure throws, and a
    /// dump already written stays on disk.
    /// </summary>
    public static async Task<string[]> DirectBackupAsync(string root, string folder, string label, int dossier = 1)
    {
        var config = Read(root);
        var secrets = Unprotect(config.Protected);
        Directory.CreateDirectory(folder);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var files = new List<string>();
        var main = DossierHub.DatabaseName(Database, dossier);
        foreach (var db in new[] { main, main + "_docs" })
        {
            var file = Path.Combine(folder, $"{label}-{stamp}-{(db.EndsWith("_docs", StringComparison.Ordinal) ? "documents" : "magasin")}.dump");
            var psi = new ProcessStartInfo(Path.Combine(config.PgBin, Exe("pg_dump"))) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in new[] { "-h", "127.0.0.1", "-p", config.PgPort.ToString(System.Globalization.CultureInfo.InvariantCulture), "-U", AdminRole, "-Fc", "-f", file, db })
                psi.ArgumentList.Add(arg);
            psi.Environment["PGPASSWORD"] = secrets.PgAdmin;
            Log($"$ pg_dump {db} → {Path.GetFileName(file)} …");
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("pg_dump introuvable.");
            // Stderr is read at the same time as stdout, so neither pipe can fill up and stall
            // pg_dump.
            var err = p.StandardError.ReadToEndAsync();
            await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0 || !File.Exists(file) || new FileInfo(file).Length == 0)
                throw new InvalidOperationException("Sauvegarde impossible avant la mise à jour : " + (await err).Trim());
            files.Add(file);
        }
        return [.. files];
    }

    /// <summary>
    /// Returns null when there is no root or no config.json. Otherwise it returns the PostgreSQL
    /// bin folder and superuser connection strings for both dossier-1 databases.
    /// </summary>
    public static (string PgBin, string Connection, string DocumentsConnection)? BackupTarget(string root)
    {
        if (string.IsNullOrEmpty(root) || !File.Exists(Path.Combine(root, "config.json"))) return null;
        var config = Read(root);
        var secrets = Unprotect(config.Protected);
        return (config.PgBin, Conn(config, Database, AdminRole, secrets.PgAdmin),
                Conn(config, "evsaria_ng_lab_l1d_draftsync_magasin_docs", AdminRole, secrets.PgAdmin));
    }

    /// <summary>
    /// The lan flag switches both LAN mode and discovery. The server always binds to every address,
    /// on the LAN port from the configuration.
    /// </summary>
    static Dictionary<string, string> ServerEnv(Config config, Secrets secrets, string root, bool lan) => new()
    {
        ["EVSARIA_CONNECTION"] = Conn(config, Database, AppRole, secrets.App),
        ["EVSARIA_DOCUMENTS_CONNECTION"] = Conn(config, "evsaria_ng_lab_l1d_draftsync_magasin_docs", AppRole, secrets.App),
        ["EVSARIA_MANAGER_PASSWORD"] = secrets.Manager,
        ["EVSARIA_SELLER_PASSWORD"] = secrets.Seller,
        ["EVSARIA_KEY_DIRECTORY"] = Path.Combine(root, "cles"),
        ["EVSARIA_LOCAL_PORT"] = config.LocalPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["EVSARIA_LAN_MODE"] = lan ? "1" : "0",
        ["EVSARIA_BIND_ADDRESS"] = "*",
        ["EVSARIA_PORT"] = config.LanPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["EVSARIA_DISCOVERY"] = lan ? "1" : "0",
    };

    /// <summary>
    /// Always targets loopback on the configured PostgreSQL port.
    /// </summary>
    static string Conn(Config c, string db, string user, string password) => new NpgsqlConnectionStringBuilder
    {
        Host = "127.0.0.1", Port = c.PgPort, Database = db, Username = user, Password = password,
    }.ConnectionString;

    /// <summary>
    /// Reports only installed = false when config.json is absent. Because the wait is zero,
    /// WaitHttpAsync makes a single request with no delay.
    /// </summary>
    public static async Task<object> StateAsync(string root)
    {
        if (!File.Exists(Path.Combine(root, "config.json"))) return new { installed = false };
        var config = Read(root);
        var pgPort = config.PgPort;
        var pgRunning = await PortOpenAsync(config.PgPort);
        var serverRunning = await WaitHttpAsync($"http://127.0.0.1:{config.LocalPort}/api/lab-status", TimeSpan.Zero);
        return new { installed = true, pgPort, pgRunning, serverRunning };
    }

    /// <summary>
    /// JSON "null" becomes an InstallFailure. A missing file or malformed JSON throws the library's
    /// own exception.
    /// </summary>
    static Config Read(string root) =>
        JsonSerializer.Deserialize<Config>(File.ReadAllText(Path.Combine(root, "config.json")))
        ?? throw new InstallFailure("Configuration illisible.");

    /// <summary>
    /// The machine name comes first, followed by the private, non-loopback IPv4 addresses of
    /// interfaces that are up. Duplicates are removed without regard to case.
    /// </summary>
    public static string[] Names()
    {
        var names = new List<string> { Environment.MachineName };
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                continue;
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
                if (address.Address.AddressFamily == AddressFamily.InterNetwork && LanNetwork.IsPrivate(address.Address)
                    && !IPAddress.IsLoopback(address.Address))
                    names.Add(address.Address.ToString());
        }
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// On Windows, DPAPI is used with machine scope, so any account on this PC, including the
    /// SYSTEM task, can decrypt. Elsewhere the JSON is only base64-encoded under "clair:", and
    /// config.json is limited to its owner by Restrict.
    /// </summary>
    static string Protect(Secrets s)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(s);
        if (!OperatingSystem.IsWindows()) return "clair:" + Convert.ToBase64String(bytes);
        return "dpapi:" + Convert.ToBase64String(Dpapi.Protect(bytes));
    }

    /// <summary>
    /// Both prefixes are six characters long and are cut before base64 decoding. Any other prefix,
    /// or a "null" payload, throws InstallFailure.
    /// </summary>
    static Secrets Unprotect(string text)
    {
        byte[] bytes;
        if (text.StartsWith("dpapi:", StringComparison.Ordinal))
            bytes = Dpapi.Unprotect(Convert.FromBase64String(text[6..]));
        else if (text.StartsWith("clair:", StringComparison.Ordinal))
            bytes = Convert.FromBase64String(text[6..]);
        else
            throw new InstallFailure("Secrets illisibles.");
        return JsonSerializer.Deserialize<Secrets>(bytes) ?? throw new InstallFailure("Secrets illisibles.");
    }

    static void Restrict(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// 24 random bytes become 48 lowercase hex characters, so the token contains only 0-9 and a-f.
    /// </summary>
    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// Runs as LocalSystem (S-1-5-18) 20 seconds after boot, with no time limit. It restarts every
    /// minute up to 999 times, and new starts are ignored while an instance is running. Paths are
    /// escaped for XML, and the data root is quoted in the arguments.
    /// </summary>
    static string TaskXml(string exe, string root) => $"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Description>Serveur Evsaria NG (caisse, stock, documents). Démarre avec Windows.</Description></RegistrationInfo>
  <Triggers><BootTrigger><Enabled>true</Enabled><Delay>PT20S</Delay></BootTrigger></Triggers>
  <Principals><Principal id="Author"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>false</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>false</WakeToRun><ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>5</Priority>
    <RestartOnFailure><Interval>PT1M</Interval><Count>999</Count></RestartOnFailure>
  </Settings>
  <Actions Context="Author"><Exec><Command>{Xml(exe)}</Command><Arguments>--service --donnees "{Xml(root)}"</Arguments><WorkingDirectory>{Xml(Path.GetDirectoryName(exe)!)}</WorkingDirectory></Exec></Actions>
</Task>
""";

    static string Xml(string s) => System.Security.SecurityElement.Escape(s);

    static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>
    /// Returns the first of 50 ports, starting from start, that can be bound on loopback. If 55433
    /// is taken, 55434 is tried next, and if all 50 are taken the install stops.
    /// </summary>
    static int FreePort(int start)
    {
        for (var port = start; port < start + 50; port++)
        {
            try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return port; }
            catch (SocketException) { }
        }
        throw new InstallFailure("Aucun port libre pour PostgreSQL à partir de " + start + ".");
    }

    /// <summary>
    /// True when a TCP connection to loopback succeeds within 1.5 seconds. A refusal or a timeout
    /// gives false.
    /// </summary>
    static async Task<bool> PortOpenAsync(int port)
    {
        try
        {
            using var t = new TcpClient();
            using var cts = new CancellationTokenSource(1500);
            await t.ConnectAsync(IPAddress.Loopback, port, cts.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Returns the "app" property of lab-status, or null when the server does not answer, the JSON
    /// is invalid, or the property is absent.
    /// </summary>
    static async Task<string?> AppVersionAsync(int port)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/api/lab-status"));
            return doc.RootElement.TryGetProperty("app", out var v) ? v.GetString() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>
    /// Returns a suffix for the port-in-use message: empty when nothing answers lab-status, and
    /// naming the workspace when one is reported.
    /// </summary>
    static async Task<string> ForeignAsync(int port)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/api/lab-status"));
            var ws = doc.RootElement.TryGetProperty("workspaceId", out var v) ? v.GetString() : null;
            return " : un ancien serveur Evsaria" + (ws is { Length: > 0 } ? " (base « " + ws + " »)" : "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return ""; }
    }

    /// <summary>
    /// Any other process with the same executable name counts as the running server. Each Process
    /// object is disposed, and any error gives false.
    /// </summary>
    static bool ServiceRunning()
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath)!;
            var me = Environment.ProcessId;
            return Process.GetProcessesByName(name).Any(p => { using (p) return p.Id != me; });
        }
        catch (Exception) { return false; }
    }

    /// L'état Windows de la tâche, lu par le Planificateur (« Disabled » explique qu'au
    /// redémarrage le serveur ne revienne pas alors qu'il est lancé maintenant).
    static int TaskState()
    {
        // Reads the task state through the Task Scheduler COM object on a worker thread and waits
        // at most 5 seconds. Non-Windows systems, errors and timeouts all give -1, which
        // TaskStateName shows as "illisible".
        if (!OperatingSystem.IsWindows()) return -1;
        var t = Task.Run(() => { try
        {
            if (!OperatingSystem.IsWindows()) return -1;
            dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
            svc.Connect();
            return (int)svc.GetFolder(@"\").GetTask(TaskName).State;
        }
        catch (Exception) { return -1; } });
        return t.Wait(TimeSpan.FromSeconds(5)) ? t.Result : -1;
    }

    /// État lisible de la tâche.
    static string TaskStateName(int s) => s switch
    {
        1 => "désactivée", 2 => "en file d'attente", 3 => "prête", 4 => "en cours", _ => "illisible",
    };

    /// <summary>
    /// Checks at least once, even with a zero wait, and then every 2 seconds until the deadline. It
    /// stops at the first sign of life.
    /// </summary>
    static async Task<bool> StartedAsync(int port, TimeSpan wait)
    {
        var end = DateTime.UtcNow + wait;
        do
        {
            if (ServiceRunning() || await PortOpenAsync(port) ||
                TaskState() == 4) return true;
            await Task.Delay(2000);
        } while (DateTime.UtcNow < end);
        return false;
    }

    /// Un refus du Planificateur se retente au lieu de coucher l'installation — trois
    /// essais au plus.
    static async Task SchtasksRetryAsync(string[] args, string what)
    {
        // After each refusal the state of the Schedule service is queried, so it appears in the
        // log. The third refusal throws; earlier ones wait 5 seconds before trying again.
        for (var attempt = 1; ; attempt++)
        {
            if (await RunAsync("schtasks", args, quiet: true, check: false) == 0) return;
            await RunAsync("sc", ["query", "Schedule"], quiet: true, check: false);
            if (attempt == 3)
                throw new InstallFailure($"Windows refuse de {what} la tâche « {TaskName} » (le Planificateur de tâches ne répond pas). " +
                    $"Redémarrez l'ordinateur puis relancez l'installeur (vos données sont gardées). " +
                    $"Si cela recommence, appelez le 0000 00 00 00. " +
                    $"/ ويندوز يرفض تسجيل أو تشغيل مهمة خادم نوفيكس (برنامج جدولة المهام لا يستجيب). " +
                    $"أعد تشغيل الحاسوب ثم أعد تشغيل برنامج التثبيت (بياناتك محفوظة). " +
                    $"إذا تكرر ذلك، اتصل بالرقم 0000 00 00 00.");
            Say($"Planificateur de tâches : refus ({what}), nouvel essai dans 5 secondes ({attempt}/3).");
            await Task.Delay(5000);
        }
    }

    /// Ce qui les retient reste au Journal du planificateur : tâche désarmée,
    /// interdite par la stratégie, action ratée — sans cela l'échec échappait au
    /// compte rendu.
    static async Task TaskEventsAsync()
    {
        // Queries the 20 newest events for this task in XML and logs each event ID with its
        // SystemTime. Any error is logged instead of thrown.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var r = await InstallRules.RunAsync("wevtutil", ["qe", "Microsoft-Windows-TaskScheduler/Operational", "/c:20", "/rd:true", "/f:xml",
                                                             $"/q:*[EventData[Data[@Name='TaskName']='\\{TaskName}']]"],
                InstallRules.TimeLimit("wevtutil"), null);
            var matches = System.Text.RegularExpressions.Regex.Matches(r.Output, @"<EventID>(\d+)</EventID>.*?SystemTime='([^']+)'",
                                                         System.Text.RegularExpressions.RegexOptions.Singleline);
            Say(matches.Count == 0 ? "Événements du planificateur : aucun (journal désactivé ou vide)."
                : "Événements du planificateur : " + string.Join(" ; ", matches.Select(m => m.Groups[1].Value + " à " + m.Groups[2].Value)));
        }
        catch (Exception ex) { Say("Événements du planificateur illisibles : " + ex.Message); }
    }

    /// Cause du refus (pare-feu, port pris par un autre programme, antivirus qui
    /// place le programme en quarantaine…) : état de chaque pièce et fin du
    /// journal du serveur vont au compte rendu.
    static async Task ServiceDiagnosticsAsync(Config config, string root)
    {
        // Logs the PostgreSQL, local and LAN ports, whether the server process runs, the clock and
        // uptime, the task state, its events and selected schtasks fields (English or French
        // labels), and then up to 25 lines of the server log cut to 300 characters each. Any error
        // is logged instead of thrown.
        try
        {
            Say($"Diagnostic : PostgreSQL {(await PortOpenAsync(config.PgPort) ? "en marche" : "ne répond pas")} (port {config.PgPort}) ; " +
                $"serveur Evsaria {(ServiceRunning() ? "lancé" : "pas lancé")} ; " +
                $"port {config.LocalPort} {(await PortOpenAsync(config.LocalPort) ? "ouvert" : "fermé")} ; " +
                $"port {config.LanPort} {(await PortOpenAsync(config.LanPort) ? "ouvert" : "fermé")}.");
            if (OperatingSystem.IsWindows())
            {
                Say($"Heure du PC : {DateTime.Now:yyyy-MM-dd HH:mm:ss} (UTC {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}, fuseau {TimeZoneInfo.Local.Id}) ; " +
                    $"Windows allumé depuis {TimeSpan.FromMilliseconds(Environment.TickCount64):d\\.hh\\:mm}.");
                await RunAsync("sc", ["query", "Schedule"], quiet: true, check: false);
                var state = TaskState();
                Say($"Tâche planifiée (état Windows) : {state} = {TaskStateName(state)}.");
                await TaskEventsAsync();
                var status = await InstallRules.RunAsync("schtasks", ["/Query", "/TN", TaskName, "/V", "/FO", "LIST"],
                    InstallRules.TimeLimit("schtasks"), null);
                foreach (var line in status.Output.Replace("\r", "").Split('\n'))
                    if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*(Status|Statut|Last Run Time|Heure de la dernière exécution|Last Result|Dernier résultat)\s*:",
                                                       System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        Say("Tâche planifiée : " + line.Trim());
            }
            var tail = ServiceLog.Tail(root, 25);
            Say(tail.Length == 0 ? "Journal du serveur : vide (le programme n'a rien écrit : il n'a sans doute pas été lancé)."
                                 : "Journal du serveur (fin) :");
            foreach (var line in tail) Say("  | " + (line.Length > 300 ? line[..300] : line));
        }
        catch (Exception ex) { Say("Diagnostic impossible : " + ex.Message); }
    }

    /// <summary>
    /// Each request may take 3 seconds, with 2 seconds between attempts. A zero wait makes exactly
    /// one attempt. Only a 2xx status counts as success.
    /// </summary>
    static async Task<bool> WaitHttpAsync(string url, TimeSpan wait)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var end = DateTime.UtcNow + wait;
        do
        {
            try { if ((await http.GetAsync(url)).IsSuccessStatusCode) return true; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
            if (DateTime.UtcNow < end) await Task.Delay(2000);
        } while (DateTime.UtcNow < end);
        return false;
    }

    /// <summary>
    /// Both "no row" and SQL NULL come back as null, so a null result means absent.
    /// </summary>
    static async Task<object?> Scalar(NpgsqlConnection c, string sql)
    {
        await using var cmd = new NpgsqlCommand(sql, c);
        var value = await cmd.ExecuteScalarAsync();
        return value is DBNull ? null : value;
    }

    static async Task Exec(NpgsqlConnection c, string sql) { await using var cmd = new NpgsqlCommand(sql, c); await cmd.ExecuteNonQueryAsync(); }

    static async Task<int> RunAsync(string file, string[] args, bool quiet = false, bool check = true)
        => (await RunCommandAsync(file, args, quiet, check)).Code;

    /// <summary>
    /// A process that cannot be started becomes InstallFailure. quiet hides the output of a failing
    /// command. With check set, a timeout throws before the exit code is examined, and a non-zero
    /// exit throws with the last output line.
    /// </summary>
    static async Task<CommandResult> RunCommandAsync(string file, string[] args, bool quiet = false, bool check = true, TimeSpan? limit = null)
    {
        CommandResult r;
        var max = limit ?? InstallRules.TimeLimit(file);   // s'arrête au bout d'un moment — jamais bloquée (invariant)
        try { r = await InstallRules.RunAsync(file, args, max, Log); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { throw new InstallFailure("Impossible de lancer " + file + " : " + ex.Message); }
        if (!quiet && r.Output.Length > 0 && r.Code != 0) Console.WriteLine(r.Output);
        if (check && r.TimedOut) throw new InstallFailure(InstallRules.TimeoutMessage(InstallRules.Display(file, args), max));
        if (check && r.Code != 0) throw new InstallFailure($"{Path.GetFileName(file)} a échoué (code {r.Code}). {r.Output.Split('\n').LastOrDefault()}");
        return r;
    }

    /// <summary>
    /// Writes to the log file only, unlike Say, which also writes to the console.
    /// </summary>
    static void Log(string line) { log?.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line); log?.Flush(); }

    /// <summary>
    /// Each entry is a command-line flag of this executable. They run in this order on dossier 1
    /// and then on each secondary dossier.
    /// </summary>
    public static readonly string[] Inits = [
        "--init-lab", "--init-documents", "--init-expenses", "--init-pos-pricing", "--init-warehouses",
        "--init-hr", "--init-treasury", "--init-sale-costs", "--init-lots", "--init-reorder",
        "--init-stock-settings", "--init-backups", "--init-users", "--init-stocktakes", "--init-purchase-requests",
        "--init-cash-forecast", "--init-serials", "--init-payroll", "--init-company", "--init-cash-register",
        "--init-sales-documents", "--init-document-numbering", "--init-superette", "--init-modules",
        "--init-repairs", "--init-workshop", "--init-variants", "--init-licence", "--init-wholesale",
        "--init-stock-override", "--init-expense-files", "--init-receipt-reversals",
        "--init-families", "--init-last-prices", "--init-trusted-devices", "--init-fiscal-regime",
        "--init-fiscal-documents", "--init-fiscal-controls", "--init-demo-seeding",
        "--init-vouchers", "--init-sales-cancellations", "--init-document-transfers",
        "--init-purchase-cancellations", "--init-fabrication", "--init-workers",
        "--init-imports"];

    /// Un module qui échoue est relancé une fois. EVSARIA_INSTALL_ESSAI_ECHEC désigne
    /// un module dont le premier essai échoue (suffixe « :toujours » : les deux essais).
    static async Task<(int Code, string Output)> InitStepAsync(string flag, Dictionary<string, string> env)
    {
        // Connect and command timeouts are widened for both connection strings. When the part of
        // EVSARIA_INSTALL_ESSAI_ECHEC before ':' equals this flag, the main connection is pointed
        // at port 9 with a 3-second timeout. For example, "--init-lots:toujours" makes both
        // attempts fail, while "--init-lots" fails only the first.
        var slow = new Dictionary<string, string>(env);
        foreach (var key in new[] { "EVSARIA_CONNECTION", "EVSARIA_DOCUMENTS_CONNECTION" })
            if (slow.TryGetValue(key, out var cs) && cs.Length > 0) slow[key] = SlowConnection(cs);
        var test = Environment.GetEnvironmentVariable("EVSARIA_INSTALL_ESSAI_ECHEC") ?? "";
        var broken = test.Split(':')[0] == flag
            ? new Dictionary<string, string>(slow) { ["EVSARIA_CONNECTION"] = new NpgsqlConnectionStringBuilder(slow["EVSARIA_CONNECTION"])
                { Port = 9, Timeout = 3 }.ConnectionString }
            : null;
        var first = await SelfAsync(flag, broken ?? slow);
        if (first.Code == 0) return first;
        Say($"Module {flag} en échec au premier essai : nouvel essai dans 15 secondes (PC peut-être chargé).");
        await Task.Delay(TimeSpan.FromSeconds(15));
        var second = await SelfAsync(flag, broken is not null && test.EndsWith(":toujours", StringComparison.Ordinal)
                                         ? broken : slow);
        if (second.Code == 0) Say($"Module {flag} installé au deuxième essai.");
        return second;
    }

    /// Délais larges pour les travaux d'installation.
    internal static string SlowConnection(string cs) => new NpgsqlConnectionStringBuilder(cs)
    { Timeout = 60, CommandTimeout = 600 }.ConnectionString;

    /// <summary>
    /// Starts this same executable. Under the dotnet host, the assembly path is added first. The
    /// given variables override the inherited environment. Both streams are read at the same time,
    /// and the result is stdout followed by stderr.
    /// </summary>
    static async Task<(int Code, string Output)> SelfAsync(string flag, Dictionary<string, string> env)
    {
        var exe = Environment.ProcessPath!;
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            psi.ArgumentList.Add(typeof(Installation).Assembly.Location);
        psi.ArgumentList.Add(flag);
        foreach (var (key,value) in env) psi.Environment[key] = value;
        Log($"$ serveur {flag} …");
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync(); var output = await o + await e;
        /// Sortie complète au journal : condition d'un diagnostic à distance.
        log?.WriteLine("$ serveur " + flag + " → " + p.ExitCode + "\n" + output.Trim());
        log?.Flush();
        return (p.ExitCode, output);
    }

    static class Dpapi
    {
        /// <summary>
        /// Win32 CRYPTPROTECT_UI_FORBIDDEN and CRYPTPROTECT_LOCAL_MACHINE. The machine-scope flag
        /// is passed only when protecting, because the scope is stored in the encrypted blob.
        /// </summary>
        const int UiForbidden = 1;
        const int LocalMachine = 4;

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CryptProtectData(ref Blob input, string desc, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CryptUnprotectData(ref Blob input, nint desc, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern nint LocalFree(nint mem);

        public static byte[] Protect(byte[] data) => Call(data, true);

        public static byte[] Unprotect(byte[] data) => Call(data, false);

        /// <summary>
        /// Pins the input array so the native call reads it in place. DPAPI allocates the output
        /// buffer, which is copied into a managed array and then released with LocalFree. A failed
        /// decryption gets the operator message about another PC or a reinstalled Windows, and a
        /// failed encryption gets a short message; both append the Win32 error code.
        /// </summary>
        static byte[] Call(byte[] data, bool protect)
        {
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var input = new Blob { Size = data.Length, Data = handle.AddrOfPinnedObject() };
                var output = default(Blob);
                var ok = protect
                    ? CryptProtectData(ref input, "Evsaria NG", 0, 0, 0, UiForbidden | LocalMachine, ref output)
                    : CryptUnprotectData(ref input, 0, 0, 0, 0, UiForbidden, ref output);
                if (!ok && !protect)
                    throw new InstallFailure("Les mots de passe enregistrés de Evsaria ne peuvent plus être lus sur ce PC (Windows a été réinstallé, ou les données viennent d'un autre PC). Vos données ne sont pas effacées. Appelez votre installateur ou l'éditeur (0000 00 00 00) : il remettra Evsaria en marche à partir de vos données ou de votre dernière sauvegarde. / كلمات السر المحفوظة لنوفيكس لم تعد مقروءة على هذا الحاسوب (أعيد تثبيت ويندوز، أو البيانات من حاسوب آخر). بياناتك لم تُحذف. اتصل بمن قام بالتثبيت أو بالناشر (0000 00 00 00) : سيعيد تشغيل نوفيكس انطلاقا من بياناتك أو من آخر نسخة احتياطية. (DPAPI "
                        + System.Runtime.InteropServices.Marshal.GetLastPInvokeError() + ")");
                if (!ok)
                    throw new InstallFailure("Chiffrement Windows (DPAPI) en échec : " + System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
                try
                {
                    var result = new byte[output.Size];
                    System.Runtime.InteropServices.Marshal.Copy(output.Data, result, 0, output.Size);
                    return result;
                }
                finally { LocalFree(output.Data); }
            }
            finally { handle.Free(); }
        }

        /// <summary>
        /// Matches the native DATA_BLOB layout: a 32-bit size followed by a pointer.
        /// </summary>
        struct Blob
        {
            public int Size;
            public nint Data;
        }
    }
}
