namespace Evsaria.Server;

/// <summary>
/// État de la création du dossier, lisible depuis l'écran qui la lance.
/// </summary>
public sealed class DossierCreation
{
        public bool EnCours { get; set; }
        public int? Numero { get; set; }
        public string? Nom { get; set; }
        /// <summary>
        /// Etape counts progress out of Etapes; the screen reads both to show how far creation has
        /// gone.
        /// </summary>
        public int Etape { get; set; }
        public int Etapes { get; set; }
        public string? Erreur { get; set; }
        public DateTimeOffset? Fin { get; set; }
}
