namespace Evsaria.Application;

/// <summary>Rapport d'un import de reprise (aperçu à blanc ou import appliqué).</summary>
/// <param name="Essai"><see langword="true"/> pour un aperçu à blanc (aucune écriture).</param>
/// <param name="Applied"><see langword="true"/> si l'import a été appliqué à la copie de travail.</param>
/// <param name="At">Horodatage de l'aperçu ou de l'application.</param>
/// <param name="Counts">Comptes par domaine importé.</param>
/// <param name="Checks">Contrôles de cohérence (totaux source vs. incorporés).</param>
/// <param name="Notes">Notes et points d'attention.</param>
/// <param name="NotImported">Lignes ignorées (ex. reste_a_payer négatif bloqué).</param>
public sealed record RepriseReport(
    bool Essai,
    bool Applied,
    DateTimeOffset At,
    IReadOnlyList<RepriseCount> Counts,
    IReadOnlyList<RepriseCheck> Checks,
    IReadOnlyList<RepriseNote> Notes,
    IReadOnlyList<string> NotImported,
    string? Period = null);
