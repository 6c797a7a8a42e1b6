namespace Evsaria.ReceivableServer.Api;

// Demande d'activation de la licence par l'URL du lien d'activation.
public sealed record LicenceUrl(string Url);
