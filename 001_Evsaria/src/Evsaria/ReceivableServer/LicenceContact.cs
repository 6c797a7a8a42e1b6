namespace Evsaria.ReceivableServer;

/// <summary>Coordonnées de commande d’une licence.</summary>
public sealed record LicenceCommande(string Nom, string Telephone, string Whatsapp, string NomAr = "");

/// <summary>Coordonnées publiques de contact d’une licence.</summary>
public sealed record LicenceContact(
    string Telephone,
    string Whatsapp,
    string Web,
    string Message,
    string MessageAr,
    LicenceTarifs? Tarifs = null,
    LicenceCommande? Commande = null,
    string Telephone2 = "",
    string Horaires = "",
    string HorairesAr = "",
    int Ouverture = 9,
    int Fermeture = 21,
    int Depuis = 0);
