// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from CommerceSuperette.cs (built copy: CancelDeliveryInvoiceSerialsAsync in Commerce.156.cs):169
    private async Task CancelDeliveryInvoiceSerialsAsync(IUnitOfWork tx, Scope scope, Sale sale, CancellationToken ct)
    {
        if (sale.CustomerDeliveryId is not Guid id) return;
        var d = await tx.CustomerDeliveryAsync(id, ct); if (d is null || !HasDeliverySerials(d)) return;
        var rows = (await DeliveryOutDevicesAsync(tx, d, ct)).Select(s => s with {
            Status = "Out", SaleId = null, SaleNumber = null, Customer = d.CustomerName, SoldAt = null, WarrantyUntil = null,
            DeliveryVersion = NextDeliverySerialVersion(s.Version), Version = NextDeliverySerialVersion(s.Version),
            History = [.. s.History, SerialRules.Event("RestoreDeliveryInvoice", scope.UserId, cok.GetUtcNow(), sale.Number)] }).ToArray();
        await tx.SaveSerialNumbersAsync(rows, ct);
        _faults.Hit("after-delivery-serials-out-again");
    }
}
