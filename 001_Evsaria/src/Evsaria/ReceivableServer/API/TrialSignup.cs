namespace Evsaria.ReceivableServer.Api;

// Corps envoyé pour l'inscription à l'essai : informations du magasin et consentement.
public sealed record TrialSignup(string? Magasin = null, string? Telephone = null, string? Activite = null, bool? Consentement = null);
