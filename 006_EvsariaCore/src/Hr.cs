/*
 * Validates and normalises HR input (employee code, identity, contact details, dates, leave
 * entitlement, contract and absence kinds, salary) and computes working days, period overlap and
 * annual leave balances. Each validator either returns a cleaned value or throws a RuleException
 * carrying an error code, a bilingual message and status 422. Identity builds on Optional and
 * IdRules.Digits to rebuild the record field by field. HrOverview only groups a year with
 * read-only lists of employees, contracts and absences.
 */
using System.Text.RegularExpressions;

namespace Evsaria.Core;

public sealed record HrOverview(
    int Year,
    IReadOnlyList<EmployeeRow> Employees,
    IReadOnlyList<EmploymentContract> Contracts,
    IReadOnlyList<Absence> Absences);

/// <summary>
/// Algérie : règles RH (matricules, identité, contrats, absences,
/// congés annuels). Texte pur.
/// </summary>
public static partial class HrRules
{
    /// <summary>
    /// ContractKind checks this list with an exact, case-sensitive match, so "cdi" is rejected.
    /// </summary>
    public static readonly string[] ContractKinds =
        ["CDI", "CDD", "Essai", "Stage", "Saisonnier"];
    /// <summary>
    /// Balance only reads "CongeAnnuel" from this list.
    /// </summary>
    public static readonly string[] AbsenceKinds =
        ["CongeAnnuel", "Maladie", "SansSolde", "Exceptionnel", "Autre"];
    public static readonly string[] FamilyStatuses =
        ["Célibataire", "Marié(e)", "Divorcé(e)", "Veuf(ve)"];
    /// <summary>
    /// Upper bound for LeaveDays; 0 is also allowed.
    /// </summary>
    public const int MaxLeaveDays = 60;
    /// <summary>
    /// Caps the inclusive span that WorkingDays will walk day by day; 366 lets a full leap year
    /// fit.
    /// </summary>
    public const int MaxAbsenceSpanDays = 366;
    // Matricule : un segment alphanumérique saisi par l’employeur.

    public static string Code(string value)
    {
        // The text is capped at 20 characters and then uppercased, so "ab-12" becomes "AB-12".
        // "-AB" is rejected because the first character must be a letter or digit.
        var v = Rules.Text(value, "Matricule", 20).ToUpperInvariant();
        if (!Regex.IsMatch(v, @"\A[A-Z0-9][A-Z0-9_-]{0,19}\z"))
            throw new RuleException("INVALID_EMPLOYEE_CODE",
                "Matricule : lettres, chiffres, tiret ou souligné (20 caractères au plus). / رقم التسجيل: حروف أو أرقام أو شرطة أو خط سفلي (20 حرفا على الأكثر).", 422);
        return v;
    }

    public static EmployeeIdentity? Identity(EmployeeIdentity? v)
    {
        if (v is null) return null;
        // The birth year must be 1920 or later, and the date at least 14 years before today's UTC
        // date. A child born 13 years ago fails this check.
        if (v.BirthDate is { } birth && (birth.Year < 1920
            || birth > DateOnly.FromDateTime(DateTime.UtcNow).AddYears(-14)))
            throw new RuleException("INVALID_DATE",
                "Date de naissance invalide. / تاريخ الميلاد غير صالح.", 422);
        var family = Optional(v.FamilyStatus, "Situation familiale", 20);
        if (family is not null && !FamilyStatuses.Contains(family))
            throw new RuleException("INVALID_FAMILY_STATUS",
                $"Situation familiale : {string.Join(", ", FamilyStatuses)}. / الحالة العائلية: {string.Join(", ", FamilyStatuses)}.", 422);
        // A null child count does not match either range, so it passes unchanged.
        if (v.Children is < 0 or > 30)
            throw new RuleException("INVALID_CHILDREN",
                "Nombre d’enfants invalide. / عدد الأطفال غير صالح.", 422);
        // An empty civility is accepted here and turned into null when the record is rebuilt.
        if (v.Civility is not (null or "" or "M." or "Mme"))
            throw new RuleException("INVALID_CIVILITY",
                "Civilité : M. ou Mme. / اللقب: M. أو Mme.", 422);
        // Every field is normalised. NSS takes 10 to 15 digits, NIN exactly 18 and RIB exactly 20.
        var identity = new EmployeeIdentity(
            string.IsNullOrEmpty(v.Civility) ? null : v.Civility,
            v.BirthDate,
            Optional(v.BirthPlace, "Lieu de naissance", 120),
            Optional(v.Address, "Adresse", 300),
            IdRules.Digits(v.SocialSecurityNumber, "NSS", 10, 15, false),
            IdRules.Digits(v.Nin, "NIN", 18, 18, false),
            family,
            v.Children,
            IdRules.Digits(v.Rib, "RIB", 20, 20, false));
        // The result is compared by record value equality with a default-constructed identity.
        // When nothing was filled in, null is returned instead of an empty record.
        return identity == new EmployeeIdentity() ? null : identity;
    }
    /// <summary>Champ optionnel : absent ⇒ null, présent ⇒ validé.</summary>
    public static string? Optional(string? value, string label, int max)
        => string.IsNullOrWhiteSpace(value) ? null : Rules.Text(value, label, max);

    public static string? Email(string? value)
    {
        var v = Optional(value, "Courriel", 160);
        if (v is not null && !Regex.IsMatch(v, @"\A[^@\s]+@[^@\s]+\.[^@\s]+\z"))
            throw new RuleException("INVALID_EMAIL",
                "Adresse de courriel invalide. / عنوان البريد الإلكتروني غير صالح.", 422);
        return v;
    }

    public static string? Phone(string? value)
    {
        var v = Optional(value, "Téléphone", 30);
        // An optional leading + is followed by 6 to 30 digits, spaces, dots or hyphens. Optional
        // has already capped the whole value at 30 characters.
        if (v is not null && !Regex.IsMatch(v, @"\A\+?[0-9 .\-]{6,30}\z"))
            throw new RuleException("INVALID_PHONE",
                "Numéro de téléphone invalide. / رقم الهاتف غير صالح.", 422);
        return v;
    }

    public static DateOnly Date(DateOnly? value, string label)
    {
        // A missing date, or a year outside 1950–2100, is rejected. The label names the field in
        // the message.
        if (value is not { } d || d.Year is < 1950 or > 2100)
            throw new RuleException("INVALID_DATE",
                $"{label} : date requise et plausible. / {label}: مطلوب تاريخ معقول.", 422);
        return d;
    }

    public static int LeaveDays(int? value)
    {
        // A null entitlement defaults to 30 days.
        var n = value ?? 30;
        if (n is < 0 or > MaxLeaveDays)
            throw new RuleException("INVALID_LEAVE_DAYS",
                $"Droits annuels : de 0 à {MaxLeaveDays} jours. / العطلة السنوية: من 0 إلى {MaxLeaveDays} يوما.", 422);
        return n;
    }

    public static string ContractKind(string value)
    {
        if (!ContractKinds.Contains(value))
            throw new RuleException("INVALID_CONTRACT_KIND",
                $"Type de contrat : {string.Join(", ", ContractKinds)}. / نوع العقد: {string.Join(", ", ContractKinds)}.", 422);
        return value;
    }

    public static string AbsenceKind(string value)
    {
        if (!AbsenceKinds.Contains(value))
            throw new RuleException("INVALID_ABSENCE_KIND",
                "Type d’absence inconnu. / نوع الغياب غير معروف.", 422);
        return value;
    }

    /// <summary>Salaire de base en millimes, 0 … 10⁹ dinars.</summary>
    public static long Salary(long? value)
    {
        // A null salary becomes 0. Per the summary, the amount is in millimes, with Rules.MaxMoney
        // as the ceiling.
        var v = value ?? 0;
        if (v is < 0 or > Rules.MaxMoney)
            throw new RuleException("INVALID_MONEY",
                "Salaire de base hors limites. / الأجر القاعدي خارج الحدود.", 422);
        return v;
    }

    /// <summary>Jours ouvrables (dimanche–jeudi) d’une période inclusive.</summary>
    public static int WorkingDays(DateOnly start, DateOnly end)
    {
        if (end < start)
            throw new RuleException("INVALID_PERIOD",
                "La date de fin précède la date de début. / تاريخ النهاية يسبق تاريخ البداية.", 422);
        // The span is inclusive, so 1 Jan to 1 Jan counts as one day.
        if (end.DayNumber - start.DayNumber + 1 > MaxAbsenceSpanDays)
            throw new RuleException("INVALID_PERIOD",
                $"Période limitée à {MaxAbsenceSpanDays} jours : saisissez plusieurs absences. / المدة محدودة بـ {MaxAbsenceSpanDays} يوما: أدخل عدة غيابات.", 422);
        var days = 0;
        // Friday and Saturday are skipped, so Sunday through the next Saturday gives 5 days.
        for (var d = start; d <= end; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days++;
        return days;
    }

    /// <summary>
    /// A null end means open-ended. Bounds are inclusive, so periods sharing a single day overlap.
    /// </summary>
    public static bool Overlaps(DateOnly aStart, DateOnly? aEnd, DateOnly bStart, DateOnly? bEnd)
        => aStart <= (bEnd ?? DateOnly.MaxValue) && bStart <= (aEnd ?? DateOnly.MaxValue);

    /// <summary>Une absence compte si elle est demandée ou approuvée.</summary>
    public static bool Counts(Absence a)
        => a.Status is "Requested" or "Approved";

    /// <summary>Solde des congés annuels d’une année civile : droits, pris, demandé, restant.</summary>
    public static LeaveBalance Balance(Employee e,
        IEnumerable<Absence> absences, int year)
    {
        // Absences are matched only by their start year, so leave running from December into
        // January counts entirely in December's year.
        var mine = absences.Where(a => a.EmployeeId == e.Id
            && a.Kind == "CongeAnnuel" && a.StartDate.Year == year).ToArray();
        // Only approved days reduce the remaining balance. Requested days are reported but not
        // subtracted. For example, 30 entitled, 12 approved and 5 requested leave 18, and the
        // remainder can go negative.
        var taken = mine.Where(a => a.Status == "Approved").Sum(a => a.WorkingDays);
        var requested = mine.Where(a => a.Status == "Requested").Sum(a => a.WorkingDays);
        return new LeaveBalance(year, e.AnnualLeaveDays, taken, requested,
            e.AnnualLeaveDays - taken);
    }
}
