using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Enabled and disabled features for an activity at a given level.
/// </summary>
public sealed record FeatureProfile(
    string Activity,
    int Level,
    IReadOnlyList<string> Enabled,
    IReadOnlyList<string> Off
);
