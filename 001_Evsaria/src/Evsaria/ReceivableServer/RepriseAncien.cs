/*
 * Finds folders on this PC that may hold an old Evsaria base, turns such a base into XML with an
 * external exporter, and passes the result to the WinDev import. Search walks fixed drives, or the
 * roots given in EVSARIA_REPRISE_RECHERCHE, plus the "doli" folders, a few levels deep. It then
 * merges duplicate paths and sorts newest first. ExportAsync checks the folder, copies the base
 * files and the exporter's own folder into a timestamped work folder, runs the exporter there, and
 * polls its output until rapport.txt ends with FIN, the exporter stalls or exits, or 20 minutes
 * pass. A static semaphore allows one export at a time, and the work folder is deleted afterwards.
 * RunAsync wraps this with progress reporting and reads an already exported XML folder directly.
 */
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Npgsql;

namespace Evsaria.ReceivableServer;

public static partial class RepriseAncien
{
    // L'exportateur fourni avec le serveur ; EVSARIA_REPRISE_EXPORTER le remplace.
    public static string? Exporter()
    {
        var chosen = Environment.GetEnvironmentVariable("EVSARIA_REPRISE_EXPORTER");
        // When the override is set but the file does not exist, null is returned and the bundled
        // exporter is not tried.
        if (!string.IsNullOrEmpty(chosen))
        {
            return File.Exists(chosen) ? chosen : null;
        }
        var bundled = Path.Combine(AppContext.BaseDirectory, "exportateur-windev", "ExportEvsariaNG.exe");
        // The bundled exporter is offered only on Windows.
        return OperatingSystem.IsWindows() && File.Exists(bundled) ? bundled : null;
    }

    // Les lecteurs fixes prêts, ou la liste de EVSARIA_REPRISE_RECHERCHE (séparée par ;).
    private static IEnumerable<string> Roots()
    {
        // Entries from the variable are used as given, trimmed and without blanks, with no
        // drive-type filter here; Search keeps only those that exist.
        var chosen = Environment.GetEnvironmentVariable("EVSARIA_REPRISE_RECHERCHE");
        return string.IsNullOrEmpty(chosen)
            ? DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName)
            : chosen.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public static IReadOnlyList<AncienDossier> Search()
    {
        var found = new List<AncienDossier>();
        // With explicit roots, each root is only tested itself (depth 0) and the "doli" pass is
        // skipped; otherwise every drive root is scanned two levels deep.
        var testRoots = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVSARIA_REPRISE_RECHERCHE"));
        var skip = new[] { "windows", "program files", "program files (x86)", "programdata", "$recycle.bin", "system volume information", "recovery", "perflogs" };
        foreach (var root in Roots().Where(Directory.Exists))
        {
            Scan(root, testRoots ? 0 : 2);
        }
        if (!testRoots)
        {
            // Les dossiers « doli » des programmes et des Documents de chaque utilisateur.
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }
                .Concat(SafeDirs(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users")).Select(u => Path.Combine(u, "Documents"))))
            {
                // Only subfolders whose name contains "doli", ignoring case, are scanned, each
                // with a depth of one.
                foreach (var program in SafeDirs(dir).Where(d => Path.GetFileName(d).Contains("doli", StringComparison.OrdinalIgnoreCase)))
                {
                    Scan(program, 1);
                }
            }
        }

        // A folder reached by both passes keeps its first entry, with paths compared ignoring
        // case.
        found = found.GroupBy(f => f.Chemin, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        return found.OrderByDescending(f => f.Modifie).ToList();

        // The depth budget is max: with max 2 on a drive root, the root and its children are
        // tested, and grandchildren are reached with max 0, which only tests the folder itself.
        void Scan(string dir, int max)
        {
            DriveInfo drive;
            // The DriveInfo constructor throws for a root it cannot parse, and such a folder is
            // silently skipped.
            try { drive = new DriveInfo(Path.GetPathRoot(dir) ?? dir); }
            catch { return; }
            // Only fixed and network drives are searched, so removable and optical drives are
            // ignored.
            if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Network)
            {
                return;
            }
            // A candidate only needs a Data subfolder here; the Produit.fic and Tiers.fic check
            // happens later in ExportAsync. A match is still descended into when max allows.
            if (Directory.Exists(Path.Combine(dir, "Data")))
            {
                found.Add(Reconnaitre(dir));
            }
            else if (!testRoots && max > 0)
            {
                Scan(Path.Combine(dir, "Data"), max - 1);
            }
            if (max <= 0)
            {
                return;
            }
            var children = SafeDirs(dir).ToArray(); // un dossier interdit ne stoppe pas ses voisins
            if (children.Length > 800)
            {
                return; // cache, sauvegarde ou gros téléchargement : pas un dossier à installer
            }
            foreach (var child in children)
            {
                var name = Path.GetFileName(child);
                // Dot folders, the system folders listed in skip, and anything under the system
                // drive's Users folder are passed over. User Documents folders are reached only by
                // the "doli" pass.
                if (name.StartsWith('.') || skip.Any(s => name.Equals(s, StringComparison.OrdinalIgnoreCase))
                    || child.StartsWith(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users"), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Scan(child, max - 1);
            }
        }
    }

    /// <summary>
    /// Returns an empty list for a null, empty or missing folder, and on access or I/O errors, so
    /// one unreadable folder does not end the whole search. Other exceptions still propagate.
    /// </summary>
    static IEnumerable<string> SafeDirs(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            return Array.Empty<string>();
        }
        try
        {
            return Directory.GetDirectories(dir);
        }
        catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The fast path uses File.Exists. The fallback lists the .fic files and compares names
    /// ignoring case, so Produit.FIC with tiers.fic counts 2 and passes. Callers check that the
    /// folder exists first, because enumerating a missing folder throws.
    /// </summary>
    private static bool IsData(string dir)
    {
        if (File.Exists(Path.Combine(dir, "Produit.fic")) && File.Exists(Path.Combine(dir, "Tiers.fic")))
        {
            return true;
        }
        var fic = Directory.EnumerateFiles(dir, "*.fic").Select(Path.GetFileName);
        return fic.Count(n => n != null && (n.Equals("Produit.fic", StringComparison.OrdinalIgnoreCase) || n.Equals("Tiers.fic", StringComparison.OrdinalIgnoreCase))) == 2;
    }

    /// <summary>
    /// Shared by all requests. Because ExportAsync waits with a zero timeout, a second export fails
    /// at once with REPRISE_BUSY (409) instead of queuing.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1, 1);

    // Lit tous les .fic et un .REP avec l'exportateur fourni, puis reprend la méthode
    // commune WinDev. N'envoie rien vers Evsaria NG.
    public static async Task<WinDevExport> ExportAsync(string folder, CancellationToken ct)
    {
        // The exporter (409) and folder (422) checks run before the gate is taken, so these
        // failures never hold it.
        var exe = Exporter() ?? throw new RuleException(
            "REPRISE_EXPORTER_MISSING",
            "L’exportateur de l’ancien Evsaria n’est pas installé sur ce PC : utilisez « Choisir le dossier export-xml » (export fait dans WinDev), ou installez le serveur Evsaria NG 1.8 ou plus récent. / أداة تصدير دوليسوفت القديم غير مثبتة في هذا الحاسوب: استعمل « اختيار مجلد export-xml » (تصدير تم في WinDev)، أو ثبّت خادم Evsaria NG 1.8 أو أحدث.",
            409);
        // A folder found by Search holds its base in its Data subfolder.
        if (Directory.Exists(Path.Combine(folder, "Data")) && !IsData(folder)) folder = Path.Combine(folder, "Data");
        // This runs after stepping into a Data subfolder that is not itself the base, so both a
        // Search result and a direct Data path are accepted.
        if (!Directory.Exists(folder) || !IsData(folder))
        {
            throw new RuleException("REPRISE_FOLDER", "Ce dossier ne contient pas de base de l’ancien Evsaria (Produit.fic et Tiers.fic). / هذا المجلد لا يحتوي على قاعدة دوليسوفت القديم (Produit.fic وTiers.fic).", 422);
        }
        if (!await gate.WaitAsync(0, ct))
        {
            throw new RuleException("REPRISE_BUSY", "Une lecture de l’ancien Evsaria est déjà en cours. / توجد قراءة جارية لدوليسوفت القديم.", 409);
        }
        // The work folder is named after the current UTC time to the second, under
        // EVSARIA_REPRISE_TRAVAIL when that is non-empty, else under
        // CommonApplicationData\EvsariaNG\reprise.
        var work = Path.Combine(
            Environment.GetEnvironmentVariable("EVSARIA_REPRISE_TRAVAIL") is { Length: > 0 } wd
                ? wd
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvsariaNG", "reprise"),
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        try
        {
            var baseDir = Directory.CreateDirectory(Path.Combine(work, "base")).FullName;
            var outDir = Path.Combine(work, "xml");
            // Only the top-level files accepted by IsBaseFile are copied; subfolders are not.
            var toCopy = Directory.EnumerateFiles(folder)
                .Where(IsBaseFile)
                .ToList();
            var all = toCopy.Sum(f => new FileInfo(f).Length);
            long total = 0;
            // 4L << 30 is 4,294,967,296 bytes. The total is checked before anything is copied.
            if (all > 4L << 30)
            {
                throw new RuleException("REPRISE_TOO_BIG", "Base de l’ancien Evsaria trop volumineuse (4 Go au plus). / قاعدة دوليسوفت القديم كبيرة جدا (4 جيغا على الأكثر).", 413);
            }
            RepriseProgress.Step("1/3 · Copie de l’ancienne base", "0 Mo sur " + Mo(all));
            foreach (var file in toCopy)
            {
                // Opening the source with Write and Delete sharing allows a file that another
                // program still has open for writing to be read. The exporter only ever sees the
                // copies in baseDir.
                await using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                await using (var dst = File.Create(Path.Combine(baseDir, Path.GetFileName(file))))
                {
                    await src.CopyToAsync(dst, ct);
                }
                // Progress advances by each source file's size, read after its copy.
                total += new FileInfo(file).Length;
                RepriseProgress.Detail($"{Mo(total)} sur {Mo(all)} · {Path.GetFileName(file)}");
            }
            var exeDir = Directory.CreateDirectory(Path.Combine(work, "outil")).FullName;
            // Every file beside the exporter is copied into the work folder, and the exporter runs
            // from there with that folder as its working directory.
            foreach (var f in Directory.EnumerateFiles(Path.GetDirectoryName(exe)!))
            {
                File.Copy(f, Path.Combine(exeDir, Path.GetFileName(f)), true);
            }
            var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(exeDir, Path.GetFileName(exe)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = exeDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each argument, so paths with spaces reach the exporter as single
            // /base= and /sortie= values.
            psi.ArgumentList.Add("/base=" + baseDir);
            psi.ArgumentList.Add("/sortie=" + outDir);
            using var process = System.Diagnostics.Process.Start(psi)
                ?? throw new RuleException("REPRISE_EXPORTER_FAILED", "Impossible de lancer l’exportateur de l’ancien Evsaria. / تعذر تشغيل أداة تصدير دوليسوفت القديم.", 500);
            // Cancelling kills the whole process tree; the registration is disposed when the
            // method returns.
            using var killOnCancel = ct.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            });
            // Both redirected streams are drained at the same time, so the exporter does not block
            // on a full pipe.
            var stdoutReader = process.StandardOutput.ReadToEndAsync(ct);
            var stderrReader = process.StandardError.ReadToEndAsync(ct);
            var report = Path.Combine(outDir, "rapport.txt");
            var deadline = DateTime.UtcNow.AddMinutes(20);
            // The number of .fic files is the expected number of XML outputs, used only for the
            // progress text.
            var tables = toCopy.Count(f => f.EndsWith(".fic", StringComparison.OrdinalIgnoreCase));
            RepriseProgress.Step("2/3 · Lecture par l’exportateur de l’ancien Evsaria", Tables(0, tables));
            int seen = 0;
            var last = DateTime.UtcNow;
            var stalled = false;
            // The stall limit comes from EVSARIA_REPRISE_STALL_SECONDS when that is a positive
            // integer. Otherwise it is 120 seconds.
            var stallAfter = TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("EVSARIA_REPRISE_STALL_SECONDS"), out var s) && s > 0 ? s : 120);
            // The loop polls every 500 ms. It stops on FIN, or 300 ms after the exporter exits, or
            // when the XML count has not changed for longer than stallAfter. With the default 120
            // s, a count stuck at 5 for over two minutes sets stalled.
            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(report) && Done(report))
                {
                    break;
                }
                if (process.HasExited)
                {
                    // Laisser un instant au rapport pour le vider disque puis le relire.
                    await Task.Delay(300, ct);
                    break;
                }
                // Only a new .xml file resets the stall timer; a large table still being written
                // does not.
                var n = Directory.Exists(outDir) ? Directory.EnumerateFiles(outDir, "*.xml").Count() : 0;
                if (n != seen)
                {
                    seen = n;
                    last = DateTime.UtcNow;
                    RepriseProgress.Detail(Tables(n, tables));
                }
                else if (DateTime.UtcNow - last > stallAfter)
                {
                    stalled = true; // plus rien n'avance
                    break;
                }
                await Task.Delay(500, ct);
            }
            // After a stall or the deadline, the exporter gets 1.5 s more and is then killed; kill
            // errors are ignored.
            if (!process.HasExited)
            {
                await Task.Delay(1500, ct); // une dernière chance pour le rapport
                try
                {
                    if (!process.HasExited) process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            }
            // Success is judged only by FIN at the end of the report, not by the exit code.
            if (!File.Exists(report) || !Done(report))
            {
                // The stall delay is shown as minutes and seconds, so 120 gives "2 min 0 s"; an
                // exited exporter reports its exit code, and otherwise the 20-minute deadline is
                // named.
                var why = stalled ? $"il ne lisait plus rien depuis {(int)stallAfter.TotalSeconds / 60} min {(int)stallAfter.TotalSeconds % 60} s ({Tables(seen, tables)})"
                    : process.HasExited ? $"il s’est arrêté (code {process.ExitCode}) après {Tables(seen, tables)}" : "il a dépassé 20 minutes";
                Console.Error.WriteLine("Reprise : exportateur en échec : " + why + ".");
                throw new RuleException("REPRISE_EXPORT_FAILED", $"L’exportateur n’a pas pu lire cette base de l’ancien Evsaria : {why}. Vérifiez que l’ancien Evsaria est fermé, puis réessayez ; sinon, faites l’export dans WinDev et choisissez le dossier « export-xml » (autre méthode). / لم تتمكن أداة التصدير من قراءة قاعدة دوليسوفت القديم هذه: {why}. تحقق من أن دوليسوفت القديم مغلق ثم أعد المحاولة؛ وإلا قم بالتصدير في WinDev واختر مجلد « export-xml » (طريقة أخرى).", 422);
            }
            // All XML is read into memory here, before the finally block deletes the work folder.
            var files = Directory.EnumerateFiles(outDir, "*.xml").Select(f => new RepriseFile(Path.GetFileName(f), File.ReadAllBytes(f))).ToList();
            var export = WinDevExport.Load(files);
            // The report is read as Latin-1, and each line containing ERREUR becomes an import
            // problem with its tabs turned into spaces.
            foreach (var log in File.ReadAllLines(report, System.Text.Encoding.Latin1).Where(l => l.Contains("ERREUR")))
            {
                export.Problems.Add("Table non lue par l’exportateur : " + log.Replace('\t', ' ').Trim());
            }
            return export;
        }
        finally
        {
            // The gate is released first, then the work folder, including the copied base, is
            // deleted; deletion errors are ignored.
            gate.Release();
            try
            {
                if (Directory.Exists(work))
                {
                    Directory.Delete(work, true);
                }
            }
            catch
            {
            }
        }
    }

    // La reprise d'un dossier (POST /api/reprise, ?essai=true pour l'aperçu à blanc) : un dossier « export-xml »
    // (export fait dans WinDev) se lit tel quel, une base de l'ancien Evsaria passe par l'exportateur ; puis
    // RepriseWinDev l'importe. L'avancement se lit sur /api/reprise/progression pendant ce temps.
    public static async Task<RepriseReport> RunAsync(IStore store, Scope scope, RepriseAncienRequest request, bool essai, CancellationToken ct)
    {
        // Progress is ended in the finally block even when the export or the import fails.
        RepriseProgress.Start("Reprise de l’ancien Evsaria");
        try
        {
            // A folder with .xml files that is not itself a base is read directly. Anything else,
            // including a missing folder, goes to ExportAsync, which rejects it with
            // REPRISE_FOLDER when it holds no base.
            var xml = Directory.Exists(request.Dossier) ? Directory.EnumerateFiles(request.Dossier, "*.xml").ToList() : [];
            var export = xml.Count > 0 && !IsData(request.Dossier)
                ? WinDevExport.Load(xml.Select(f => new RepriseFile(Path.GetFileName(f), File.ReadAllBytes(f))))
                : await ExportAsync(request.Dossier, ct);
            RepriseProgress.Step("3/3 · Reprise dans Evsaria NG");
            // essai is passed through, so the import decides whether anything is written.
            return await new RepriseWinDev(store, TimeProvider.System).ImportAsync(export, scope, essai, ct);
        }
        finally { RepriseProgress.End(); }
    }

    /// <summary>
    /// The report is reopened on each call with full sharing, so it can be read while the exporter
    /// still writes it. An IOException, such as a locked or vanished file, counts as not done.
    /// </summary>
    static bool Done(string report)
    {
        try
        {
            using var fs = new FileStream(report, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var r = new StreamReader(fs, System.Text.Encoding.Latin1);
            return r.ReadToEnd().TrimEnd().EndsWith("FIN");
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The extension is lower-cased, so Tiers.FIC gives ".fic" and is accepted.
    /// </summary>
    internal static bool IsBaseFile(string f)
    {
        var ext = Path.GetExtension(f).ToLowerInvariant();
        return ext is ".fic" or ".ndx" or ".mmo" or ".ftx" or ".rep" || Path.GetFileName(f) == ".REP";
    }

    /// <summary>
    /// Tables(3, 10) gives "3 table(s) lue(s) sur 10"; when n exceeds total, as in (12, 10), the
    /// total is left out.
    /// </summary>
    internal static string Tables(int n, int total) => n > total ? $"{n} table(s) lue(s)" : $"{n} table(s) lue(s) sur {total}";
    /// <summary>
    /// Divides by 1,048,576 and formats with one optional decimal in French, so 1,572,864 bytes
    /// gives "1,5 Mo".
    /// </summary>
    internal static string Mo(long b) => (b / 1048576.0).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " Mo";
}
