/*
 * Gathers what cancelling one purchase receipt would involve, without deciding whether to go
 * ahead. It loads the receipt and its purchase order, then builds one view row per received line,
 * preferring the current product record and falling back to the order line. Stock, warehouse,
 * invoice, supplier-return and lot checks add bilingual French/Arabic warnings and never throw.
 * The only errors are two 404 rule exceptions, raised when the receipt or its order cannot be
 * loaded. The caller decides what to do with the returned warnings.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<(PurchaseReceipt Receipt, PurchaseOrder Order, List<ReceiptLineView> Lines, List<ReversedLot> Lots, List<string> Warnings)> ReverseReceiptAsync(IUnitOfWork tx, Guid receiptId, bool locked, CancellationToken ct)
    {
        // The same locked flag is passed to both loads, so the receipt and its order are read the
        // same way.
        var r = await tx.PurchaseReceiptAsync(receiptId, locked, ct)
            ?? throw new RuleException("RECEIPT_NOT_FOUND", "Réception introuvable (déjà annulée ?). / الاستلام غير موجود (ملغى مسبقا؟).", 404);
        var po = await tx.PurchaseOrderAsync(r.PurchaseOrderId, locked, ct)
            ?? throw new RuleException("PURCHASE_NOT_FOUND", "Commande fournisseur introuvable. / طلبية الشراء غير موجودة.", 404);
        var lines = new List<ReceiptLineView>();
        var warnings = new List<string>();
        foreach (var l in r.Lines)
        {
            var product = await tx.ProductAsync(l.ProductId, false, ct);
            var poLine = po.Lines.FirstOrDefault(x => x.ProductId == l.ProductId);
            // Quantities are in thousandths of a unit, so 1500 means 1.5.
            var onHand = (await tx.StockBalanceAsync(l.ProductId, ct)).QuantityMilli;
            var name = product?.Name ?? poLine?.Name ?? "?";
            lines.Add(new ReceiptLineView(l.ProductId, product?.Reference ?? poLine?.Reference ?? "", name,
                product?.Unit ?? poLine?.Unit ?? "", poLine?.OrderedMilli ?? 0, l.ReceivedMilli, l.UnitCostMinor,
                poLine?.TaxBps ?? product?.TaxBps ?? 0, Rules.Round((decimal)l.UnitCostMinor * l.ReceivedMilli / 1000m), onHand));
            // Less on hand than was received means part of it was already used.
            if (product is { TrackStock: true } && onHand < l.ReceivedMilli)
            {
                warnings.Add($"« {name} » : {(decimal)onHand / 1000m:0.###} en stock pour {(decimal)l.ReceivedMilli / 1000m:0.###} reçu(s) — une partie est déjà vendue. Corrigez plutôt par un retour fournisseur ou un mouvement de stock. / « {name} »: {(decimal)onHand / 1000m:0.###} في المخزون مقابل {(decimal)l.ReceivedMilli / 1000m:0.###} مستلمة — جزء منها بيع. صحّح بالأحرى بإرجاع إلى المورد أو بحركة مخزون.");
            }
            else if (product is { TrackStock: true } && await tx.WarehousesReadyAsync(ct)
                && onHand - l.ReceivedMilli < await tx.SecondaryWarehouseQuantityAsync(l.ProductId, ct))
            {
                warnings.Add($"« {name} » : une partie du stock est rangée dans un autre dépôt. Transférez-la d’abord vers le dépôt principal (Dépôts et transferts). / « {name} »: جزء من المخزون في مستودع آخر. حوّله أولا إلى المستودع الرئيسي (المستودعات والتحويلات).");
            }
        }
        var invoices = await tx.PurchaseInvoicesAsync(po.Id, ct);
        // Any invoice not marked Cancelled blocks a clean reversal.
        if (invoices.Any(i => i.Status != "Cancelled"))
        {
            warnings.Add("Une facture fournisseur est enregistrée sur cette commande : annulez-la d’abord (Documents d’achat), ou faites un retour fournisseur. / فاتورة مورد مسجلة على هذه الطلبية: ألغها أولا (وثائق الشراء)، أو قم بإرجاع إلى المورد.");
        }
        if ((await tx.SupplierReturnsAsync(r.Id, ct)).Count > 0)
        {
            warnings.Add("Un retour fournisseur a été fait sur cette réception : elle ne peut plus être annulée. / تم إرجاع إلى المورد على هذا الاستلام: لم يعد إلغاؤه ممكنا.");
        }
        var lotsCreated = new List<ReversedLot>();
        // Lot checks run only when lots are available.
        if (await tx.LotsReadyAsync(ct))
        {
            foreach (var lotId in await tx.LotIdsBySourceAsync(r.Id, ct))
            {
                if (await tx.LotAsync(lotId, ct) is not { } lot)
                {
                    // A lot id with no lot record is skipped silently.
                    continue;
                }
                // Only positive PurchaseReceipt movements from this receipt count as what the
                // receipt put into the lot.
                var created = (await tx.LotMovementsAsync(lotId, ct))
                    .Where(m => m.QuantityMilli > 0 && m.Kind == "PurchaseReceipt" && m.SourceId == r.Id)
                    .Sum(m => m.QuantityMilli);
                if (created > 0)
                {
                    lotsCreated.Add(new ReversedLot(lotId, lot.ProductId, lot.Number, created));
                    // If less remains in the lot than the receipt created, part of the lot has
                    // already been consumed.
                    if (lot.RemainingMilli < created)
                    {
                        warnings.Add($"Lot {lot.Number} : déjà entamé ({(decimal)lot.RemainingMilli / 1000m:0.###} restant pour {(decimal)created / 1000m:0.###} reçu). / الحصة {lot.Number}: بدأ استعمالها ({(decimal)lot.RemainingMilli / 1000m:0.###} متبقية مقابل {(decimal)created / 1000m:0.###} مستلمة).");
                    }
                }
            }
        }

        return (r, po, lines, lotsCreated, warnings);
    }
}
