/*
 * Declares the import row and import request records and the rules that process them.
 * PartnerImportRules.Check rejects a request with an unknown kind, no rows or more than 5000 rows.
 * Merge overlays a row's eight contact and identifier columns onto the current details: an empty
 * cell keeps the current value. The result is normalized and passed with the original details to
 * IdFormats.RequireChanged. Changes then compares before and after, field by field, to produce
 * labels of what changed.
 */
namespace Evsaria.Core;

/// <summary>Ligne d'import client/fournisseur, solde d'ouverture compris.</summary>
public sealed record PartnerImportRow(
    int Line, string? Code, string Name,
    string? Phone, string? Email, string? Address, string? Activity,
    string? RegistrationNumber, string? TaxId, string? StatisticalId, string? ArticleId,
    long? OpeningMinor = null, DateOnly? OpeningOn = null, DateOnly? OpeningDueOn = null);

/// <summary>
/// Import en masse de clients ou de fournisseurs.
/// Nouveau seulement par défaut, enrichissement des fiches existantes sur demande,
/// aperçu (dryRun) possible.
/// </summary>
public sealed record ImportPartners(
    string Kind, IReadOnlyList<PartnerImportRow> Rows,
    bool UpdateExisting, bool DryRun);

public static class PartnerImportRules
{
    /// <summary>
    /// Check matches these strings exactly and case-sensitively, so "clients" is rejected; Prefix
    /// maps every kind other than "Clients" to "FR".
    /// </summary>
    public static readonly string[] Kinds = ["Clients", "Fournisseurs"];

    public static void Check(ImportPartners? r)
    {
        if (r is null || !Kinds.Contains(r.Kind))
            throw new RuleException("INVALID_REQUEST",
                "Type d’import inconnu : clients ou fournisseurs. / نوع استيراد غير معروف: الزبائن أو الموردون.", 422);
        if (r.Rows is null || r.Rows.Count == 0)
            throw new RuleException("IMPORT_EMPTY",
                "Le fichier ne contient aucune ligne. / الملف لا يحتوي على أي سطر.", 422);
        // The limit is inclusive: 5000 rows pass, 5001 fail.
        if (r.Rows.Count > 5000)
            throw new RuleException("IMPORT_TOO_LARGE",
                $"Le fichier contient plus de {5000} lignes : découpez-le en plusieurs fichiers. / الملف يحتوي على أكثر من {5000} سطر: قسّمه إلى عدة ملفات.", 422);
    }

    /// <summary>Préfixe de code automatique de cette population : CL- ou FR-.</summary>
    public static string Prefix(string kind) => kind == "Clients" ? "CL" : "FR";

    /// <summary>
    /// Valeur importée : une cellule vide conserve la valeur actuelle.
    /// </summary>
    internal static string? Keep(string? v, string? prev) => ImportRules.Clean(v) ?? prev;

    /// <summary>Valeur actuelle + colonnes importées : une cellule vide conserve.</summary>
    public static PartnerDetails Merge(PartnerDetails? old, PartnerImportRow r)
    {
        // A missing record becomes one with all 22 fields null, so every non-empty cell is taken
        // as a new value.
        var o = old ?? new PartnerDetails(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
        // Only these eight fields come from the row; Code, Name and the opening balance are not
        // merged. Normalize runs on the merged record, so kept values pass through it too.
        var merged = PartnerDetailsRules.Normalize(o with
        {
            Phone = Keep(r.Phone, o.Phone), Address = Keep(r.Address, o.Address),
            Email = Keep(r.Email, o.Email), Activity = Keep(r.Activity, o.Activity),
            RegistrationNumber = Keep(r.RegistrationNumber, o.RegistrationNumber), TaxId = Keep(r.TaxId, o.TaxId),
            StatisticalId = Keep(r.StatisticalId, o.StatisticalId), ArticleId = Keep(r.ArticleId, o.ArticleId)
        });
        // This receives the original old, which may be null, not the substitute o.
        IdFormats.RequireChanged("Identifiants", old, merged);
        return merged;
    }

    /// <summary>Libellés des champs modifiés.</summary>
    public static IEnumerable<string> Changes(PartnerDetails? before, PartnerDetails after)
    {
        // With no previous record, every non-null field of after yields its label; for example, a
        // phone alone yields "téléphone".
        var b = before ?? new PartnerDetails(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
        if (b.Phone != after.Phone) yield return "téléphone";
        if (b.Email != after.Email) yield return "e-mail";
        if (b.Address != after.Address) yield return "adresse";
        if (b.Activity != after.Activity) yield return "activité";
        if (b.RegistrationNumber != after.RegistrationNumber) yield return "RC";
        if (b.TaxId != after.TaxId) yield return "NIF";
        if (b.StatisticalId != after.StatisticalId) yield return "NIS";
        if (b.ArticleId != after.ArticleId) yield return "AI";
    }
}
