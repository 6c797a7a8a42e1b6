/*
 * Immutable view pairing current settings with their defaults, plus an installed flag and a
 * pricing mode.
 */
namespace Evsaria.Core;

public sealed record SuperetteView(
    bool Installed,
    SuperetteSettings Settings,
    SuperetteSettings Defaults,
    string PricingMode);
