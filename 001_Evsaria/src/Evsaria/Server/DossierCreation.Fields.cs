namespace Evsaria.Server;

/// <summary>Création d'un dossier : la progression lue par le tableau de bord.</summary>
public sealed class DossierCreation
{
    /// <summary>
    /// Progress of the single background creation, written by the creation task and read by the
    /// dashboard without a lock. EnCours is set under the gate and cleared in the task's finally,
    /// so at most one creation runs at a time.
    /// </summary>
    public bool EnCours, Ouverture;
    public int? Numero;
    public string? Nom;
    public int Etape, Etapes;
    public string? Erreur;
    public DateTimeOffset? Fin;
}
