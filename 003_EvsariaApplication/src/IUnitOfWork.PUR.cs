using Evsaria.Core;

namespace Evsaria.Application;

// Members of the purchase pieces (Commerce.LotReceiptReturns supplier return with lots) that PgUnit
// adds (005_EvsariaPostgres/src/PgUnit.Gaps.PUR.cs).
public partial interface IUnitOfWork
{
    // The movements of several lots in one read, by lot then time.
    Task<IReadOnlyList<LotMovement>> LotMovementsAsync(IReadOnlyCollection<Guid> lotIds, CancellationToken ct);
    // One numbered record of the lot portions a document took out (table lot_allocations).
    Task AddLotAllocationAsync(LotAllocation allocation, CancellationToken ct);
    // Deletes the repeated lot movements of a source and kind (same lot and quantity), keeping the first; the count deleted.
    Task<int> DedupeLotMovementsAsync(Guid sourceId, string kind, CancellationToken ct);
}
