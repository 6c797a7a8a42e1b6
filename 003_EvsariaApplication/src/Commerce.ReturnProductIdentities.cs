/*
 * Computes, for each stock-tracked line of a sale or delivery, which serial numbers and lot
 * quantities can still be offered for a customer return. Serials come from the sale, narrowed to
 * the delivery's serials when it has any. Lot quantities come from issue movements for the source,
 * reduced by what active return receipts have already claimed. Inconsistent quantities raise a
 * RETURN_INTEGRITY error instead of producing options.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private static async Task<IReadOnlyList<ReturnProductIdentity>> CustomerReturnProductsAsync(CustomerDelivery? delivery, Sale? sale, Guid sourceId, string sourceKind, IReadOnlyList<CustomerDeliveryLine> sourceLines, IReadOnlyList<ReturnIdentityReceipt> active, IUnitOfWork tx, CancellationToken ct)
    {
        var result = new List<ReturnProductIdentity>();
        var serialsReady = await tx.SerialsReadyAsync(ct);
        var lotsReady = await tx.LotsReadyAsync(ct);
        // Serials stay empty when there is no sale or serial tracking is not ready, so
        // productTracked can then only be false.
        var serials = sale is null || !serialsReady ? Array.Empty<SerialNumber>() : await tx.SaleSerialsAsync(sale.Id, ct);
        // A sale serial is kept only if the delivery has one with the same product, serial and
        // secondary serial, with a null secondary serial matching an empty one under ordinal
        // comparison.
        if (delivery is not null && HasDeliverySerials(delivery)) serials = serials.Where(s => delivery.Serials.Any(ds => ds.ProductId == s.ProductId && ds.Serial == s.Serial && string.Equals(ds.Serial2 ?? "", s.Serial2 ?? "", StringComparison.Ordinal))).ToArray();
        var lotIds = lotsReady ? await tx.LotIdsBySourceAsync(sourceId, ct) : Array.Empty<Guid>();
        var original = new List<(Lot Lot, long Quantity)>();
        // Lots with no issue movement for this source are skipped; a listed lot that cannot be
        // loaded aborts the whole call.
        foreach (var lotId in lotIds)
        {
            var lot = await tx.LotAsync(lotId, ct) ?? throw ReturnIdentityError("RETURN_INTEGRITY", "Lot d’origine introuvable.", "الحصة الأصلية غير موجودة.");
            var movements = await tx.LotMovementsAsync(lotId, ct);
            // Issue movements carry negative quantities, so negating the sum gives the
            // positive quantity issued from this lot for this source.
            var issued = -movements.Where(m => m.QuantityMilli < 0 && m.SourceId == sourceId).Sum(m => m.QuantityMilli);
            if (issued > 0) original.Add((lot, issued));
        }
        foreach (var line in sourceLines.Where(l => l.TrackStock))
        {
            bool productTracked = serialsReady && ((await tx.SerialProductAsync(line.ProductId, ct))?.Enabled == true || serials.Any(s => s.ProductId == line.ProductId) || (delivery?.Serials ?? Array.Empty<DeliverySerial>()).Any(s => s.ProductId == line.ProductId));
            // When lot tracking is not ready, no lot query is made and the line counts as not
            // lot-tracked.
            bool lotTracked = !lotsReady ? false : await tx.LotTrackedAsync(line.ProductId, ct) || original.Any(x => x.Lot.ProductId == line.ProductId);
            if (!productTracked && !lotTracked) continue;
            var returned = active.Where(r => r.Lines.Any(l => l.ProductId == line.ProductId)).ToArray();
            // True when some active receipt for this product carries no identification.
            bool identified = returned.Any(r => r.Identification is null);
            var remaining = new List<ReturnLotOption>();
            foreach (var lot in original.Where(x => x.Lot.ProductId == line.ProductId))
            {
                // Sums every active receipt's choices for this lot; for example, 5000 issued and
                // 2000 used leaves an option of 3000.
                long used = returned.SelectMany(r => r.Identification?.Lots ?? Array.Empty<ReturnLotChoice>()).Where(x => x.LotId == lot.Lot.Id).Sum(x => x.QuantityMilli);
                if (used > lot.Quantity) throw ReturnIdentityError("RETURN_INTEGRITY", "Quantité de lot retournée incohérente.", "كمية الحصة المرجعة غير متسقة.");
                if (lot.Quantity > used) remaining.Add(new ReturnLotOption(lot.Lot.Id, lot.Lot.Number, lot.Lot.ExpiryDate, lot.Quantity - used, lot.Lot.Version));
            }
            if (lotTracked)
            {
                // Quantity issued without a lot: for example, a 10000 line with 6000 issued from
                // lots and 1000 already returned without a lot leaves 3000, offered as a null-lot
                // option.
                long untracked = line.QuantityMilli - original.Where(x => x.Lot.ProductId == line.ProductId).Sum(x => x.Quantity) - returned.SelectMany(r => r.Identification?.Lots ?? Array.Empty<ReturnLotChoice>()).Where(x => x.LotId is null).Sum(x => x.QuantityMilli);
                if (untracked < 0) throw ReturnIdentityError("RETURN_INTEGRITY", "Quantité sans lot d’origine incohérente.", "الكمية الأصلية بدون حصة غير متسقة.");
                if (untracked > 0) remaining.Add(new ReturnLotOption(null, "", null, untracked, null));
            }
            // Serial options list every selected serial for the product, with its version, and are
            // not reduced by earlier returns.
            result.Add(new ReturnProductIdentity(line.ProductId, productTracked, lotTracked, identified, serials.Where(s => s.ProductId == line.ProductId).Select(s => new ReturnSerialOption(s.Id, s.Serial, s.Serial2, s.Version)).ToArray(), remaining));
        }
        return result;
    }
}
