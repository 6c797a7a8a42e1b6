/*
 * Moves a whole installation from one machine to another through one zip archive with the
 * extension .evsaria. On the old machine, Prepare dumps each dossier and the cabinet registry and
 * hashes every part. It writes a JSON manifest and the parts into a temporary zip, rereads and
 * checks it, renames it and records prepare.json. CopyToDrive then copies that archive to a drive
 * and checks the copy against the recorded hash. On the new machine, FindAsync or ReceiveAsync
 * registers files in the found map, and Restore accepts only ids from that map. Restore extracts
 * and checks each part, recreates the databases, then frees seats, revokes devices, imports
 * accounts, rotates the recovery key and refreshes the licence. Every long operation goes through
 * Start, which keeps one shared Job at a time for Current, View and StateAsync to report.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Npgsql;

namespace Evsaria.Server;

/// <summary>
/// Changement de PC : déplacer Evsaria d’un PC vers un autre sans rien renommer.
///
/// Ancien PC : « Préparer » écrit 1 fichier .evsaria dans le dossier des sauvegardes, avec les
/// dossiers + cabinet, l’état de la licence, les comptes, les réglages et l’accès distant.
/// Nouveau PC : ouvrir ce fichier (depuis la clé USB, soit en le glissant, soit en « Rechercher
/// sur la clé USB »). Restauration, puis les postes sont libérés, les appareils de confiance
/// révoqués, les comptes repris et la licence en ligne remise au jour. Les bases d’ici restent
/// dans Sauvegardes.
/// </summary>
internal sealed class PcChange
{
    /// <summary>
    /// Used in three places: to name the prepared archive, as the pattern when scanning folders,
    /// and as the suffix a received upload name must end with (checked there without regard to
    /// case).
    /// </summary>
    public const string Extension = ".evsaria";
    /// <summary>
    /// Written into the manifest's "format" field; ReadManifestAsync refuses any manifest whose
    /// format differs from this exact string.
    /// </summary>
    private const string Format = "evsaria-changement-pc";
    /// <summary>
    /// A manifest whose formatVersion is missing or greater than this value is refused as coming
    /// from a newer program.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Name of the JSON manifest entry inside the zip; it is the first entry Prepare writes and the
    /// only one FindAsync reads.
    /// </summary>
    private const string ManifestEntry = "changement-pc.json";
    /// <summary>
    /// Subfolder that CopyToDrive creates on the chosen drive; FindAsync scans it as well as the
    /// drive root.
    /// </summary>
    public const string UsbFolder = "Evsaria-changement-PC";
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) plus indentation; shared by the
    /// manifest, both notice files and the remote-access settings node.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Only these part names are accepted: d plus exactly four digits with -magasin.dump or
    /// -documents.dump, registre.dump, or comptes-de-depart.json. For example, "d0002-magasin.dump"
    /// matches, but "d2-magasin.dump" and "../registre.dump" do not. Because the pattern is
    /// anchored at both ends, no accepted name can contain a path separator.
    /// </summary>
    private static readonly Regex PartRx =
        new("^(d\\d{4}-(magasin|documents)\\.dump|registre\\.dump|comptes-de-depart\\.json)$",
            RegexOptions.CultureInvariant);

    private readonly DossierHub hub;
    private readonly CabinetRegistry cabinet;
    private readonly LabAccounts accounts;
    private readonly LabSessions sessions;
    private readonly Recovery recovery;
    private readonly RemoteAccess? remote;
    private readonly LicenceService licence;
    private readonly MailService mail;
    /// <summary>
    /// Optional folder for the received-file marker; when null or empty, MarkerDir falls back to
    /// Dir().
    /// </summary>
    private readonly string? markerDir;
    /// <summary>
    /// Guards only the check-then-set of job inside Start, so two callers cannot both pass the
    /// "already running" test.
    /// </summary>
    private readonly object jobLock = new();
    /// <summary>
    /// The last job started. It is kept after it finishes so View can still show its result or
    /// error until the next job replaces it.
    /// </summary>
    private Job? job;
    /// <summary>
    /// Maps the ids handed out by SummarizeAsync to file paths; each key equals its value. Restore
    /// accepts only ids found here. The map is read and written only under a lock on itself.
    /// </summary>
    private readonly Dictionary<string, string> found = new(StringComparer.Ordinal);

    public PcChange(DossierHub hub, CabinetRegistry cabinet, LabAccounts accounts, LabSessions sessions,
        Recovery recovery, RemoteAccess? remote, LicenceService licence, MailService mail,
        string? keyDirectory)
    {
        this.hub = hub;
        this.cabinet = cabinet;
        this.accounts = accounts;
        this.sessions = sessions;
        this.recovery = recovery;
        this.remote = remote;
        this.licence = licence;
        this.mail = mail;
        // keyDirectory only decides where ReceivedPath is written; prepare.json always stays under
        // Dir().
        markerDir = keyDirectory;
    }

    /// <summary>
    /// Delegates to the cabinet registry with the given scope.
    /// </summary>
    public Task<bool> ManagesAllAsync(Scope s, CancellationToken ct) => cabinet.ManagesAllAsync(s, ct);

    /// <summary>
    /// Read without jobLock; it returns whatever job the last Start stored, running or finished.
    /// </summary>
    public Job? Current => job;

    /// <summary>
    /// Returns the built-in backup singleton, or throws BACKUP_TOOL_MISSING with status 409 when it
    /// is absent or unavailable. Dir() and Received() go through this method, so every path helper
    /// built on them throws the same error on an installation without the backup tool.
    /// </summary>
    private static BuiltinBackup Backup()
    {
        var b = BuiltinBackup.Instance;
        if (b is null || !b.Available)
            throw new RuleException("BACKUP_TOOL_MISSING",
                "Sauvegarde intégrée indisponible sur ce serveur : le changement de PC demande l’installation Evsaria complète. / " +
                "النسخ الاحتياطي المدمج غير متاح على هذا الخادم: تغيير الحاسوب يتطلب تثبيت دوليسوفت الكامل.", 409);
        return b;
    }

    /// <summary>
    /// Working folder inside the backup folder. It holds the prepared archives, prepare.json,
    /// temporary account files and the per-restore extraction folders.
    /// </summary>
    private static string Dir() => Path.Combine(Backup().Folder, "changement-pc");
    /// <summary>
    /// Uploaded archives are kept here; FindAsync lists them with the place "envoyé".
    /// </summary>
    private static string Received() => Path.Combine(Dir(), "recus");

    /// Trace discrète du changement de PC sur CE PC : préparation puis réception.
    private string MarkerDir => string.IsNullOrEmpty(markerDir) ? Dir() : markerDir;
    /// <summary>
    /// The prepared-file notice always lives under Dir(), because the archive it names is looked up
    /// there too.
    /// </summary>
    private string PreparedPath => Path.Combine(Dir(), "prepare.json");
    /// <summary>
    /// Received notice; Notice, SeenAsync and StateAsync all read it from here.
    /// </summary>
    private string ReceivedPath => Path.Combine(MarkerDir, "changement-pc-recu.json");

    /// <summary>
    /// Joins the French and Arabic texts with " / ", the same shape as the literal bilingual
    /// messages elsewhere in the class.
    /// </summary>
    private static string Bi(string fr, string ar) => fr + " / " + ar;
    /// <summary>
    /// Local time in invariant culture: an eight-digit date, a dash and a six-digit time, 15
    /// characters in all. The first 13 characters stop at the minute, which is what the archive
    /// name uses.
    /// </summary>
    private static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Travail de longue durée : un seul à la fois, routé DossierContext(1), erreur bilingue.</summary>
    private Job Start(string kind, int steps, Func<Job, CancellationToken, Task<object?>> work)
    {
        lock (jobLock)
        {
            // The test and the assignment of job sit under the same lock; splitting them would let
            // two requests start concurrent jobs.
            if (job is { EnCours: true })
                throw new RuleException("PCCHANGE_BUSY",
                    Bi("Une opération du changement de PC est déjà en cours : patientez.", "عملية تغيير الحاسوب جارية: انتظر."), 409);
            if (BuiltinBackup.Restoring)
                throw new RuleException("BACKUP_BUSY",
                    Bi("Une restauration est en cours : patientez.", "استعادة جارية: انتظر."), 409);
            var j = new Job { Kind = kind, Etapes = steps };
            job = j;
            // Started without awaiting; every exception is caught inside and turned into j.Erreur,
            // so none escapes the task.
            _ = Task.Run(async () =>
            {
                // Set inside the task itself, so the work and everything it awaits runs against
                // dossier 1 whatever the calling request had selected.
                DossierContext.Set(1);
                try
                {
                    // Hard ceiling of six hours on the whole operation, after which awaited calls
                    // given the token are cancelled.
                    using var cts = new CancellationTokenSource(TimeSpan.FromHours(6));
                    j.Resultat = await work(j, cts.Token);
                    // Forces the progress bar to full even if the work counted its steps
                    // differently from Etapes.
                    j.Etape = j.Etapes;
                    j.Texte = null;
                }
                catch (Exception e)
                {
                    // RuleException messages are already bilingual and shown as they are; other
                    // exceptions have their text split with Bilingue.Fr and Bilingue.Ar under a
                    // generic prefix.
                    j.Erreur = e is RuleException re
                        ? re.Message
                        : Bi("L’opération n’a pas abouti : " + Bilingue.Fr(e.Message), "لم تكتمل العملية: " + Bilingue.Ar(e.Message));
                    Console.Error.WriteLine($"Changement de PC ({kind}) : {e}");
                    Incidents.Record("sauvegarde", "changement-pc-" + kind, e);
                }
                finally { j.EnCours = false; j.Fin = DateTimeOffset.UtcNow; }
            });
            return j;
        }
    }

    /// <summary>
    /// Polling projection. With no job it reports only enCours = false; otherwise it copies every
    /// progress field, including the result object the work returned.
    /// </summary>
    public static object View(Job? j) => j is null
        ? new { enCours = false }
        : new { j.Kind, j.EnCours, j.Etape, etapes = j.Etapes, texte = j.Texte,
            phase = j.Phase, erreur = j.Erreur, debut = j.Debut, fin = j.Fin, resultat = j.Resultat };

    /// <summary>
    /// Progress record, written by the background task and read by pollers through View; no lock
    /// protects its fields.
    /// </summary>
    public sealed class Job
    {
        public string Kind { get; init; } = "";
        /// <summary>
        /// True from creation, so a job is "running" before its task has even started.
        /// </summary>
        public bool EnCours { get; set; } = true;
        public int Etape { get; set; }
        /// <summary>Nombre d’étapes réel (nombre de dossiers + 2 pour le préparer).</summary>
        public int Etapes { get; set; } = 1;
        public string? Texte { get; set; }
        /// <summary>
        /// Only the restore sets this: 1 while databases are recreated, 2 during the main data
        /// restore, 3 for the final settings.
        /// </summary>
        public int Phase { get; set; }
        public string? Erreur { get; set; }
        public DateTimeOffset Debut { get; init; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? Fin { get; set; }
        public object? Resultat { get; set; }
    }

    // ---- ancien PC : préparer ----

    public Job Prepare(Scope scope, string by)
    {
        // LowDisk returns a message when space is short, or null; the check happens before Start,
        // so a full disk is refused synchronously with status 409.
        var low = Backup().LowDisk();
        if (low is not null) throw new RuleException("BACKUP_LOW_DISK", low, 409);
        // Three steps only as a placeholder; PrepareCoreAsync resets Etapes once it knows the
        // dossier count.
        return Start("preparer", 3,
            (j, ct) => PrepareCoreAsync(j, by, ct));
    }

    /// <summary>
    /// Builds the archive on the old machine. It dumps each dossier in ascending order (and the
    /// registry with dossier 1), writes the accounts to a temp file and hashes every part. It then
    /// writes manifest and parts into name.evsaria.tmp, rereads and rehashes each part, flushes and
    /// renames, keeps the three newest archives and writes prepare.json. Any failure before the
    /// rename deletes the .tmp.
    /// </summary>
    private async Task<object?> PrepareCoreAsync(Job j, string by, CancellationToken ct)
    {
        // The dossier list comes from the registry only in cabinet mode; otherwise it is empty and
        // names fall back to the company name.
        var dossiers = cabinet.Enabled ? await cabinet.ListAsync(ct) : Array.Empty<DossierInfo>();
        // Dossier numbers are distinct and ascending; without cabinet mode the only number is 1.
        var numbers = (cabinet.Enabled
            ? dossiers.Select(d => d.Numero).Distinct().OrderBy(n => n).ToList()
            : new List<int> { 1 });
        // Dossier 1 is always exported and always first. For example, registry numbers 3 and 2
        // become [1, 2, 3], and Etapes becomes 3 + 2 = 5.
        if (!numbers.Contains(1)) numbers.Insert(0, 1);
        j.Etapes = numbers.Count + 2;   // une étape par dossier + cabinet + fichier
        var dir = Dir();
        Directory.CreateDirectory(dir);
        var stamp = Stamp();
        var entries = new List<(string Name, string Path)>();  // nom dans le fichier → fichier réel
        var list = new JsonArray();
        // Temporary files written only for packing (the accounts export); the finally block
        // deletes them whether or not the archive succeeds.
        var temp = new List<string>();

        // Company name from the master profile. It fills the manifest's "magasin" field and stands
        // in as the name of any dossier with no registry entry.
        string? shop = null;
        try
        {
            var p = await CompanySchema.ReadProfileAsync(hub.Master.Source, ct);
            shop = p?.Item1;
        }
        catch (Exception e) when (e is NpgsqlException or InvalidOperationException)
        {
            // métadonnées : absentes sur une base neuve, jamais bloquant.
        }

        // One backup per dossier, taken behind the backup lock so each dump is consistent; the
        // progress text names the dossier only when there are several.
        foreach (var n in numbers)
        {
            var info = dossiers.FirstOrDefault(d => d.Numero == n);
            j.Texte = Bi($"Copie des données{(numbers.Count > 1 ? $" du dossier n° {n} ({info?.Nom})" : "")}…",
                $"نسخ البيانات{(numbers.Count > 1 ? $" للملف رقم {n}" : "")}…");
            // A dossier with no backup instance aborts the whole preparation, since a partial
            // archive would silently drop data.
            var m = BuiltinBackup.For(n) ?? throw new InvalidOperationException(
                "sauvegarde du dossier " + n + " indisponible / النسخ الاحتياطي للملف " + n + " غير متاح");
            // The returned paths must include a -magasin.dump file (First throws otherwise); the
            // -documents.dump file is optional.
            var files = await m.BackupBehindLockAsync("changement-pc", ct);
            var mag = files.First(x => x.EndsWith("-magasin.dump", StringComparison.Ordinal));
            var doc = files.FirstOrDefault(x => x.EndsWith("-documents.dump", StringComparison.Ordinal));
            // Stem of the dump name without the suffix. For example, "x-magasin.dump" gives "x",
            // which RegistryDump uses to find the registry dump taken in the same run.
            var stem = Path.GetFileName(mag)[..^"-magasin.dump".Length];
            // Zero-padded to four digits so the name matches PartRx; dossier 12 gives "d0012".
            var prefix = $"d{n:0000}";
            entries.Add((prefix + "-magasin.dump", mag));
            if (doc is not null) entries.Add((prefix + "-documents.dump", doc));
            // The registry is exported once, with dossier 1, and only in cabinet mode;
            // RestoreCoreAsync restores it before any other dossier.
            if (n == 1 && cabinet.Enabled)
            {
                var reg = m.RegistryDump(stem) ?? throw new InvalidOperationException(
                    "la copie du registre des dossiers n’a pas pu être faite (voir le journal des sauvegardes) / " +
                    "تعذر نسخ سجل الملفات (انظر سجل النسخ الاحتياطي)");
                entries.Add(("registre.dump", reg));
            }
            // Per-dossier manifest record. The name falls back to the company name, and
            // "documents" is null when that dossier had no documents dump.
            list.Add(new JsonObject
            {
                ["numero"] = n,
                ["nom"] = info?.Nom ?? shop,
                ["archive"] = info?.Archive ?? false,
                ["magasin"] = prefix + "-magasin.dump",
                ["documents"] = doc is null ? null : prefix + "-documents.dump",
            });
            j.Etape++;
        }

        j.Texte = Bi("Réglages et vérification du fichier…", "الإعدادات والتحقق من الملف…");
        // Les comptes stockés (hachés) vont avec.
        var comptes = accounts.ExportStored();
        if (comptes is not null)
        {
            var compta = Path.Combine(dir, "comptes-" + stamp + ".tmp");
            await File.WriteAllTextAsync(compta, comptes, ct);
            temp.Add(compta);
            entries.Add(("comptes-de-depart.json", compta));
        }
        // Status read without refreshing it (false); only the code, state, label and serial go
        // into the manifest, and they are reported but never reapplied on restore.
        var st = await licence.StatusAsync(false, ct);
        // The backup settings are copied into the manifest so RestoreCoreAsync can reapply
        // schedule, hour, retention and closing copy on the new machine.
        var reglages = BuiltinBackup.Instance!.State().Reglages;
        object? dist = null;
        if (remote is not null)
        {
            // The remote view is turned into a JSON node so that "actif" and "adresse" can be read
            // by name without depending on its type.
            var po = JsonSerializer.SerializeToNode(remote.View(false)) as JsonObject;
            dist = new { actif = po?["actif"]?.GetValue<bool>() ?? false, adresse = (string?)po?["adresse"], comptes = remote.Accounts };
        }
        var courriel = false;
        // Any error while reading the mail settings counts as "not configured"; the flag is only
        // reported on the new machine.
        try { courriel = (await mail.ReadAsync(ct)).Configured; } catch { }
        // Uppercase hex SHA-256 of each source file, keyed by its name in the archive. The same
        // map is used for the reread check here and for checking each part during extraction on
        // restore.
        var sums = new JsonObject();
        foreach (var (name, src) in entries)
            sums[name] = await Sha256FileAsync(src, ct);
        // The manifest records format, program version, origin machine, author, licence facts,
        // dossiers, registry and accounts entries, settings and part hashes; RestoreCoreAsync
        // reads all of these.
        var man = new JsonObject
        {
            ["format"] = Format, ["formatVersion"] = FormatVersion,
            ["version"] = Updater.CurrentVersion, ["creeLe"] = DateTimeOffset.Now,
            ["pc"] = Environment.MachineName, ["par"] = by, ["magasin"] = shop, ["installation"] = st.InstallationCode,
            ["licence"] = new JsonObject { ["etat"] = st.State, ["libelle"] = st.Label, ["numero"] = st.Grant?.Serial },
            ["cabinet"] = cabinet.Enabled,
            ["dossiers"] = list,
            ["registre"] = cabinet.Enabled ? "registre.dump" : null,
            ["comptes"] = entries.Any(x => x.Name == "comptes-de-depart.json") ? "comptes-de-depart.json" : null,
            ["reglages"] = new JsonObject
            {
                ["sauvegarde"] = new JsonObject { ["programmee"] = reglages.Programmee, ["heure"] = reglages.Heure,
                    ["garder"] = reglages.Garder, ["garderManuelles"] = reglages.GarderManuelles, ["fermeture"] = reglages.CopieFermeture },
                ["accesDistant"] = dist is null ? null : JsonSerializer.SerializeToNode(dist, Json),
                ["courriel"] = courriel,
            },
            ["fichiers"] = sums,
        };
        // stamp[..13] keeps the time only to the minute, so two preparations in the same minute
        // produce the same name and the later rename replaces the earlier archive.
        var fileName = $"Evsaria-changement-PC-{stamp[..13]}{Extension}";
        var final = Path.Combine(dir, fileName);
        // The archive is built under .tmp and only renamed once verified and flushed. A crash
        // never leaves a half-written .evsaria that FindAsync would list.
        var tmp = final + ".tmp";
        try
        {
            // Both the stream and the zip are closed at the end of this block, which completes the
            // zip's central directory before it is reopened for reading.
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // The manifest is compressed; the parts are stored with NoCompression.
                var manifestEntry = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal);
                await using (var w = manifestEntry.Open()) await w.WriteAsync(System.Text.Encoding.UTF8.GetBytes(man.ToJsonString(Json)), ct);
                foreach (var (nameEntry, path) in entries)
                    zip.CreateEntryFromFile(path, nameEntry, CompressionLevel.NoCompression);
            }
            // Relire le fichier tel qu’il sera donné : un fichier abîmé ne part jamais.
            using (var z = ZipFile.OpenRead(tmp))
                foreach (var (nameEntry, _) in entries)
                {
                    // A part missing from the freshly written zip, or one whose rehash differs
                    // from sums, aborts before the archive ever gets its final name.
                    var p = z.GetEntry(nameEntry) ?? throw new InvalidOperationException("partie absente du fichier : " + nameEntry + " / جزء ناقص في الملف: " + nameEntry);
                    await using var s = p.Open();
                    if (Convert.ToHexString(await SHA256.HashDataAsync(s, ct)) != (string)sums[nameEntry]!)
                        throw new InvalidOperationException("relecture du fichier : partie abîmée " + nameEntry + " / إعادة قراءة الملف: جزء تالف " + nameEntry);
                }
            // Reopened only to force the written bytes to disk with Flush(true) before the rename
            // makes the archive visible.
            await using (var fsf = new FileStream(tmp, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                fsf.Flush(true);
            // Overwrites an archive with the same name (same minute) in the working folder.
            File.Move(tmp, final, true);
        }
        catch
        {
            // Any failure, including a failed reread, removes the half-built .tmp and rethrows, so
            // the job reports the original error.
            try { File.Delete(tmp); } catch { }
            throw;
        }
        finally
        {
            // Runs on success and failure alike; deleting the temporary accounts file is best
            // effort.
            foreach (var t in temp) try { File.Delete(t); } catch { }
        }
        // Keeps the three most recently written archives and deletes the rest. For example, with
        // five archives the two oldest go. The new archive was just renamed, so it counts among
        // the three.
        foreach (var extra in Directory.GetFiles(dir, "Evsaria-changement-PC-*.evsaria")
            .Select(p => new FileInfo(p)).OrderByDescending(i => i.LastWriteTimeUtc).Skip(3))
        {
            try { File.Delete(extra.FullName); } catch { }
        }

        var size = new FileInfo(final).Length;
        string? h;
        // Hash of the whole archive; CopyToDrive compares each drive copy against this value from
        // prepare.json.
        h = await Sha256FileAsync(final, ct);
        var notice = new JsonObject
        {
            ["le"] = DateTimeOffset.Now, ["fichier"] = fileName, ["taille"] = size, ["sha256"] = h,
            ["par"] = by, ["dossiers"] = numbers.Count,
        };
        // Written last, and only after a verified rename, so prepare.json never points at an
        // archive that failed.
        await WriteJsonAsync(PreparedPath, notice, ct);
        BuiltinBackup.Instance!.Note($"Changement de PC : fichier {fileName} préparé ({size / 1048576.0:0.0} Mo, {numbers.Count} dossier(s)) par {by}.");
        return new { fichier = fileName, taille = size, dossiers = numbers.Count, le = DateTimeOffset.Now };
    }

    /// <summary>
    /// Returns the notice only if it parses and the archive it names still exists in Dir(). IO and
    /// JSON errors give null, and so does the RuleException Dir() raises when the backup tool is
    /// unavailable.
    /// </summary>
    private JsonObject? Prepared()
    {
        try
        {
            if (!File.Exists(PreparedPath)) return null;
            if (JsonNode.Parse(File.ReadAllText(PreparedPath)) is not JsonObject o) return null;
            var f = (string?)o["fichier"];
            return f is not null && File.Exists(Path.Combine(Dir(), f)) ? o : null;
        }
        catch (Exception e) when (e is IOException or JsonException or RuleException)
        {
            return null;
        }
    }

    /// <summary>Le fichier préparé et non encore donné, s’il est toujours là.</summary>
    public string? PreparedFile()
    {
        // Full path of the prepared archive, or null when Prepared() found no usable notice.
        var p = Prepared();
        return p is null ? null : Path.Combine(Dir(), (string)p["fichier"]!);
    }

    /// <summary>Le fichier préparé ne sert plus : rester sur ce PC l’annule (on le renomme, il reste sous le coude).</summary>
    public void KeepThisPc()
    {
        // The notice is renamed with an .annule- and time suffix rather than deleted, so
        // Prepared() stops seeing it while the archive itself stays on disk. IO errors are
        // ignored.
        try
        {
            if (File.Exists(PreparedPath))
                File.Move(PreparedPath, PreparedPath + ".annule-" + Stamp(), true);
        }
        catch (IOException) { }
    }

    // ---- clés USB / supports amovibles ----

    /// <summary>Supports de données branchés (clé USB, disque externe) — avec espace libre.</summary>
    public static IReadOnlyList<(string Id, string Root, string Label, long Free)> Drives(bool all = false)
    {
        // Each entry holds an id, a root path, a display label and the free bytes.
        var list = new List<(string, string, string, long)>();
        // EVSARIA_PCCHANGE_USB is a semicolon-separated list of folders offered as drives.
        // Entries that do not exist are skipped. Their free space is that of the volume holding
        // them.
        var envDrives = Environment.GetEnvironmentVariable("EVSARIA_PCCHANGE_USB");
        if (envDrives is not null && envDrives.Length > 0)
            foreach (var rawRoot in envDrives.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Directory.Exists(rawRoot)) continue;
                // Ids are "u" plus the current list position, so an id is valid only while the
                // drive set and its order stay the same between listing and use. The label is the
                // folder's last name, and the free space is that of the volume holding it.
                list.Add(("u" + list.Count, rawRoot, Path.GetFileName(rawRoot.TrimEnd('/', '\\')), new DriveInfo(Path.GetPathRoot(Path.GetFullPath(rawRoot))!).AvailableFreeSpace));
            }
        // On other systems only the folders from the environment variable are offered.
        if (OperatingSystem.IsWindows())
        {
            // Falls back to C:\ if the Windows folder has no root.
            var sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            foreach (var di in DriveInfo.GetDrives())
            {
                try
                {
                    if (!di.IsReady) continue;
                    // Removable drives are always offered. Fixed drives are offered only when all
                    // is true or the drive is not the system drive; FindAsync passes all: true,
                    // while StateAsync and CopyToDrive use the default.
                    if (di.DriveType == DriveType.Removable
                        || (di.DriveType == DriveType.Fixed && (all || !string.Equals(di.RootDirectory.FullName, sysRoot, StringComparison.OrdinalIgnoreCase))))
                        list.Add(("u" + list.Count, di.RootDirectory.FullName,
                            (di.RootDirectory.FullName.TrimEnd('\\') + " " + di.VolumeLabel).Trim(), di.AvailableFreeSpace));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        return list;
    }

    /// <summary>Copie le fichier préparé vers une clé (crée ses dossiers), en asynchrone.</summary>
    public Job CopyToDrive(string driveId)
    {
        // There must be a prepared archive first; otherwise the request is refused with
        // PCCHANGE_NO_FILE.
        var src = PreparedFile() ?? throw new RuleException("PCCHANGE_NO_FILE",
            Bi("Préparez d’abord le fichier du changement de PC.", "حضّر أولا ملف تغيير الحاسوب."), 409);
        // The drive is looked up in a fresh listing. A missing id yields the default tuple, whose
        // null Root is the "not found" signal tested next.
        var drive = Drives().FirstOrDefault(x => x.Id == driveId);
        if (drive.Root is null)
            throw new RuleException("PCCHANGE_NO_DRIVE",
                Bi("Clé USB introuvable : branchez-la, attendez quelques secondes puis « Actualiser ».",
                   "مفتاح USB غير موجود: أدخله وانتظر ثوان ثم « تحديث »."), 409);
        var size = new FileInfo(src).Length;
        // Requires 16 MiB more than the archive size. For example, a 500 MiB archive needs at
        // least 516 MiB free.
        if (drive.Free < size + 16 * 1048576L)
            throw new RuleException("PCCHANGE_DRIVE_FULL",
                Bi($"Pas assez de place sur la clé USB : il faut {size / 1048576.0:0.#} Mo.",
                    $"لا توجد مساحة كافية في مفتاح USB: يلزم {size / 1048576.0:0.#} ميغا."), 409);
        return Start("copier", 2, async (j, ct) =>
        {
            j.Texte = Bi("Copie sur la clé USB…", "النسخ إلى مفتاح USB…");
            var dir = Path.Combine(drive.Root, UsbFolder);
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, Path.GetFileName(src));
            var tmp = target + ".tmp";
            // Copied to a .tmp name with 1 MiB buffers, so a failed or half-done copy never
            // carries the final .evsaria name.
            await using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, useAsync: true))
            {
                await using var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, useAsync: true);
                await input.CopyToAsync(output, ct);
                await output.FlushAsync(ct);
                // FlushAsync empties the stream buffer; Flush(flushToDisk: true) asks the system
                // to write through to the device before the copy is read back.
                output.Flush(flushToDisk: true);
            }
            j.Etape = 1; j.Texte = Bi("Vérification de la copie…", "التحقق من النسخة…");
            // The USB copy is checked against the sha256 in prepare.json. A bad copy is deleted
            // and never renamed to its final .evsaria name.
            if (await Sha256FileAsync(tmp, ct) != (string?)Prepared()?["sha256"])
            {
                try { File.Delete(tmp); } catch { }
                throw new RuleException("PCCHANGE_COPY_BAD",
                    Bi("La copie sur la clé USB est abîmée : essayez une autre clé.", "النسخة في مفتاح USB تالفة: جرّب مفتاحا آخر."), 409);
            }
            // The copy takes its final name only after its hash matched, replacing any earlier
            // copy of the same name on the drive.
            File.Move(tmp, target, true);
            BuiltinBackup.Instance!.Note($"Changement de PC : fichier copié vers {target}.");
            return new { fichier = target, cle = drive.Label };
        });
    }

    // ---- trouver des fichiers (clé USB, recus) ----

    public sealed record Summary(string Id, string Nom, long Taille, DateTimeOffset Date, string Lieu, string Version,
        DateTimeOffset? CreeLe, string? Pc, string? Magasin, string? Licence, int Dossiers, string[]? NomsDossiers,
        string? Erreur);

    /// <summary>Fichiers de changement de PC trouvables : lecteurs, recus/. Lecture du manifeste seul.</summary>
    public async Task<IReadOnlyList<Summary>> FindAsync(CancellationToken ct)
    {
        // Filled by the local Scan function as (path, place) pairs.
        var paths = new List<(string Path, string Lieu)>();
        // all: true, so the system drive is scanned too. Each root is scanned both directly and
        // inside UsbFolder.
        foreach (var d in Drives(all: true))
        {
            // Both the drive root and its Evsaria-changement-PC folder are scanned, since the
            // user may have put the file in either place.
            Scan(d.Root, d.Label);
            Scan(Path.Combine(d.Root, UsbFolder), d.Label);
        }
        // Received() throws RuleException when the backup tool is unavailable, in which case the
        // received folder is simply not searched.
        try { Scan(Received(), "envoyé"); } catch (RuleException) { }
        var list = new List<Summary>();
        // Duplicates are removed by full path, and at most 40 files are summarised, so a drive
        // full of .evsaria files cannot stall the search.
        foreach (var (path, lieu) in paths.DistinctBy(x => Path.GetFullPath(x.Path)).Take(40))
            list.Add(await SummarizeAsync(path, lieu, ct));
        // Newest first, by the manifest's creation time or, when that is missing (unreadable
        // file), by the file's write time.
        return list.OrderByDescending(x => x.CreeLe ?? x.Date).ToArray();

        void Scan(string dir, string lieu)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Only the top level of each folder is searched, not subfolders; access and IO
                // errors just skip that folder.
                foreach (var f in Directory.EnumerateFiles(dir, "*" + Extension)) paths.Add((f, lieu));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Registers the path in found before trying to read it, so even a file whose manifest fails is
    /// listed and can be chosen. In that case, RestoreCoreAsync reports the error again when it
    /// reads the manifest.
    /// </summary>
    private async Task<Summary> SummarizeAsync(string path, string lieu, CancellationToken ct)
    {
        // Each listed file's id (its path) is what Restore accepts.
        lock (found) found[path] = path;
        try
        {
            var man = await ReadManifestAsync(path, ct);
            var dossiers = man["dossiers"] as JsonArray;
            // Dossier names sorted by number; a missing name becomes an empty string.
            var noms = dossiers?.OfType<JsonObject>().OrderBy(d => (int?)d["numero"] ?? 0)
                .Select(d => (string?)d["nom"] ?? "").ToArray();
            return new Summary(path, Path.GetFileName(path), new FileInfo(path).Length, new FileInfo(path).LastWriteTimeUtc, lieu,
                (string?)man["version"] ?? "?", man["creeLe"]?.GetValue<DateTimeOffset>(), (string?)man["pc"],
                (string?)man["magasin"], (string?)man["licence"]?["libelle"],
                dossiers?.Count ?? 1, noms, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or RuleException)
        {
            // Errors listed in the filter give a summary with Version "?", zero dossiers and the
            // exception message in Erreur, instead of failing the whole search.
            var fi = new FileInfo(path);
            return new Summary(path, fi.Name, fi.Length, fi.LastWriteTimeUtc, lieu, "?", null, null, null, null, 0, null, e.Message);
        }
    }

    /// <summary>
    /// Opens the zip and parses only its manifest, checking it in order: entry present, at most 1
    /// MiB uncompressed, a JSON object with the right format, formatVersion present and not newer,
    /// and every part name allowed. Each failure is a RuleException with status 409. A file that is
    /// not a zip at all surfaces as InvalidDataException from ZipFile.OpenRead.
    /// </summary>
    private static async Task<JsonObject> ReadManifestAsync(string path, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(path);
        var e = zip.GetEntry(ManifestEntry) ?? throw new RuleException("PCCHANGE_BAD_FILE",
            Bi("Ce fichier n’est pas un fichier de changement de PC Evsaria.", "هذا الملف ليس ملف تغيير حاسوب دوليسوفت."), 409);
        // Uses the declared uncompressed length, so an oversized manifest is refused before any of
        // it is parsed.
        if (e.Length > 1048576)
            throw new RuleException("PCCHANGE_BAD_FILE",
                Bi("Fichier de changement de PC abîmé.", "ملف تغيير الحاسوب تالف."), 409);
        await using var s = e.Open();
        if (await JsonNode.ParseAsync(s, cancellationToken: ct) is not JsonObject o || (string?)o["format"] != Format)
            throw new RuleException("PCCHANGE_BAD_FILE",
                Bi("Ce fichier n’est pas un fichier de changement de PC Evsaria.", "هذا الملف ليس ملف تغيير حاسوب دوليسوفت."), 409);
        var ver = (int?)o["formatVersion"];
        if (ver is null || ver > FormatVersion)
            throw new RuleException("PCCHANGE_NEWER",
                Bi("Ce fichier vient d’une version plus récente de Evsaria : mettez d’abord ce PC à jour.",
                    "هذا الملف من نسخة أحدث من دوليسوفت: حدّث هذا الحاسوب أولا."), 409);
        // The part-name check runs only when "fichiers" is an object; RestoreCoreAsync repeats it
        // on the manifest it reads again.
        if (o["fichiers"] is JsonObject files)
            if (files.Select(kv => kv.Key).FirstOrDefault(k => !PartName(k)) is { } unknown)
                throw new RuleException("PCCHANGE_BAD_FILE",
                    Bi("Fichier abîmé : partie inconnue (" + Safe(unknown) + ").",
                        "ملف تالف: جزء غير معروف (" + Safe(unknown) + ")."), 409);
        return o;
    }

    /// <summary>
    /// Also used outside this class (internal) to test a single part name against PartRx.
    /// </summary>
    internal static bool PartName(string name) => PartRx.IsMatch(name);
    /// <summary>
    /// Keeps only letters, digits, '-', '.' and '_', at most 60 characters, so an unknown part name
    /// can be echoed in an error message.
    /// </summary>
    private static string Safe(string name) => new(name.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_').Take(60).ToArray());

    /// <summary>
    /// Appends a separator to the folder before the prefix test, so "/a/bc/f" is not counted as
    /// inside "/a/b". Comparison ignores case only on Windows.
    /// </summary>
    private static bool Inside(string file, string folder)
    {
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(root,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    // ---- recevoir / importer un fichier ----

    /// <summary>Reçoit (Envoyer sur ce PC / glisser), vérifie le manifeste, garde sous recus.</summary>
    /// <summary>Réserve laissée sur le disque pour qu’un envoi trop gros ne l’épuise pas : au lieu d’un disque
    /// plein en pleine écriture (fichier coupé), l’envoi est refusé d’entrée.</summary>
    private const long ReceiveMargeOctets = 200 * 1048576L;

    /// <summary>
    /// Streams an upload into Received()/name.tmp, checking free space at the start when a length
    /// is given and again every 256 MiB. It then checks the manifest on the .tmp, renames it and
    /// returns its summary, which also registers it in found. A non-zip upload becomes
    /// PCCHANGE_BAD_FILE; any other failure deletes the .tmp and rethrows.
    /// </summary>
    public async Task<Summary> ReceiveAsync(Stream body, string? name, CancellationToken ct, long? length = null)
    {
        var dir = Received();
        Directory.CreateDirectory(dir);
        // On ne garde que les caractères d’un nom de fichier ordinaire, comme pour les noms lus
        // dans le fichier.
        var fileName = new string(Path.GetFileName(name ?? "").Where(ch =>
            char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_').ToArray());
        // A name that, after filtering, lacks the extension (including an empty one) is replaced
        // by a generated name with the current time.
        if (!fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            fileName = "Evsaria-changement-PC-recu-" + Stamp() + Extension;
        // An upload with the same name as an earlier one replaces it at the final rename.
        var target = Path.Combine(dir, fileName);
        var tmp = target + ".tmp";
        // Une taille annoncée à l’avance (Content-Length) refuse d’entrée ce qui ne tient pas.
        if (length is > 0 && DiskFree() < length + ReceiveMargeOctets)
            throw LowDiskError(length.Value + ReceiveMargeOctets);
        try
        {
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, useAsync: true))
            {
                var buf = new byte[1048576];
                // The first mid-copy space check happens after 256 MiB, then every further 256
                // MiB.
                long done = 0, nextCheck = 256 * 1048576L;
                int n;
                while ((n = await body.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    // Le disque s’épuise PENDANT la copie : refus net, pas un fichier coupé dans recus.
                    if (done >= nextCheck)
                    {
                        nextCheck = done + 256 * 1048576L;
                        // For example, after 768 MiB written with only 150 MiB left, the copy
                        // stops and the error asks for 768 + 200 = 968 MiB.
                        if (DiskFree() < ReceiveMargeOctets) throw LowDiskError(done + ReceiveMargeOctets);
                    }
                }
            }
            // ZipFile.OpenRead throws InvalidDataException on data that is not a zip, which the
            // first catch turns into the bad-file message.
            await ReadManifestAsync(tmp, ct); // vérifie sous sa forme finale avant de l’adopter
            File.Move(tmp, target, true);
        }
        catch (InvalidDataException)
        {
            try { File.Delete(tmp); } catch { }
            throw new RuleException("PCCHANGE_BAD_FILE",
                Bi("Ce fichier n’est pas un fichier de changement de PC Evsaria (ou il est incomplet).",
                    "هذا الملف ليس ملف تغيير حاسوب دوليسوفت (أو هو ناقص)."), 409);
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
        // Summarising registers the new file's path in found, so the caller can pass the returned
        // id straight to Restore.
        return await SummarizeAsync(target, "envoyé", ct);

        long DiskFree()
        {
            // If the free space cannot be read, the value is long.MaxValue, so the space checks
            // always pass.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace; }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return long.MaxValue; }
        }
    }

    /// <summary>
    /// The needed size is shown in whole MiB. For example, need = 209715200 bytes shows as 200 Mo.
    /// </summary>
    internal static RuleException LowDiskError(long need) => new("BACKUP_LOW_DISK",
        Bi(
            $"Pas assez de place sur le disque de ce PC pour recevoir ce fichier : il faut au moins " +
            $"{need / 1048576.0:0} Mo libres. Libérez de la place (ou laissez le fichier sur la clé USB " +
            $"et utilisez « Rechercher sur la clé USB »), puis recommencez.",
            $"لا توجد مساحة كافية في قرص هذا الحاسوب لاستلام هذا الملف: يلزم {need / 1048576.0:0} ميغا على الأقل. " +
            $"حرّر مساحة (أو اترك الملف في مفتاح USB واستعمل « البحث في مفتاح USB »)، ثم أعد المحاولة."), 409);

    /// <summary>Applique un fichier déjà trouvé en lançant la restauration.</summary>
    public Job Restore(Scope scope, string id)
    {
        string? path;
        // A null id is looked up as an empty string, which no summary ever registers.
        lock (found) found.TryGetValue(id ?? "", out path);
        // The file must still exist; a drive unplugged since the search gives PCCHANGE_NO_FILE.
        if (path is null || !File.Exists(path))
            throw new RuleException("PCCHANGE_NO_FILE",
                Bi("Fichier introuvable : cherchez-le à nouveau sur la clé USB.", "الملف غير موجود: ابحث عنه من جديد في مفتاح USB."), 409);
        // Called only for its throw, so an installation without the backup tool is refused before
        // a job starts.
        Backup();
        // Four steps as a placeholder; RestoreCoreAsync resets Etapes to 3 plus the dossier count.
        return Start("restaurer", 4, (j, ct) => RestoreCoreAsync(j, scope, path, ct));
    }

    /// <summary>
    /// Runs on the new machine. It checks the manifest and the application version, checks free
    /// space, then extracts each part to a .tmp while hashing it and renames it only if the hash
    /// matches. It checks that every dump is readable, restores the registry and then dossiers 2
    /// and up as new databases, setting the old ones aside, and then restores dossier 1 through the
    /// imported-backup path. It then reloads the cabinet and applies per-machine settings, writes
    /// the received notice and audits.
    /// </summary>
    private async Task<object?> RestoreCoreAsync(Job j, Scope scope, string path, CancellationToken ct)
    {
        var b = Backup();
        var stamp = Stamp();
        // Digits-only form of the time stamp, used to name the databases set aside by
        // SetAsideAsync.
        var bundleTag = stamp.Replace("-", "");

        j.Texte = Bi("Vérification du fichier…", "التحقق من الملف…");
        var man = await ReadManifestAsync(path, ct);
        // A manifest without a version is treated as "0", so it never counts as newer in the
        // comparison below.
        var manVersion = (string?)man["version"] ?? "0";
        // The application version is compared as well as formatVersion. A file made by a newer
        // Evsaria is refused before anything is extracted.
        if (BuiltinBackup.CompareVersions(manVersion, Updater.CurrentVersion) > 0)
            throw new RuleException("COPY_NEWER",
                Bi($"Ce fichier a été fait par Evsaria {manVersion}, plus récent que la version de ce PC " +
                   $"({Updater.CurrentVersion}) : installez d’abord la version {manVersion} ou plus récente.",
                   $"هذا الملف من إصدار {manVersion} الأحدث من إصدار هذا الحاسوب ({Updater.CurrentVersion}): ثبّت الإصدار {manVersion} أولا."), 409);
        // Sorted by number so the first element is the main dossier whatever the order in the
        // manifest.
        var dossiers = (man["dossiers"] as JsonArray)?.OfType<JsonObject>().OrderBy(d => (int?)d["numero"] ?? 0).ToArray()
                          ?? Array.Empty<JsonObject>();
        // Refuses a manifest whose lowest dossier number is not 1, since the whole restore is
        // built around dossier 1.
        if (dossiers.Length == 0 || (int?)dossiers[0]["numero"] != 1)
            throw new RuleException("PCCHANGE_BAD_FILE",
                Bi("Fichier incomplet : le dossier principal manque.", "ملف ناقص: الملف الرئيسي غير موجود."), 409);
        // Without a "fichiers" object nothing is extracted, and the missing main part is reported
        // after the loop.
        var files = man["fichiers"] as JsonObject ?? new JsonObject();
        if (files.Select(kv => kv.Key).FirstOrDefault(k => !PartName(k)) is { } bad)
            throw new RuleException("PCCHANGE_BAD_FILE",
                Bi("Fichier abîmé : partie inconnue (" + Safe(bad) + ").", "ملف تالف: جزء غير معروف (" + Safe(bad) + ")."), 409);
        j.Etapes = 3 + dossiers.Length;   // fichier + registre + plan + une étape par base

        // Place disque sur ce PC : les bases restaurées valent presque la taille du fichier, la mise
        // à part des bases d’ici encore autant.
        var need = 3L * new FileInfo(path).Length;   // image extraite + bases recréées + plan de secours, large
        // Requires three times the archive size. For example, a 2 GiB archive needs 6 GiB free.
        // Errors while reading the drive skip the check, while the RuleException itself is not
        // caught by the filter and passes through.
        try
        {
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(b.Folder))!).AvailableFreeSpace < need)
                throw new RuleException("BACKUP_LOW_DISK",
                    Bi($"Espace disque insuffisant sur ce PC : il faut au moins {need / 1048576.0:0} Mo libres.",
                        $"مساحة القرص غير كافية في هذا الحاسوب: يلزم {need / 1048576.0:0} ميغا على الأقل."), 409);
        }
        catch (Exception e) when (e is IOException or ArgumentException) { }

        // Extraction dans un dossier dédié à cette restauration ; les parties du dossier n° 1 vont
        // dans le dossier des sauvegardes, sous un nom portant le cachet de l’import.
        var work = Path.Combine(Dir(), "extrait-" + stamp);
        Directory.CreateDirectory(work);
        // Prefix shared by dossier 1's dumps and metadata in the backup folder; it is also the
        // name passed to RestoreImportedAsync and the pattern the failure cleanup deletes.
        var tag = "changement-pc-" + stamp;
        // Turns true just before dossier 1 is restored; from then on a failure no longer deletes
        // the imported files.
        var placed = false;
        // Stays null if any step throws; on success it becomes the job's result.
        JsonObject? receivedNotice = null;
        try
        {
            // Archive part name to extracted path; later steps read it to find the registry, each
            // dossier's dumps and the accounts file.
            var copied = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var zip = ZipFile.OpenRead(path))
            {
                foreach (var kv in files)
                {
                    // Every part listed in the manifest must exist in the zip; a listed but absent
                    // part aborts before anything is overwritten.
                    var entry = zip.GetEntry(kv.Key) ?? throw new RuleException("PCCHANGE_BAD_FILE",
                        Bi($"Fichier incomplet : une partie manque ({kv.Key}).", $"ملف ناقص: جزء ناقص ({kv.Key})."), 409);
                    string target;
                    // Dossier 1's parts go straight to the backup folder under the tag name so
                    // they form an imported backup; every other allowed part is extracted into the
                    // work folder.
                    switch (kv.Key)
                    {
                        case "d0001-magasin.dump": target = Path.Combine(b.Folder, tag + "-magasin.dump"); break;
                        case "d0001-documents.dump": target = Path.Combine(b.Folder, tag + "-documents.dump"); break;
                        default:
                            if (!PartName(kv.Key))
                                throw new RuleException("PCCHANGE_BAD_FILE",
                                    Bi("Fichier abîmé : partie inconnue (" + Safe(kv.Key) + ").",
                                        "ملف تالف: جزء غير معروف (" + Safe(kv.Key) + ")."), 409);
                            target = Path.Combine(work, kv.Key);
                            break;
                    }
                    // Each target must resolve inside its intended folder (the backup folder for
                    // d0001- names, otherwise the work folder) before anything is written.
                    if (!Inside(target, kv.Key.StartsWith("d0001-", StringComparison.Ordinal) ? b.Folder : work))
                        throw new RuleException("PCCHANGE_BAD_FILE", Bi("Fichier abîmé.", "ملف تالف."), 409);
                    // Built once per part and thrown both for a hash mismatch and for corrupt zip
                    // data.
                    var broken = new RuleException("PCCHANGE_BAD_FILE",
                        Bi($"Le fichier est abîmé (partie {kv.Key}) : refaites-le sur l’ancien PC ou recopiez-le.",
                            $"الملف تالف (الجزء {kv.Key}): أعد تحضيره في الحاسوب القديم أو أعد نسخه."), 409);
                    try
                    {
                        // Reads the entry and writes the .tmp in one pass with a 1 MiB buffer,
                        // hashing the same bytes it writes.
                        await using (var input = entry.Open())
                        await using (var output = new FileStream(target + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 1048576, useAsync: true))
                        {
                            // Somme pendant l’écriture : un seul passage au lieu d’écrire puis relire.
                            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                            var buf = new byte[1048576];
                            int n;
                            while ((n = await input.ReadAsync(buf, ct)) > 0)
                            {
                                hash.AppendData(buf, 0, n);
                                await output.WriteAsync(buf.AsMemory(0, n), ct);
                            }
                            // The hash is compared after the flush; a mismatch throws broken, and
                            // the catch below deletes the .tmp.
                            await output.FlushAsync(ct);
                            if (Convert.ToHexString(hash.GetHashAndReset()) != (string)kv.Value!) throw broken;
                        }
                    }
                    catch (InvalidDataException)
                    {
                        // Corrupt compressed data shows up as InvalidDataException while reading;
                        // it is reported with the same "broken part" message.
                        try { File.Delete(target + ".tmp"); } catch { }
                        throw broken;
                    }
                    catch (RuleException) { try { File.Delete(target + ".tmp"); } catch { } throw; }
                    // Renamed to its final name only after a matching hash.
                    File.Move(target + ".tmp", target, true);
                    copied[kv.Key] = target;
                }
            }
            // The main dossier's store dump is the one part no restore can do without.
            if (!copied.ContainsKey("d0001-magasin.dump"))
                throw new RuleException("PCCHANGE_BAD_FILE",
                    Bi("Fichier incomplet : la base principale manque.", "ملف ناقص: القاعدة الرئيسية غير موجودة."), 409);
            // Metadata written next to dossier 1's dumps, marked valid, with their summed size and
            // the source version, so the imported dumps appear as a backup named after the tag.
            await File.WriteAllTextAsync(Path.Combine(b.Folder, tag + ".json"), JsonSerializer.Serialize(new
            {
                nom = tag, lanceLe = DateTimeOffset.Now, origine = "changement-pc",
                taille = copied.Where(x => x.Key.StartsWith("d0001-", StringComparison.Ordinal)).Sum(x => new FileInfo(x.Value).Length),
                valide = true, version = manVersion,
            }, Json), ct);
            // Dernier crible : chaque dump doit être lisible avant d’écraser quoi que ce soit.
            foreach (var kv in copied)
            {
                // Every extracted .dump, including the registry and other dossiers, must pass
                // ReadableAsync before any existing database is touched; the accounts JSON is
                // skipped.
                if (kv.Key.EndsWith(".dump", StringComparison.Ordinal)
                    && !await b.ReadableAsync(kv.Value, ct))
                    throw new RuleException("PCCHANGE_BAD_FILE",
                        Bi($"Une copie du fichier est illisible ({kv.Key}).", $"نسخة من الملف غير مقروءة ({kv.Key})."), 409);
            }

            j.Etape = 1;
            // Base name of the main database; the registry database is this name plus "_registre",
            // and other dossiers use DossierHub.DatabaseName.
            var main = b.MainDatabase;
            // Names returned by SetAsideAsync, reported in the notice as basesGardees.
            var keep = new List<string>();
            j.Phase = 1;

            // Le registre d’abord : le cabinet doit exister avant les bases des dossiers.
            if (copied.TryGetValue("registre.dump", out var regPath))
            {
                j.Texte = Bi("Liste des dossiers (Cabinet)…", "قائمة الملفات (المكتب)…");
                // A non-null result is the name under which the current database was set aside.
                var preR = await b.SetAsideAsync(main + "_registre", bundleTag, ct);
                if (preR is not null) keep.Add(preR);
                await b.RestoreNewDatabaseAsync(main + "_registre", regPath, ct);
            }

            // Dossier 1 is counted as restored from the start; its data is restored later through
            // RestoreImportedAsync.
            var restored = new List<object> { new { numero = 1, nom = (string?)dossiers[0]["nom"] } };
            // Chaque dossier (magasin + documents).
            foreach (var d in dossiers.Skip(1))
            {
                var n = (int?)d["numero"] ?? -1;
                // Numbers outside 2 to MaxNumber are skipped without error, and their parts stay
                // unused in the work folder.
                if (n is < 2 or > DossierHub.MaxNumber) continue;
                j.Texte = Bi($"Dossier n° {n} ({(string?)d["nom"]})…", $"الملف رقم {n}…");
                var mag = DossierHub.DatabaseName(main, n);
                // For each dossier, the store and documents databases are restored in that order;
                // a part absent from the archive is skipped, leaving that database untouched.
                foreach (var (targetDb, key) in new[] { (mag, $"d{n:0000}-magasin.dump"), (mag + "_docs", $"d{n:0000}-documents.dump") })
                {
                    if (!copied.TryGetValue(key, out var src)) continue;
                    var pre = await b.SetAsideAsync(targetDb, bundleTag, ct);
                    if (pre is not null) keep.Add(pre);
                    await b.RestoreNewDatabaseAsync(targetDb, src, ct);
                }
                // Versions différentes : on aligne la structure des bases sur celle de ce PC.
                if (BuiltinBackup.CompareVersions(manVersion, Updater.CurrentVersion) != 0)
                    await CabinetRegistry.RunInitsAsync(
                        DossierHub.ConnectionFor(hub.Master.Connection, n, documents: false),
                        DossierHub.ConnectionFor(hub.Master.Connection, n, documents: true), null, ct);
                // Called right after the dossier's databases were recreated, before moving on to
                // the next dossier.
                hub.ClearPools(n);
                restored.Add(new { numero = n, nom = (string?)d["nom"] });
                j.Etape++;
            }

            j.Texte = Bi("Remise en place des données" + (dossiers.Length > 1 ? " du dossier n° 1" : "") + "… (plusieurs minutes)",
                "إرجاع البيانات… (عدة دقائق)");
            // Set before RestoreImportedAsync so that, from here on, the catch block keeps the
            // imported files.
            placed = true;
            j.Phase = 2;
            // Restores dossier 1 from the backup named by tag.
            await b.RestoreImportedAsync(scope, tag, ct);

            j.Phase = 3;
            j.Etape++;
            // Reloads the registry just restored. Dossiers above 1 are prepared one by one, and a
            // failure there is only logged, so one bad dossier does not stop the rest.
            await cabinet.LoadAsync(ct);
            if (cabinet.Enabled)
                foreach (var d in await cabinet.ListAsync(ct))
                    if (d.Numero > 1)
                        try { await CabinetRegistry.PrepareAsync(hub.Get(d.Numero), ct); }
                        catch (Exception e) { Console.Error.WriteLine($"Changement de PC : dossier {d.Numero} : {e.Message}"); }

            j.Texte = Bi("Derniers réglages pour ce PC…", "آخر الإعدادات لهذا الحاسوب…");
            // The remaining steps act on the master data source of the restored main database.
            var ds = hub.Master.Source;
            // Les postes enregistrés sur le PC d’origine sont libérés.
            int freed;
            // Deletes every seat row, and freed is the number of rows removed.
            await using (var cmd = ds.CreateCommand("DELETE FROM evsaria_l0.licence_postes"))
            {
                freed = await cmd.ExecuteNonQueryAsync(ct);
            }
            var revoked = await TrustedDevices.RevokeAllAsync(ds, LabIds.Tenant, ct);

            // Comptes de départ.
            var imported = 0;
            // Accounts are imported only when the archive carried them; imported is the count
            // ImportStored returns.
            if (copied.TryGetValue("comptes-de-depart.json", out var comptaPath))
                imported = accounts.ImportStored(await File.ReadAllTextAsync(comptaPath, ct));

            // Nouvelle clé de récupération (l’ancienne est annulée).
            var rotation = recovery.Rotate(stamp);

            // Réglages restants (sauvegarde + accès distant).
            var reglages = man["reglages"] as JsonObject;
            // The backup schedule is reapplied from the manifest, but the fourth argument is null,
            // so garderManuelles is not passed on. A RuleException here is only noted in the
            // backup journal.
            var s = reglages?["sauvegarde"] as JsonObject;
            if (s is not null)
                try
                {
                    b.Settings(new BackupSettingsRequest(
                        (bool?)s["programmee"], (string?)s["heure"], (int?)s["garder"], null,
                        (bool?)s["fermeture"]));
                }
                catch (RuleException ex)
                {
                    b.Note("Changement de PC : réglages des sauvegardes non repris : " + ex.Message);
                }
            // The manifest's "actif" and "adresse" are not applied here; they are only copied into
            // the notice.
            var dist = reglages?["accesDistant"] as JsonObject;
            if (remote is not null)
            {
                // Only remote account names of 1 to 64 characters are re-enabled; empty or longer
                // entries are dropped.
                var comptes = dist?["comptes"] as JsonArray;
                if (comptes is not null)
                    foreach (var c in comptes.Select(x => (string?)x).Where(x => x is { Length: > 0 and <= 64 }))
                        remote.SetAccount(c!, true);
            }
            // Licence : relue, puis remise au jour en ligne.
            await licence.StatusAsync(true, ct);
            // The online refresh gets 25 seconds; any failure, including a timeout, leaves online
            // false without stopping the restore.
            var online = false; try { using var lc = CancellationTokenSource.CreateLinkedTokenSource(ct); lc.CancelAfter(TimeSpan.FromSeconds(25)); online = await licence.RefreshOnlineAsync(lc.Token); } catch { }
            // Read again after the refresh attempt, so the notice shows the latest known licence
            // label.
            var licenceStatus = await licence.StatusAsync(true, ct);

            // Nombre de comptes de la base restaurée.
            var users = 0;
            // A database error here leaves the user count at 0 instead of failing the restore.
            try
            {
                await using var cmd = ds.CreateCommand("SELECT count(*) FROM evsaria_l0.app_users");
                users = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            }
            catch (PostgresException) { }

            // Summary of the whole restore, marked unseen ("vu" false), so Notice shows the
            // "received" banner until SeenAsync is called.
            receivedNotice = new JsonObject
            {
                ["le"] = DateTimeOffset.Now, ["de"] = (string?)man["pc"], ["fichier"] = Path.GetFileName(path),
                ["version"] = manVersion, ["magasin"] = (string?)man["magasin"],
                ["dossiers"] = JsonSerializer.SerializeToNode(restored),
                ["comptes"] = users, ["comptesDeDepart"] = imported, ["postesLiberes"] = freed, ["appareilsRevoques"] = revoked,
                ["cleRecuperation"] = rotation,
                ["licence"] = licenceStatus.Label, ["licenceEnLigne"] = online,
                ["accesDistantActif"] = dist?["actif"]?.GetValue<bool>() ?? false,
                ["adresseDistante"] = (string?)dist?["adresse"],
                ["courriel"] = reglages?["courriel"]?.GetValue<bool>() ?? false,
                ["basesGardees"] = JsonSerializer.SerializeToNode(keep),
                ["vu"] = false,
            };
            await WriteJsonAsync(ReceivedPath, receivedNotice!, ct);
            b.Note($"Changement de PC : données du PC « {(string?)man["pc"]} » remises en place ({restored.Count} dossier(s), {freed} poste(s) libéré(s), {revoked} appareil(s) de confiance révoqué(s)).");
            await b.AuditAsync(scope, "pc-change.restored", $"Fichier {Path.GetFileName(path)} du PC {(string?)man["pc"]} : {restored.Count} dossier(s), postes libérés {freed}, appareils révoqués {revoked}");
            // Runs last, after the notice is written and the audit recorded.
            sessions.RevokeAllExcept(null);
        }
        catch
        {
            // Avant la remise en place : les fichiers de l’import sont effacés.
            if (!placed)
                foreach (var f in Directory.GetFiles(b.Folder, tag + "*"))
                    try { File.Delete(f); } catch { }
            // Rethrows the original exception so Start reports it; the work folder is still
            // removed in finally.
            throw;
        }
        finally
        {
            // The extraction folder is deleted whether the restore succeeded or failed.
            try { Directory.Delete(work, true); } catch { }
        }
        // Becomes the job's Resultat; it is non-null only when every step completed.
        return receivedNotice;
    }

    // ---- ce PC : bandeau « fichier reçu » ----

    private JsonObject? ReceivedNotice()
    {
        // Missing, unreadable or unparsable files all give null.
        try { return File.Exists(ReceivedPath) ? JsonNode.Parse(File.ReadAllText(ReceivedPath)) as JsonObject : null; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    /// <summary>Le bandeau annoncé à tout le monde : le fichier reçu pas encore vu, sinon le
    /// préparé ici non encore donné.</summary>
    public object? Notice()
    {
        try
        {
            // An unseen received notice wins; a prepared archive is reported only when there is
            // none and the backup tool is available.
            var r = ReceivedNotice();
            if (r is not null && !((bool?)r["vu"] ?? false))
                return new { forme = "recu", le = (DateTimeOffset?)r["le"], de = (string?)r["de"] };
            if (BuiltinBackup.Instance is { Available: true } && Prepared() is { } p)
                return new { forme = "prepare", le = (DateTimeOffset?)p["le"] };
        }
        catch (RuleException)
        {
        }
        // Null when neither banner applies, or when a path helper throws RuleException.
        return null;
    }

    // ---- lecture commune ----

    public async Task SeenAsync(CancellationToken ct)
    {
        // Does nothing when there is no received notice; otherwise it rewrites the file with "vu"
        // set to true.
        var n = ReceivedNotice();
        if (n is null) return;
        n["vu"] = true;
        await WriteJsonAsync(ReceivedPath, n, ct);
    }

    /// <summary>
    /// Screen state. The prepared notice and the drive list need the backup tool, and the drive
    /// list is also left out when remoteView is true.
    /// </summary>
    public async Task<object> StateAsync(bool remoteView, CancellationToken ct)
    {
        var dispo = BuiltinBackup.Instance is { Available: true };
        return new
        {
            dispo, remoteView, job = View(job),
            preparé = dispo ? Prepared() : null,
            recu = ReceivedNotice(),
            disques = dispo && !remoteView ? Drives().Select(d => new { id = d.Id, label = d.Label, libre = d.Free }) : null,
            accesDistantPossible = remote is not null,
        };
    }

    /// <summary>
    /// Uppercase hex, the same form produced inside PrepareCoreAsync and RestoreCoreAsync, so these
    /// strings compare equal.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string f, CancellationToken ct)
    {
        await using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(s, ct));
    }

    /// <summary>
    /// Writes to path.tmp and then renames over the target, so a reader never sees a half-written
    /// notice.
    /// </summary>
    private static async Task WriteJsonAsync(string path, JsonObject o, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path + ".tmp", o.ToJsonString(Json), ct);
        File.Move(path + ".tmp", path, true);
    }
}
