/*
 * Applies a requested status change to one serial-numbered unit, and records PC cores sent back
 * out of stock. ChangeSerialAsync checks the request, permission, stored version and any delivery
 * or sale link, maps the action onto a Sold, InStock or Out transition, appends a history event
 * and raises the version. When the unit goes back into stock, it first checks that enough
 * unnumbered physical stock covers it, then saves. ReturnCoresAsync takes a quantity of one core
 * type out of stock and logs a shipment. Both work through the caller's unit of work.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<(SerialNumber Serial, Guid CommandId)> ChangeSerialAsync(
        IUnitOfWork tx,
        Scope scope,
        ChangeSerial request,
        CancellationToken ct)
    {
        await RequireSerialsAsync(tx, ct);
        if (request is null || request.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Numéro requis. / الرقم مطلوب.", 422);
        // A Return needs no ManageSales permission; every other action demands it.
        if (request.Action != "Return")
            scope.Demand(Permission.ManageSales);
        var reason = Rules.Text(request.Reason, "Motif", 240);
        var serial = await tx.SerialNumberAsync(request.Id, ct)
            ?? throw new RuleException("NOT_FOUND", "Numéro introuvable. / الرقم غير موجود.", 404);
        // Optimistic concurrency: a client holding an older version gets a 409 and must reload.
        if (serial.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT",
                "Ce numéro a changé. Rechargez. / تغير هذا الرقم. أعد التحميل.", 409);
        if (serial.DeliveryId is { })
            throw DeliverySerialPath();
        // A Return or Detach is refused for a unit on a posted sale that captured serials at
        // checkout and has no customer delivery.
        if (request.Action is "Return" or "Detach" && serial.SaleId is { } strictSaleId)
        {
            var strictSale = await tx.SaleAsync(strictSaleId, false, ct);
            if (strictSale?.Status == "Posted"
                && strictSale.SerialsAtCheckout
                && strictSale.CustomerDeliveryId is null)
            {
                throw StrictTicketReturnRequired();
            }
        }
        // A WriteOff request is refused here with the StockIdentityRequired error.
        if (request.Action == "WriteOff") throw StockIdentityRequired();
        // A Restore is refused when any earlier WriteOff event's detail contains " · Stock ".
        if (request.Action == "Restore"
            && serial.History.Any(h => h.Action == "WriteOff"
                && (h.Detail?.Contains(" · Stock ", StringComparison.Ordinal) ?? false)))
            throw new RuleException("STOCK_IDENTITY_REVERSAL_REQUIRED",
                "Cet appareil est sorti avec un document de stock. Sa restauration isolée est refusée. / خرج هذا الجهاز بوثيقة مخزون. يرفض إرجاعه منفردا.",
                409);
        var now = clock.GetUtcNow();

        var next = request.Action switch
        {
            "Return" when serial.Status == "Sold"
                => serial with { Status = "InStock" },
            "Detach" when serial.Status == "Sold"
                => serial with
                {
                    Status = "InStock",
                    SaleId = null,
                    SaleNumber = null,
                    Customer = null,
                    SoldAt = null,
                    WarrantyUntil = null
                },
            "WriteOff" when serial.Status == "InStock"
                => serial with { Status = "Out" },
            "Restore" when serial.Status == "Out"
                => serial with { Status = "InStock" },
            _ => throw new RuleException("SERIAL_TRANSITION",
                "Action impossible dans l’état actuel de ce numéro. / العملية غير ممكنة في الحالة الحالية لهذا الرقم.",
                409)
        };
        // Both changes apply to every accepted action, e.g. version 4 becomes 5 with one more
        // event.
        next = next with
        {
            Version = serial.Version + 1,
            History = [..serial.History, SerialRules.Event(request.Action, scope.UserId, now, reason)]
        };

        if (next.Status == "InStock")
        {
            await tx.ProductAsync(serial.ProductId, true, ct);
            var identity = await tx.WarehouseIdentityMapAsync(serial.ProductId, ct);
            var keepsIdentity = identity;
            var secondary = await tx.WarehousesReadyAsync(ct)
                ? await tx.SecondaryWarehouseQuantityAsync(serial.ProductId, ct)
                : 0;
            // When warehouses are not ready, secondary is 0, so this check cannot fail.
            if (secondary > 0 && !keepsIdentity.Established)
                throw IdentityDistribution();
            var balance = await tx.StockBalanceAsync(serial.ProductId, ct);
            var available = balance.QuantityMilli - secondary;
            var counts = await tx.SerialCountsAsync(ct);
            var inStock = counts.GetValueOrDefault((serial.ProductId, "InStock"));
            // Quantities are in thousandths. For example, 3 InStock serials with 1 in the identity
            // map need (3 − 1 + 1) × 1000 = 3000; a balance of 5000 with 2500 in secondary leaves
            // 2500, so it throws.
            if ((inStock - keepsIdentity.Serials.Count + 1L) * 1000L > available)
                throw new RuleException("NOT_ENOUGH_STOCK",
                    "Aucune unité physique sans numéro n’est disponible pour cette restauration. Enregistrez d’abord le retour physique. / لا توجد وحدة فعلية بدون رقم لهذا الإرجاع. سجّل أولا الإرجاع الفعلي.",
                    409);
        }

        // Detach also removes the unit from its sale before the serial is saved.
        if (request.Action == "Detach" && serial.SaleId is { } saleId)
            await tx.UnlinkSaleSerialAsync(saleId, serial.Id, ct);
        await tx.SaveSerialNumbersAsync(new[] { next }, ct);
        return (next, next.Id);
    }

    public async Task<(PcCores Cores, Guid CommandId)> ReturnCoresAsync(
        IUnitOfWork tx,
        PcCoreReturn request,
        CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        if (!PcRules.Types.Contains(request.Type))
            throw new RuleException("INVALID_TYPE", "Type inconnu. / نوع غير معروف.", 422);
        var current = await CoresAsync(tx, ct);
        // A type missing from stock has capacity 0, so any quantity for it is rejected.
        var capacity = current.Stock.TryGetValue(request.Type, out var have) ? have : 0;
        if (request.Quantity < 1 || request.Quantity > capacity)
            throw new RuleException("INVALID_QUANTITY",
                $"Quantité : de 1 à {capacity}. / الكمية: من 1 إلى {capacity}.", 422);
        // The credit is quantity times the type's CoreCredit. Only the newest 50 shipments are
        // kept.
        var updated = current.Ships
            .Append(new PcCoreShip(Today(), request.Type, request.Quantity,
                request.Quantity * PcRules.CoreCredit[request.Type]))
            .TakeLast(50)
            .ToArray();
        // Bump with a negative quantity lowers that type's stock. The result is then reread so the
        // caller sees the saved state.
        await SaveCoresAsync(tx, current, Bump(current, request.Type, -request.Quantity), updated, ct);
        return (await CoresAsync(tx, ct), CoresId);
    }
}
