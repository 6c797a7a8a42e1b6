using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Backoffice settings view: the settings row, the current template list, the
/// Installed and Enabled flags, the active chart-of-accounts (fab_compta_compte) and the
/// default accounts in use, keyed by kind.</summary>
public sealed record FabSettingsView(bool Installed, bool Enabled, FabSettings Settings,
    IReadOnlyList<FabTemplate> Templates, IReadOnlyList<FabAccount>? Accounts = null,
    IReadOnlyDictionary<string, Guid>? DefaultAccounts = null);
