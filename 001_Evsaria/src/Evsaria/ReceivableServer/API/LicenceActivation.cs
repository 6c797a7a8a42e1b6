namespace Evsaria.ReceivableServer.Api;

// Code d'activation de la licence.
public sealed record LicenceActivation(string Code);
