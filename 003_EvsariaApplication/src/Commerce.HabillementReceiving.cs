using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Stock links stored together with their saved snapshots.
    /// </summary>
    private sealed record HaStoredLinks(IReadOnlyList<HaStoredLink> Links);
    /// <summary>
    /// A stock link plus model, shop and grids snapshots saved beside it.
    /// </summary>
    private sealed record HaStoredLink(
        HabillementStockLink Link,
        string HaModelSnapshot,
        string HaShopSnapshot,
        string HaGridsSnapshot);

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
