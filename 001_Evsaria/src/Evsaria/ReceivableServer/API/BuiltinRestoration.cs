/*
 * Immutable positional records carry settings, status, old-database and restore-marker data
 * between callers, compared by value rather than by reference.
 */
namespace Evsaria.ReceivableServer.API;

/// <summary>
/// Every member has a default, so new BuiltinStatus() is an empty status and a with-expression can
/// change single fields.
/// </summary>
public sealed record BuiltinStatus(
    DateTimeOffset? DerniereReussite = null,
    DateTimeOffset? DerniereAuto = null,
    DateTimeOffset? DernierEssaiAuto = null,
    string? DerniereErreur = null,
    DateTimeOffset? DerniereErreurAt = null,
    bool DerniereAutoEchouee = false,
    string? Avertissement = null,
    long DerniereTaille = 0,
    string? AvisRestauration = null,
    DateTimeOffset? DernierEssaiFermeture = null);

public sealed record BuiltinState(BuiltinSettings Reglages, BuiltinStatus Etat);

/// <summary>
/// Every field is nullable, so a request can leave any setting unspecified.
/// </summary>
public sealed record BackupSettingsRequest(
    bool? Programmee,
    string? Heure,
    int? Garder,
    string? CopierVers,
    bool? Fermeture = null);

public sealed record OldDatabase(string Name, long Bytes, string Stamp);

/// <summary>
/// Only Done may be omitted, and it then starts at 0.
/// </summary>
public sealed record RestoreMarker(
    string Stage,
    string Copy,
    string Stamp,
    string Main,
    string Temp,
    string Old,
    bool Documents,
    int Done = 0);
