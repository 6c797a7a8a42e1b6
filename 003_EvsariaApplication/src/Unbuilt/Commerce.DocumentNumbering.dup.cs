// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.DocumentNumbering.cs (built copy: DocumentPartyAsync in Commerce.DocumentPartyLookup.cs):193
    private async Task<(bool Found, Guid? CustomerId, Guid? SupplierId)> DocumentPartyAsync(
        IUnitOfWork tx, object result, CancellationToken ct, int depth = 0)
    {
        // The depth counter bounds recursion, and the dispatch case below is the only recursive
        // call. Past five levels the result is reported as not found instead of descending
        // further.
        if (depth > 5) return (false, null, null);
        // Found=true carries at most one party: a customer for sale-side documents, a supplier for
        // purchase-side ones, and neither for a write-off. Any type not listed falls to not found.
        switch (result)
        {
            case Sale sale: return (true, sale.CustomerId, null);
            case Refund refund:
                // A refund has a party only through its return. With no return id, or no return
                // found for it, it reports not found rather than a match with no party.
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
                // The dispatch takes its purchase's party, but only when the purchase has no
                // supplier or every delivery carries that same supplier. A null delivery list
                // counts as empty, so it passes.
                var b = await DocumentPartyAsync(tx, purchase.Purchase, ct, depth + 1);
                var d = purchase.Deliveries ?? [];
                if (b.Found && (b.SupplierId is not { } one || d.All(x => x.SupplierId == one))) return b;
                return (false, null, null);
            case ReorderOrdersResult orders:
                // All suggested order lines must share one preferred supplier. For example,
                // products A and B both preferring S give (true, null, S). A product missing from
                // the catalogue, one without a preferred supplier, or a second supplier gives not
                // found. With no lines at all, one2 stays null and the result is found with no
                // party.
                var products = await tx.ProductsAsync(ct);
                var ids = orders.Orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct();
                Guid? one2 = null;
                foreach (var id in ids)
                {
                    var supplier = products.FirstOrDefault(x => x.Id == id)?.PreferredSupplierId;
                    if (supplier is null || one2 is not null && one2 != supplier) return (false, null, null);
                    one2 = supplier;
                }
                return (true, null, one2);
            case PurchaseRequest request:
                // Accepted suppliers are gathered from the request lines and from every fulfilment
                // round, ignoring nulls. Only exactly one distinct supplier counts as found; zero
                // or two give not found.
                var lines = new List<PurchaseRequestLine>(request.Lines);
                if (request.Fulfillments is { Count: > 0 } rounds) lines.AddRange(rounds.SelectMany(round => round.Lines));
                var requests = lines.Select(l => l.AcceptedSupplierId).Where(x => x is not null).Cast<Guid>().Distinct().ToArray();
                return requests.Length == 1 ? (true, null, requests[0]) : (false, null, null);
            default: return (false, null, null);
        }
    }

    // from second copy on another numbering model (request.Settings); built: runs Commerce.NumberingView's SaveNumberingAsync:268
    public Task<DocumentNumberingView> ChangeDocumentNumberingAsync(Scope scope, Guid commandId,
        ChangeDocumentNumbering request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageSettings, commandId, "numbering.changed", request, async tx =>
        {
            // One timestamp feeds the numbering year, the saved UpdatedAt and the command record,
            // so all three agree.
            var at = cok.GetUtcNow();
            if (!await tx.NumberingReadyAsync(ct))
                throw new RuleException("NUMBERING_NOT_INSTALLED", "Applications ordered.sql, 86.sql, 110.sql puis 117.sql. / ordered.sql و86.sql و110.sql و117.sql.", 409);
            // Rejects a request whose expected version differs from the version carried in its own
            // settings.
            if (request.ExpectedVersion != request.Settings.Version) throw new RuleException("CONFLICT", "Paramètres changés. Relisez-les. / تغيرت الإعدادات.", 409);
            // XOR: when the request flips ReleaseNumbers relative to the stored settings, the DV
            // right is demanded; any other change demands the CC right.
            if (request.ReleaseNumbers ^ (await tx.DocumentNumberingAsync(ct)).ReleaseNumbers)
                RequireSkipRight(scope, request, "DV", "le déblocage des numéros ou le réemploi d’un numéro libre", "فك الحجز أو إعادة استعمال الرقم الحر");
            else RequireSkipRight(scope, request, "CC", "modifier le prochain numéro", "تغيير الرقم الموالي");
            var year = AlgYear(at);
            // For each document kind, the scope-0 counter is always checked. The yearly counter is
            // checked only when the format's Period for this year is zero. Any counter whose next
            // value differs from the format's start number gets a claim under a RESET key built
            // from kind and scope.
            foreach (var (kind, _, _) in DocumentNumbers.Kinds)
            {
                var format = DocumentNumbers.For(request.Settings, kind);
                foreach (var numberScope in new[] { year, 0 })
                    if (numberScope != 0 && DocumentNumbers.Period(format, year) != 0) continue;
                    else if (await tx.NumberingNextAsync(kind, numberScope, year, ct) != format.StartNumber)
                        await tx.ClaimFiscalNumberAsync(kind, "RESET:" + kind + ":" + numberScope, ct);
            }
            // The saved version is ExpectedVersion + 1, stamped with the same timestamp. A false
            // return from the save is reported as the same CONFLICT as the version check above.
            if (!await tx.SaveDocumentNumberingAsync(request.Settings with { Version = request.ExpectedVersion + 1, UpdatedAt = at }, ct))
                throw new RuleException("CONFLICT", "Paramètres changés. Relisez-les. / تغيرت الإعدادات.", 409);
            // The view is rebuilt after the save inside the same transaction. Its version is
            // stored with the command id and audited, and Guid.Empty is returned as the affected
            // id.
            var value = await ViewAsync(tx, year, ct);
            await tx.AddCommandAsync(commandId, "numbering.changed", value, at, value.Version, ct);
            await tx.AuditAsync("numbering.changed", new { value.Version }, ct);
            return (value, Guid.Empty);
        }, ct);
}
