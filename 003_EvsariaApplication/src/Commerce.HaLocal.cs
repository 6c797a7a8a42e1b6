/*
 * Holds the private types for a local-stock checkout step: a mutable context carried through the
 * step, and immutable records for a review plan, a grant, a stock receipt and an origin snapshot.
 * The context starts from the request and an optional saved state, and later steps fill in the
 * grant, its version, receipts and changes.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed class HaLocalContext
    {
        public HaLocalContext(CheckoutHabillementV2 request, HaLocalState? state)
        {
            Request = request;
            State = state;
            // Origin comes from the saved state's ledger, so it is null whenever no state is
            // passed.
            Origin = state?.Ledger.Origin;
            // Receipts and changes start as empty arrays, not null, so they can be enumerated
            // before any step sets them.
            Receipts = Array.Empty<HaLocalReceipt>();
            Changes = Array.Empty<HaLocalChange>();
        }

        public CheckoutHabillementV2 Request { get; }
        public HaLocalState? State { get; set; }
        public HaLocalGrant? Grant { get; set; }
        public int GrantVersion { get; set; }
        public HaLocalOrigin? Origin { get; set; }
        public IReadOnlyList<HaLocalReceipt> Receipts { get; set; }
        public IReadOnlyList<HaLocalChange> Changes { get; set; }
    }

    private sealed record HaLocalReviewPlan(
        HabillementLocalStockReview Review,
        JsonElement Material);

    private sealed record HaLocalGrant(
        int ProtocolVersion,
        Guid Id,
        HabillementLocalStockReview Review,
        JsonElement Material,
        Guid ApproverId,
        string Mode,
        DateTimeOffset IssuedAt,
        DateTimeOffset ExpiresAt,
        Guid? ConsumedBy,
        DateTimeOffset? ConsumedAt);

    private sealed record HaLocalReceipt(
        StockRegularization Regularization,
        StockDocument Document,
        long WarehouseBefore,
        long WarehouseAfter);

    /// <summary>
    /// The origin bundles the sale, warehouse, review, material, grant and receipts under one
    /// protocol version.
    /// </summary>
    private sealed record HaLocalOrigin(
        int ProtocolVersion,
        Guid SaleId,
        Guid WarehouseId,
        HabillementLocalStockReview Review,
        JsonElement Material,
        HaLocalGrant Grant,
        IReadOnlyList<HaLocalReceipt> Receipts);
}
