// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: only Commerce.34's HaPosReadAsync called it (left out); needs names that exist nowhere:154
    /// <summary>
    /// Checks a POS event against the stored records for its action. Any mismatch, or an unknown
    /// action, rejects the event.
    /// </summary>
    private static async Task HaPosCorroborateNativeAsync(IUnitOfWork tx, HaPosLedger ledger,
        HaPosEvent e, JsonElement native, HashSet<Guid> returnIds, HashSet<Guid> reversalIds,
        CancellationToken ct)
    {
        Guid saleId = ledger.Origin.SaleId;
        switch (e.Action)
        {
            case "checkout":
                Sale sale = HaPosNative<Sale>(native);
                // A checkout must be the first ledger entry, and its command id must be the sale
                // id itself.
                HaPosCheck(e.LedgerVersion == 1 && e.CommandId == saleId
                    && sale.Id == saleId && sale.Status == "Posted" && sale.CancellationId is null
                    && sale.Lines?.All(x => x is not null) == true
                    && HaTransferSame(HaPosProject(sale), ledger.SaleStock)
                    && e.MovementSourceId == saleId && e.MovementKind == "Sale");
                break;
            case "return":
                await HaPosReturnEvidence(tx, e, saleId, returnIds,
                    HaPosNative<PosReturn>(native), ct);
                break;
            case "return-reversed":
                PosReturnReversal reversal = HaPosNative<PosReturnReversal>(native);
                // A reversal can only undo a return already seen in this ledger, and each reversal
                // id is accepted once.
                HaPosCheck(reversal.SaleId == saleId
                    && e.MovementSourceId == reversal.Id
                    && e.MovementKind == "PosReturnReversal"
                    && reversalIds.Add(reversal.Id) && returnIds.Contains(reversal.ReturnId));
                PosReturnReversal? storedReversal = (await tx.PosReturnReversalsAsync(saleId, ct))
                    .SingleOrDefault(x => x.Id == reversal.Id);
                // Each reversal line's quantity, with its sign flipped, must equal the event's
                // stock delta for that product once both are sorted by product.
                HaPosCheck(storedReversal is not null && HaTransferSame(storedReversal, reversal)
                    && reversal.Lines?.All(x => x is not null) == true
                    && reversal.Lines.OrderBy(x => x.ProductId)
                        .Select(x => (x.ProductId, -x.QuantityMilli))
                        .SequenceEqual(e.Effects.OrderBy(x => x.ProductId)
                            .Select(x => (x.ProductId, x.DeltaMilli))));
                break;
            case "bo-return":
                BoPosReturnResult result = HaPosNative<BoPosReturnResult>(native);
                HaPosCheck(result.Credit is not null && result.Credit.SaleId == saleId);
                IReadOnlyList<CustomerCredit> credits = await tx.CustomerCreditsAsync(saleId, ct);
                HaPosCheck(credits.All(x => x is not null) && credits
                        .SingleOrDefault(x => x.Id == result.Credit.Id) is { } storedCredit
                    && HaTransferSame(storedCredit, result.Credit));
                if (result.Return is not null)
                    await HaPosReturnEvidence(tx, e, saleId, returnIds, result.Return, ct);
                else HaPosCheck(e.MovementSourceId is null);
                if (result.Refund is not null)
                {
                    IReadOnlyList<CustomerRefund> refunds =
                        await tx.CustomerRefundsAsync(saleId, ct);
                    HaPosCheck(refunds.All(x => x is not null));
                    CustomerRefund? storedRefund = refunds
                        .SingleOrDefault(x => x.Id == result.Refund.Id);
                    HaPosCheck(result.Refund.SaleId == saleId
                        && storedRefund is not null
                        && HaTransferSame(storedRefund, result.Refund));
                }
                break;
            case "cancelled":
                Cancellation cancellation = HaPosNative<Cancellation>(native);
                Sale? cancelledSale = await tx.SaleAsync(saleId, false, ct);
                HaPosCheck(cancellation.SaleId == saleId
                    && e.MovementSourceId == cancellation.Id
                    && e.MovementKind == "Cancellation"
                    && cancelledSale is not null
                    && cancelledSale.Status == "Cancelled"
                    && cancelledSale.CancellationId == cancellation.Id
                    && cancelledSale.CancellationReason == cancellation.Reason);
                break;
            default:
                throw HaPosCorrupt();
        }
        // Stored movements and event movements are both sorted by id before comparison, so the
        // check does not depend on the order they were stored in.
        if (e.MovementSourceId is { } sourceId)
        {
            Movement[] stored = (await tx.MovementsAsync(sourceId, ct))
                .OrderBy(x => x.Id).ToArray();
            HaPosCheck(HaTransferSame(stored,
                e.Movements.OrderBy(x => x.Id).ToArray()));
        }
    }
}
