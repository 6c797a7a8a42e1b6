// The credit note that reverses a customer return is Core's CustomerReturnReversal (Id, Number, At).
using CreditNote = Evsaria.Core.CustomerReturnReversal;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Undoes the serial and lot effects of a posted customer return before its
    // credit note is published. Any returned identity that was resold, changed
    // or whose tracking no longer matches the return aborts the reversal.
    private async Task ReverseReturnIdentitiesAsync(
        IUnitOfWork tx,
        UnitScope scope,
        CustomerDelivery? delivery,
        Evsaria.Core.CustomerReturn target,
        CreditNote reversal,
        string sourceKind,
        CancellationToken ct)
    {
        // The return's identification record, which may be null; it is used here to count returned
        // serials per product and later to drive all identity writes.
        var web = target.Identification;
        // Maps product id to how many returned serials still resolve; a serial id that no longer
        // loads is not counted, so its line fails the tracking check below.
        var returnedSerials = new Dictionary<Guid, int>();
        if (web is not null)
            foreach (var choice in web.Serials)
            {
                var serial = await tx.SerialNumberAsync(choice.Id, ct);
                if (serial is not null)
                    returnedSerials[serial.ProductId] =
                        returnedSerials.GetValueOrDefault(serial.ProductId) + 1;
            }

        // Every line must still be tracked the way the return recorded it.
        foreach (var line in target.Lines)
        {
            // A product counts as serial-tracked when serial storage is ready and either its
            // serial setting is enabled or it still has at least one in-stock serial.
            var serialTracked = await tx.SerialsReadyAsync(ct) &&
                ((await tx.SerialProductAsync(line.ProductId, ct))?.Enabled == true ||
                 (await tx.SerialNumbersAsync(line.ProductId, "InStock", 1, ct)).Count > 0);
            var lotTracked = await tx.LotsReadyAsync(ct) &&
                (await tx.LotTrackedAsync(line.ProductId, ct) ||
                 (await tx.LotsAsync(line.ProductId, ct)).Any(lot => lot.RemainingMilli > 0));
            // Quantities are in thousandths, so two returned serials (2 × 1000 = 2000) match only
            // a line of QuantityMilli 2000. Lot quantities for the product are summed, with or
            // without a lot id, and a missing identification counts as 0.
            if ((serialTracked &&
                 returnedSerials.GetValueOrDefault(line.ProductId) * 1000L != line.QuantityMilli) ||
                (lotTracked &&
                 (web?.Lots.Where(l => l.ProductId == line.ProductId).Sum(l => l.QuantityMilli) ?? 0L)
                    != line.QuantityMilli))
                throw ReturnIdentityError(
                    "RETURN_TRACKING_CHANGED",
                    "Le suivi de cet article a changé depuis le retour. Il faut rapprocher ses identités avant d’annuler ce retour.",
                    "تغير تتبع هذه المادة منذ الإرجاع. يجب مطابقة هوياتها قبل إلغاء هذا الإرجاع.");
        }

        // A return without identification has no serials or lots to restore, so once every line
        // passes the check above there is nothing left to do.
        if (web is null)
            return;

        // The full-returns permission is required only when identities will actually be changed.
        scope.Demand(Permission.ReturnsFullControl);
        // The lock is scoped to the delivery when the return has one and to the sale otherwise,
        // and it is taken before the shared IMEI lock.
        await tx.LockAsync(
            web.DeliveryId is { } deliveryId
                ? $"serials:delivery:{deliveryId}"
                : $"serials:sale:{web.SaleId}", ct);
        await tx.LockAsync("serials:imei", ct);
        // True only when a delivery was passed in and it carries serials; this decides below
        // whether serials are tied back to that delivery.
        var hasDeliverySerials = delivery is not null && HasDeliverySerials(delivery);
        var doc = web.SaleId is not null
            ? await tx.SaleAsync(web.SaleId.Value, ct: ct)
            : null;

        // Older serial/FIFO returns may not be tied to a strict delivery;
        // keep their historical sale checks without inventing serials.
        if (delivery is null)
        {
            if (doc is not { Status: "Posted" } ||
                (doc.CustomerDeliveryId is null && doc.CustomerOrderId is null))
                throw StrictTicketReturnRequired();
        }
        // For a sale-based return, delivery serials are only accepted when the posted sale still
        // points at this delivery and customer and recorded serials at checkout.
        if (web.DeliveryId is null && hasDeliverySerials &&
            (doc is not { Status: "Posted" } ||
             doc.CustomerDeliveryId != delivery!.Id ||
             doc.CustomerId != delivery.CustomerId ||
             !doc.SerialsAtCheckout))
            throw DeliverySerialChanged();
        if (web.DeliveryId is not null)
        {
            // Delivery-bound returns hand all serial work to ReverseUninvoicedSerialsAsync, so the
            // per-serial loop below runs only for sale-based returns.
            await ReverseUninvoicedSerialsAsync(
                tx, scope, target, reversal, delivery!, ct);
        }
        else
        foreach (var line in web.Serials.OrderBy(serial => serial.Id))
        {
            var serial = await tx.SerialNumberAsync(line.Id, ct);
            // The version must be exactly one past the version the return expected, and the last
            // history entry must be this return's own "Return" event. Any later sale, edit or
            // other return fails one of these checks.
            if (serial is null ||
                serial.SaleId != web.SaleId ||
                serial.Status != "InStock" ||
                serial.Version != line.ExpectedVersion + 1 ||
                serial.History.LastOrDefault()?.Action != "Return" ||
                serial.History.LastOrDefault()?.Detail?.StartsWith(
                    target.Number + " · ", StringComparison.Ordinal) != true)
                throw ReturnIdentityError(
                    "RETURN_IDENTITY_IN_USE",
                    "Un appareil rendu a été revendu ou modifié. Ce retour ne peut plus être annulé automatiquement.",
                    "جهاز مرجع أعيد بيعه أو تعديله. لا يمكن إلغاء هذا الإرجاع آليا.");
            var deliverySerial = hasDeliverySerials
                ? delivery!.Serials.SingleOrDefault(s => s.SerialId == serial.Id)
                : null;
            // A serial that is re-attached to the delivery must be listed on it and must have no
            // delivery fields of its own yet.
            if (hasDeliverySerials &&
                (deliverySerial is null ||
                 serial.DeliveryId is not null ||
                 serial.DeliveryNumber is not null ||
                 serial.DeliveryVersion is not null))
                throw DeliverySerialChanged();
            // The serial goes back to Sold, gains a ReturnReversal history event, and takes the
            // delivery's id, number and line version when delivery serials apply. The checked
            // addition throws on version overflow.
            await tx.SaveSerialNumbersAsync([serial with
            {
                Status = "Sold",
                DeliveryId = hasDeliverySerials ? delivery!.Id : serial.DeliveryId,
                DeliveryNumber = hasDeliverySerials ? delivery!.Number : serial.DeliveryNumber,
                DeliveryVersion = hasDeliverySerials ? deliverySerial!.Version : serial.DeliveryVersion,
                Version = checked(serial.Version + 1),
                History = [
                    ..serial.History,
                    SerialRules.Event("ReturnReversal", scope.UserId, reversal.At, reversal.Number)
                ]
            }], ct);
        }

        // Lots without an id are skipped here and handled by the stock-coverage loop further down.
        foreach (var lot in web.Lots.Where(l => l.LotId is not null).OrderBy(l => l.LotId))
        {
            var saved = await tx.LotAsync(lot.LotId!.Value, ct)
                ?? throw ReturnIdentityError("RETURN_LOT_CHANGED", "Lot introuvable.", "الحصة غير موجودة.");
            // The lot must still belong to the same product and hold at least the returned
            // quantity, because that quantity is subtracted from it again.
            if (saved.ProductId != lot.ProductId || saved.RemainingMilli < lot.QuantityMilli)
                throw ReturnIdentityError(
                    "RETURN_IDENTITY_IN_USE",
                    "La quantité rendue de ce lot n’est plus disponible. Annulation automatique refusée.",
                    "الكمية المرجعة من هذه الحصة لم تعد متاحة. رفض الإلغاء الآلي.");
            await tx.SaveLotAsync(saved with
            {
                RemainingMilli = saved.RemainingMilli - lot.QuantityMilli,
                Version = checked(saved.Version + 1),
                History = [
                    ..saved.History,
                    new HrEvent(sourceKind, scope.UserId, reversal.At, reversal.Number)
                ]
            }, ct);
            // Each lot deduction is also written as a negative movement against the credit note,
            // using the same time and kind as the history event.
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), saved.Id,
                saved.ProductId, reversal.Id, sourceKind, -lot.QuantityMilli,
                reversal.At), ct);
        }

        // Legacy broad returns carry no lot identity. Reverse them only while
        // stock outside every lot and identified return still covers them.
        foreach (var missing in web.Lots.GroupBy(l => l.ProductId))
        {
            // The returned quantity that carries no lot id, summed per product.
            var required = missing.Where(l => l.LotId is null).Sum(l => l.QuantityMilli);
            if (required > 0)
            {
                var balance = await tx.StockBalanceAsync(missing.Key, ct);
                var alive = (await tx.LotsAsync(missing.Key, ct))
                    .Sum(l => l.RemainingMilli);
                var identified = missing.Where(l => l.LotId is not null)
                                        .Sum(l => l.QuantityMilli);
                // Free stock is the balance minus live lot quantities and identified returned
                // lots. For example, 10000 − 6000 − 1000 leaves 3000, so a requirement of 4000 is
                // refused.
                if (balance.QuantityMilli - alive - identified < required)
                    throw ReturnIdentityError(
                        "RETURN_IDENTITY_IN_USE",
                        "La quantité sans lot rendue n’est plus disponible.",
                        "الكمية المرجعة بدون حصة لم تعد متاحة.");
            }
            // This runs for every product in the lot list, including fully identified ones. It
            // registers the negated return line quantity for the product, and Single throws unless
            // exactly one return line has that product.
            tx.SkipLotConsumptionOnce(missing.Key, reversal.Id,
                -target.Lines.Single(l => l.ProductId == missing.Key).QuantityMilli, sourceKind);
        }
        // Signals the named point reached after all serial and lot writes of the reversal.
        _faults.Hit("after-return-identity-reversal");
    }
}
