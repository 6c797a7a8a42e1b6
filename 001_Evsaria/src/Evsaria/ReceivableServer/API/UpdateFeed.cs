namespace Evsaria.ReceivableServer.Api;

// Adresse du flux de mises à jour.
public sealed record UpdateFeed(string Url);
