// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of the serial change (built: wrapper over ChangeSerialAsync(tx, scope, request, ct) of .103, fits Core ChangeSerial):12
    public Task<SerialNumber> ChangeSerialAsync(Scope scope, Guid commandId, ChangeSerial request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Sell, commandId, "serial.changed", request, async tx =>
        {
            // Every input rule is checked before any read: non-empty MovementId and ProductId,
            // ExpectedRevision of at least 1, a non-blank Code, and Reason exactly "correction" or
            // "return". Anything else gives 422.
            if (request is null || request.MovementId == Guid.Empty || request.ProductId == Guid.Empty || request.ExpectedRevision < 1 || string.IsNullOrWhiteSpace(request.Code) || request.Reason is not "correction" and not "return") throw new RuleException("INVALID_SERIAL_CONTROL", "The serial number control is invalid. / ضبط الرقم التسلسلي غير صالح.", 422);
            var product = await tx.ProductAsync(request.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article not found. / المادة غير موجودة.", 404);
            if (!product.TrackStock) throw new RuleException("SERVICE_STOCK", "A service cannot be stocked. / لا يمكن تخزين الخدمة.", 422);
            var serial = await tx.SerialAsync(product.Id, request.Code, ct) ?? throw new RuleException("SERIAL_NOT_FOUND", "The serial number does not exist. / الرقم التسلسلي غير موجود.", 404);
            var history = await tx.SerialHistoryAsync(product.Id, request.Code, ct);
            // The history must pass CurrentSerialHistory for this serial, and the serial must be
            // Sold. Otherwise the caller is told to reload.
            if (!CurrentSerialHistory(history, serial) || serial.Status != SerialStatus.Sold) throw new RuleException("SERIAL_CHANGED", "The serial record changed. Reload and try again. / سجل الرقم التسلسلي تغير؛ أعد التحميل ثم حاول مجددا.", 409);
            // This is the WarehouseId of the last sold or returned event in history order, or the
            // default when there is none. The OUT receipt must match it in the next check.
            var placedWarehouse = history.Where(item => item.EventType is "sold" or "returned").Select(item => item.WarehouseId).LastOrDefault();
            var source = await tx.DeliveryAsync(request.MovementId, ct) ?? throw new RuleException("SOURCE_DELIVERY_NOT_FOUND", "The OUT receipt does not exist. / وصل الصرف غير موجود.", 404);
            // A serial correction must cite the sold OUT receipt itself; the invoice or order may later be corrected separately from payments.
            if (source.Status != Vigilance.Active || source.TicketId is not null || source.InvoiceId is not null || source.OrderId is not null || source.ProductId != request.ProductId || source.WarehouseId != placedWarehouse || source.UserId != serial.LastUserId || !source.Lines.Any(line => line.ProductId == request.ProductId)) throw new RuleException("SERIAL_SOURCE_MISMATCH", "The serial history does not match this OUT receipt. / سجل الرقم التسلسلي لا يطابق وصل الصرف هذا.", 409);
            // A correction is refused once any returned event exists for this serial's id.
            if (request.Reason == "correction" && (source.Status != Vigilance.Active || history.Any(item => item.EventType == "returned" && item.SerialId == serial.Id))) throw new RuleException("SERIAL_CORRECTION_BLOCKED", "Corrections are reserved for an active sale. / التصحيح مخصص لبيع نشط.", 422);
            // A return needs an explicit AvailableAt. Only a correction reaches the fallback
            // below.
            if (request.Reason == "return" && request.AvailableAt is null) throw new RuleException("INVALID_SERIAL_RETURN", "The return date is invalid. / تاريخ الإرجاع غير صالح.", 422);
            // The expired date is checked until the exact campaign closes, so a cancelled invoice cannot reopen an old return window later.
            var campaignStart = DateTimeOffset.Parse("2026-11-23T19:37:59Z", CultureInfo.InvariantCulture);
            // The expired-return search ends at the receipt's time for a correction, and at
            // serial.LastAt for a return.
            var history_end = request.Reason == "correction" ? source.At : serial.LastAt;
            var expired = await tx.ExpiredSerialReturnAsync(product.Id, request.Code, campaignStart, history_end, ct);
            // A found expired return blocks the change unless it was made by serial.LastUserId and
            // the receipt is dated before it.
            if (expired is not null && (expired.UserId != serial.LastUserId || source.At >= expired.At)) throw new RuleException("SERIAL_RETURN_EXPIRED_IN_CAMPAIGN", "The serial number already reached an expired return; sale cancellation is blocked. / هناك إرجاع منتهي مسجل بالفعل؛ إلغاء البيع ممنوع.", 409);
            var available = request.AvailableAt ?? SerialTime.Milli(request.Reason == "correction" ? cok.GetUtcNow() : serial.LastAt);
            // Correction sets InStock, clears one date, stamps the current time and scope.UserId,
            // and keeps LastRef. Return sets Returned, keeps LastAt and LastUserId, and sets
            // LastRef to MovementId. Both bump Version by 1.
            var next = new SerialNumber(serial.Id, serial.ProductId, serial.CompanyId, serial.Code, request.Reason == "correction" ? SerialStatus.InStock : SerialStatus.Returned, request.Reason == "correction" ? null : available, available, request.Reason == "correction" ? cok.GetUtcNow() : serial.LastAt, request.Reason == "return" ? request.MovementId : serial.LastRef, request.Reason == "correction" ? scope.UserId : serial.LastUserId, serial.ClosedAt, serial.Version + 1);
            // Transition is called on the new record before it is written.
            Transition(next);
            await tx.UpdateSerialAsync(next, ct);
            // The audit key is "serial.correction" or "serial.return", taken from Reason.
            await tx.AuditAsync($"serial.{request.Reason}", product.Id, ct);
            return (next, request.MovementId);
        }, ct);
}
