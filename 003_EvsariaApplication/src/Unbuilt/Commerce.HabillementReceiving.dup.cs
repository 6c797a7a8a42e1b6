// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.HabillementReceiving.cs (built copy: HaLockedReceipt in Commerce.HaReceiptRecords.cs):21
    /// <summary>
    /// A receipt held locked during posting: the open unit of work, order and models, warehouse,
    /// links, stock lines, secondary values after posting, and ledger state.
    /// </summary>
    private sealed record HaLockedReceipt(
        IUnitOfWork Transaction,
        Scope Scope,
        Guid CommandId,
        TdItem Order,
        IReadOnlyList<TdItem> Models,
        Guid WarehouseId,
        string WarehouseCode,
        int ConfigurationVersion,
        IReadOnlyList<Guid> LinkIds,
        IReadOnlyList<StockDocumentLine> StockLines,
        IReadOnlyDictionary<Guid, long> SecondaryAfter,
        HaReceiptLedgerState Ledger);
}
