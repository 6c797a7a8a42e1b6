using System.Text.Json;

namespace Evsaria.Core;

// Rappels de date limite affichés comme mémos.
// G50 : dépôt mensuel TVA avant le 20 (valeur par défaut) ; G12 déclaration prévisionnelle avant
// le 30 juin ; G12 bis déclaration définitive avant le 20 janvier.

// Prochaines échéances fiscales à afficher (mémos, tableau de bord).
public sealed record Echeance(string Key, string Kind, string Title, string TitleAr,
    DateOnly Due, string Period, string Hash, int DaysLeft);

public static class Echeances
{
    // Jour (dd) et mois (MM) lus dans une valeur « 20/4 » ; repli si absent ou invalide.
    public static (int D, int M) DayMonth(FiscalParam? p, int dd, int mm)
    {
        if (p == null) return (dd, mm);
        try
        {
            // The value is a JSON string like "20/4"; non-string JSON throws and falls back to the
            // defaults.
            var s = (JsonSerializer.Deserialize<string>(p.ValueJson) ?? "").Split('/');
            // A fixed non-leap year is used for validation, so 29/2 is rejected.
            if (s.Length == 2 && int.TryParse(s[0], out var d) && int.TryParse(s[1], out var m)
                && m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth(2025, m)) return (d, m);
        }
        catch (JsonException) { }
        return (dd, mm);
    }

    // Date sûre : jour borné au nombre de jours du mois.
    private static DateOnly Safe(int y, int m, int d) => new(y, m, Math.Min(d, DateTime.DaysInMonth(y, m)));

    public static IReadOnlyList<Echeance> Upcoming(DateOnly today, IReadOnlyList<FiscalParam> ps,
        string regime, bool stampCollected, int within = 7)
    {
        var list = new List<Echeance>();
        // G50 — concerne qui paie de la TVA : réel, timbre collecté, ou régime pas encore fixé.
        var g50Day = (int)FiscalRules.Number(FiscalRules.At(ps, "ECHEANCE.G50", today), 20m);
        // Clamped to 28 so the day exists in every month.
        g50Day = Math.Clamp(g50Day, 1, 28);
        // A null regime is still treated as liable, so filings are listed until the regime is set.
        if (FiscalRules.IsReal(regime) || stampCollected || regime == null)
            foreach (var period in new[] { new DateOnly(today.Year, today.Month, 1).AddMonths(-1), new DateOnly(today.Year, today.Month, 1) })
            {
                // The return for a month is due in the following month, e.g. period 2025-03 with
                // day 20 is due on 20/04/2025.
                var due = period.AddMonths(1); var dueDate = Safe(due.Year, due.Month, g50Day);
                var daysL = dueDate.DayNumber - today.DayNumber;
                // Only deadlines from today up to the window end are kept; past ones are dropped.
                if (daysL < 0 || daysL > within) continue;
                list.Add(new Echeance("G50:" + period.ToString("yyyy-MM"), "G50",
                    $"G50 de {MonthFr(period)} : à déposer avant le {dueDate:dd/MM/yyyy}",
                    $"G50 لشهر {period:MM/yyyy}: قبل {dueDate:dd/MM/yyyy}",
                    dueDate, period.ToString("yyyy-MM"), "#fiscalite/g50?cle=" + period.ToString("yyyy-MM"), daysL));
            }
        if (FiscalRules.IsIfu(regime))
        {
            var (g12D, g12M) = DayMonth(FiscalRules.At(ps, "ECHEANCE.G12", today), 30, 6);
            var (x12D, x12M) = DayMonth(FiscalRules.At(ps, "ECHEANCE.G12bis", today), 20, 1);
            // Next year is checked too, so a deadline in early January shows while today is still
            // in late December.
            foreach (var y in new[] { today.Year, today.Year + 1 })
            {
                var d = Safe(y, g12M, g12D); var daysL = d.DayNumber - today.DayNumber;
                if (daysL >= 0 && daysL <= within) list.Add(new Echeance($"G12:{y}", "G12",
                    $"G12 (déclaration prévisionnelle {y}) : avant le {d:dd/MM/yyyy}",
                    $"G12 (التصريح التقديري {y}): قبل {d:dd/MM/yyyy}", d, y.ToString(System.Globalization.CultureInfo.InvariantCulture), "#fiscalite/g12", daysL));
                var d2 = Safe(y, x12M, x12D); var dl2 = d2.DayNumber - today.DayNumber;
                // The final return filed in year y covers year y - 1, hence the key and period use
                // y - 1.
                if (dl2 >= 0 && dl2 <= within) list.Add(new Echeance($"G12bis:{y - 1}", "G12bis",
                    $"G12 bis (déclaration définitive {y - 1}) : avant le {d2:dd/MM/yyyy}",
                    $"G12 مكرر (التصريح النهائي {y - 1}): قبل {d2:dd/MM/yyyy}", d2, (y - 1).ToString(System.Globalization.CultureInfo.InvariantCulture), "#fiscalite/g12bis", dl2));
            }
        }
        // The G50 and G12 entries are merged and sorted by due date.
        return list.OrderBy(x => x.Due).ToList();
    }

    /// <summary>
    /// The month index is always 1 to 12, so the array lookup stays in range.
    /// </summary>
    public static string MonthFr(DateOnly d) => $"{Months[d.Month - 1]} {d.Year}";

    private static readonly string[] Months =
        { "janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre" };
}
