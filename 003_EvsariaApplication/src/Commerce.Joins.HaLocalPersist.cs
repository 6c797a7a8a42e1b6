namespace Evsaria.Application;

// Names that entries brought back from Unbuilt/ (README entries 27-53) use, joined to what the built code has.
public sealed partial class Commerce
{
    // .169 HaPosCommitAsync: the v2 local-stock proof of a POS commit is what HaPosCheckoutStockAsync (Commerce.Free) persists and returns.
    private Task<HaLocalStockProof> HaLocalPersistForPosAsync(IUnitOfWork tx, Scope scope, HaPosContext ha, string action, int posLedgerVersion, CancellationToken ct) =>
        HaPosCheckoutStockAsync(tx, scope, ha, action, posLedgerVersion, ct);
}
