/*
 * Reverses a stock issue whose lots or serial devices were identified, and guards generic stock
 * changes and transfers on tracked products. The reversal gets a restore plan, writes a receipt
 * document, puts each serial back in stock, adds the issued quantities back to their lots, and
 * then marks the original document cancelled. When the plan names a warehouse, it also moves
 * serials and lots there, raises the warehouse quantity and adds a numbered count document. Fault
 * hooks sit between these stages. StockTrackingAsync feeds both guards, which refuse movements
 * that cannot say which lots or devices they touch.
 */
using Evsaria.Core;
using System.Text.Json;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<PurchaseStockCancellation> ReverseIdentifiedIssueAsync(IUnitOfWork tx, Scope scope, StockDocument doc, DocCancel cancel, CancellationToken ct)
    {
        // The plan supplies the product, its current balance, the issued quantity, the serials and
        // lots to restore, the warehouse (Guid.Empty when none) and that warehouse's quantity
        // before the reversal.
        var plan = await StockIssueRestorePlanAsync(tx, doc, true, ct);
        var product = plan.Product;
        var reversalId = Guid.NewGuid();
        var reason = (doc.Identities?.Purpose == "Inventory" ? "Annulation d’inventaire : " : "Annulation de sortie : ") + cancel.Reason;
        // Keeps the prefixed reason at 240 characters or fewer, even when the cancel reason is
        // long.
        if (reason.Length > 240) reason = reason[..240];
        // The receipt line takes the balance up by the issued quantity, for example 5000 + 2000 =
        // 7000 milli.
        var reversal = new StockDocument(reversalId, "Receipt", cancel.At, scope.UserId, scope.DeviceId, reason, [StockRules.Line(product, plan.Balance, plan.Balance.QuantityMilli + plan.Quantity)], null, doc.Id, doc.Identities);
        await tx.AddStockDocumentAsync(reversal, ct);
        _faults.Hit("after-stock-issue-reversal-document");
        foreach (var serial in plan.Serials) if (plan.Warehouse != Guid.Empty) await tx.SetWarehouseSerialAsync(product.Id, serial.Id, plan.Warehouse, ct);
        // Each serial gets Status InStock, its version raised by one, and a history event that
        // cites the original document and the reversal id.
        if (plan.Serials.Count > 0) await tx.SaveSerialNumbersAsync([.. plan.Serials.Select(s => s with { Status = "InStock", Version = s.Version + 1, History = [.. s.History.Append(SerialRules.Event("RestoreStockIssue", scope.UserId, cancel.At, reason + " · Stock " + doc.Id + " · Extourne " + reversalId))] })], ct);
        _faults.Hit("after-stock-issue-reversal-serials");
        var locations = await tx.WarehouseIdentityMapAsync(product.Id, ct);
        foreach (var (lot, quantity) in plan.Lots)
        {
            await tx.SaveLotAsync(lot with { RemainingMilli = lot.RemainingMilli + quantity, Version = lot.Version + 1, History = [.. lot.History.Append(new HrEvent("RestoreStockIssue", scope.UserId, cancel.At, reason))] }, ct);
            // The new lot quantity in the warehouse is the sum of that lot's existing rows there
            // plus the restored quantity. The location map is read once, before the loop.
            if (plan.Warehouse != Guid.Empty) await tx.SetWarehouseLotAsync(product.Id, lot.Id, plan.Warehouse, locations.Lots.Where(x => x.LotId == lot.Id && x.WarehouseId == plan.Warehouse).Sum(x => x.QuantityMilli) + quantity, ct);
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, product.Id, reversalId, "StockIssueReversal", quantity, cancel.At), ct);
        }
        _faults.Hit("after-stock-issue-reversal-lots");
        string? number = null;
        if (plan.Warehouse != Guid.Empty)
        {
            // The warehouse quantity is set to its value before the reversal plus the issued
            // quantity.
            await tx.SetWarehouseQuantityAsync(plan.Warehouse, product.Id, plan.WarehouseBefore + plan.Quantity, ct);
            var year = AlgYear(cancel.At);
            // The number comes from the "INV" sequence for the year of the cancel date.
            number = WarehouseRules.Number("INV", year, await tx.NextWarehouseNumberAsync("INV", year, ct));
            // The warehouse document reuses reversalId, so the stock and warehouse records share
            // one id.
            await tx.AddWarehouseDocumentAsync(new WarehouseDocument(reversalId, number, "Count", cancel.At, scope.UserId, plan.Warehouse, plan.Warehouse, reason, [new WarehouseDocumentLine(product.Id, product.Reference, product.Name, product.Unit, plan.WarehouseBefore, plan.WarehouseBefore + plan.Quantity, plan.Quantity, plan.WarehouseBefore + plan.Quantity)], null, doc.Id, null), ct);
        }
        // With a warehouse the movement is recorded as a count, otherwise as a receipt.
        await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), product.Id, reversalId, plan.Warehouse == Guid.Empty ? "Receipt" : "WarehouseCount", plan.Quantity, cancel.At), ct);
        _faults.Hit("after-stock-issue-reversal-stock");
        // Without a warehouse, ReversalNumber stays null.
        var marked = cancel with { ReversalId = reversalId, ReversalNumber = number };
        await Pcu(tx).MarkCancelledAsync("stock_documents", doc.Id, marked, ct);
        if (plan.Warehouse != Guid.Empty) await Pcu(tx).MarkCancelledAsync("warehouse_documents", doc.Id, marked, ct);
        _faults.Hit("after-stock-issue-reversal-mark");
        return new PurchaseStockCancellation("Adjustment", doc.Id, "", marked, "Sortie annulée : les mêmes appareils et les mêmes lots sont remis en stock.", "ألغي الإخراج: أعيدت الأجهزة والحصص نفسها إلى المخزون.");
    }
    private static RuleException StockIdentityRequired() => new("STOCK_IDENTITIES_REQUIRED", "Choisissez les lots ou les appareils concernés dans « Rebut / casse ». Un comptage global ne peut pas choisir à votre place. / اختر الحصص أو الأجهزة المعنية في « تالف / كسر ». لا يستطيع العد الإجمالي الاختيار بدلا منك.", 409);
    private static RuleException StockLocationRequired() => new("STOCK_IDENTITY_LOCATION", "Les lots et les appareils ne sont pas encore localisés par dépôt. Ce mouvement est refusé pour préserver leur suivi. / الحصص والأجهزة غير محددة الموقع حسب المستودع بعد. ترفض هذه الحركة للحفاظ على تتبعها.", 409);
    private static async Task<(bool Serials, bool Lots)> StockTrackingAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
    {
        // A product counts as serial-tracked only when the serial store is ready and either its
        // serial setting is enabled or it still has InStock serials.
        var serials = await tx.SerialsReadyAsync(ct) && ((await tx.SerialProductAsync(id, ct))?.Enabled == true || (await tx.SerialCountsAsync(ct)).GetValueOrDefault((id, "InStock"), 0) > 0);
        // Lots follow the same rule: the store must be ready, and the product must be flagged as
        // tracked or hold a lot with stock remaining.
        var lots = await tx.LotsReadyAsync(ct) && (await tx.LotTrackedAsync(id, ct) || (await tx.LotsAsync(id, ct)).Any(l => l.RemainingMilli > 0));
        return (serials, lots);
    }
    private async Task GuardGenericStockChangeAsync(IUnitOfWork tx, Guid id, long delta, long after, CancellationToken ct)
    {
        // Any decrease on a product with containers is refused before tracking is checked.
        if (delta < 0 && (await tx.StockContainersAsync(id, ct)).Count > 0) throw ContainerRules.CountRequired();
        var tracking = await StockTrackingAsync(tx, id, ct);
        if (delta < 0 && (tracking.Serials || tracking.Lots)) throw StockIdentityRequired();
        // A serial-tracked quantity must be whole: 3000 passes, while 2500 throws.
        if (tracking.Serials && after % 1000 != 0) throw new RuleException("SERIAL_QUANTITY", "Un appareil suivi par numéro exige une quantité entière. / الجهاز المتتبع برقم يتطلب كمية صحيحة.", 409);
    }
    private async Task GuardTrackedTransferAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
    {
        var tracking = await StockTrackingAsync(tx, id, ct);
        // Every serial- or lot-tracked product is refused here, whatever the quantity.
        if (tracking.Serials || tracking.Lots) throw new RuleException("STOCK_IDENTITY_LOCATION", "Pour cet article, ouvrez la fiche Stocks puis « Transférer » et choisissez les appareils ou les lots à déplacer. / لهذه المادة، افتح بطاقة المخزون ثم « تحويل » واختر الأجهزة أو الحصص المنقولة.", 409);
    }
}
