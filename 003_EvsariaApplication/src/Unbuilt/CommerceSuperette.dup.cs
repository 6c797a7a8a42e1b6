// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from CommerceSuperette.cs (built copy: CancelDeliveryInvoiceSerialsAsync in Commerce.TillProductAndSessions.cs):169
    private async Task CancelDeliveryInvoiceSerialsAsync(IUnitOfWork tx, Scope scope, Sale sale, CancellationToken ct)
    {
        // Sales without a linked delivery id leave serials untouched.
        if (sale.CustomerDeliveryId is not Guid id) return;
        // A missing delivery, or one without serials, also ends the method with nothing written.
        var d = await tx.CustomerDeliveryAsync(id, ct); if (d is null || !HasDeliverySerials(d)) return;
        // Each delivered device goes back to "Out" under the delivery's customer, with its sale,
        // sold date and warranty cleared. Both version fields take
        // NextDeliverySerialVersion(s.Version), and a RestoreDeliveryInvoice event stamped now is
        // appended.
        var rows = (await DeliveryOutDevicesAsync(tx, d, ct)).Select(s => s with {
            Status = "Out", SaleId = null, SaleNumber = null, Customer = d.CustomerName, SoldAt = null, WarrantyUntil = null,
            DeliveryVersion = NextDeliverySerialVersion(s.Version), Version = NextDeliverySerialVersion(s.Version),
            History = [.. s.History, SerialRules.Event("RestoreDeliveryInvoice", scope.UserId, cok.GetUtcNow(), sale.Number)] }).ToArray();
        await tx.SaveSerialNumbersAsync(rows, ct);
        // The fault point is hit only after the serial rows are saved.
        _faults.Hit("after-delivery-serials-out-again");
    }

    // from CommerceSuperette.cs (built copy: InvoiceDeliverySerialsAsync(tx, scope, invoice, delivery, ct) in Commerce.HaTransferMovementGate.cs):153
    private async Task InvoiceDeliverySerialsAsync(IUnitOfWork tx, Scope scope, CustomerDelivery delivery, Sale invoice, CancellationToken ct)
    {
        if (!HasDeliverySerials(delivery)) return;
        // The identity map is built only when SerialsAtCheckout is set. Serial ids listed more
        // than once are dropped, so those devices keep their stored serials.
        var map = invoice.SerialsAtCheckout
            ? (await tx.WarehouseIdentityMapAsync(invoice.ProductId, ct)).Serials
                .GroupBy(x => x.SerialNumberId).Where(g => g.Count() == 1).Select(g => g.Single()).ToDictionary(x => x.SerialNumberId, x => new { x.Serial, x.Serial2 }) : [];
        // Devices become "Sold" with the invoice's data. A mapped serial is normalized through
        // ValueMovement.Norm, and the event time is PostedAt, or now when it is null.
        var moved = (await DeliveryOutDevicesAsync(tx, delivery, ct)).Select(s => s with {
            Status = "Sold", SaleId = invoice.Id, SaleNumber = invoice.Number, Customer = invoice.CustomerName, SoldAt = invoice.PostedAt,
            Serial = map.TryGetValue(s.Id, out var id) ? ValueMovement.Norm(id.Serial) : s.Serial, Serial2 = map.TryGetValue(s.Id, out id) ? id.Serial2 : s.Serial2,
            WarrantyUntil = invoice.WarrantyUntil, DeliveryVersion = NextDeliverySerialVersion(s.Version), Version = NextDeliverySerialVersion(s.Version),
            History = [.. s.History, SerialRules.Event("InvoiceDelivery", scope.UserId, invoice.PostedAt ?? cok.GetUtcNow(), invoice.Number)] }).ToArray();
        await tx.SaveSerialNumbersAsync(moved, ct);
        // This point is reached only after the sold serials are saved.
        _faults.Hit("after-delivery-serials-sold");
    }
}
