/*
 * Routes manager-only backup, restore, scheduling and settings requests either to a per-dossier
 * BuiltinBackup or to an external Python script started as a child process. The script is used
 * when EVSARIA_BACKUP_SCRIPT names an existing file; otherwise the built-in backup handles
 * requests, and settings and old-database removal work only in built-in mode. In script mode, at
 * most one job is tracked under the gate lock: Start launches the process and records a running
 * BackupJobView, and Refresh marks it finished once the process has exited. The list of copies,
 * the journal and the schedule state are read from files in the save folder, and the Windows task
 * time comes from schtasks and is cached for a minute.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>Pilote la sauvegarde de la base : soit la sauvegarde intégrée, soit l’outil de sauvegarde externe
/// (script Python) lancé comme processus. Réservé au responsable. Un seul travail à la fois ; l’historique est lu
/// depuis le dossier des sauvegardes et un verrou posé par l’outil empêche de lancer une seconde copie.</summary>
public sealed class BackupActions
{
    /// <summary>
    /// Used when Schedule gets no hour, and as a fallback when a schedule exists but its hour
    /// cannot be read.
    /// </summary>
    public const string DefaultTime = "21:00";
    /// <summary>
    /// Exact task name passed to schtasks /Query /TN in TaskTime.
    /// </summary>
    public const string TaskName = "Evsaria 5163 - sauvegarde quotidienne";

    /// <summary>
    /// The \A and \z anchors force the whole name to be eight digits, a dash and six digits, so a
    /// value with extra characters or path separators never matches; Restore relies on this before
    /// passing the name to the script.
    /// </summary>
    private static readonly Regex CopyName = new(@"\A\d{8}-\d{6}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts 00:00 through 23:59 with two digits on each side: "21:00" passes, while "9:00" and
    /// "24:00" fail.
    /// </summary>
    private static readonly Regex TimeRx = new(@"\A([01]\d|2[0-3]):[0-5]\d\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Null means no external tool, so requests go to the built-in backup.
    /// </summary>
    private readonly string? script;
    private readonly string? python;
    private readonly string? pythonArg;
    private readonly string? saveDir;
    /// <summary>
    /// Set only when there is no script and the master built-in backup is unavailable; Start uses
    /// it as the BACKUP_TOOL_MISSING message.
    /// </summary>
    private readonly string? reason;

    /// <summary>
    /// Guards job, process and taskCache, which requests running at the same time share.
    /// </summary>
    private readonly object gate = new();
    private BackupJobView? job;
    private Process? process;
    /// <summary>
    /// Starting at DateTime.MinValue makes the first TaskTime call run schtasks; Schedule resets it
    /// to the same value to force a fresh query.
    /// </summary>
    private (DateTime At, string? Time) taskCache = (DateTime.MinValue, null);

    // La sauvegarde intégrée (base du dossier choisi au démarrage + base par dossier).
    private readonly BuiltinBackup master;
    /// <summary>
    /// Resolved on every access, not stored: with a strict hub and no dossier chosen (Raw == 0) it
    /// throws 409, otherwise it returns the current dossier's backup or falls back to master.
    /// </summary>
    private BuiltinBackup builtin
    {
        get
        {
            var h = BuiltinBackup.Hub;
            if (h != null && h.Strict && DossierContext.Raw == 0)
                throw new RuleException("DOSSIER_REQUIRED", "Choisissez d’abord le dossier (l’entreprise) à ouvrir. / اختر أولا الملف (المؤسسة) الذي تريد فتحه.", 409);
            return BuiltinBackup.For(DossierContext.Current) ?? master;
        }
    }
    /// <summary>
    /// The &amp;&amp; short-circuits, so when a script is configured the builtin getter and its
    /// dossier check are never reached.
    /// </summary>
    private bool Builtin => script == null && builtin.Available;

    public BackupActions(BuiltinBackup builtin)
    {
        master = builtin;
        var env = Environment.GetEnvironmentVariable("EVSARIA_BACKUP_SCRIPT");
        script = string.IsNullOrEmpty(env) ? null : env;
        // A missing or unset script clears script and returns early, which leaves saveDir, python
        // and pythonArg null.
        if (script == null || !File.Exists(script))
        {
            script = null;
            reason = builtin.Available ? null :
                "La sauvegarde intégrée n’est pas disponible sur ce serveur (outils PostgreSQL introuvables). Evsaria NG fait une copie complète avant chaque mise à jour. / النسخ الاحتياطي المدمج غير متاح على هذا الخادم (أدوات PostgreSQL غير موجودة). يقوم Evsaria NG بنسخة كاملة قبل كل تحديث.";
            return;
        }
        // For a script at /srv/e/app/scripts/backup.py, appRoot is /srv/e/app and the default save
        // folder becomes /srv/sauvegardes-5163.
        var appRoot = Path.GetDirectoryName(Path.GetDirectoryName(script))!;
        var dataRoot = Environment.GetEnvironmentVariable("EVSARIA_BACKUP_DIR");
        // Without EVSARIA_BACKUP_DIR, copies go to "sauvegardes-5163", two levels above appRoot.
        // appRoot is itself two levels above the script, so this is four levels up from the script
        // file.
        saveDir = string.IsNullOrEmpty(dataRoot) ? Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(appRoot))!, "sauvegardes-5163") : dataRoot;
        var py = Environment.GetEnvironmentVariable("EVSARIA_BACKUP_PYTHON");
        // An explicit interpreter is used as given, with no extra argument.
        if (!string.IsNullOrEmpty(py)) { python = py; return; }
        // The Python search order is: EVSARIA_BACKUP_PYTHON, then a bundled env (pythonw before
        // python), then the "py -3" launcher on Windows, then python3.
        var bundledEnv = Path.Combine(Path.GetDirectoryName(appRoot)!, "tools", "python-test-env", "Scripts");
        foreach (var exe in new[] { "pythonw.exe", "python.exe" })                    // pas de fenêtre
            if (File.Exists(Path.Combine(bundledEnv, exe))) { python = Path.Combine(bundledEnv, exe); return; }
        // Start passes "-3" to the launcher before the script path.
        if (OperatingSystem.IsWindows()) { python = "py"; pythonArg = "-3"; return; }
        python = "python3";
    }

    /// <summary>
    /// Every public entry point calls this before doing any other work, so a non-manager gets 403
    /// without any side effect.
    /// </summary>
    private static void RequireManager(Scope scope)
    {
        if (scope.Role != Role.Manager)
            throw new RuleException("FORBIDDEN", "Les sauvegardes et restaurations sont réservées au responsable. / النسخ الاحتياطي والاستعادة مخصصان للمسؤول.", 403);
    }

    public BackupActionsView View(Scope scope)
    {
        RequireManager(scope);
        // Built-in mode returns here without taking the gate.
        if (Builtin)
            return BuiltinView(builtin.State());
        // Refresh runs under the lock so a process that has already exited shows as finished
        // rather than running.
        lock (gate) Refresh();
        var scheduled = Scheduled();
        // Script mode always reports 30 as the keep count and "script" as the mode; the time is
        // filled in only when a schedule was found.
        return new BackupActionsView(script != null, reason, saveDir, job, Journal(), Copies(), scheduled,
            scheduled ? ScheduleTime() : null, 30, "script");
    }

    private BackupActionsView BuiltinView(BuiltinState st)
    {
        // Only complete copies are listed. Known type codes get a French label, and any other
        // value falls to the last arm; rows and countsFromRestore are fixed at 0 and false.
        var copies = builtin.Copies().Where(c => c.Complete).Select(c => new BackupCopy(c.Id, c.At,
            c.Type switch { "auto" => "Automatique", "fermeture" => "À la fermeture", "manuel" => "Manuelle", "avant-restauration" => "Avant restauration",
                "avant-reinitialisation" => "Avant réinitialisation", "avant-production" => "Avant mise en production",
                "avant-exemples" => "Avant données d’exemple", "changement-pc" => "Changement de PC", _ => "Avant mise à jour" },
            c.Bytes, 0, false, c.Type, c.Verified)).ToArray();
        // LastMessage is included only when a built-in job exists, is not running and has an exit
        // code other than 0, which includes a null code.
        return new BackupActionsView(true, null, builtin.Folder, builtin.Job, JournalOf(builtin.Folder), copies,
            st.Reglages.Programmee, st.Reglages.Programmee ? st.Reglages.Heure : null, st.Reglages.Garder, "integree",
            st.Etat.DerniereReussite, st.Etat.DerniereAuto, st.Etat.DerniereErreur, st.Etat.DerniereErreurAt, st.Etat.DerniereAutoEchouee, st.Etat.Avertissement, builtin.NextRun(), st.Reglages.CopierVers, builtin.LowDisk(), builtin.Job is { Running: false, ExitCode: not 0 } ? builtin.LastMessage : null,
            builtin.OldDatabases(), st.Etat.AvisRestauration, st.Reglages.CopieFermeture);
    }

    /// <summary>
    /// Callers must hold gate. Only a running job whose process has exited changes state, and the
    /// process is disposed and dropped so it is not read again.
    /// </summary>
    private void Refresh()
    {
        if (job is { Running: true } && process is { HasExited: true })
        {
            // The with expression keeps the job's kind and start time.
            job = job with { Running = false, FinishedAt = DateTimeOffset.UtcNow, ExitCode = process.ExitCode };
            process.Dispose();
            process = null;
        }
    }

    private BackupJobView Start(string kind, params string[] args)
    {
        if (script == null)
            throw new RuleException("BACKUP_TOOL_MISSING", reason!, 409);
        lock (gate)
        {
            Refresh();
            // Two guards run inside the same lock as the start: a job of this instance that is
            // still running, then the tool's lock file sauvegarde.verrou, which blocks only when
            // it was last written less than two hours ago.
            if (job is { Running: true })
                throw new RuleException("BACKUP_BUSY", "Une opération de sauvegarde est déjà en cours : attendez qu'elle se termine. / توجد عملية نسخ احتياطي جارية: انتظر حتى تنتهي.", 409);
            // Une sauvegarde lancée depuis le PC (outil Python, autre appareil) tient le verrou : on ne
            // lance pas une seconde copie par-dessus.
            if (saveDir != null && File.Exists(Path.Combine(saveDir, "sauvegarde.verrou"))
                && File.GetLastWriteTimeUtc(Path.Combine(saveDir, "sauvegarde.verrou")) > DateTime.UtcNow.AddHours(-2))
                throw new RuleException("BACKUP_BUSY", "Une sauvegarde est déjà en cours (lancée depuis le PC ou la tâche quotidienne). / يوجد نسخ احتياطي جار (بدأ من الحاسوب أو من المهمة اليومية).", 409);
            // No shell is involved, and ArgumentList passes each value as one argument, for
            // example py -3 script --restaurer --copie NAME --oui, with the script's folder as the
            // working directory.
            var psi = new ProcessStartInfo(python!) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(script)! };
            if (pythonArg != null) psi.ArgumentList.Add(pythonArg);
            psi.ArgumentList.Add(script);
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Makes the Python child use UTF-8 for its standard streams.
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            // A null result from Process.Start becomes an exception, so it takes the same
            // BACKUP_START_FAILED path, with status 500 and the exception text.
            try { process = Process.Start(psi) ?? throw new InvalidOperationException(); }
            catch (Exception e) when (e is not RuleException)
            { throw new RuleException("BACKUP_START_FAILED", "Impossible de lancer l'outil de sauvegarde : " + e.Message + " / تعذر تشغيل أداة النسخ الاحتياطي: " + e.Message, 500); }
            // The job is recorded only after a successful start; FinishedAt and ExitCode stay null
            // until Refresh sees the process exit.
            job = new BackupJobView(kind, DateTimeOffset.UtcNow, null, null, true);
            return job;
        }
    }

    public BackupJobView Backup(Scope scope)
    {
        RequireManager(scope);
        // Built-in mode receives the scope, while the script receives only --sauvegarder.
        return Builtin ? builtin.BackupNow(scope) : Start("Sauvegarde", "--sauvegarder");
    }

    /// <summary>Efface (après confirmation « SUPPRIMER ») une ancienne base de ce dossier.</summary>
    public Task<object> DropOldAsync(Scope scope, string name, string? confirm, CancellationToken ct)
    {
        RequireManager(scope);
        if (!Builtin) throw new RuleException("BACKUP_SETTINGS_UNAVAILABLE", "Disponible avec la sauvegarde intégrée. / متاح مع النسخ الاحتياطي المدمج.", 409);
        // The text is trimmed and upper-cased, so " supprimer " is accepted and a null value
        // fails; a null name is passed on as "".
        if ((confirm ?? "").Trim().ToUpperInvariant() != "SUPPRIMER") throw new RuleException("CONFIRM_DROP", "Tapez SUPPRIMER pour confirmer : cette ancienne base sera effacée définitivement. / اكتب «حذف» للتأكيد: ستحذف هذه القاعدة القديمة نهائيا.", 422);
        return builtin.DropOldAsync(scope, name ?? "", ct);
    }

    public void DismissNotice(Scope scope)
    {
        RequireManager(scope);
        // Does nothing in script mode.
        if (Builtin) builtin.DismissNotice();
    }
    public object Settings(Scope scope, BackupSettingsRequest? request)
    {
        RequireManager(scope);
        if (!Builtin) throw new RuleException("BACKUP_SETTINGS_UNAVAILABLE", "Réglages disponibles avec la sauvegarde intégrée. / الإعدادات متاحة مع النسخ الاحتياطي المدمج.", 409);
        // A null request becomes one with all fields null. The audit line records the resulting
        // settings, with "—" when no copy target is set.
        var s = builtin.Settings(request ?? new BackupSettingsRequest(null, null, null, null));
        builtin.AuditAsync(scope, "settings", $"programmée={s.Programmee} heure={s.Heure} garder={s.Garder} copierVers={s.CopierVers ?? "—"} fermeture={s.CopieFermeture}");
        return s;
    }
    public BackupJobView Schedule(Scope scope, string? heure = null)
    {
        RequireManager(scope);
        // Clears the cache first, so the next View queries schtasks again instead of reusing a
        // value up to a minute old.
        lock (gate) taskCache = (DateTime.MinValue, null);
        // A null or blank hour becomes "21:00", " 07:30 " is trimmed to "07:30", and "7:30" is
        // rejected with 422.
        var t = string.IsNullOrWhiteSpace(heure) ? DefaultTime : heure.Trim();
        if (!TimeRx.IsMatch(t))
            throw new RuleException("INVALID_TIME", "Heure de la sauvegarde : HH:MM (ex. 21:00). / ساعة النسخ الاحتياطي: HH:MM (مثال 21:00).", 422);
        if (Builtin)
        {
            // Turns on Programmee with the new hour and leaves the other settings null; the
            // returned job is already finished, with exit code 0 and the same start and end time.
            builtin.Settings(new BackupSettingsRequest(true, t, null, null));
            builtin.AuditAsync(scope, "scheduled", "Chaque jour à " + t);
            var ok = DateTimeOffset.UtcNow;
            return new BackupJobView("Programmation", ok, ok, 0, false);
        }
        return Start("Programmation", "--programmer", "--heure", t);
    }
    public BackupJobView Restore(Scope scope, RestoreBackupRequest request)
    {
        RequireManager(scope);
        // The confirmation is checked before the copy name, so a wrong word fails even when the
        // name is valid.
        if (request.Confirm?.Trim().ToUpperInvariant() != "RESTAURER")
            throw new RuleException("CONFIRM_RESTORE", "Tapez RESTAURER pour confirmer : les données reviendront à l'état de la copie choisie. / اكتب «استعادة» للتأكيد: ستعود البيانات إلى حالة النسخة المختارة.", 422);
        var name = request.Copy?.Trim() ?? "";
        if (Builtin) return builtin.Restore(scope, name);
        // Copies lists only the 30 newest names that have a readable manifest, so an older copy or
        // one with a broken manifest is rejected here.
        if (!CopyName.IsMatch(name) || !Copies().Any(c => c.Name == name))
            throw new RuleException("UNKNOWN_COPY", "Cette copie n'existe pas ou n'est pas complète : choisissez-en une dans la liste. / هذه النسخة غير موجودة أو غير مكتملة: اختر نسخة من القائمة.", 422);
        return Start("Restauration", "--restaurer", "--copie", name, "--oui");
    }

    private IReadOnlyList<BackupCopy> Copies()
    {
        // Returns an empty list in built-in mode or when the folder is absent.
        if (saveDir == null || !Directory.Exists(saveDir)) return [];
        var list = new List<BackupCopy>();
        // Names are sorted in ordinal descending order and the first 30 are taken before any
        // manifest is read, so an unreadable manifest leaves fewer than 30 entries.
        foreach (var name in Directory.GetDirectories(saveDir).Select(Path.GetFileName)
            .Where(n => n != null && CopyName.IsMatch(n)).OrderDescending().Take(30))
        {
            try
            {
                // A copy needs manifeste.json and a parseable "at"; a missing kind, bytes or rows
                // becomes "" or 0, and countsFromRestore counts only when it is the JSON literal
                // true.
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(saveDir, name!, "manifeste.json")));
                var root = doc.RootElement;
                list.Add(new BackupCopy(name!, DateTimeOffset.Parse(root.GetProperty("at").GetString()!),
                    root.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "",
                    root.TryGetProperty("bytes", out var bv) ? bv.GetInt64() : 0,
                    root.TryGetProperty("rows", out var rv) ? rv.GetInt64() : 0,
                    root.TryGetProperty("countsFromRestore", out var cv) && cv.ValueKind == JsonValueKind.True));
            }
            catch { /* copie incomplète : ignorée, pas listée */ }
        }
        return list;
    }

    private IReadOnlyList<string> Journal() => saveDir is null ? [] : JournalOf(saveDir);
    private static IReadOnlyList<string> JournalOf(string dir)
    {
        var file = Path.Combine(dir, "journal.txt");
        if (!File.Exists(file)) return [];
        try
        {
            // Sharing ReadWrite and Delete lets the tool keep writing or replace the journal while
            // it is being read.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // For a file larger than 64 KiB, only the last 65536 bytes are read.
            if (fs.Length > 65536) fs.Seek(-65536, SeekOrigin.End);
            using var reader = new StreamReader(fs);
            // TrimEntries strips the \r of CRLF lines, blank lines are dropped, and at most the
            // last 8 lines are returned.
            return [.. reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(8)];
        }
        catch { return []; }
    }

    /// <summary>Le PC (marqueur posé par l’outil, ou tâche Windows) a-t-il la sauvegarde quotidienne ?</summary>
    private bool Scheduled() => saveDir is { } d
        && (File.Exists(Path.Combine(d, "programmee.txt")) || File.Exists(Path.Combine(d, "programmee.json")) || TaskTime() != null);

    /// <summary>L’heure de la sauvegarde quotidienne (celle écrite par l’outil, sinon celle de la tâche Windows).</summary>
    private string? ScheduleTime()
    {
        try
        {
            // saveDir is non-null here because ScheduleTime is called only after Scheduled
            // returned true, which requires it.
            var f = Path.Combine(saveDir!, "programmee.json");
            if (File.Exists(f))
            {
                using var j = JsonDocument.Parse(File.ReadAllText(f));
                // A stored hour is used only if it passes TimeRx; otherwise the method falls
                // through to the task time.
                if (j.RootElement.TryGetProperty("heure", out var h) && h.GetString() is { } t && TimeRx.IsMatch(t)) return t;
            }
        }
        catch { }
        // A marker file with no readable time still reports a time, DefaultTime ("21:00"), so the
        // page never shows a scheduled backup with no hour.
        return TaskTime() ?? DefaultTime;
    }

    /// <summary>L’heure de la tâche planifiée Windows de sauvegarde quotidienne, ou null si elle n’existe pas
    /// (ou sur un autre système). Le résultat est gardé une minute.</summary>
    private string? TaskTime()
    {
        // On other systems or without a script, this returns null without touching the cache.
        if (!OperatingSystem.IsWindows() || script is null) return null;
        lock (gate)
        {
            // A null result is cached too, so a missing task is not queried again for a minute.
            if (DateTime.UtcNow - taskCache.At < TimeSpan.FromMinutes(1)) return taskCache.Time;
            string? heure = null;
            try
            {
                // Standard output carries the task XML; standard error is redirected but never
                // read.
                var psi = new ProcessStartInfo("schtasks") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var a in new[] { "/Query", "/TN", TaskName, "/XML" }) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                var xml = p is null ? "" : p.StandardOutput.ReadToEnd();
                // Waits up to 5 s. If the process has not exited by then, reading ExitCode throws
                // and the catch leaves heure null.
                p?.WaitForExit(5000);
                // Takes HH:MM after the T of StartBoundary, so a value ending in T21:00:00 gives
                // "21:00".
                var m = Regex.Match(xml, @"<StartBoundary>[^<]*T(\d{2}:\d{2})");
                // A zero exit code means the task exists. If no StartBoundary time can be read,
                // DefaultTime is reported rather than null, so the task still counts as scheduled.
                if (p is not null && p.ExitCode == 0)
                    heure = m.Success ? m.Groups[1].Value : DefaultTime;     // la tâche existe, heure non lue
            }
            catch { }
            // Stores the result, including null after any failure, with the current time.
            taskCache = (DateTime.UtcNow, heure);
            return heure;
        }
    }

}

/// <summary>Les réglages de la sauvegarde intégrée.</summary>
public sealed record BuiltinSettings(bool Programmee = false, string Heure = "21:00", int Garder = 30, int GarderManuelles = 30, string? CopierVers = null, int GarderAvant = 10, bool? Fermeture = null)
    { public bool CopieFermeture => Fermeture ?? true; }   // copie à la fermeture : activée par défaut
