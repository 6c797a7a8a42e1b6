// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Catalog.cs (built: ReceiptStateAsync rewritten on Core's receipt, order and lot records, Commerce.Catalog.cs):8
    /// <summary>
    /// Builds the receipt view: per line, the lots and serials not yet consumed, display hints,
    /// reversed lots and blocking incidents. With locked set, the order and the products are read
    /// under lock.
    /// </summary>
    private async Task<(PurchaseReceipt Receipt, PurchaseOrder Order, List<ReceiptLineView> Lines, List<ReversedLot> RemovedLots, List<string> Blocked)> ReceiptStateAsync(
        IUnitOfWork tx, Guid receiptId, bool locked, CancellationToken ct)
    {
        // The receipt and its purchase order must both exist. locked applies to the order and
        // product reads, not to the receipt read.
        var receipt = await tx.PurchaseReceiptAsync(receiptId, ct)
            ?? throw new RuleException("RECEIPT_NOT_FOUND", "Réception introuvable. / وصل الاستلام غير موجود.", 404);
        var order = await tx.PurchaseOrderAsync(receipt.PurchaseOrderId, locked, ct)
            ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);
        var lines = new List<ReceiptLineView>();
        var removed = new List<ReversedLot>();
        var blocked = new List<string>();
        // Lines are visited in product-id order, so the locked product reads happen in one fixed
        // order.
        foreach (var line in receipt.Lines.OrderBy(x=>x.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, locked, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            var stock = await tx.StockBalanceAsync(line.ProductId, ct);
            bool lotTracked=false, serialTracked=false;
            // Tracking comes from the product settings. If reading them throws, both flags stay
            // false and the line shows no lots or serials.
            try{ var s=await tx.ProductSettingsAsync(product.Id,ct);
                lotTracked=s.TrackingMode=="Lot"; serialTracked=s.TrackingMode=="Serial"; }catch{}
            // Unconsumed lots are the lots received on this receipt, taken with the outflows and
            // replies recorded against it. Untracked products get empty arrays without any query.
            var lots = lotTracked ? ReceiptLotRules.Unconsumed(
                await tx.ReceiptReceivedLotsAsync(receipt.Id, product.Id, ct),
                await tx.ReceiptOutflowsAsync(product.Id, receipt.Id, ct),
                await tx.ReceiptRepliesAsync(product.Id, receipt.Id, ct))
                .Select(x => new ReceiptLot(x.LotId, x.Number, x.ExpiryDate, x.Quantity)).ToArray()
                : Array.Empty<ReceiptLot>();
            var serials = serialTracked ? ReceiptLotRules.UnconsumedSerials(
                await tx.ReceiptReceivedSerialsAsync(receipt.Id, product.Id, ct),
                await tx.ReceiptSerialReturnsAsync(product.Id, receipt.Id, ct))
                .Select(x => new ReceiptSerial(x.SerialId, x.Number, x.Quantity)).ToArray()
                : Array.Empty<ReceiptSerial>();
            // The received lots are read again, unreduced, to drive the conflict and expiry hints
            // below.
            var lotPlan = lotTracked ? await tx.ReceiptReceivedLotsAsync(receipt.Id, product.Id, ct) : [];
            var soldSerials = serialTracked ? await tx.ReceiptSoldSerialsAsync(product.Id, receipt.Id, ct) : [];
            var trackingSetAt = await tx.TrackingSetAtAsync(product.Id, ct);
            var managedSince = trackingSetAt is { } t ? (DateTimeOffset?)t.ToUniversalTime() : null;
            var trackingAssertedDevice = await tx.TrackingAssertedDeviceAsync(product.Id, ct);
            // LotConflict flags received lots owned by another installation whose creation, plus
            // the grace minutes, is at or before the block time. SerialConflict needs a sold
            // serial past that same grace that the incidents also list.
            var sync = await ScopedSyncAsync(ct);
            // Conflicts are computed from the sync origin and block time, the assurance window,
            // the UTC tracking start and the device that asserted tracking.
            var incidents = await tx.ReceiptConflictsAsync(product.Id, receipt.Id,
                BlockedAt(sync), AssuranceWindow, managedSince, sync.OriginId, trackingAssertedDevice, ct);
            // Indications pour l’affichage seulement : elles ne déclenchent aucune action.
            var insights = new ReceiptLineInsights
            {
                Tracking = product.TrackingMode,
                LotConflict = lots.Length > 0 && lotPlan.Any(r =>
                    r.OwnerInstallationId != sync.OriginId
                    && r.LotCreatedAt.AddMinutes(SyncNow.ConflictGrace) <= BlockedAt(sync))
                    ? ReceiptLotRules.ConflictMessage : null,
                SerialConflict = serials.Length > 0 && soldSerials.Any(r =>
                    r.SaleCreatedAt.AddMinutes(SyncNow.ConflictGrace) <= BlockedAt(sync)
                    && incidents.Serials.Contains(r.Number))
                    ? ReceiptLotRules.SerialDefiantMessage : null,
                DepositDue = await new ExternalDueService(tx, product, line.ReceivedMilli, receipt.ReceivedAt).ComputeAsync(ct),
                AlreadyExpired = lots.Length > 0 && lotPlan.Any(r =>
                    r.ExpiryDate is { } d && (d <= cok.GetUtcNow()
                        || SellExpiryRule.Blocks(d, product.SellExpired is { } b ? b != 0 : expiry?.BlocksExpiredSale != false)))
                    ? ReceiptLotRules.ExpiredLotMessage : null,
            };
            // Each line view carries the product name, the current stock in milli-units, the
            // unconsumed lots and serials, and the hints.
            lines.Add(new ReceiptLineView(line, product.Name, stock.QuantityMilli, lots, serials, insights));
            // Reversed lots and reversed serials become separate entries under the product name.
            // Blocking reasons are collected across all lines.
            if (incidents.Lots.Length>0) removed.Add(new ReversedLot(product.Name,incidents.Lots));
            if (incidents.Serials.Length>0) removed.Add(new ReversedLot(product.Name,incidents.Serials));
            blocked.AddRange(incidents.Blocked);
        }
        return (receipt, order, lines, removed, blocked);
    }
}
