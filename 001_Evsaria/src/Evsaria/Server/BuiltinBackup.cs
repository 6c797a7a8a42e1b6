/*
 * Makes and restores PostgreSQL copies of one or several dossier databases by running pg_dump and
 * pg_restore as child processes, and keeps its settings, status, journal and copy files in one
 * copies folder per database. The hosted loop (ExecuteAsync, then Tick) starts scheduled or
 * catch-up copies, while manual, on-close and behind-lock requests reach the same BackupCoreAsync
 * path: dump, read back, write a JSON sidecar, prune, mirror to a second folder, then record
 * status. Restore takes an avant-restauration copy first, restores into "_rest" databases, checks
 * the dossier identity, upgrades the data, and swaps databases by renaming. A marker file records
 * swap progress so that StartupAsync can finish or roll back an interrupted restore. Each instance
 * has its own semaphore allowing one operation at a time; the Restoring flag and the hooks filled
 * by the host (ClearPools, AfterSwap, Hub, Dossiers) are static and shared by every instance.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evsaria.Application;
using Evsaria.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace Evsaria.Server;

/// <summary>
/// Sauvegarde intégrée : la copie se fait dans l'app avec pg_dump et pg_restore.
/// Trois moments : une fois par jour à l'heure réglée (avec un rattrapage après plus de
/// 24 h sans copie automatique), à la fermeture de l'application, et à la main. Avant toute
/// restauration, une copie de sécurité est faite toute seule. Les copies prennent un
/// verrou : une seule opération de sauvegarde à la fois. Un outil qui dépasse deux heures
/// est arrêté, et un disque plein est signalé avant de commencer. Les réglages sont dans
/// sauvegarde-integree.json du dossier des copies, avec leur copie sauvegarde-integree.json.bak.
/// Chaque copie est relue aussitôt. Restaurer passe par une base temporaire (pg_restore en
/// une seule transaction), on vérifie, puis deux renommages ; au redémarrage d'une
/// restauration coupée, un repère permet de l'achever ou de l'annuler : rien ne se perd.
/// </summary>
public sealed class BuiltinBackup : BackgroundService
{
    /// <summary>Nom de l'outil pour les rapports et les écrans.</summary>
    public const string ToolName = "integree";
    /// <summary>Une restauration est en cours.</summary>
    public static volatile bool Restoring;
    /// <summary>Vide toutes les réserves de connexions. Renseigné par Program. / يفرغ احتياطي الاتصالات. يملؤه Program.</summary>
    public static Action? ClearPools;

    /// <summary>Relance les services tenus par les chaînes de l'ancienne base après une restauration. Renseigné par Program. / تعيد تشغيل الخدمات المرتبطة بسلاسل القاعدة القديمة بعد الاستعادة. يملؤه Program.</summary>
    public static Func<Task>? AfterSwap;

    /// <summary>L'instance active des dossiers de travail. Renseigné par Program. / النسخة الحالية لمجلدات العمل. يملؤها Program.</summary>
    public static DossierHub? Hub;
    /// <summary>Tous les numéros de dossier connus. Renseigné par Program. / كل أرقام الملفات المعروفة. يملؤه Program.</summary>
    public static Func<Task<IReadOnlyList<int>>>? Dossiers;
    /// <summary>Les numéros des dossiers archivés. Renseigné par Program.</summary>
    public static Func<Task<IReadOnlyList<int>>>? Archived;

    /// <summary>
    /// Folder of the PostgreSQL client tools; when it is empty, Tool passes the bare program name
    /// so the operating system search path finds it.
    /// </summary>
    private readonly string pgBin;
    /// <summary>
    /// Connection string of the database dumped under the kind "magasin"; for a dossier above 1 it
    /// is derived from the main one by OfDossier.
    /// </summary>
    private readonly string magasin;
    /// <summary>
    /// Connection string of the documents database; an empty string means copies hold only the
    /// magasin dump and Copies counts them complete without a documents file.
    /// </summary>
    private readonly string documents;
    /// <summary>
    /// Copies folder: dumps, sidecars, state file, journal and restore marker all live here; a
    /// dossier above 1 uses a dossier-NNNN subfolder of the main folder.
    /// </summary>
    private readonly string folder;
    /// <summary>
    /// EVSARIA_CONNECTION as the application reads it; UpgradeAsync reuses its credentials but
    /// points it at the temporary database.
    /// </summary>
    private readonly string appMain;
    private readonly bool installed;
    /// <summary>
    /// True when the target came from environment variables rather than the installer; only then
    /// are the test variables EVSARIA_BACKUP_TEST_BREAK, EVSARIA_RESTORE_TEST_FAIL and
    /// EVSARIA_RESTORE_TEST_PAUSE_SECONDS honoured.
    /// </summary>
    private readonly bool lab;
    private readonly IServiceProvider services;
    /// <summary>
    /// Delay after startup before a catch-up copy may start, so the server finishes starting before
    /// a long dump begins.
    /// </summary>
    private readonly TimeSpan catchUp;
    /// <summary>
    /// View of the last operation started by Launch; the worker replaces it with a finished copy,
    /// and Job exposes it.
    /// </summary>
    private BackupJobView? job;
    /// <summary>
    /// Last LowDisk answer, reused for twenty seconds after lowDiskAt; BackupCoreAsync resets
    /// lowDiskAt so a real copy always measures again.
    /// </summary>
    private string? lowDiskCache;
    private DateTime lowDiskAt;

    /// <summary>
    /// Set by the public constructor, so it is the dossier 1 instance created by dependency
    /// injection; For derives every other dossier from it.
    /// </summary>
    public static BuiltinBackup? Instance { get; private set; }

    /// <summary>
    /// Le dossier du numéro désigné, ou la sauvegarde de l'instance active pour le
    /// dossier 1. Une sauvegarde est propre à une base, elle a donc son propre
    /// dossier, ses copies, son journal et son état.
    /// </summary>
    public static BuiltinBackup? For(int number)
    {
        // Any number up to 1, including 0 and negatives, maps to the main instance.
        if (number <= 1) return Instance;
        var master = Instance;
        // Dossier instances copy their paths and tool folder from the main one, so without it
        // there is nothing to derive.
        if (master is null) return null;
        // One instance per number is cached for the process lifetime, so each dossier keeps a
        // single semaphore, job view and disk cache.
        return others.GetOrAdd(number, n => new BuiltinBackup(master, n));
    }

    /// <summary>Une copie, restauration ou mise à jour sur n'importe quel dossier. / عملية في أي ملف.</summary>
    private static bool AnyBusy => (Instance?.Busy ?? false) || others.Values.Any(b => b.Busy);

    /// <summary>
    /// True only when Resolve found a target; Launch, CloseCopy, BackupBehindLockAsync,
    /// RestoreImportedAsync and OldDatabases refuse or return empty when it is false.
    /// </summary>
    public bool Available { get; }
    public string Folder => folder;

    /// <summary>Le dossier des copies et les outils, quand la sauvegarde intégrée va pouvoir s'installer ; null sinon.</summary>
    private static Target? Resolve()
    {
        // The installer layout wins: when Installation.BackupTarget finds it, the copies go to
        // "sauvegardes" under the install root and the instance counts as installed.
        var installRoot = Environment.GetEnvironmentVariable("EVSARIA_INSTALL_ROOT");
        if (Installation.BackupTarget(installRoot) is { } found)
            return new Target(found.Item1, found.Item2, found.Item3,
                Path.Combine(installRoot!, "sauvegardes"), Installed: true);
        // Essai sans installeur : le serveur a aussi ses variables EVSARIA_* (1.10.36).
        if (Environment.GetEnvironmentVariable("EVSARIA_BACKUP_BUILTIN") == "1"
            && Environment.GetEnvironmentVariable("EVSARIA_CONNECTION") is { Length: > 0 } main)
        {
            // The folder is EVSARIA_BACKUP_DIR when set, else "sauvegardes" under
            // EVSARIA_KEY_DIRECTORY, else under the temporary folder.
            var folder = Environment.GetEnvironmentVariable("EVSARIA_BACKUP_DIR") is { Length: > 0 } d
                ? d
                : Path.Combine(Environment.GetEnvironmentVariable("EVSARIA_KEY_DIRECTORY") ?? Path.GetTempPath(), "sauvegardes");
            // A missing EVSARIA_PG_BIN gives an empty tool folder (search path), and a missing
            // documents connection gives an empty string, meaning no documents database.
            return new Target(Environment.GetEnvironmentVariable("EVSARIA_PG_BIN") ?? "", main,
                Environment.GetEnvironmentVariable("EVSARIA_DOCUMENTS_CONNECTION") ?? "",
                folder, Installed: false);
        }
        // Neither layout applies: the constructor marks the backup unavailable and StartupAsync
        // does nothing.
        return null;
    }

    /// <summary>
    /// Stays 1 for the instance built by dependency injection; the private constructor sets the
    /// dossier number.
    /// </summary>
    public int Number { get; } = 1;

    /// <summary>
    /// One permit: Launch takes it without waiting, BackupBehindLockAsync and RestoreImportedAsync
    /// wait for it, and Busy reads its count.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Serializes reading and rewriting the state file inside this instance; Save calls State while
    /// holding it, which works because C# locks are reentrant.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Reference time for the catch-up delay used by NextRun and Tick.
    /// </summary>
    private readonly DateTimeOffset startedAt = DateTimeOffset.Now;

    /// <summary>
    /// Dependency injection constructor for dossier 1; it publishes itself as Instance so static
    /// helpers and For can reach it.
    /// </summary>
    public BuiltinBackup(IServiceProvider services)
    {
        this.services = services;
        Instance = this;
        // Reads EVSARIA_BACKUP_CATCHUP_SECONDS as a whole number of seconds; "0" allows an
        // immediate catch-up, while "-5", "abc" or an absent variable give the default of 120.
        catchUp = TimeSpan.FromSeconds(Environment.GetEnvironmentVariable("EVSARIA_BACKUP_CATCHUP_SECONDS") is { } cu
            && int.TryParse(cu, out var duree) && duree >= 0 ? duree : 120);
        appMain = Environment.GetEnvironmentVariable("EVSARIA_CONNECTION") ?? "";
        if (Resolve() is { } target)
        {
            pgBin = target.PgBin;
            magasin = target.Magasin;
            documents = target.Documents;
            folder = target.Folder;
            installed = target.Installed;
            // An instance found without the installer is a test setup, which unlocks the simulated
            // failures further down.
            lab = !target.Installed;
            Available = true;
        }
        else
        {
            // Empty paths with Available false: every entry point checks Available before using
            // them.
            pgBin = magasin = documents = folder = "";
            Available = false;
        }
    }

    /// <summary>
    /// Builds a dossier instance from the main one: same tools and flags, databases renamed by
    /// OfDossier, and its own folder.
    /// </summary>
    private BuiltinBackup(BuiltinBackup master, int number)
    {
        services = master.services;
        Number = number;
        catchUp = master.catchUp;
        pgBin = master.pgBin;
        installed = master.installed;
        lab = master.lab;
        Available = master.Available;
        magasin = OfDossier(master.magasin, number);
        // An empty documents string stays empty so the dossier also has no documents database.
        documents = master.documents.Length > 0 ? OfDossier(master.documents, number) : "";
        appMain = OfDossier(master.appMain, number);
        // Dossier 7, for example, gets the subfolder "dossier-0007" under the main copies folder.
        folder = Path.Combine(master.folder, $"dossier-{number:0000}");
    }

    /// <summary>La chaîne de connexion de la base d'un dossier : même serveur, base nommée
    /// d'après son numéro ; la base des documents garde son suffixe _docs.</summary>
    public static string OfDossier(string connection, int number)
    {
        // An empty string or dossier 1 (or lower) is returned unchanged, so the main databases
        // keep their names.
        if (connection.Length == 0 || number <= 1) return connection;
        // Only the database name changes; host, port, user and password stay those of the given
        // connection.
        var builder = new NpgsqlConnectionStringBuilder(connection);
        var db = builder.Database ?? "";
        // A "_docs" suffix is cut off before DossierHub.DatabaseName maps the base name with the
        // number and added back after, so "x_docs" becomes DatabaseName("x", n) + "_docs".
        var docs = db.EndsWith("_docs", StringComparison.Ordinal);
        builder.Database = DossierHub.DatabaseName(docs ? db[..^5] : db, number) + (docs ? "_docs" : "");
        return builder.ConnectionString;
    }

    /// <summary>Réessaie deux fois, une seconde d'écart, sur un fichier verrouillé un instant.</summary>
    private static void Retry(Action action)
    {
        for (var t = 0; ; t++)
        {
            try { action(); return; }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && t < 2)
            { Thread.Sleep(1000); }
        }
    }

    /// <summary>Déplacement avec remplacement, tenté à nouveau sur un verrou passager.
    /// انتقال مع استبدال، يعاد إذا كان القفل عابرا.</summary>
    private static void Move(string from, string to) => Retry(() => File.Move(from, to, true));

    /// <summary>Suppression muette : un échec est ignoré.</summary>
    private static void Delete(string f)
    {
        // Even after the three attempts of Retry, a failure is swallowed, so callers cleaning up
        // leftovers never fail because of a locked file.
        try { Retry(() => { if (File.Exists(f)) File.Delete(f); }); }
        catch { }
    }

    /// <summary>
    /// The state file keeps both the settings (Reglages) and the status (Etat); a ".bak" copy and a
    /// ".tmp" file live next to it.
    /// </summary>
    private string StatePath => Path.Combine(folder, "sauvegarde-integree.json");

    public BuiltinState State()
    {
        // The main file is tried first, then the .bak copy; the first one that parses wins, and a
        // null result counts as unreadable so the .bak is tried.
        lock (stateLock)
        {
            foreach (var path in new[] { StatePath, StatePath + ".bak" })
            {
                try
                {
                    if (File.Exists(path))
                        return JsonSerializer.Deserialize<BuiltinState>(File.ReadAllText(path), Json)
                               ?? throw new JsonException("vide");
                }
                catch (Exception e)
                {
                    // A broken file is only logged to standard error; reading goes on with the
                    // next candidate and finally the defaults.
                    Console.Error.WriteLine("Sauvegardes : réglages illisibles (" + Path.GetFileName(path)
                        + ") : " + e.Message);
                }
            }
            // A dossier without its own state file inherits the main dossier's settings but starts
            // with a blank status.
            if (Number > 1 && Instance is { } master)
                return new BuiltinState(master.State().Reglages,
                    new BuiltinStatus(null, null, null, null, null, false, null, 0, null, null));
            // Hard-coded defaults with the time 21:00, used when no file is readable; nothing is
            // written until the first Save.
            return new BuiltinState(new BuiltinSettings(false, "21:00", 30, 30, null, 10, null),
                new BuiltinStatus(null, null, null, null, null, false, null, 0, null, null));
        }
    }

    /// <summary>
    /// Read-modify-write under the lock: change receives the current state and returns the next
    /// one, so callers only replace the fields they own.
    /// </summary>
    private void Save(Func<BuiltinState, BuiltinState> change)
    {
        lock (stateLock)
        {
            // State falls back to .bak or defaults, so a damaged main file is replaced by the
            // change applied to the best readable version.
            var next = change(State());
            Directory.CreateDirectory(folder);
            // The new content goes to a .tmp file flushed to disk first, so a crash leaves either
            // the old file or a complete new one.
            var tmp = StatePath + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(next, Json)));
                stream.Flush(true);
            }
            // Before replacing, the current file becomes the .bak copy, which State reads when the
            // main file cannot be parsed.
            if (File.Exists(StatePath))
            {
                try { File.Copy(StatePath, StatePath + ".bak", true); }
                catch { /* pas grave : la copie est une sécurité en plus */ }
            }
            // Move replaces the target, retrying on a passing lock.
            Move(tmp, StatePath);
        }
    }

    /// <summary>
    /// Appends one local-time line to journal.txt; every error is swallowed so logging never breaks
    /// a copy or restore.
    /// </summary>
    private void Journal(string line)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "journal.txt"),
                string.Concat(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture), line, Environment.NewLine));
        }
        catch { /* le journal ne doit jamais faire échouer la sauvegarde */ }
    }

    /// <summary>Où en est l'opération en cours s'il y en a une. / حالة العملية الحالية إن وجدت.</summary>
    public BackupJobView? Job => job;

    /// <summary>Une sauvegarde ou une restauration tourne. / نسخة أو استعادة جارية.</summary>
    public bool Busy => gate.CurrentCount == 0;

    /// <summary>La dernière copie automatique, sauf dans le futur (horloge du PC remontée). / آخر نسخة، ما لم تكن في المستقبل.</summary>
    private static DateTimeOffset? LastAuto(BuiltinStatus s)
        => s.DerniereAuto is { } a && a <= DateTimeOffset.Now.AddHours(1) ? s.DerniereAuto : null;

    /// <summary>
    /// Merges a partial request into the current settings: each null field keeps its current value,
    /// then the result is validated and saved.
    /// </summary>
    public BuiltinSettings Settings(BackupSettingsRequest request)
    {
        var current = State().Reglages;
        var time = (request.Heure ?? current.Heure).Trim();
        // Accepts only two-digit hours 00 to 23 and minutes 00 to 59 after trimming: "09:00"
        // passes, "9:00" and "24:00" fail with INVALID_TIME.
        if (!Regex.IsMatch(time, @"\A([01]\d|2[0-3]):[0-5]\d\z"))
            throw new RuleException("INVALID_TIME",
                "Heure de la sauvegarde : HH:MM (ex. 21:00). / ساعة النسخ الاحتياطي: HH:MM (مثال 21:00).", 422);
        // Counts outside 1 to 365 are refused; 0 would otherwise make pruning keep nothing.
        var keep = request.Garder ?? current.Garder;
        if (keep is < 1 or > 365)
            throw new RuleException("INVALID_KEEP",
                "Nombre de copies automatiques gardées : de 1 à 365. / عدد النسخ التلقائية المحفوظة: من 1 إلى 365.", 422);
        // A null CopierVers keeps the current folder; a blank string goes through
        // CheckDestination, which returns null and so clears the second folder.
        var second = request.CopierVers is null ? current.CopierVers : CheckDestination(request.CopierVers);
        var next = current with
        {
            Programmee = request.Programmee ?? current.Programmee,
            Heure = time,
            Garder = keep,
            CopierVers = second,
            Fermeture = request.Fermeture ?? current.Fermeture
        };
        // Save rereads the state under the lock, so only Reglages is replaced and the status
        // written meanwhile by a running copy is kept.
        Save(s => s with { Reglages = next });
        return next;
    }

    /// <summary>Le chemin est sous le dossier (sans tenir compte de la casse sous Windows).</summary>
    private static bool Under(string path, string root)
    {
        // An empty root matches nothing, which skips forbidden folders that resolve to an empty
        // string.
        if (string.IsNullOrEmpty(root)) return false;
        var item = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var dir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return item.StartsWith(dir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>Dossiers où il ne faut jamais copier : le système, le programme et le dossier
    /// des données de l'installation. / مجلدات ممنوع النسخ فيها: النظام والبرنامج وبيانات التثبيت.</summary>
    private IEnumerable<(string Path, string Why)> Forbidden()
    {
        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                                        Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.System })
        {
            // Special folders that do not exist on the current system come back as empty strings
            // and are skipped.
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(path)) yield return (path, "dossier du système");
        }
        if (Environment.GetEnvironmentVariable("WINDIR") is { Length: > 0 } windir)
            yield return (windir, "dossier de Windows");
        // On other systems the usual system trees are refused, and on Windows only the special
        // folders and WINDIR are.
        if (!OperatingSystem.IsWindows())
            foreach (var unix in new[] { "/etc", "/usr", "/bin", "/sbin", "/boot", "/proc", "/sys", "/dev", "/lib" })
                yield return (unix, "dossier du système");
        if (Environment.GetEnvironmentVariable("EVSARIA_INSTALL_ROOT") is { Length: > 0 } root)
            yield return (root, "dossier des données de Evsaria");
        // This instance's own copies folder, so the second copy can never land inside, or around,
        // the first one.
        yield return (folder, "dossier des sauvegardes");
        yield return (AppContext.BaseDirectory, "dossier du programme");
    }

    /// <summary>Dossier de copie choisi : ni réseau ni réservé, et bien accessible en écriture
    /// (un dossier lié est contrôlé aussi à sa cible).</summary>
    private string? CheckDestination(string raw)
    {
        var path = raw.Trim();
        if (path.Length == 0) return null;
        // Paths over 240 characters or holding control characters are refused before any file
        // system call.
        if (path.Length > 240 || path.Any(char.IsControl))
            throw new RuleException("INVALID_FOLDER", "Dossier de copie invalide. / مجلد النسخ غير صالح.", 422);
        // UNC paths (\\server), "//" paths and anything with "://" are refused as network
        // locations.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal)
            || path.Contains("://", StringComparison.Ordinal))
            throw new RuleException("INVALID_FOLDER",
                "Choisissez un dossier de ce PC (disque interne ou clé USB), pas un partage réseau. / اختر مجلدا في هذا الحاسوب (قرص داخلي أو مفتاح USB)، وليس مجلدا مشتركا في الشبكة.", 422);
        // Relative paths are refused, including the drive-relative Windows form "E:Sauvegardes",
        // which IsPathFullyQualified reports as not fully qualified.
        if (!Path.IsPathFullyQualified(path))
            throw new RuleException("INVALID_FOLDER",
                OperatingSystem.IsWindows()
                    ? "Indiquez le chemin complet, par exemple E:\\Sauvegardes Evsaria. / أدخل المسار الكامل، مثلا E:\\Sauvegardes Evsaria."
                    : "Indiquez le chemin complet du dossier. / أدخل المسار الكامل للمجلد.", 422);
        var full = Path.GetFullPath(path);
        var resolved = full;
        try
        {
            var dir = new DirectoryInfo(full);
            // ResolveLinkTarget(true) follows a link to its final target and returns null for an
            // ordinary folder, so resolved differs from full only for a link.
            if (dir.Exists && dir.ResolveLinkTarget(true) is { } target)
                resolved = Path.GetFullPath(target.FullName);
        }
        catch (IOException) { /* lien cassé : le contrôle suivant tranche */ }
        // Both the typed path and the link target are checked, so a link placed elsewhere cannot
        // point into a refused folder.
        foreach (var where in new[] { full, resolved })
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // On Windows the drive type of each root is read; a mapped network drive is
                    // refused.
                    if (new DriveInfo(Path.GetPathRoot(where)!).DriveType == DriveType.Network)
                        throw new RuleException("INVALID_FOLDER",
                            "Choisissez un dossier de ce PC, pas un lecteur réseau. / اختر مجلدا في هذا الحاسوب، وليس قرص شبكة.", 422);
                }
                catch (ArgumentException)
                {
                    throw new RuleException("INVALID_FOLDER", "Lecteur introuvable. / القرص غير موجود.", 422);
                }
            }
            foreach (var (forbidden, why) in Forbidden())
            {
                // Refused when the destination lies under a forbidden folder, or, for the copies
                // folder only, when the copies folder lies under the destination, such as choosing
                // its parent.
                if (!Under(where, forbidden) && !(why == "dossier des sauvegardes" && Under(forbidden, where))) continue;
                throw new RuleException("INVALID_FOLDER",
                    $"Ce dossier n'est pas permis ({why}{(where != full ? ", par un lien" : "")}) : choisissez un dossier sur un autre disque ou une clé USB. / هذا المجلد غير مسموح ({why}{(where != full ? ", par un lien" : "")}): اختر مجلدا في قرص آخر أو في مفتاح USB.", 422);
            }
        }
        // Creates the folder if needed and writes and deletes a small probe file, so a read-only
        // or full medium is caught when the setting is saved, not at the next copy.
        try
        {
            Directory.CreateDirectory(full);
            var probe = Path.Combine(full, ".essai-evsaria");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new RuleException("INVALID_FOLDER",
                "Impossible d'écrire dans ce dossier : " + e.Message + " / تعذرت الكتابة في هذا المجلد: " + e.Message, 422);
        }
        return full;
    }

    /// <summary>Le type d'une copie (nom du fichier), le même pour la liste ; un libellé est aussi un type. / نوع النسخة: نفسه في القائمة؛ والتسمية نوع أيضا.</summary>
    public static string TypeOf(string label) => label switch
    {
        "auto" => "auto",
        "fermeture" => "fermeture",
        "manuelle" => "manuel",
        "avant-restauration" => "avant-restauration",
        "avant-reinitialisation" => "avant-reinitialisation",
        "avant-production" => "avant-production",
        "avant-exemples" => "avant-exemples",
        "changement-pc" => "changement-pc",
        _ => "avant-mise-a-jour",
    };

    /// <summary>
    /// Rebuilds the list from the folder on every call: dumps whose names match the Name pattern
    /// are grouped by label and stamp, and other files are ignored.
    /// </summary>
    public IReadOnlyList<Copy> Copies()
    {
        // No folder yet means no copies rather than an error.
        if (!Directory.Exists(folder)) return [];
        var byId = new Dictionary<string, (string Label, string Stamp, List<string> Files, long Bytes)>();
        foreach (var file in Directory.GetFiles(folder, "*.dump"))
        {
            var match = Name.Match(Path.GetFileName(file));
            if (!match.Success) continue;
            var id = match.Groups["label"].Value + "-" + match.Groups["stamp"].Value;
            if (!byId.TryGetValue(id, out var info))
                info = (match.Groups["label"].Value, match.Groups["stamp"].Value, [], 0);
            info.Files.Add(match.Groups["db"].Value);
            info.Bytes += new FileInfo(file).Length;
            // The tuple is a value, so the updated byte count must be stored back; the file list
            // is shared by reference.
            byId[id] = info;
        }
        var copies = new List<Copy>();
        foreach (var (id, info) in byId)
        {
            // The stamp is read as local time; a stamp that matches the pattern but is not a real
            // date, such as month 13, gets MinValue and sorts last.
            var at = DateTime.TryParseExact(info.Stamp, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var parsed)
                ? new DateTimeOffset(parsed)
                : DateTimeOffset.MinValue;
            var verified = false;
            string? version = null;
            try
            {
                // The sidecar supplies the verified flag and version; without it, or when it
                // cannot be read, the copy shows as unverified with no version.
                var sidecar = Path.Combine(folder, id + ".json");
                if (File.Exists(sidecar))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(sidecar));
                    verified = doc.RootElement.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True;
                    if (doc.RootElement.TryGetProperty("version", out var ver)) version = ver.GetString();
                }
            }
            catch { /* informatif : une copie sans version reste une copie */ }
            // Complete means the magasin dump is present and either the documents dump is present
            // or no documents database is configured; Restore accepts only complete copies.
            copies.Add(new Copy(id, info.Label, at, TypeOf(info.Label), info.Bytes, verified,
                info.Files.Contains("magasin") && (info.Files.Contains("documents") || documents.Length == 0), version));
        }
        // Newest first; two copies from the same second are ordered by id, so Prune's Skip keeps
        // the newest ones.
        return copies.OrderByDescending(c => c.At).ThenByDescending(c => c.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// With a tool folder, the full path is built and ".exe" added on Windows; without one, the
    /// bare name is resolved by the system.
    /// </summary>
    private string Tool(string name) => pgBin.Length == 0
        ? name
        : Path.Combine(pgBin, OperatingSystem.IsWindows() ? name + ".exe" : name);

    /// <summary>Lance un outil, arrêté au-delà du délai ; rend le code de sortie, la sortie
    /// et les erreurs.</summary>
    private static async Task<(int Code, string Out, string Err)> RunAsync(
        string file, IEnumerable<string> args, string? password, CancellationToken ct,
        IDictionary<string, string>? env = null)
    {
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8, StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        // Message locale C and UTF-8 client encoding keep tool output readable by the UTF-8
        // readers set above.
        start.Environment["LC_MESSAGES"] = "C";
        start.Environment["PGCLIENTENCODING"] = "UTF8";
        // The password travels in PGPASSWORD, not on the command line.
        if (!string.IsNullOrEmpty(password)) start.Environment["PGPASSWORD"] = password!;
        if (env is not null) foreach (var (key, value) in env) start.Environment[key] = value;
        // The deadline token is linked to the caller's token, so either one stops the tool.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Deadline);
        using var proc = Process.Start(start) ?? throw new InvalidOperationException(file + " introuvable.");
        // Both streams are read before waiting for exit; waiting first could block once the child
        // fills an output pipe.
        var output = proc.StandardOutput.ReadToEndAsync();
        var errors = proc.StandardError.ReadToEndAsync();
        try { await proc.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed, then the cancellation is reported as an exceeded
            // deadline of two hours, whichever token fired.
            try { proc.Kill(entireProcessTree: true); } catch { }
            throw new InvalidOperationException(
                $"{Path.GetFileNameWithoutExtension(file)} arrêté : délai de {Deadline.TotalHours:0} h dépassé.");
        }
        var code = proc.ExitCode;
        // The reads finish once the process has closed its pipes.
        var (o, e) = (await output, await errors);
        return (code, o, e);
    }

    /// <summary>Les paramètres de connexion au format des outils PostgreSQL.
    /// إعدادات الاتصال بصيغة أدوات PostgreSQL.</summary>
    private static IEnumerable<string> ConnArgs(NpgsqlConnectionStringBuilder b) =>
        ["-h", b.Host ?? "127.0.0.1", "-p", b.Port.ToString(CultureInfo.InvariantCulture),
         "-U", b.Username ?? "postgres", "-w"];

    /// <summary>Les bases d'une copie, le même ordre à la sauvegarde et à la restauration.</summary>
    private IEnumerable<(string Kind, NpgsqlConnectionStringBuilder CS)> Databases()
    {
        yield return ("magasin", new NpgsqlConnectionStringBuilder(magasin));
        if (documents.Length > 0) yield return ("documents", new NpgsqlConnectionStringBuilder(documents));
    }

    /// <summary>
    /// Espace libre sur le disque des copies, en octets ; null si on ne peut pas le savoir.
    /// EVSARIA_BACKUP_FAKE_FREE_BYTES simule un disque plein dans les essais.
    /// المساحة الحرة على قرص النسخ بالبايت؛ فارغ إذا تعذر معرفتها. EVSARIA_BACKUP_FAKE_FREE_BYTES يحاكي قرصا ممتلئا في الاختبارات.
    /// </summary>
    private static long? FreeBytes(string dir)
    {
        if (long.TryParse(Environment.GetEnvironmentVariable("EVSARIA_BACKUP_FAKE_FREE_BYTES"), out var fake))
            return fake;
        try
        {
            // The folder is created first so the drive can be found; any failure returns null,
            // which callers treat as unknown and do not block on.
            Directory.CreateDirectory(dir);
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace;
        }
        catch { return null; }
    }

    /// <summary>
    /// Taille attendue d'une copie, en octets : celle de la dernière copie faite, sinon la
    /// taille actuelle des bases. 0 si on ne peut pas joindre les bases.
    /// </summary>
    private async Task<long> ExpectedBytesAsync()
    {
        var last = State().Etat.DerniereTaille;
        if (last > 0) return last;
        var total = 0L;
        try
        {
            foreach (var (_, cs) in Databases())
            {
                // A fresh connection without pooling and with a ten-second timeout, so an
                // unreachable server does not hold the caller long.
                var builder = new NpgsqlConnectionStringBuilder(cs.ConnectionString)
                { Pooling = false, Timeout = 10 };
                await using var conn = new NpgsqlConnection(builder.ConnectionString);
                await conn.OpenAsync();
                await using var command = new NpgsqlCommand(
                    "SELECT pg_database_size(current_database())", conn);
                // pg_database_size returns bytes for the current database; the sizes of magasin
                // and documents are added.
                total += (long)(await command.ExecuteScalarAsync())!;
            }
        }
        catch { /* inconnu : on ne bloque pas à l'aveugle */ }
        return total;
    }

    /// <summary>La partie française, ou arabe, d'un message bilingue.</summary>
    private static string Fr(string m) => Bilingue.Fr(m);
    private static string Ar(string m) => Bilingue.Ar(m);

    /// <summary>
    /// Ce qu'il manque d'espace pour une nouvelle copie, en mots clairs ; null si tout va.
    /// Résultat gardé vingt secondes : les écrans le réclament à chaque affichage.
    /// </summary>
    public string? LowDisk()
    {
        // Within twenty seconds of the last check the cached answer, including null, is returned
        // without touching the databases.
        if (DateTime.UtcNow - lowDiskAt < TimeSpan.FromSeconds(20)) return lowDiskCache;
        lowDiskAt = DateTime.UtcNow;
        // Blocks the calling thread on the async check.
        return lowDiskCache = LowDiskAsync().GetAwaiter().GetResult();
    }

    private async Task<string?> LowDiskAsync()
    {
        var expected = await ExpectedBytesAsync();
        // Par sécurité on demande le double de la dernière copie.
        var needed = 2 * expected;
        // An unknown expected size (0) means no check at all.
        if (needed <= 0) return null;
        var free = FreeBytes(folder);
        // When free space cannot be read the copy is not refused; BackupCoreAsync turns this into
        // a warning instead.
        if (free is null) return null;
        return free < needed
            ? $"Espace disque insuffisant pour une nouvelle copie : {free.Value / 1048576.0:0.#} Mo libres, il faut au moins {needed / 1048576.0:0.#} Mo (deux fois la dernière copie). Libérez de la place ou changez de disque. / مساحة القرص غير كافية لنسخة جديدة: {free.Value / 1048576.0:0.#} ميغا متاحة، يلزم {needed / 1048576.0:0.#} ميغا على الأقل (ضعف آخر نسخة). حرّر مساحة أو غيّر القرص."
            : null;
    }

    /// <summary>
    /// Copie les bases, relit chaque fichier, écrit la fiche de la copie, range les anciennes
    /// copies et recopie celle-ci dans le second dossier. En cas d'échec, les fichiers de la
    /// copie sont retirés.
    /// </summary>
    private async Task<(Copy Copy, string[] Files)> BackupCoreAsync(string label, CancellationToken ct, string? protect = null)
    {
        lowDiskAt = DateTime.MinValue; // ce qui suit recompte l'espace : on ne rejoue pas un résultat ancien
        var shortage = await LowDiskAsync();
        // Status 409 with the same readable shortage message that LowDisk gives.
        if (shortage is not null) throw new RuleException("BACKUP_LOW_DISK", shortage, 409);
        // An unknown free space is not an error, but the warning is kept in the status and
        // journal.
        var warn = FreeBytes(folder) is null
            ? "Espace libre du disque inconnu : la copie est tentée. / المساحة الحرة في القرص غير معروفة: تتم محاولة النسخ."
            : null;
        Directory.CreateDirectory(folder);
        var now = DateTimeOffset.Now;
        var stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // File names resolve only to the second, so when a magasin dump with this label and stamp
        // exists the copy waits for the next second to keep ids unique.
        while (File.Exists(Path.Combine(folder, $"{label}-{stamp}-magasin.dump")))
        {
            await Task.Delay(1000, ct);
            now = DateTimeOffset.Now;
            stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }
        var id = $"{label}-{stamp}";
        var bytes = 0L;
        var written = new List<string>();
        try
        {
            foreach (var (kind, cs) in Databases())
            {
                // Files are named label-yyyyMMdd-HHmmss-kind.dump, the shape that the Name pattern
                // reads back in Copies.
                var file = Path.Combine(folder, $"{id}-{kind}.dump");
                var tmp = file + ".tmp";
                // Custom format (-Fc) written to a .tmp file; --lock-wait-timeout=120000 makes
                // pg_dump give up after two minutes waiting for a table lock instead of waiting
                // without end.
                var run = await RunAsync(Tool("pg_dump"),
                    [.. ConnArgs(cs), "--lock-wait-timeout=120000", "-Fc", "-f", tmp, cs.Database ?? ""],
                    cs.Password, ct);
                // A non-zero exit code, a missing file or an empty file all count as failure.
                if (run.Code != 0 || !File.Exists(tmp) || new FileInfo(tmp).Length == 0)
                    throw new InvalidOperationException("Copie de la base " + kind + " impossible : " + run.Err.Trim());
                // Relecture : la copie existe vraiment, pas seulement son en-tête.
                var inspect = await RunAsync(Tool("pg_restore"), ["--list", tmp], null, ct);
                // The table of contents must list at least one TABLE entry; a readable archive
                // without tables fails too.
                if (inspect.Code != 0 || !inspect.Out.Contains("TABLE", StringComparison.Ordinal))
                    throw new InvalidOperationException("Copie de la base " + kind + " illisible à la relecture : " + inspect.Err.Trim());
                // The .tmp file is flushed to disk before renaming, so the final name only appears
                // for data that reached the disk.
                using (var stream = new FileStream(tmp, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    stream.Flush(true);
                // Only after the read-back does the file get its final name, so Copies never lists
                // a dump that was not read back.
                Move(tmp, file);
                written.Add(file);
                bytes += new FileInfo(file).Length;
            }
            // The sidecar is written last, through a .tmp file and a move, and marks the copy as
            // verified with the running version.
            var sidecarPath = Path.Combine(folder, id + ".json");
            await File.WriteAllTextAsync(sidecarPath + ".tmp", JsonSerializer.Serialize(
                new { id, at = now, type = TypeOf(label), bytes, verified = true,
                       version = Evsaria.Server.Updater.CurrentVersion }, Json));
            Move(sidecarPath + ".tmp", sidecarPath);
            written.Add(sidecarPath);
        }
        catch
        {
            // Every file of this id is removed, including .tmp files and dumps already finished
            // for other databases, so no partial copy remains in the list; then the error goes on.
            foreach (var leftover in Directory.GetFiles(folder, id + "-*")
                                              .Concat(Directory.GetFiles(folder, id + ".json*")))
                Delete(leftover);
            throw;
        }
        var copy = new Copy(id, label, now, TypeOf(label), bytes, true, true, Evsaria.Server.Updater.CurrentVersion);
        // Pruning runs only after a fully successful copy, so a failing copy never removes older
        // good ones.
        Prune(protect);
        // A second-folder failure only adds a warning; the copy in the main folder stands.
        var secondWarn = await SecondCopyAsync(copy, ct);
        warn = Join(warn, secondWarn);
        // « Automatique » note le jour de sa réussite ; une autre copie ou un échec ne touche
        // pas ce jour, pour que le rattrapage ne se refasse pas toute la journée.
        Save(s => s with
        {
            Etat = s.Etat with
            {
                DerniereReussite = now,
                DerniereTaille = bytes,
                Avertissement = warn,
                DerniereErreur = null,
                DerniereErreurAt = null,
                DerniereAuto = label == "auto" ? now : s.Etat.DerniereAuto,
                DerniereAutoEchouee = label != "auto" && s.Etat.DerniereAutoEchouee,
            }
        });
        // Bytes are shown in Mo of 1,048,576 bytes with one decimal.
        Journal($"Copie réussie : {id} ({bytes / 1048576.0:0.0} Mo, relue){(warn is null ? "" : " — " + warn)}");
        // Le registre des dossiers se copie à son tour, dans un fichier à part par copie.
        if (Number == 1) await RegistryCopyAsync(id, ct);
        // The dumps and the sidecar, as written; BackupBehindLockAsync hands them to its caller.
        return (copy, [.. written]);
    }

    /// <summary>
    /// Le registre des dossiers (la base principale suivie de _registre) dans un fichier de
    /// plus par copie ; les trente plus récents sont gardés. Facultatif : une base absente ou
    /// une copie impossible ne bloque pas la copie des dossiers.
    /// </summary>
    private async Task RegistryCopyAsync(string id, CancellationToken ct)
    {
        try
        {
            var cs = new NpgsqlConnectionStringBuilder(magasin);
            cs.Database += "_registre";
            // No registry database on the server means nothing to do.
            if (!await ExistsAsync(cs, cs.Database!, ct)) return;
            var dir = Path.Combine(folder, "registre");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, id + "-registre.dump");
            var run = await RunAsync(Tool("pg_dump"),
                [.. ConnArgs(cs), "-Fc", "-f", file + ".tmp", cs.Database!],
                cs.Password, ct);
            // On a tool failure the .tmp file is removed and a warning journaled; the dossier copy
            // already succeeded.
            if (run.Code != 0) { Delete(file + ".tmp"); Journal("AVERTISSEMENT : copie du registre des dossiers impossible : " + run.Err.Trim()); return; }
            Move(file + ".tmp", file);
            // Keeps the thirty most recently written registry dumps and deletes the rest.
            foreach (var old in Directory.GetFiles(dir, "*-registre.dump")
                                .OrderByDescending(f => File.GetLastWriteTimeUtc(f)).Skip(30))
                Delete(old);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Journal("AVERTISSEMENT : copie du registre des dossiers impossible : " + e.Message);
        }
    }

    /// <summary>Deux messages sur une même copie. / رسالتان على نسخة واحدة.</summary>
    private static string? Join(string? a, string? b) => a is null ? b : b is null ? a : a + " " + b;

    /// <summary>
    /// Combien garder de CETTE sorte de copie. Une copie « fermeture » est une sécurité
    /// de secours : sept suffisent, pour ne pas manger le disque. Les autres sortes (à la
    /// main, avant mise à jour, avant restauration) gardent les réglages comme avant.
    /// كم نحتفظ بهذا النوع من النسخ. نسخة «الإغلاق» حماية احتياطية: سبع تكفي، لئلا تأكل القرص.
    /// </summary>
    private static int KeepFor(BuiltinSettings st, string type) => Math.Max(1, type switch
    {
        "auto" => st.Garder,
        "fermeture" => Math.Min(st.Garder, 7),
        "manuel" => st.GarderManuelles,
        _ => st.GarderAvant, // avant-…
    });

    /// <summary>
    /// Groups the current copies by type, keeps the newest KeepFor of each type and deletes dumps
    /// and sidecar of the rest, except the protected id.
    /// </summary>
    private void Prune(string? protect = null)
    {
        var next = State().Reglages;
        foreach (var group in Copies().GroupBy(c => c.Type))
        {
            var keep = KeepFor(next, group.Key);
            // Copies comes sorted newest first, so Skip(keep) leaves exactly the older ones;
            // incomplete copies count toward the limit like any other.
            foreach (var c in group.Skip(keep).Where(c => c.Id != protect))
            {
                foreach (var stale in Directory.GetFiles(folder, c.Id + "-*.dump")
                                               .Append(Path.Combine(folder, c.Id + ".json")))
                    Delete(stale);
                Journal($"Ancienne copie retirée : {c.Id} (les {keep} copies « {KindOf(c.Label)} » les plus récentes sont gardées).");
            }
        }
    }

    /// <summary>
    /// Copie de cette copie et de sa fiche dans le second dossier, si son disque a la place :
    /// la copie elle-même est déjà relue et reste inchangée.
    /// نسخة هذه النسخة في المجلد الثاني، مع متابعة المساحة: النسخة نفسها تبقى كما هي.
    /// </summary>
    private async Task<string?> SecondCopyAsync(Copy copy, CancellationToken ct)
    {
        // Reread from the state, so a second folder set while the copy was running is used.
        var dest = State().Reglages.CopierVers;
        if (string.IsNullOrEmpty(dest)) return null;
        // Dossiers above 1 use a dossier-NNNN subfolder of the second folder, as in the main
        // folder.
        if (Number > 1) dest = Path.Combine(dest, $"dossier-{Number:0000}");
        try
        {
            Directory.CreateDirectory(dest);
            var free = FreeBytes(dest);
            // Only the size of this copy's dumps is compared with the free space; an unknown free
            // space lets the copy go ahead.
            if (free is { } f && f < copy.Bytes)
                return $"Copie vers « {dest} » non faite : espace insuffisant sur ce disque ({f / 1048576.0:0.#} Mo libres). La sauvegarde elle-même est faite.";
            var sources = Directory.GetFiles(folder, copy.Id + "-*.dump")
                                   .Append(Path.Combine(folder, copy.Id + ".json"));
            // Each file is written under .tmp and then renamed, so an interrupted mirror leaves no
            // complete-looking dump.
            foreach (var src in sources)
            {
                var target = Path.Combine(dest, Path.GetFileName(src));
                var tmp = target + ".tmp";
                await using (var input = File.OpenRead(src))
                await using (var copyout = File.Create(tmp))
                    await input.CopyToAsync(copyout, ct);
                Move(tmp, target);
            }
            // Le second dossier garde des copies : les plus récentes, avec les mêmes réglages.
            var keepGlobal = State().Reglages;
            // Copies in the second folder are recognised by their magasin dump only, then grouped
            // by type with the same limits as the main folder.
            foreach (var group in Directory.GetFiles(dest, "*-magasin.dump")
                .Select(f => Name.Match(Path.GetFileName(f)))
                .Where(m => m.Success)
                .Select(m => (Id: m.Groups["label"].Value + "-" + m.Groups["stamp"].Value,
                              Type: TypeOf(m.Groups["label"].Value), Stamp: m.Groups["stamp"].Value))
                .GroupBy(x => x.Type))
            {
                var keep = KeepFor(keepGlobal, group.Key);
                // Stamps are fixed-width yyyyMMdd-HHmmss text, so ordinal ordering is
                // chronological.
                foreach (var drop in group.OrderByDescending(x => x.Stamp, StringComparer.Ordinal)
                                          .ThenByDescending(x => x.Id, StringComparer.Ordinal).Skip(keep))
                    foreach (var stale in Directory.GetFiles(dest, drop.Id + "-*.dump")
                                                  .Append(Path.Combine(dest, drop.Id + ".json")))
                        Delete(stale);
            }
            return null;
        }
        catch (Exception e)
        {
            var warn = $"Copie vers « {dest} » impossible ({e.Message}) : la sauvegarde elle-même est faite. / تعذر النسخ إلى « {dest} » ({e.Message}): النسخة الاحتياطية نفسها تمت.";
            Journal("AVERTISSEMENT : " + warn);
            return warn;
        }
    }

    /// <summary>
    /// Le résultat d'une copie, réussie ou non, est rapporté au commerce ; un rapport
    /// impossible ne défait pas la copie.
    /// </summary>
    private async Task ReportAsync(Copy? copy, string kind, string? error)
    {
        try
        {
            using var scope = services.CreateScope();
            var commerce = scope.ServiceProvider.GetRequiredService<Commerce>();
            // Fixed identifiers from LabIds with the Manager role serve as the actor for these
            // reports.
            var actor = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Manager, null);
            await commerce.ReportBackupAsync(actor, Guid.NewGuid(), new ReportBackupRun(
                    Guid.NewGuid(), copy?.At ?? DateTimeOffset.UtcNow,
                    error is null ? "OK" : "ERREUR", kind,
                    copy?.Bytes ?? 0, 0, 0, folder,
                    (error ?? "").Substring(0, Math.Min((error ?? "").Length, 900)), false),
                CancellationToken.None);
        }
        catch { /* rapport indisponible : la copie elle-même reste faite */ }
    }

    /// <summary>
    /// Records an action for the given scope, making up to three attempts with a 500 ms pause after
    /// each failure; after the third the action is dropped and only logged.
    /// </summary>
    public async Task AuditAsync(Scope scope, string action, string detail)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var scoped = services.CreateScope();
                var commerce = scoped.ServiceProvider.GetRequiredService<Commerce>();
                await commerce.RecordBackupActionAsync(scope, Guid.NewGuid(),
                    new BackupAction(action, detail[..Math.Min(detail.Length, 900)]), CancellationToken.None);
                return;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Audit sauvegarde (" + action + ") : " + e.Message);
                await Task.Delay(500);
            }
        }
    }

    /// <summary>Le libellé lisible d'une copie. / تسمية مفهومة للنسخة.</summary>
    private static string KindOf(string label) => label switch
    {
        "auto" => "Automatique",
        "fermeture" => "À la fermeture",
        "avant-restauration" => "Avant restauration",
        "manuelle" => "Manuelle",
        "avant-reinitialisation" => "Avant réinitialisation",
        "avant-production" => "Avant mise en production",
        "avant-exemples" => "Avant données d’exemple",
        "changement-pc" => "Changement de PC",
        _ => "Avant mise à jour",
    };

    /// <summary>Lance une opération de sauvegarde en tâche de fond, une seule à la fois.</summary>
    private BackupJobView Launch(string kind, Func<CancellationToken, Task> work)
    {
        if (!Available)
            throw new RuleException("BACKUP_TOOL_MISSING",
                "Sauvegarde intégrée indisponible sur ce serveur. / النسخ الاحتياطي المدمج غير متاح على هذا الخادم.", 409);
        // Wait(0) fails at once when another operation holds the permit, giving BACKUP_BUSY with
        // status 409 instead of queuing.
        if (!gate.Wait(0))
            throw new RuleException("BACKUP_BUSY",
                "Une opération de sauvegarde est déjà en cours : attendez qu'elle se termine. / توجد عملية نسخ احتياطي جارية: انتظر حتى تنتهي.", 409);
        var started = new BackupJobView(kind, DateTimeOffset.UtcNow, null, null, true);
        job = started;
        // Cleared so a previous error is not shown as the result of this operation.
        LastMessage = null;
        _ = Task.Run(async () =>
        {
            var code = 0;
            DossierContext.Set(Number);
            try
            {
                // The work gets its own token of two hours and ten minutes, longer than one tool
                // deadline and not tied to application shutdown.
                using var cts = new CancellationTokenSource(Deadline + TimeSpan.FromMinutes(10));
                await work(cts.Token);
            }
            catch (Exception e)
            {
                // Exit code 1 and the exception message mark a failed job; callers read them
                // through Job and LastMessage.
                code = 1;
                LastMessage = e.Message;
            }
            finally
            {
                // The finished view is published before the permit is released, so when Busy turns
                // false the final state is already visible.
                job = started with { Running = false, FinishedAt = DateTimeOffset.UtcNow, ExitCode = code };
                gate.Release();
            }
        });
        return started;
    }

    /// <summary>Le message de la dernière opération lancée, s'il y a eu une erreur.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>
    /// On success the copy is reported; on failure the status, journal and report record the error,
    /// then it is thrown again so Launch stores it.
    /// </summary>
    private async Task RunBackupAsync(string label, CancellationToken ct)
    {
        try
        {
            var (copy, _) = await BackupCoreAsync(label, ct);
            await ReportAsync(copy, KindOf(label), null);
        }
        catch (Exception e)
        {
            // A RuleException already carries a readable bilingual message; other errors are
            // wrapped in one.
            var msg = e is RuleException rule
                ? rule.Message
                : "Sauvegarde non aboutie : " + e.Message + " / لم يكتمل النسخ الاحتياطي: " + e.Message;
            // An "auto" failure sets DerniereAutoEchouee; other failures leave that flag as it
            // was.
            Save(s => s with
            {
                Etat = s.Etat with
                {
                    DerniereErreur = msg,
                    DerniereErreurAt = DateTimeOffset.Now,
                    DerniereAutoEchouee = label == "auto" || s.Etat.DerniereAutoEchouee,
                }
            });
            Journal("ÉCHEC : " + msg);
            await ReportAsync(null, KindOf(label), msg);
            throw new InvalidOperationException(msg);
        }
    }

    /// <summary>
    /// The low-disk check uses the cached LowDisk answer, then Launch; BackupCoreAsync measures
    /// again before dumping.
    /// </summary>
    public BackupJobView BackupNow(Scope scope)
    {
        if (LowDisk() is { } shortage) throw new RuleException("BACKUP_LOW_DISK", shortage, 409);
        var started = Launch("Sauvegarde", ct => RunBackupAsync("manuelle", ct));
        // The audit is started without waiting and only after the launch succeeded, so a busy
        // refusal is not audited.
        _ = AuditAsync(scope, "manual", "Sauvegarder maintenant");
        return started;
    }

    /// <summary>
    /// Copie à la fermeture de l'application, sauf si une copie a réussi ou a été tentée
    /// il y a moins d'une demi-heure. Rend si elle est lancée, et sinon pourquoi.
    /// </summary>
    public (bool, string) CloseCopy()
    {
        if (!Available) return (false, "indisponible");
        if (Restoring) return (false, "restauration");
        var state = State();
        if (!state.Reglages.CopieFermeture) return (false, "desactivee");
        var now = DateTimeOffset.Now;
        // Recent means within CloseCopyInterval and at most five minutes in the future: a success
        // 20 minutes ago gives "recente", one 40 minutes ago does not, and one two hours ahead
        // does not.
        bool Recent(DateTimeOffset? at) => at is { } a && a <= now.AddMinutes(5) && now - a < CloseCopyInterval;
        // A recent attempt counts too, so closing the application several times in a row starts
        // only one copy.
        if (Recent(state.Etat.DerniereReussite) || Recent(state.Etat.DernierEssaiFermeture)) return (false, "recente");
        if (Busy) return (false, "occupee");
        if (LowDisk() is { } shortage)
        {
            Journal("Copie à la fermeture non faite : " + shortage);
            return (false, "disque");
        }
        // A RuleException here means another operation took the permit between the Busy check and
        // Launch.
        try { Launch("Copie à la fermeture", ct => RunBackupAsync("fermeture", ct)); }
        catch (RuleException) { return (false, "occupee"); }
        // The attempt time is saved only once the copy is actually launched.
        Save(s => s with { Etat = s.Etat with { DernierEssaiFermeture = now } });
        Journal("Copie à la fermeture de l'application demandée.");
        return (true, "lancee");
    }

    /// <summary>
    /// Tells a full-disk refusal apart from other RuleExceptions.
    /// </summary>
    public static bool IsLowDisk(Exception e) => e is RuleException { Code: "BACKUP_LOW_DISK" };

    /// <summary>
    /// Logs that a copy went by the direct pg_dump path instead of this class, to standard error
    /// and to the main journal.
    /// </summary>
    public static void LogFallback(string label, Exception e)
    {
        var message = $"Copie « {label} » par la sauvegarde intégrée impossible ({e.Message}) : copie faite comme en 1.10.19 (pg_dump direct). / تعذرت النسخة « {label} » بالنسخ الاحتياطي المدمج ({e.Message}): تمت النسخة كما في 1.10.19 (pg_dump مباشرة).";
        Console.Error.WriteLine("Sauvegardes : " + message);
        Instance?.Journal("REPLI : " + message);
    }

    /// <summary>Une copie faite sous le verrou, en attendant la fin d'une autre opération ;
    /// rend les fichiers écrits.</summary>
    public async Task<string[]> BackupBehindLockAsync(string label, CancellationToken ct)
    {
        if (!Available) throw new InvalidOperationException("Sauvegarde intégrée indisponible.");
        DossierContext.Set(Number);
        // Test-only failure, raised before the semaphore is taken so nothing needs releasing.
        if (lab && Environment.GetEnvironmentVariable("EVSARIA_BACKUP_TEST_BREAK") == "1")
            throw new InvalidOperationException("panne simulée de la sauvegarde intégrée (essai)");
        await gate.WaitAsync(ct);
        try
        {
            Journal("Copie « " + label + " » demandée.");
            var (copy, files) = await BackupCoreAsync(label, ct);
            await ReportAsync(copy, KindOf(label), null);
            return files;
        }
        catch (Exception e)
        {
            var message = e.Message;
            Journal("ÉCHEC : " + message);
            await ReportAsync(null, KindOf(label), message);
            // Incidents are recorded for unexpected errors and for a full disk; other rule
            // refusals are only journaled and reported.
            if (e is not RuleException || IsLowDisk(e))
                Incidents.Record("sauvegarde", e is RuleException rule ? rule.Code : e.GetType().Name,
                    "copie " + KindOf(label) + (Number > 1 ? " (dossier)" : ""), message,
                    e is RuleException ? null : e.ToString());
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Takes up to four runs of digits: "3.2.1-beta4" gives [3, 2, 1, 4]; a run too large for an
    /// int counts as 0.
    /// </summary>
    private static int[] Ver(string? v) => Regex.Matches(v ?? "", @"\d+")
        .Select(m => int.TryParse(m.Value, out var n) ? n : 0)
        .Take(4)
        .ToArray();

    /// <summary>
    /// Compares part by part as numbers, with missing parts counted as 0: "3.10" is newer than
    /// "3.9", and "3.2" equals "3.2.0".
    /// </summary>
    private static int CompareVersion(string a, string b)
    {
        var left = Ver(a);
        var right = Ver(b);
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var order = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
            if (order != 0) return order;
        }
        return 0;
    }

    /// <summary>La version qui a fait la copie : sa fiche, sinon le libellé d'une copie avant mise à jour.</summary>
    private static string? VersionOf(Copy c)
    {
        const string prefix = "avant-mise-a-jour-";
        if (c.Version is not null) return c.Version;
        return c.Label.StartsWith(prefix, StringComparison.Ordinal) ? c.Label[prefix.Length..] : null;
    }

    /// <summary>
    /// Written during a restore and read by StartupFolderAsync after a restart.
    /// </summary>
    private string MarkerPath => Path.Combine(folder, "restauration-en-cours.json");

    /// <summary>
    /// Checks the copy, its files, its version and the disk before any change, audits the request,
    /// then starts the restore as a background job.
    /// </summary>
    public BackupJobView Restore(Scope scope, string copyId)
    {
        var copy = Copies().FirstOrDefault(c => c.Id == copyId && c.Complete)
            ?? throw new RuleException("UNKNOWN_COPY",
                "Cette copie n'existe pas ou n'est pas complète : choisissez-en une dans la liste. / هذه النسخة غير موجودة أو غير مكتملة: اختر نسخة من القائمة.", 422);
        // The dump of each configured database must exist now; a copy listed as complete may have
        // lost a file since.
        foreach (var (kind, _) in Databases())
        {
            if (!File.Exists(Path.Combine(folder, $"{copy.Id}-{kind}.dump")))
                throw new RuleException("COPY_INCOMPLETE",
                    $"Copie incomplète : le fichier de la base {kind} manque. Choisissez une autre copie. / نسخة غير مكتملة: ملف القاعدة {kind} ناقص. اختر نسخة أخرى.", 422);
        }
        var version = VersionOf(copy);
        // A version without digits, or no version, is not compared; only a copy provably newer
        // than the running program is refused.
        if (version is not null && Ver(version).Length > 0
            && CompareVersion(version, Evsaria.Server.Updater.CurrentVersion) > 0)
            throw new RuleException("COPY_NEWER",
                $"Cette copie a été faite par Evsaria {version}, plus récent que la version installée ({Evsaria.Server.Updater.CurrentVersion}) : installez d'abord la version {version} ou plus récente, puis restaurez. / هذه النسخة من إصدار {version} الأحدث : ثبّت الإصدار {version} أولا.", 422);
        // The shortage message is split into its French and Arabic halves so each half gets its
        // note about the avant-restauration copy.
        if (LowDisk() is { } shortage)
            throw new RuleException("BACKUP_LOW_DISK",
                Fr(shortage) + " (une copie de sécurité est faite avant la restauration) / " + Ar(shortage) + " (تُنشأ نسخة أمان قبل الاستعادة)", 409);
        _ = AuditAsync(scope, "restore.requested", $"Copie {copy.Id} (version {version ?? "inconnue"})");
        // Raised before Launch so Tick and CloseCopy stop starting copies at once; the job and the
        // catch block below both lower it again.
        Restoring = true;
        try
        {
            return Launch("Restauration", async ct =>
            {
                try { await RestoreCoreAsync(scope, copy, version, ct); }
                finally { Restoring = false; }
            });
        }
        catch
        {
            Restoring = false;
            throw;
        }
    }

    /// <summary>
    /// Maintenance connection to the "postgres" database without pooling, so connections close for
    /// real, which DROP and RENAME DATABASE on other databases need.
    /// </summary>
    private static NpgsqlConnectionStringBuilder Admin(NpgsqlConnectionStringBuilder b) =>
        new(b.ConnectionString) { Database = "postgres", Pooling = false, Timeout = 15, CommandTimeout = 120 };

    /// <summary>
    /// Opens a new connection for each statement and binds named parameters; identifiers cannot be
    /// parameters, so database names go through Q.
    /// </summary>
    private static async Task SqlAsync(NpgsqlConnectionStringBuilder b, string sql, CancellationToken ct,
                                       params (string Name, object Value)[] args)
    {
        await using var conn = new NpgsqlConnection(Admin(b).ConnectionString);
        await conn.OpenAsync(ct);
        await using var command = new NpgsqlCommand(sql, conn);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns null both for no row and for SQL NULL.
    /// </summary>
    private static async Task<object?> ScalarAsync(NpgsqlConnectionStringBuilder b, string sql, CancellationToken ct,
                                                   params (string Name, object Value)[] args)
    {
        await using var conn = new NpgsqlConnection(Admin(b).ConnectionString);
        await conn.OpenAsync(ct);
        await using var command = new NpgsqlCommand(sql, conn);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
        var result = await command.ExecuteScalarAsync(ct);
        return result is DBNull ? null : result;
    }

    /// <summary>Un nom de base entre guillemets, pour le SQL.</summary>
    private static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

    private static async Task<bool> ExistsAsync(NpgsqlConnectionStringBuilder b, string db, CancellationToken ct)
        => await ScalarAsync(b, "SELECT 1 FROM pg_database WHERE datname=@d", ct, ("d", db)) is not null;

    /// <summary>
    /// IF EXISTS makes a missing database harmless, and FORCE ends its open sessions before
    /// dropping.
    /// </summary>
    private static Task DropAsync(NpgsqlConnectionStringBuilder b, string db, CancellationToken ct)
        => SqlAsync(b, "DROP DATABASE IF EXISTS " + Q(db) + " WITH (FORCE)", ct);

    /// <summary>
    /// Ends every other session on the database, leaving out this connection's own process.
    /// </summary>
    private static async Task TerminateAsync(NpgsqlConnectionStringBuilder b, string db, CancellationToken ct)
        => await SqlAsync(b, "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname=@d AND pid<>pg_backend_pid()",
            ct, ("d", db));

    /// <summary>
    /// Opens or closes a database to new connections; a missing database is skipped, which lets
    /// cleanup call this on any name.
    /// </summary>
    private static async Task AllowAsync(NpgsqlConnectionStringBuilder b, string db, bool allow, CancellationToken ct)
    {
        if (await ExistsAsync(b, db, ct))
            await SqlAsync(b, "ALTER DATABASE " + Q(db) + " ALLOW_CONNECTIONS " + (allow ? "true" : "false"), ct);
    }

    /// <summary>
    /// PostgreSQL refuses to rename a database that has sessions, so they are ended just before the
    /// rename.
    /// </summary>
    private static async Task RenameAsync(NpgsqlConnectionStringBuilder b, string from, string to, CancellationToken ct)
    {
        await TerminateAsync(b, from, ct);
        await SqlAsync(b, "ALTER DATABASE " + Q(from) + " RENAME TO " + Q(to), ct);
    }

    /// <summary>
    /// Same pattern as the state file: .tmp written and flushed to disk, then moved over the
    /// marker, so a crash leaves a whole marker or the previous one.
    /// </summary>
    private void WriteMarker(RestoreMarker marker)
    {
        var tmp = MarkerPath + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(marker, Json)));
            stream.Flush(true);
        }
        Move(tmp, MarkerPath);
    }

    /// <summary>
    /// Dossier 1 empties the pools through the host hook, other dossiers through Hub; failures
    /// there are ignored, then Npgsql's pools in this process are emptied as well.
    /// </summary>
    private void ClearAllPools()
    {
        try
        {
            if (Number == 1) ClearPools?.Invoke();
            else Hub?.ClearPools(Number);
        }
        catch { }
        NpgsqlConnection.ClearAllPools();
    }

    /// <summary>
    /// Restaure une copie : copie de sécurité, relecture des fichiers, restauration dans des
    /// bases temporaires, contrôle du dossier, mise à niveau si besoin, puis bascule par
    /// renommages ; les anciennes bases sont gardées sous un nom daté.
    /// </summary>
    private async Task RestoreCoreAsync(Scope scope, Copy copy, string? version, CancellationToken ct)
    {
        Restoring = true;
        var main = new NpgsqlConnectionStringBuilder(magasin);
        var live = main.Database!;
        // Fourteen-digit local stamp yyyyMMddHHmmss; OldDatabases and DropOldAsync rely on that
        // length.
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // With a live database "x", the temporary one is "x_rest" and the kept one is "x_ar"
        // followed by the stamp.
        var temp = live + "_rest";
        var old = live + "_ar" + stamp;
        var withDocuments = documents.Length > 0;
        var pairs = new List<(string Kind, NpgsqlConnectionStringBuilder CS, string Live, string Temp, string Old)>
        {
            ("magasin", main, live, temp, old)
        };
        if (withDocuments)
        {
            var docs = new NpgsqlConnectionStringBuilder(documents);
            // Documents names derive from the magasin names: "x_rest_docs" and "x_ar<stamp>_docs",
            // whatever the documents database is called.
            pairs.Add(("documents", docs, docs.Database!, temp + "_docs", old + "_docs"));
        }
        // Stage "preparation" with no pair done; at startup any stage other than "bascule" is
        // rolled back.
        var marker = new RestoreMarker("preparation", copy.Id, stamp, live, temp, old, withDocuments, 0);
        var swapped = false;
        try
        {
            Journal("Restauration de la copie " + copy.Id + " demandée : copie de sécurité d'abord.");
            Copy safety;
            try
            {
                (safety, _) = await BackupCoreAsync("avant-restauration", ct, copy.Id);
                await ReportAsync(safety, "Avant restauration", null);
            }
            catch (Exception e)
            {
                // The avant-restauration copy must succeed; otherwise nothing is touched.
                throw new InvalidOperationException("Restauration annulée : la copie de sécurité a échoué (" + Fr(e.Message)
                    + "). Rien n'a été modifié. / ألغيت الاستعادة: فشلت نسخة الأمان (" + Ar(e.Message) + "). لم يتغير أي شيء.");
            }
            // Each dump is listed again right before use, in case it changed since it was made.
            foreach (var p in pairs)
            {
                var listed = await RunAsync(Tool("pg_restore"),
                    ["--list", Path.Combine(folder, $"{copy.Id}-{p.Kind}.dump")], null, ct);
                if (listed.Code != 0 || !listed.Out.Contains("TABLE", StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Restauration annulée : le fichier de la base {p.Kind} est illisible. Rien n'a été modifié. / ألغيت الاستعادة: ملف القاعدة {p.Kind} غير مقروء. لم يتغير أي شيء.");
            }
            // Written before the first temporary database is created, so a crash from here on is
            // cleaned up at startup.
            WriteMarker(marker);
            foreach (var p in pairs)
            {
                // Leftover temporary databases from an earlier attempt are dropped first.
                await DropAsync(p.CS, p.Temp, ct);
                // The temporary database gets the live database's owner, falling back to the
                // connection user and then to postgres.
                var owner = (string?)await ScalarAsync(p.CS, "SELECT pg_get_userbyid(datdba) FROM pg_database WHERE datname=@d",
                                ct, ("d", p.Live))
                            ?? p.CS.Username ?? "postgres";
                // template0 gives an empty database with no objects added from template1.
                await SqlAsync(p.CS, $"CREATE DATABASE {Q(p.Temp)} OWNER {Q(owner)} TEMPLATE template0", ct);
                if (lab && Environment.GetEnvironmentVariable("EVSARIA_RESTORE_TEST_FAIL") == p.Kind)
                    throw new InvalidOperationException("Restauration de la base " + p.Kind
                        + " refusée par PostgreSQL : échec simulé (essai). Rien n'a été modifié.");
                // A single transaction with exit-on-error means a failing restore applies nothing;
                // lock_timeout of 120000 ms is passed through PGOPTIONS.
                var run = await RunAsync(Tool("pg_restore"),
                    [.. ConnArgs(p.CS), "--exit-on-error", "--single-transaction", "-d", p.Temp,
                     Path.Combine(folder, $"{copy.Id}-{p.Kind}.dump")],
                    p.CS.Password, ct, new Dictionary<string, string>
                    {
                        ["PGOPTIONS"] = "-c lock_timeout=120000",
                    });
                if (run.Code != 0)
                {
                    var err = run.Err.Trim();
                    // PostgreSQL's error text is cut to 400 characters before it reaches the
                    // message.
                    err = err[..Math.Min(err.Length, 400)];
                    throw new InvalidOperationException(
                        $"Restauration de la base {p.Kind} refusée par PostgreSQL : {err}. Rien n'a été modifié. / رفض PostgreSQL استعادة القاعدة {p.Kind}: {err}. لم يتغير أي شيء.");
                }
            }
            // Compares the restored magasin with the live one; the documents database is not
            // checked.
            await CheckIdentityAsync(main, live, temp, ct);
            // An unknown version, or one that differs from the running one, triggers the upgrade;
            // a newer one was already refused before launch.
            if (version is null || CompareVersion(version, Evsaria.Server.Updater.CurrentVersion) != 0)
            {
                Journal($"Copie faite par la version {version ?? "inconnue"} : mise à niveau vers {Evsaria.Server.Updater.CurrentVersion}.");
                await UpgradeAsync(temp, ct);
            }
            // From this marker on, a restart completes the restore only if every pair looks fully
            // swapped, and rolls back otherwise.
            marker = marker with { Stage = "bascule" };
            WriteMarker(marker);
            var done = 0;
            try
            {
                // Live databases are closed to new connections and pools emptied, so no session
                // reconnects between the two renames.
                foreach (var p in pairs) await AllowAsync(p.CS, p.Live, false, ct);
                ClearAllPools();
                foreach (var p in pairs)
                {
                    // Live becomes old before temp becomes live; both databases never share a
                    // name.
                    await RenameAsync(p.CS, p.Live, p.Old, ct);
                    if (lab && int.TryParse(Environment.GetEnvironmentVariable("EVSARIA_RESTORE_TEST_PAUSE_SECONDS"), out var pause))
                        await Task.Delay(TimeSpan.FromSeconds(pause), ct);
                    await RenameAsync(p.CS, p.Temp, p.Live, ct);
                    done++;
                    // Done counts fully swapped pairs and is written after each one.
                    marker = marker with { Done = done };
                    WriteMarker(marker);
                }
                swapped = true;
            }
            catch
            {
                // Undoes the pairs done plus the one in progress, last first; with done = 1 and a
                // failure on documents, documents is reversed before magasin.
                await RollbackAsync(pairs.Take(done + 1).Reverse().ToList(), CancellationToken.None);
                throw new InvalidOperationException(
                    "Restauration annulée pendant la bascule : les bases actuelles sont remises en place, rien n'a été modifié. / ألغيت الاستعادة أثناء التبديل: أعيدت القواعد الحالية إلى مكانها، لم يتغير أي شيء.");
            }
            finally
            {
                // Runs after success and after rollback: both names are opened to connections
                // again, with errors ignored.
                foreach (var p in pairs)
                {
                    try
                    {
                        await AllowAsync(p.CS, p.Live, true, CancellationToken.None);
                        await AllowAsync(p.CS, p.Old, true, CancellationToken.None);
                    }
                    catch { }
                }
            }
            // The swap is complete, so a restart must not act on it again.
            Delete(MarkerPath);
            ClearAllPools();
            try
            {
                // The data is already in place; a reload failure is only journaled and the restore
                // still counts as done.
                if (Number == 1)
                {
                    if (AfterSwap is not null) await AfterSwap();
                }
                else
                {
                    // Dossiers above 1 reset the Commerce caches and prepare the dossier again
                    // through CabinetRegistry instead of the host hook.
                    Commerce.ForgetCaches();
                    if (Hub is not null)
                        await Evsaria.Server.CabinetRegistry.PrepareAsync(Hub.Get(Number), CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                Journal("Rechargement après restauration : " + e.Message);
            }
            Journal($"Copie {copy.Id} remise en place (copie de sécurité : {safety.Id} ; anciennes bases gardées : {old}).");
            // Clears any notice left by an earlier interrupted restore.
            Save(s => s with { Etat = s.Etat with { AvisRestauration = null } });
            await AuditAsync(scope, "restore.succeeded",
                $"Copie {copy.Id} restaurée ; copie de sécurité {safety.Id} ; anciennes bases {old}");
        }
        catch (Exception e)
        {
            Incidents.Record("sauvegarde", "restauration", e);
            // Before the swap, the temporary databases and the marker are removed; after it, the
            // restored databases stay in place.
            if (!swapped)
            {
                foreach (var p in pairs)
                {
                    try { await DropAsync(p.CS, p.Temp, CancellationToken.None); }
                    catch { }
                }
                Delete(MarkerPath);
            }
            ClearAllPools();
            var msg = e.Message;
            Journal("ÉCHEC : " + msg);
            await AuditAsync(scope, "restore.failed", "Copie " + copy.Id + " : " + msg);
            // Thrown again as a plain message so Launch stores it as LastMessage.
            throw new InvalidOperationException(msg);
        }
        finally
        {
            // Cleared on every path, also when RestoreImportedAsync made the call.
            Restoring = false;
        }
    }

    /// <summary>La copie doit venir de ce dossier : même numéro et, si la base actuelle a une
    /// identité, la même.</summary>
    private async Task CheckIdentityAsync(NpgsqlConnectionStringBuilder main, string live, string temp, CancellationToken ct)
    {
        async Task<(Guid Identity, int Number)?> IdentityOf(string db)
        {
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(main.ConnectionString)
                { Database = db, Pooling = false, Timeout = 15 };
                await using var conn = new NpgsqlConnection(builder.ConnectionString);
                await conn.OpenAsync(ct);
                await using var command = new NpgsqlCommand("SELECT identite, numero FROM evsaria_l0.dossier_identite", conn);
                await using var reader = await command.ExecuteReaderAsync(ct);
                if (!await reader.ReadAsync(ct)) return null;
                return (reader.GetGuid(0), reader.GetInt32(1));
            }
            catch (PostgresException e) when (e.SqlState == "42P01")
            {
                return null;
            }
        }
        var copy = await IdentityOf(temp);
        var current = await IdentityOf(live);
        // Without an identity in the copy, only dossier 1 accepts it; with one, its number must
        // match and, when the live database has an identity, the GUIDs must match.
        var foreign = copy is not { } c
            ? Number > 1
            : c.Number != Number || (current is { } l && l.Identity != c.Identity);
        if (foreign)
            throw new InvalidOperationException("Restauration annulée : cette copie appartient à un autre dossier"
                + (copy is { } f ? $" (n° {f.Number})" : "")
                + ". Rien n'a été modifié. / ألغيت الاستعادة: هذه النسخة تابعة لملف آخر. لم يتغير أي شيء.");
    }

    /// <summary>Remet les bases actuelles en place après une bascule coupée.</summary>
    private static async Task RollbackAsync(List<(string Kind, NpgsqlConnectionStringBuilder CS, string Live, string Temp, string Old)> pairs,
                                            CancellationToken ct)
    {
        foreach (var p in pairs)
        {
            try
            {
                var hasOld = await ExistsAsync(p.CS, p.Old, ct);
                var hasLive = await ExistsAsync(p.CS, p.Live, ct);
                // Old and live both present means live is the restored copy: it is renamed back to
                // temp before old takes the live name again.
                if (hasOld && hasLive)
                {
                    await RenameAsync(p.CS, p.Live, p.Temp, ct);
                    hasLive = false;
                }
                // When only old exists, for example after live was renamed to old but before temp
                // took its name, old returns to the live name.
                if (hasOld && !hasLive) await RenameAsync(p.CS, p.Old, p.Live, ct);
                // The temporary database is dropped in every case, and the live one opened to
                // connections again.
                await DropAsync(p.CS, p.Temp, ct);
                await AllowAsync(p.CS, p.Live, true, ct);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Restauration : annulation de la base " + p.Kind + " : " + e.Message);
            }
        }
    }

    /// <summary>Met la copie restaurée au niveau de la version installée, avec le programme du serveur.</summary>
    private async Task UpgradeAsync(string tempMain, CancellationToken ct)
    {
        var app = new NpgsqlConnectionStringBuilder(appMain) { Database = tempMain };
        var appDocs = new NpgsqlConnectionStringBuilder(appMain) { Database = tempMain + "_docs" };
        var host = Environment.ProcessPath ?? throw new InvalidOperationException("Programme du serveur introuvable.");
        // When the process runs under dotnet, the assembly path goes first so the host runs this
        // application.
        var viaDotnet = Path.GetFileNameWithoutExtension(host).StartsWith("dotnet", StringComparison.OrdinalIgnoreCase);
        foreach (var flag in Installation.Inits)
        {
            var args = new List<string>();
            if (viaDotnet) args.Add(typeof(BuiltinBackup).Assembly.Location);
            args.Add(flag);
            // The child gets the application credentials pointed at the temporary database, an
            // empty documents connection when there is no documents database, and an empty
            // EVSARIA_AGENT.
            var run = await RunAsync(host, args, null, ct, new Dictionary<string, string>
            {
                ["EVSARIA_CONNECTION"] = app.ConnectionString,
                ["EVSARIA_DOCUMENTS_CONNECTION"] = documents.Length > 0 ? appDocs.ConnectionString : "",
                ["EVSARIA_AGENT"] = "",
            });
            if (run.Code != 0)
            {
                // Output and errors are joined and cut to 300 characters for the message; the
                // first failing flag stops the upgrade.
                var output = (run.Out + run.Err).Trim();
                throw new InvalidOperationException(
                    $"Restauration annulée : mise à niveau de la copie impossible ({flag} : {output[..Math.Min(output.Length, 300)]}). Rien n'a été modifié. / تعذر تحديث النسخة : لم يتغير شيء.");
            }
        }
    }

    /// <summary>
    /// Path of the registry dump saved with a copy id, or null when none exists.
    /// </summary>
    public string? RegistryDump(string id)
    {
        var dependant = Path.Combine(folder, "registre", id + "-registre.dump");
        return File.Exists(dependant) ? dependant : null;
    }

    /// <summary>
    /// Awaited restore from an imported copy: checks the version, then availability, then waits for
    /// the permit and holds it for the whole restore; there is no disk check here.
    /// </summary>
    public async Task RestoreImportedAsync(Scope scope, string copyId, CancellationToken ct)
    {
        var copy = Copies().FirstOrDefault(c => c.Id == copyId && c.Complete)
            ?? throw new RuleException("UNKNOWN_COPY", "Copie du fichier introuvable. / نسخة الملف غير موجودة.", 422);
        var version = VersionOf(copy);
        if (version is not null && Ver(version).Length > 0
            && CompareVersion(version, Evsaria.Server.Updater.CurrentVersion) > 0)
            throw new RuleException("COPY_NEWER",
                $"Ce fichier a été fait par Evsaria {version}, plus récent que la version installée ({Evsaria.Server.Updater.CurrentVersion}) : installez d'abord la version {version} ou plus récente. / هذا الملف من إصدار {version} الأحدث: ثبّت الإصدار {version} أولا.", 422);
        if (!Available)
            throw new RuleException("BACKUP_TOOL_MISSING", "Sauvegarde intégrée indisponible sur ce serveur. / النسخ الاحتياطي المدمج غير متاح على هذا الخادم.", 409);
        await gate.WaitAsync(ct);
        // Raised after the permit is obtained and lowered with its release.
        Restoring = true;
        try
        {
            await AuditAsync(scope, "restore.requested",
                $"Changement de PC : copie {copy.Id} (version {version ?? "inconnue"})");
            await RestoreCoreAsync(scope, copy, version, ct);
        }
        finally { Restoring = false; gate.Release(); }
    }

    /// <summary>Compare deux numéros de version, nombre par nombre.</summary>
    public static int CompareVersions(string a, string b) => CompareVersion(a, b);

    /// <summary>Garde de côté une base active avant de déposer un import (1.10.90).</summary>
    public async Task<string?> SetAsideAsync(string db, string stamp, CancellationToken ct)
    {
        var cs = new NpgsqlConnectionStringBuilder(magasin);
        if (!await ExistsAsync(cs, db, ct)) return null;
        var old = db + "_ar" + stamp;
        await RenameAsync(cs, db, old, ct);
        Journal($"Changement de PC : base {db} gardée sous {old}.");
        return old;
    }

    /// <summary>Dépose une base depuis un fichier de pg_dump, même voie que la restauration. / تعيد قاعدة من ملف باستخدام نفس طريقة الاستعادة.</summary>
    public async Task RestoreNewDatabaseAsync(string db, string dump, CancellationToken ct)
    {
        var cs = new NpgsqlConnectionStringBuilder(magasin);
        // Only lowercase letters, digits and underscores, at most 63 characters, which is
        // PostgreSQL's identifier limit.
        if (db.Length > 63 || !Regex.IsMatch(db, @"\A[a-z0-9_]+\z"))
            throw new InvalidOperationException("Nom de base invalide : " + db + " / اسم قاعدة غير صالح: " + db);
        // The new database takes the owner of the magasin database, with the same fallbacks as a
        // restore.
        var owner = (string?)await ScalarAsync(cs, "SELECT pg_get_userbyid(datdba) FROM pg_database WHERE datname=@d", ct,
                ("d", cs.Database!))
            ?? cs.Username ?? "postgres";
        await SqlAsync(cs, $"CREATE DATABASE {Q(db)} OWNER {Q(owner)} TEMPLATE template0 ENCODING 'UTF8'", ct);
        var run = await RunAsync(Tool("pg_restore"),
            [.. ConnArgs(cs), "--exit-on-error", "--single-transaction", "-d", db, dump],
            cs.Password, ct, new Dictionary<string, string>
            {
                ["PGOPTIONS"] = "-c lock_timeout=120000",
            });
        if (run.Code != 0)
        {
            // A failed restore drops the new database so no half-filled database remains; an error
            // while dropping is ignored.
            try { await DropAsync(cs, db, CancellationToken.None); } catch { }
            throw new InvalidOperationException(
                $"Copie de la base {db} refusée par PostgreSQL : {run.Err.Trim()[..Math.Min(run.Err.Trim().Length, 400)]} / رفض PostgreSQL نسخة القاعدة {db}: {run.Err.Trim()[..Math.Min(run.Err.Trim().Length, 400)]}");
        }
        Journal("Changement de PC : base " + db + " remise en place.");
    }

    /// <summary>Le nom actuel de la première base, pour le bandeau de l'accueil (1.10.91). / الاسم الحالي لقاعدة البيانات الأولى، للبانر.</summary>
    public string MainDatabase
        => new NpgsqlConnectionStringBuilder(magasin).Database ?? "";

    /// <summary>
    /// Same test as the read-back after a copy: exit code 0 and at least one TABLE entry.
    /// </summary>
    public async Task<bool> ReadableAsync(string dump, CancellationToken ct)
    {
        var listed = await RunAsync(Tool("pg_restore"), ["--list", dump], null, ct);
        return listed.Code == 0 && (listed.Out.Contains("TABLE", StringComparison.Ordinal));
    }

    /// <summary>Une ligne dans le journal de la sauvegarde (dossier 2 se logue aussi). / يسجل سطرا في دفتر النسخ الاحتياطي.</summary>
    public void Note(string line) => Journal(line);

    /// <summary>
    /// Au démarrage, pour le dossier des copies et ceux des dossiers : nettoyage des fichiers
    /// .tmp de plus d'une heure, puis achèvement ou annulation d'une restauration coupée.
    /// </summary>
    public static async Task StartupAsync()
    {
        if (Resolve() is not { } target || !Directory.Exists(target.Folder)) return;
        await StartupFolderAsync(target);
        foreach (var dir in Directory.GetDirectories(target.Folder, "dossier-*"))
        {
            var name = Path.GetFileName(dir);
            // NumberStyles.None accepts only plain digits, so names like "dossier-+7" or "dossier-
            // 7" are skipped, as are 1 and numbers above DossierHub.MaxNumber.
            if (int.TryParse(name["dossier-".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                && n > 1 && n <= DossierHub.MaxNumber)
            {
                try
                {
                    await StartupFolderAsync(target with
                    {
                        Magasin = OfDossier(target.Magasin, n),
                        Documents = OfDossier(target.Documents, n),
                        Folder = dir
                    });
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Sauvegardes du dossier {n} au démarrage : {e.Message}");
                }
            }
        }
    }

    private static async Task StartupFolderAsync(Target t)
    {
        // Removes .dump.tmp and .json.tmp files older than one hour; younger ones may belong to an
        // operation still running.
        foreach (var tmp in Directory.GetFiles(t.Folder, "*.tmp"))
            if (File.GetLastWriteTimeUtc(tmp) < DateTime.UtcNow.AddHours(-1)
                && (tmp.EndsWith(".dump.tmp", StringComparison.Ordinal) || tmp.EndsWith(".json.tmp", StringComparison.Ordinal)))
                Delete(tmp);
        var markerPath = Path.Combine(t.Folder, "restauration-en-cours.json");
        if (!File.Exists(markerPath)) return;
        RestoreMarker? marker = null;
        // An unreadable marker is logged and left in place, with no database touched.
        try { marker = JsonSerializer.Deserialize<RestoreMarker>(File.ReadAllText(markerPath), Json); }
        catch (Exception e) { Console.Error.WriteLine("Restauration interrompue : repère illisible : " + e.Message); }
        if (marker is null) return;
        var main = new NpgsqlConnectionStringBuilder(t.Magasin);
        var pairs = new List<(string Kind, NpgsqlConnectionStringBuilder CS, string Live, string Temp, string Old)>
        {
            ("magasin", main, marker.Main, marker.Temp, marker.Old)
        };
        // Documents are handled only when the marker says they took part and a documents database
        // is configured now.
        if (marker.Documents && t.Documents.Length > 0)
        {
            var docs = new NpgsqlConnectionStringBuilder(t.Documents);
            pairs.Add(("documents", docs, docs.Database!, marker.Temp + "_docs", marker.Old + "_docs"));
        }
        var ct = CancellationToken.None;
        string notice;
        try
        {
            // A pair counts as swapped when live and old exist and temp is gone; every pair must
            // be swapped.
            var swapped = true;
            foreach (var p in pairs)
            {
                var done = await ExistsAsync(p.CS, p.Live, ct) && await ExistsAsync(p.CS, p.Old, ct)
                           && !await ExistsAsync(p.CS, p.Temp, ct);
                swapped &= done;
            }
            // Only a marker at "bascule" with every pair swapped is completed; any other state,
            // including "preparation", is rolled back.
            if (marker.Stage == "bascule" && swapped)
            {
                foreach (var p in pairs)
                {
                    await AllowAsync(p.CS, p.Live, true, ct);
                    await AllowAsync(p.CS, p.Old, true, ct);
                }
                notice = $"La restauration de la copie {marker.Copy} a été terminée au redémarrage (anciennes bases gardées : {marker.Old}). / اكتملت استعادة النسخة {marker.Copy} عند إعادة التشغيل (القواعد القديمة محفوظة: {marker.Old}).";
            }
            else
            {
                await RollbackAsync(pairs, ct);
                notice = $"Une restauration de la copie {marker.Copy} a été interrompue (arrêt du serveur) et annulée au redémarrage : les données sont celles d'avant la restauration. / توقفت استعادة النسخة {marker.Copy} (توقف الخادم) وألغيت عند إعادة التشغيل: البيانات هي نفسها قبل الاستعادة.";
            }
        }
        catch (Exception e)
        {
            // When the cleanup itself throws, the notice asks for help before new data is entered.
            notice = "Restauration interrompue : remise en état incomplète (" + e.Message + "). Contactez votre installateur avant de saisir. / توقفت الاستعادة: إرجاع الحالة غير مكتمل (" + e.Message + "). اتصل بمن ثبّت البرنامج قبل أي إدخال.";
        }
        Console.WriteLine("Sauvegardes : " + notice);
        try
        {
            var statePath = Path.Combine(t.Folder, "sauvegarde-integree.json");
            // Written without Save because this method is static; an unreadable state gets the
            // same defaults as State.
            var state = (File.Exists(statePath)
                            ? JsonSerializer.Deserialize<BuiltinState>(File.ReadAllText(statePath), Json)
                            : null)
                        ?? new BuiltinState(new BuiltinSettings(false, "21:00", 30, 30, null, 10, null),
                            new BuiltinStatus(null, null, null, null, null, false, null, 0, null, null));
            // AvisRestauration carries the notice until DismissNotice or the next successful
            // restore clears it.
            state = state with { Etat = state.Etat with { AvisRestauration = notice } };
            File.WriteAllText(statePath + ".tmp", JsonSerializer.Serialize(state, Json));
            Move(statePath + ".tmp", statePath);
            File.AppendAllText(Path.Combine(t.Folder, "journal.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + notice + Environment.NewLine);
        }
        catch { }
        // The marker is deleted even after a failed cleanup, so the next start does not repeat it.
        Delete(markerPath);
    }

    public void DismissNotice() => Save(s => s with { Etat = s.Etat with { AvisRestauration = null } });

    /// <summary>
    /// Les anciennes bases gardées après une restauration ou un changement de PC (nom de la
    /// base suivi de _ar et de la date), avec leur taille, de la plus récente à la plus ancienne.
    /// </summary>
    public IReadOnlyList<OldDatabase> OldDatabases()
    {
        if (!Available) return [];
        try
        {
            var main = new NpgsqlConnectionStringBuilder(magasin);
            using var conn = new NpgsqlConnection(Admin(main).ConnectionString);
            conn.Open();
            using var command = new NpgsqlCommand(
                "SELECT datname,pg_database_size(oid) FROM pg_database WHERE datname LIKE @p ORDER BY datname DESC", conn);
            // The backslash escapes the underscore, which would otherwise match any single
            // character in LIKE.
            command.Parameters.AddWithValue("p", main.Database + @"\_ar%");
            using var reader = command.ExecuteReader();
            var found = new List<OldDatabase>();
            while (reader.Read())
            {
                var name = reader.GetString(0);
                // The fourteen-digit stamp after "_ar" is kept, or null for a name without one.
                var stamp = Regex.Match(name, @"_ar(\d{14})");
                found.Add(new OldDatabase(name, reader.GetInt64(1), stamp.Success ? stamp.Groups[1].Value : null));
            }
            return found;
        }
        catch { return []; }
    }

    public async Task<object> DropOldAsync(Scope scope, string name, CancellationToken ct)
    {
        var main = new NpgsqlConnectionStringBuilder(magasin);
        // The name must have the exact old-database form and appear in the current list, so no
        // other database can be dropped through this call.
        if (!Regex.IsMatch(name ?? "", @"\A" + Regex.Escape(main.Database!) + @"_ar\d{14}(_docs)?\z") || !OldDatabases().Any(o => o.Name == name))
            throw new RuleException("UNKNOWN_DATABASE", "Ancienne base introuvable. / القاعدة القديمة غير موجودة.", 422);
        // Refuses at once while any backup operation holds the permit, as Launch does.
        if (!gate.Wait(0))
            throw new RuleException("BACKUP_BUSY",
                "Une opération de sauvegarde est en cours : réessayez dans un instant. / توجد عملية نسخ احتياطي جارية: أعد المحاولة بعد لحظة.", 409);
        try { await DropAsync(main, name!, ct); }
        finally { gate.Release(); }
        Journal("Ancienne base supprimée par le responsable : " + name + ".");
        await AuditAsync(scope, "old-database.dropped", name!);
        return new { ok = true, name };
    }

    /// <summary>Le prochain passage : aucun si la sauvegarde programmée est désactivée ; le
    /// rattrapage après plus de 24 h sans copie automatique ; sinon l'heure réglée, du jour
    /// ou du lendemain.</summary>
    public DateTimeOffset? NextRun()
    {
        // Mirrors the conditions of Tick so the screen shows when the next copy will start.
        var state = State();
        if (!state.Reglages.Programmee) return null;
        var now = DateTimeOffset.Now;
        var due = Due(now, state.Reglages.Heure);
        // Example with the default delay of 120 s: no automatic copy in 24 h gives startup plus
        // 120 s, or now once that time has passed.
        if (LastAuto(state.Etat) is not { } last || now - last > TimeSpan.FromHours(24))
        {
            var wake = startedAt + catchUp;
            return wake > now ? wake : now;
        }
        // Example with 21:00: a last automatic copy yesterday at 21:00 gives today 21:00 when
        // asked at 18:00, and now when asked at 22:00.
        if (last < due) return now < due ? due : now;
        // Today's copy is done, so the next run is tomorrow at the set time.
        return due.AddDays(1);
    }

    /// <summary>
    /// Today's date at the set time, in the current offset; the time text must be HH:MM, and
    /// ParseExact throws otherwise, which the loop in ExecuteAsync catches.
    /// </summary>
    private static DateTimeOffset Due(DateTimeOffset now, string heure)
        => new(now.Date + TimeSpan.ParseExact(heure, @"hh\:mm", CultureInfo.InvariantCulture), now.Offset);

    /// <summary>
    /// Waits three seconds, then every ten seconds checks the main dossier and each other dossier
    /// until the host stops.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        if (!Available) return;
        try { await Task.Delay(TimeSpan.FromSeconds(3), stop); }
        catch { return; }
        while (!stop.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception e) { Console.Error.WriteLine("Sauvegarde automatique : " + e.Message); }
            if (Dossiers is not null)
            {
                try
                {
                    // AnyBusy is read again before each dossier, so once a copy starts anywhere,
                    // later dossiers wait for a later pass.
                    foreach (var number in await Dossiers())
                        if (number > 1 && !AnyBusy)
                            For(number)?.Tick();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Sauvegarde automatique (dossiers) : " + e.Message);
                }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(10), stop); }
            catch { break; }
        }
    }

    /// <summary>Lance la copie automatique à l'heure réglée, ou en rattrapage après plus de 24 h
    /// sans copie automatique ; un essai récent sans réussite n'est pas refait.</summary>
    private void Tick()
    {
        var state = State();
        if (!state.Reglages.Programmee || Restoring) return;
        var now = DateTimeOffset.Now;
        var due = Due(now, state.Reglages.Heure);
        var last = LastAuto(state.Etat);
        // A retry is held back for 55 minutes after an attempt that has no later automatic
        // success; an attempt more than one hour in the future does not hold it back.
        var tried = state.Etat.DernierEssaiAuto is { } attempt
                    && attempt <= now.AddHours(1)
                    && now - attempt < TimeSpan.FromMinutes(55)
                    && (last is not { } previous || previous < attempt);
        // Example with 21:00: at 21:00:05, with the last automatic copy from yesterday, the copy
        // is due; after a failure it is retried from about 21:55.
        var scheduled = now >= due && (last is not { } done || done < due);
        var overdue = last is null || now - last.Value > TimeSpan.FromHours(24);
        // A copy overdue by more than 24 h starts only once catchUp has passed since startup.
        var catchUpNow = overdue && now - startedAt >= catchUp;
        // The permit count is a quick check only; Launch takes the permit for real, and a refusal
        // is journaled as postponed.
        if ((scheduled || catchUpNow) && !tried && gate.CurrentCount > 0)
        {
            Save(s => s with { Etat = s.Etat with { DernierEssaiAuto = now } });
            Journal(overdue
                ? "Sauvegarde automatique de rattrapage (plus de 24 h sans copie automatique : PC éteint à l'heure prévue)."
                : "Sauvegarde automatique de " + state.Reglages.Heure + ".");
            try { Launch("Sauvegarde automatique", ct => RunBackupAsync("auto", ct)); }
            catch (RuleException e) { Journal("Sauvegarde automatique reportée : " + e.Message); }
        }
    }

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading), indented; used for the state file,
    /// the restore marker and the sidecars.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public static readonly JsonSerializerOptions RequestJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Parses dump names; the version part of "avant-mise-a-jour-" is lazy so it stops before the
    /// stamp, as in "avant-mise-a-jour-3.2.1-yyyyMMdd-HHmmss-magasin.dump".
    /// </summary>
    private static readonly Regex Name = new(
        @"\A(?<label>auto|fermeture|manuelle|changement-pc|avant-restauration|avant-reinitialisation|avant-production|avant-exemples|avant-mise-a-jour-[0-9A-Za-z.\-]+?)-(?<stamp>\d{8}-\d{6})-(?<db>magasin|documents)\.dump\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Time limit for each external tool run; a launched job gets ten more minutes on top.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromHours(2);
    /// <summary>
    /// Dossier instances created by For, keyed by number.
    /// </summary>
    private static readonly ConcurrentDictionary<int, BuiltinBackup> others = new();
    /// <summary>
    /// Minimum gap between a success or attempt and a new copy on close.
    /// </summary>
    public static readonly TimeSpan CloseCopyInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Where the copies go and which databases they cover, as found by Resolve.
    /// </summary>
    private sealed record Target(string PgBin, string Magasin, string Documents, string Folder, bool Installed);

    /// <summary>
    /// One copy as listed: Verified comes from the sidecar, Complete tells whether every configured
    /// database has its dump, and Version may be null.
    /// </summary>
    public sealed record Copy(string Id, string Label, DateTimeOffset At, string Type, long Bytes,
                              bool Verified, bool Complete, string? Version);
}
