#pragma warning disable CS1591 // Public APIs should have XML documentation comments
using System;

namespace Evsaria.Core;

/// <summary>
/// Réglages d'impression des documents.
/// </summary>
public sealed record DocSettings(
    int Version = 0,                       // verrou optimiste (compare-and-swap)
    string Style = "classique",            // actuel | classique | moderne | minimal | prestige
    string? Color = null,
    string? Font = null,
    string Paper = "a4",
    string Lang = "fr-ar",
    string Words = "fr",
    string? NameAr = null,
    string Metier = "auto",                // auto | standard | mecanique | telephonie | electromenager | honoraires | gros
    DateTimeOffset? UpdatedAt = null,
    Guid? UpdatedBy = null,
    string? RecapTitle = "recapitulative") // mot du titre récapitulatif
{
    /// <summary>
    /// Accepted values for Style; the constructor default "classique" is one of them, but nothing
    /// in this record checks a given Style against the list, and the array itself stays mutable.
    /// </summary>
    public static readonly string[] Styles =
        ["actuel", "classique", "moderne", "minimal", "prestige"];
    /// <summary>
    /// Accepted values for Metier, with "auto" as the constructor default; as with Styles, the
    /// record does not enforce membership and callers can overwrite entries in the shared array.
    /// </summary>
    public static readonly string[] Metiers =
        ["auto", "standard", "mecanique", "telephonie", "electromenager", "honoraires", "gros"];
}

/// <summary>
/// Demande d'enregistrement des réglages d'impression.
/// </summary>
public sealed record SaveDocSettings(
    int ExpectedVersion,
    string? Style,
    string? Color = null,
    string? Font = null,
    string? Paper = null,
    string? Lang = null,
    string? Words = null,
    string? NameAr = null,
    string? Metier = null,
    string? RecapTitle = null);

/// <summary>Vue des réglages d'impression.</summary>
public sealed record DocSettingsView(
    bool Installed,
    DocSettings Settings,
    string Activity,
    string Metier);
#pragma warning restore CS1591
