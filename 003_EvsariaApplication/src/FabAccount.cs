namespace Evsaria.Application;

/// <summary>Chart-of-accounts entry (fab_compta_compte) with its code, name and coarse
/// asset/liability/income/expense Kind.</summary>
public sealed record FabAccount(Guid Id, string Code, string Name, string Kind);
