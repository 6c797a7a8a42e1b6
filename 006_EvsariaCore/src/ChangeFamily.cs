using System.Globalization;
using System.Text;

namespace Evsaria.Core;

public sealed record ChangeFamily(string Action, string? Family = null, string? Name = null, string? Target = null, bool NoFamily = false);

public sealed record AssignFamily(IReadOnlyList<Guid> ProductIds, string Family);

public sealed record FamilyAssignResult(string Family, long Moved, long MovedArchived, bool Created);

public sealed record FamilyChangeResult(string Action, string Family, string Previous, long Moved, long MovedArchived);

public sealed record FamilyRow(string Key, string Label, long Active, long Archived, bool Registered, bool System);

public sealed record FamilyList(IReadOnlyList<FamilyRow> Items, bool Registry, bool CanEdit, long Unclassified);

/// <summary>Familles de produits du catalogue. Aucun identifiant technique : la clé de rattachement est le libellé normalisé (espaces rabattus, sensible à la casse, casse conservée à l'affichage). Noms système (Consignes, Lignes libres, Fabrication sur commande, Solde initial) : utilisés par le logiciel. Règles pures.</summary>
public static class FamilyRules
{
    public const int AssignMax = 500;

    public static readonly string[] System = ["Consignes", "Lignes libres", "Fabrication sur commande", "Solde initial"];

    /// <summary>
    /// Matches by Fold, so a label differing from a system name only in case, accents or spacing is
    /// still treated as a system name.
    /// </summary>
    public static bool IsSystem(string? label) =>
        label is not null && System.Any(s => Fold(s) == Fold(label));

    /// <summary>Nom d'affichage : espaces de bord retirés, espaces intérieurs réunis ; casse conservée ; 80 caractères au plus.</summary>
    public static string Name(string? value)
    {
        var text = Rules.Text(((value ?? string.Empty).Normalize(NormalizationForm.FormKC)).Trim(), "Nom de la famille", 80);
        // Only the plain space is split on, so tabs or other whitespace inside the name are kept
        // as they are.
        return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Rattachement, tel qu'il figure sur l'article : espaces réunis, NFC, sensible à la casse.</summary>
    public static string Key(string label) => Rules.Normalize(label);

    /// <summary>Même famille à la casse et aux accents près.</summary>
    public static string Fold(string? label)
    {
        static string Collapse(string text) =>
            string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // Decomposing after the compatibility fold splits accented letters into base letter plus
        // mark, so dropping marks makes "Élevage" and "elevage" fold to the same text.
        var text = (label ?? string.Empty).Normalize(NormalizationForm.FormKC).Normalize(NormalizationForm.FormD);
        var stripped = new StringBuilder(text.Length);
        foreach (var c in text)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                stripped.Append(c);
        // Upper-casing after recomposition makes the comparison ignore case; collapsing spaces
        // last keeps "Solde  initial" equal to "Solde initial".
        return Collapse(stripped.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant());
    }

    /// <summary>Identifiants d'articles d'un classement : dé-doublonnés, bornés.</summary>
    public static Guid[] AssignIds(IReadOnlyList<Guid>? ids)
    {
        if (ids is null || ids.Count == 0)
            throw new RuleException("INVALID_REQUEST", "Cochez au moins un article. / اختر مادة واحدة على الأقل.", 422);
        // Duplicates are removed before the limit check, so a list repeating one id more than 500
        // times still passes.
        var distinct = ids.Distinct().ToArray();
        // The empty Guid is rejected even when it comes with valid ids.
        if (distinct.Any(id => id == Guid.Empty))
            throw new RuleException("INVALID_REQUEST", "Article invalide dans la liste. / مادة غير صالحة في القائمة.", 422);
        // At most 500 distinct articles; 501 distinct ids are refused with a 422.
        if (distinct.Length > AssignMax)
            throw new RuleException("INVALID_REQUEST",
                $"{AssignMax} articles au plus à la fois. / {AssignMax} مادة على الأكثر في المرة الواحدة.", 422);
        return distinct;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "add" or null throws INVALID_ACTION.
    /// </summary>
    public static string Action(string? action) => action switch
    {
        "Add" => "family.created",
        "Rename" => "family.renamed",
        "Merge" => "family.merged",
        "Delete" => "family.deleted",
        _ => throw new RuleException("INVALID_ACTION",
            "Action inconnue : Add, Rename, Merge ou Delete. / عملية غير معروفة: Add أو Rename أو Merge أو Delete.", 422),
    };
}
