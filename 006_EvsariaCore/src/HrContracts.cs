namespace Evsaria.Core;

/// <summary>Contrats numérotés et absences saisies / annulées (Commerce.ChangeContractAsync / ChangeAbsenceAsync).</summary>
public static partial class HrRules
{
    /// <summary>Salarié, contrat ou absence en cours.</summary>
    public const string StatusActive = "Active";
    /// <summary>Absence annulée.</summary>
    public const string StatusCancelled = "Cancelled";

    /// <summary>
    /// Une absence en cours chevauche la période, ou la relie par une suite continue : entre les
    /// deux il n’y a aucun jour ouvrable (rien, ou seulement le repos vendredi–samedi).
    /// </summary>
    public static bool OverlapsOrBridges(Absence a, DateOnly start, DateOnly end)
    {
        if (a.Status != StatusActive && !Counts(a)) return false;
        if (Overlaps(a.StartDate, a.EndDate, start, end)) return true;
        var (from, to) = a.EndDate < start ? (a.EndDate.AddDays(1), start.AddDays(-1)) : (end.AddDays(1), a.StartDate.AddDays(-1));
        for (var d = from; d <= to; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) return false;
        return true;
    }
}
