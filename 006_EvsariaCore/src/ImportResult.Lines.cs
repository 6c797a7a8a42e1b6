namespace Evsaria.Core;

/// <summary>bilan d’un import : créés, mis à jour, inchangés, erreurs,
/// et le détail ligne par ligne.</summary>
/// <param name="DryRun">vrai = rien n’est enregistré : c’est la simulation.</param>
public sealed record ImportResult(
    bool DryRun,
    int Created,
    int Updated,
    int Unchanged,
    int Errors,
    IReadOnlyList<ImportLine> Lines,
    long OpeningMinor = 0,
    int Openings = 0);

/// <summary>une ligne du bilan : dans l’ordre du fichier : ce qui serait fait,
/// fait, ou refusé.</summary>
public sealed record ImportLine(
    int Line,
    string Reference,
    string Action,
    string Message,
    Guid? Id = null);
