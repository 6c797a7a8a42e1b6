namespace Evsaria.Core;

/// <summary>The request that changes the module settings — the way the edit dialogs send them.</summary>
/// <param name="ExpectedVersion">The version the edit dialogs read first, so a second change since then does not get overwritten.</param>
/// <param name="Activity">An ActivityPreset key, or null.</param>
/// <param name="Enabled">The exact set of enabled modules, or null to leave them alone.</param>
/// <param name="Off">The exact set of muted required modules, or null to leave them alone.</param>
/// <param name="Level">The ceiling to set, or null to leave it alone.</param>
/// <param name="Trades">
/// The trades this business sells — replaces them rather than adding to them. Null
/// leaves the plan alone.
/// </param>
public sealed record ChangeModuleSettings(
    int ExpectedVersion,
    string Activity,
    IReadOnlyList<string> Enabled,
    IReadOnlyList<string>? Off = null,
    int? Level = null,
    IReadOnlyList<string>? Trades = null);
