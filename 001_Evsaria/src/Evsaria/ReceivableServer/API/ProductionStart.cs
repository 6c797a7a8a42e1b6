namespace Evsaria.ReceivableServer.Api;

// Corps envoyé par l'assistant de premier démarrage pour passer en production.
public sealed record ProductionStart(
    string? Mode = null,
    string? MotDePasse = null,
    string? Confirmation = null,
    bool? ConfirmationAjouts = null,
    string? Reglages = null);
