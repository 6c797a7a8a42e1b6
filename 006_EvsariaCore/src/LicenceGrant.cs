using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Ce que la licence autorise, y compris le service distant.
/// </summary>
public sealed record LicenceGrant(
    int Serial,
    bool AllModules,
    IReadOnlyList<string> Modules,
    int MaxPostes,
    int MaxSites,
    DateOnly? EndsOn,
    bool Developer,
    bool Distant = true,
    /// <summary>
    /// Pack Cabinet.
    /// </summary>
    bool Cabinet = false);
