// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.22.cs (built copy: DocumentPartyAsync in Commerce.165.cs):193
    private async Task<(bool Found, Guid? CustomerId, Guid? SupplierId)> DocumentPartyAsync(
        IUnitOfWork tx, object result, CancellationToken ct, int depth = 0)
    {
        // The depth limit stops the nested dispatch lookups from recursing forever.
        if (depth > 5) return (false, null, null);
        switch (result)
        {
            case Sale sale: return (true, sale.CustomerId, null);
            case Refund refund:
                if (refund.ReturnId is { } returnId &&
                    await tx.ReturnAsync(returnId, ct) is { } pairedSale) return (true, pairedSale.CustomerId, null);
                return (false, null, null);
            case CustomerReceipt receipt: return (true, receipt.CustomerId, null);
            case SupplierPayment payment: return (true, null, payment.SupplierId);
            case Return returns: return (true, returns.CustomerId, null);
            case Writeoff: return (true, null, null);
            case CustomerOrder order: return (true, order.CustomerId, null);
            case CustomerDelivery delivery: return (true, delivery.CustomerId, null);
            case PurchaseOrder order: return (true, null, order.SupplierId);
            case Quote quote: return (true, quote.CustomerId, null);
            case TimeOff timeOff: return (true, null, timeOff.SupplierId);
            case ProductLot lot: return (true, null, lot.SupplierId);
            case OngoingPurchase purchase: return (true, null, purchase.SupplierId);
            case OngoingPurchaseDispatch purchase:
                var b = await DocumentPartyAsync(tx, purchase.Purchase, ct, depth + 1);
                var d = purchase.Deliveries ?? [];
                // A dispatch keeps the purchase's supplier only when every delivery has that same
                // supplier. A mixed dispatch gives no party.
                if (b.Found && (b.SupplierId is not { } one || d.All(x => x.SupplierId == one))) return b;
                return (false, null, null);
            case ReorderOrdersResult orders:
                var products = await tx.ProductsAsync(ct);
                var ids = orders.Orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct();
                Guid? one2 = null;
                foreach (var id in ids)
                {
                    var supplier = products.FirstOrDefault(x => x.Id == id)?.PreferredSupplierId;
                    // A reorder names a supplier only if every product has the same preferred
                    // supplier. One product with no supplier, or with a different one, gives no
                    // party.
                    if (supplier is null || one2 is not null && one2 != supplier) return (false, null, null);
                    one2 = supplier;
                }
                return (true, null, one2);
            case PurchaseRequest request:
                var lines = new List<PurchaseRequestLine>(request.Lines);
                if (request.Fulfillments is { Count: > 0 } rounds) lines.AddRange(rounds.SelectMany(round => round.Lines));
                var requests = lines.Select(l => l.AcceptedSupplierId).Where(x => x is not null).Cast<Guid>().Distinct().ToArray();
                // A purchase request counts its accepted suppliers across its own lines and all
                // fulfilment rounds. It names a party only when exactly one distinct supplier is
                // found.
                return requests.Length == 1 ? (true, null, requests[0]) : (false, null, null);
            default: return (false, null, null);
        }
    }
}
