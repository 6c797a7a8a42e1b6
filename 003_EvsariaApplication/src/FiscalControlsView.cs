using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Everything the Fiscal page renders: the regime in force, the fiscal alerts, the location's
/// identity and the editable settings.
/// </summary>
public sealed record FiscalControlsView(
    bool Installed,
    string Regime,
    string RegimeLabel,
    DateTimeOffset At,
    IReadOnlyList<FiscalAlert> Alerts,
    int Count,
    object Ifu,
    FiscalControlSettings Settings,
    bool CanEdit);
