using System.Text.Json;

namespace Evsaria.Core;

/// <summary>Corbeille liste — une ligne par brouillon supprimé, celles du demandeur
/// hors gestion, celles d’un type sans droit écartées. `Mine`
/// permet de n’afficher «&nbsp;Corbeille&nbsp;» qu’au seul demandeur ; `Hidden`
/// est le compte des lignes du demandeur tronquées par la limite 500, qu’il
/// revient au client d’afficher sans rien insinuer.</summary>
public sealed record CorbeilleView(
    Guid Id,
    string Space,
    string Type,
    string? Label,
    string? Tiers,
    long TotalMinor,
    int Lines,
    DateTimeOffset DeletedAt,
    DateTimeOffset ExpiresAt,
    int DaysLeft,
    Guid DeletedBy,
    string? DeletedByName,
    bool Mine,
    IReadOnlyList<CorbeilleLine> Preview);

/// <summary>
/// One product line from the draft's "lines" array. Each field is null when its key is missing or
/// has the wrong JSON kind, so the client must cope with blank names, codes and quantities.
/// </summary>
public sealed record CorbeilleLine(string? Name, string? NameAr, string? Code,
                                   decimal? Qty, string? Unit);

/// <summary>
/// Days echoes the retention period. Hidden defaults to zero, so a list built without truncation
/// reports nothing hidden.
/// </summary>
public sealed record CorbeilleList(int Days, IReadOnlyList<CorbeilleView> Items, int Hidden = 0);

/// <summary>Résultat de la restauration : l’entrée restaurée et le contenu à
/// recharger dans le brouillon.</summary>
public sealed record CorbeilleRestored(CorbeilleView Entry, JsonElement Data);
