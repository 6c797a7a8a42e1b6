namespace Evsaria.Core;

/// <summary>
/// Which Dolibarr modules are carried, which the operator turns off, and which the
/// ceiling a reseller hands down caps. See <see cref="ModuleSettings"/>.
/// </summary>
/// <param name="Installed">True when the module settings are installed.</param>
/// <param name="Modules">What the build carries, with where the database stands today.</param>
/// <param name="Effective">The rights classes that are <b>actually</b> running once every layer is applied.</param>
public sealed record ModulesView(
    bool Installed,
    ModuleSettings Settings,
    IReadOnlyList<ModuleInfo> Modules,
    IReadOnlyList<ActivityPreset> Activities,
    IReadOnlyList<FeatureSpace>? Spaces = null,
    IReadOnlyList<FeatureInfo>? Features = null,
    IReadOnlyList<FeatureProfile>? Profiles = null,
    IReadOnlyList<string>? Effective = null,
    IReadOnlyList<string>? Trades = null);
