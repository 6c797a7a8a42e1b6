using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{

    /// <summary>
    /// Builds the receipt view: per line, what was ordered and received, its value and the stock now;
    /// the lots this receipt created; and what blocks its reversal (stock already gone, a lot already
    /// drawn on). With locked set, the receipt, the order and the products are read under lock.
    /// </summary>
    private async Task<(PurchaseReceipt Receipt, PurchaseOrder Order, List<ReceiptLineView> Lines, List<ReversedLot> RemovedLots, List<string> Blocked)> ReceiptStateAsync(
        IUnitOfWork tx, Guid receiptId, bool locked, CancellationToken ct)
    {
        var receipt = await tx.PurchaseReceiptAsync(receiptId, locked, ct)
            ?? throw new RuleException("RECEIPT_NOT_FOUND", "Réception introuvable. / وصل الاستلام غير موجود.", 404);
        var order = await tx.PurchaseOrderAsync(receipt.PurchaseOrderId, locked, ct)
            ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);
        var lines = new List<ReceiptLineView>();
        var removed = new List<ReversedLot>();
        var blocked = new List<string>();
        foreach (var line in receipt.Lines.OrderBy(x => x.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, locked, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            var stock = (await tx.StockBalanceAsync(line.ProductId, ct)).QuantityMilli;
            var ordered = order.Lines.FirstOrDefault(o => o.ProductId == line.ProductId);
            lines.Add(new ReceiptLineView(product.Id, product.Reference, product.Name, product.Unit, ordered?.OrderedMilli ?? 0,
                line.ReceivedMilli, line.UnitCostMinor, ordered?.TaxBps ?? 0, line.ReceivedMilli * line.UnitCostMinor / 1000, stock));
            // Reversing takes the received quantity back out of stock, so it must still be there.
            if (product.TrackStock && stock < line.ReceivedMilli)
                blocked.Add($"{product.Name} : une partie de la quantité reçue est déjà sortie du stock. / {product.Name}: جزء من الكمية المستلمة خرج من المخزون.");
        }
        foreach (var lotId in await tx.LotsReadyAsync(ct) ? await tx.LotIdsBySourceAsync(receipt.Id, ct) : [])
        {
            if (await tx.LotAsync(lotId, ct) is not { } lot) continue;
            var received = (await tx.LotMovementsAsync(lotId, ct)).Where(m => m.SourceId == receipt.Id && m.QuantityMilli > 0).Sum(m => m.QuantityMilli);
            if (received <= 0) continue;
            removed.Add(new ReversedLot(lot.Id, lot.ProductId, lot.Number, received));
            if (lot.RemainingMilli < received)
                blocked.Add($"Lot {lot.Number} : déjà entamé depuis la réception. / الحصة {lot.Number}: استُعملت منذ الاستلام.");
        }
        return (receipt, order, lines, removed, blocked);
    }
}
