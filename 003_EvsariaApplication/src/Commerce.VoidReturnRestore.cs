/*
 * Undoes the serial-number side of a voided customer return, returning each device to the delivery
 * it came back from. It first checks that the source delivery is present and still uninvoiced,
 * then vets every returned serial against the state the return left it in. Only after a serial
 * passes those checks is it marked out to the customer again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private static async Task RestoreVoidReturnIdentityAsync(IUnitOfWork tx, Scope scope, ReturnIdentityWrite target, ReturnIdentityUndo reversal, CustomerDelivery? d, CancellationToken ct)
    {
        var identification = target.Identification;
        if (d is null) throw UninvoicedReturnSourceChanged();
        RequireUninvoicedIdentification(identification, d);
        await RequireUninvoicedReturnSourceAsync(tx, d, ct);
        // Serials are handled in ascending Id order, so checks and saves follow a fixed order
        // whatever order the identification lists them in.
        foreach (var choice in identification.Serials.OrderBy(c => c.Id))
        {
            var s = await tx.SerialNumberAsync(choice.Id, ct);
            var line = d.Serials?.SingleOrDefault(x => x.SerialId == choice.Id);
            // The serial must match both the delivery line and the return's choice, sit unlinked
            // in stock, and be exactly one version past the return's expectation (expected 4 means
            // stored 5), with the return's own event still last in its history.
            if (s is null || line is null || s.ProductId != line.ProductId || s.Serial != line.Serial || s.Serial2 != line.Serial2 || s.Serial != choice.Serial || s.Serial2 != choice.Serial2 || s.Status != "InStock" || s.SaleId is not null || s.SaleNumber is not null || s.DeliveryId is not null || s.DeliveryNumber is not null || s.DeliveryVersion is not null || s.Version != choice.ExpectedVersion + 1 || (s.History.LastOrDefault()?.Action != "ReturnDelivery" || s.History.LastOrDefault()?.Detail != target.Id.ToString("D")))
                throw ReturnIdentityError("RETURN_IDENTITY_IN_USE", "Un appareil rendu a été réutilisé ou modifié. Annulation automatique refusée.", "أعيد استعمال جهاز مرجع أو عُدّل. رفض الإلغاء الآلي.");
            var map = await tx.WarehouseIdentityMapAsync(s.ProductId, ct);
            // Secondary stock counts only once warehouses are ready. With no established map, any
            // secondary quantity makes the device's location uncertain.
            var secondary = await tx.WarehousesReadyAsync(ct) ? await tx.SecondaryWarehouseQuantityAsync(s.ProductId, ct) : 0L;
            // The return put the device back in the main warehouse, which has no row in the identity map
            // (SetWarehouseSerialAsync); a row for it means it has since moved to another warehouse.
            if (map.Serials.Any(x => x.SerialId == choice.Id && x.WarehouseId != Guid.Empty) || (!map.Established && secondary > 0))
                throw ReturnIdentityError("RETURN_IDENTITY_IN_USE", "L’appareil a changé de dépôt ou sa localisation est à vérifier.", "غير الجهاز مستودعه أو يجب التحقق من موقعه.");
            // The serial's delivery version comes from the matching delivery line, and the
            // reversal id becomes the detail of the appended history event.
            await tx.SaveSerialNumbersAsync(new du<SerialNumber>(s with { Status = "Out", DeliveryId = d.Id, DeliveryNumber = d.Number, DeliveryVersion = line.Version, Customer = d.CustomerName, Version = NextDeliverySerialVersion(s.Version), History = s.History.Append(SerialRules.Event("ReturnDeliveryReversal", scope.UserId, reversal.At, reversal.Id.ToString("D"))).ToArray() }), ct);
        }
    }
}
