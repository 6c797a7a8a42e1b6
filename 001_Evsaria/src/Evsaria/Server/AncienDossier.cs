namespace Evsaria.Server;

/// <summary>Un dossier trouvé à un emplacement connu que le serveur pourrait reprendre : son chemin,
/// sa date de modification, sa taille et son nombre de fichiers.</summary>
public sealed record AncienDossier(string Chemin, DateTimeOffset Modifie, long Octets, int Fichiers);
