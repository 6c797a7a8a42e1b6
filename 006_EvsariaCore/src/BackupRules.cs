/*
 * Checks externally reported backup runs before they are stored, and turns stored runs into one
 * protection state for display. Validate rejects a report with an empty id, an unknown status or
 * kind, a time outside five years back to one hour ahead, negative counts, or an empty successful
 * copy. Each rejection is a bilingual RuleException coded INVALID_BACKUP with 422. View orders
 * runs newest first, measures hours since the newest OK run, and grades that age against OkHours
 * and LateHours into a level and a French and Arabic summary.
 */
namespace Evsaria.Core;

/// An externally observed backup/restore observation.
public sealed record ReportBackupRun(
    Guid Id,
    DateTimeOffset At,
    string Status,
    string Kind,
    long Bytes,
    int Tables,
    long Rows,
    string Folder,
    string Message,
    bool RestoreTested);

/// One protection state, with a bilingual summary.
public sealed record BackupsView(
    bool Installed,
    string Level,
    string Summary,
    DateTimeOffset? LastSuccessAt,
    double? HoursSinceSuccess,
    BackupRun? LastRun,
    IReadOnlyList<BackupRun> Runs);

public static class BackupRules
{
    /// <summary>
    /// Validate matches these exactly and case-sensitively, and View also compares against the
    /// literals OK and ERREUR.
    /// </summary>
    public static readonly string[] Statuses = ["OK", "ERREUR"];
    public static readonly string[] Kinds = ["Automatique", "Manuelle", "Avant mise à jour", "Avant restauration"];
    /// <summary>
    /// Hour thresholds used by View: up to 30 is ok, up to 72 is retard, and anything beyond is
    /// alerte.
    /// </summary>
    public const double OkHours = 30;
    public const double LateHours = 72;

    static string Text(string? v, string field, int max, bool required = true)
    {
        // Null becomes empty and trimming happens first, so max applies to the trimmed length and
        // a whitespace-only value counts as missing.
        v = (v ?? "").Trim();
        if (required && v.Length == 0)
            throw new RuleException("INVALID_BACKUP", $"« {field} » est obligatoire. / « {field} » إجباري.", 422);
        if (v.Length > max)
            throw new RuleException("INVALID_BACKUP", $"« {field} » est trop long ({max} caractères au plus). / « {field} » طويل جدا ({max} حرفا على الأكثر).", 422);
        return v;
    }

    public static BackupRun Validate(ReportBackupRun r, DateTimeOffset now)
    {
        if (r.Id == Guid.Empty)
            throw new RuleException("INVALID_BACKUP", "Identifiant de sauvegarde manquant. / معرف النسخة الاحتياطية ناقص.", 422);
        if (!Statuses.Contains(r.Status))
            throw new RuleException("INVALID_BACKUP", "État de sauvegarde non reconnu. / حالة النسخة الاحتياطية غير معروفة.", 422);
        if (!Kinds.Contains(r.Kind))
            throw new RuleException("INVALID_BACKUP", "Type de sauvegarde non reconnu. / نوع النسخة الاحتياطية غير معروف.", 422);
        // A future or far-past timestamp is not believable evidence.
        if (r.At > now.AddHours(1) || r.At < now.AddYears(-5))
            throw new RuleException("INVALID_BACKUP", "Date de sauvegarde incohérente : vérifiez l’horloge du PC. / تاريخ النسخة الاحتياطية غير منطقي: تحقق من ساعة الحاسوب.", 422);
        if (r.Bytes < 0 || r.Tables < 0 || r.Rows < 0)
            throw new RuleException("INVALID_BACKUP", "Taille ou nombre de lignes négatif. / الحجم أو عدد الأسطر سالب.", 422);
        // A failed run may report zero size; only an OK run must have bytes and tables.
        if (r.Status == "OK" && (r.Bytes == 0 || r.Tables == 0))
            throw new RuleException("INVALID_BACKUP", "Une sauvegarde réussie ne peut pas être vide. / لا يمكن أن تكون نسخة احتياطية ناجحة فارغة.", 422);
        // Folder is required, up to 400 characters, and Message is optional, up to 1000; now is
        // passed as the last constructor argument.
        return new(r.Id, r.At, r.Status, r.Kind, r.Bytes, r.Tables, r.Rows,
            Text(r.Folder, "Dossier", 400), Text(r.Message, "Message", 1000, false),
            r.RestoreTested, now);
    }

    public static BackupsView View(bool installed, IReadOnlyList<BackupRun> runs, DateTimeOffset now)
    {
        var all = runs.OrderByDescending(x => x.At).ToList();
        var lastSuccess = all.FirstOrDefault(x => x.Status == "OK");
        // Hours are rounded to one decimal before grading, so 30.04 becomes 30.0 and still counts
        // as ok. A success dated slightly after now gives negative hours, which also grades as ok
        // and reads as under an hour.
        var hours = lastSuccess == null ? (double?)null : Math.Round((now - lastSuccess.At).TotalHours, 1);
        var last = all.FirstOrDefault();
        string level = !installed ? "non-installe"
            : lastSuccess == null ? "jamais"
            : hours <= OkHours ? "ok" : hours <= LateHours ? "retard" : "alerte";
        string fr = level switch
        {
            "non-installe" => "Le suivi des sauvegardes n’est pas installé sur cette base.",
            "jamais" => "Aucune sauvegarde réussie n’a encore été enregistrée.",
            "ok" => "Les données sont sauvegardées : dernière copie il y a " + Age(hours!.Value) + ".",
            "retard" => "Dernière sauvegarde réussie il y a " + Age(hours!.Value) + " : vérifiez que le PC est allumé à l’heure prévue.",
            _ => "Aucune sauvegarde réussie depuis " + Age(hours!.Value) + " : lancez une sauvegarde maintenant."
        };
        string ar = level switch
        {
            "non-installe" => "متابعة النسخ الاحتياطي غير مثبتة في هذه القاعدة.",
            "jamais" => "لم تسجل أي نسخة احتياطية ناجحة بعد.",
            "ok" => "البيانات محفوظة: آخر نسخة منذ " + AgeAr(hours!.Value) + ".",
            "retard" => "آخر نسخة احتياطية ناجحة منذ " + AgeAr(hours!.Value) + ": تحقق من أن الحاسوب يعمل في الساعة المحددة.",
            _ => "لا توجد نسخة احتياطية ناجحة منذ " + AgeAr(hours!.Value) + ": ابدأ نسخة احتياطية الآن."
        };
        // The failure note is added for any installed level, including jamais, whenever the newest
        // run failed.
        if (last != null && last.Status == "ERREUR" && level != "non-installe")
        {
            fr += " La dernière tentative a échoué.";
            ar += " فشلت المحاولة الأخيرة.";
        }
        // The summary joins the halves with the Bilingue separator. Runs keeps only the 60 newest,
        // while the last success is searched across all runs.
        return new(installed, level, fr + " / " + ar, lastSuccess?.At, hours, last,
            all.Take(60).ToList());
    }

    /// <summary>
    /// For example, 5.6 hours reads "5 h" and 50 hours reads "2 jours", which is the floor of
    /// 50/24.
    /// </summary>
    static string Age(double h) => h < 1 ? "moins d’une heure"
        : h < 48 ? $"{Math.Floor(h)} h" : $"{Math.Floor(h / 24)} jours";
    static string AgeAr(double h) => h < 1 ? "أقل من ساعة"
        : h < 48 ? $"{Math.Floor(h)} سا" : $"{Math.Floor(h / 24)} يوما";
}
