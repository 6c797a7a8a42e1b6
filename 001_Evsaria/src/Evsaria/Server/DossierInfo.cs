namespace Evsaria.Server;

/// <summary>Fiche d'identité d'un dossier : numéro, nom, NIF, ville, création, archivage, identifiant et dernier accès.</summary>
public sealed record DossierInfo(
        int Numero,
        string Nom,
        string Nif,
        string Ville,
        DateTimeOffset CreeLe,
        string CreePar,
        bool Archive,
        Guid Identite,
        DateTimeOffset? DernierAcces);
