using Evsaria.Core;

namespace Evsaria.Application;

// IUnitOfWork members the named Commerce files call; PgUnit implements them
// (PgUnit.FamiliesAndFiscal: AddFiscalParamAsync; the others in PgUnit.Gaps.D.cs).
public partial interface IUnitOfWork
{
    /// <summary>Adds one dated value of a fiscal parameter (Commerce.Fiscal).</summary>
    Task AddFiscalParamAsync(FiscalParam p, CancellationToken ct);

    /// <summary>Rewrites a cash session (closing it) at the version it was read; another change in
    /// between fails with VERSION_CONFLICT (Commerce.CashSessions).</summary>
    Task UpdateCashSessionAsync(CashSession value, int expectedVersion, CancellationToken ct);
}
