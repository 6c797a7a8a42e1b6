namespace Evsaria.ReceivableServer.Api;

// Clé de licence à activer en ligne.
public sealed record LicenceOnline(string Key);
