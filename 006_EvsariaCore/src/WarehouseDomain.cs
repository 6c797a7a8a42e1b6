/*
 * Declares immutable positional records that carry warehouse stock data: a product's stock context
 * with availability and serial or lot options, a transfer between two warehouses, the identities
 * usable in a transfer, and a depot row with its quantity and version.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core
{
    public sealed record WarehouseIdentityContext(StockIssueArticle Product, StockSnapshot Stock, Guid WarehouseId, long AvailableMilli, bool SerialTracked, bool LotTracked, IReadOnlyList<ReturnSerialOption> Serials, bool MoreSerials, IReadOnlyList<StockIssueLotOption> Lots, IReadOnlyList<StockIssueWarehouse> Warehouses);

    /// <summary>
    /// The expected version, revision and available quantity travel with each transfer request next
    /// to the quantity to move.
    /// </summary>
    public sealed record TransferIdentifiedStock(Guid Id, Guid ProductId, int ExpectedProductVersion, long ExpectedRevision, Guid FromWarehouseId, Guid ToWarehouseId, long ExpectedAvailableMilli, long QuantityMilli, string Reason, IReadOnlyList<StockIssueSerialChoice> Serials, IReadOnlyList<StockIssueLotChoice> Lots);

    public sealed record WarehouseTransferIdentities(Guid ProductId, IReadOnlyList<ReturnSerialOption> Serials, IReadOnlyList<StockIssueLotLabel> Lots);

    public sealed record WarehouseReconciliationDepot(Guid Id, string Name, long QuantityMilli, int Version);
}
