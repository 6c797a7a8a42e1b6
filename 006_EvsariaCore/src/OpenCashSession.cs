using System;

namespace Evsaria.Core;

/// <summary>
/// Ouverture de caisse — le fond de caisse saisi par l'utilisateur.
/// </summary>
public sealed record OpenCashSession(
    Guid Id,
    long OpeningFloatMinor,
    string? Station = null);
