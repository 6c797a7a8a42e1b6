using System.Collections.Concurrent;
using Evsaria.Core;
using Microsoft.AspNetCore.Routing;
namespace Evsaria.ReceivableServer;

/// Exemples des points de terminaison.
record ExemplesRemplacer(string Trade, int? Sub, string MotDePasse, string Confirmation,
    ChangeModuleSettings? Modules = null, string? PosLayout = null, string? Reglages = null);
/// <summary>
/// Request carrying a mode and a password with its confirmation; ConfirmationAjouts is optional and
/// stays null when the caller omits it.
/// </summary>
record ExemplesInterrompue(string Mode, string MotDePasse, string Confirmation, bool? ConfirmationAjouts = null);
/// <summary>
/// Erreurs is nullable, so an absent count is distinct from zero.
/// </summary>
record ExemplesFin(int? Erreurs);

/// <summary>Une récupération effectuée.</summary>
public sealed record RecoveryDone(DateTimeOffset At, bool SansCode);

/// <summary>Un défi de récupération en attente de validation.</summary>
public sealed record RecoveryChallenge(string Code, DateTimeOffset Created, int Attempts);
