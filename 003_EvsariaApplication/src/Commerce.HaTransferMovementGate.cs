/*
 * Guards a stock movement against generic handling when it belongs to a transfer, identifies a
 * cashier from a PIN, and marks delivered serial numbers as sold when a delivery is invoiced. The
 * guard checks three sources in turn: the stored command result, the warehouse document, and the
 * stock document's reason. Any match ends in an exception. The PIN lookup prefers a stored user
 * and falls back to a built-in manager or seller identity.
 */
using System.Text.Json;
using D = Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Un mouvement issu d'un transfert prêt-à-porter ne se traite que par son circuit dédié.
    private static async Task RejectHaTransferMovementAsync(Guid id, IUnitOfWork tx, CancellationToken ct)
    {
        // The gate is locked before the command is read, so every check below runs under it.
        await tx.LockAsync(HaLinksGate, ct);
        var command = await tx.CommandAsync(id, ct);
        if (command is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(command.ResultJson);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // A result counts as transfer-owned when its kind starts with "ha.transfer".
                    // It also counts when it has both transferDocumentId and transitWarehouseId.
                    // For example, a kind of "ha.transfer.ship" matches, and so does a result with
                    // no kind but both ids.
                    var kind = root.TryGetProperty("kind", out var kindValue) && kindValue.ValueKind == JsonValueKind.String ? kindValue.GetString() : null;
                    if ((kind?.StartsWith("ha.transfer", StringComparison.Ordinal) ?? false)
                        || (root.TryGetProperty("transferDocumentId", out _) && root.TryGetProperty("transitWarehouseId", out _)))
                    {
                        // The id must parse as a Guid, and the transfer's ledger must hold an
                        // event for this command id. Only then is the dedicated-path error thrown.
                        HaTransferCheck(root.TryGetProperty("transferDocumentId", out var transferId) && transferId.TryGetGuid(out _));
                        var state = await HaTransferReadAsync(tx, transferId.GetGuid(), ct);
                        HaTransferCheck(state.Ledger.Events.Any(e => e.CommandId == id));
                        throw HaTransferError("HA_TRANSFER_INTERNAL_REQUIRED", "Ce mouvement appartient à un transfert prêt-à-porter : utilisez son traitement dédié.", "تنتمي هذه الحركة إلى تحويل ملابس: استخدم معالجته المخصصة.", 409);
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException or OverflowException)
            {
                // Parse and property-access failures become HaTransferCorrupt rather than escaping
                // as raw parser errors.
                throw HaTransferCorrupt();
            }
        }

        // The warehouse check runs only when the warehouse tables are ready. A reserved warehouse
        // on either side rejects the movement.
        if (await tx.WarehousesReadyAsync(ct))
        {
            var document = await tx.WarehouseDocumentAsync(id, ct);
            if (document is not null && (HaTransferReserved(document.FromWarehouseId) || HaTransferReserved(document.ToWarehouseId)))
                throw HaTransferCorrupt();
        }

        var stock = await Pcu(tx).StockDocumentAsync(id, false, ct);
        // A missing stock document or a null reason does not match and falls through.
        if (stock?.Reason?.StartsWith(HaTransferReason, StringComparison.Ordinal) ?? false)
            throw HaTransferCorrupt();
    }

    public async Task<D.PinIdentity> IdentifyPinAsync(D.Scope scope, string pin, CancellationToken ct)
    {
        // Sell permission is demanded first, and the work then runs in a read-only transaction.
        scope.Demand(D.Permission.Sell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.StockOverrideReadyAsync(ct))
            throw new D.RuleException("MODULE_NOT_INSTALLED", "Codes de caisse non installés sur cette base. / رموز الصندوق غير مثبتة في هذه القاعدة.", 409);
        // A null PIN is verified as an empty string. The two built-in ids pass without an
        // active-user lookup.
        var userId = await VerifyPinAsync(tx, scope, pin ?? "",
            async (t, u, c) => u == BuiltInManager || u == BuiltInSeller || await IsActiveNamedAsync(t, u, c),
            "PIN_INVALID", ct);
        D.AppUser? user = null;
        try
        {
            if (await tx.UsersReadyAsync(ct))
                user = await tx.AppUserAsync(userId, ct);
        }
        catch (NotSupportedException)
        {
            // Base sans table des utilisateurs : identité intégrée.
        }
        if (user is not null)
            return new D.PinIdentity(user.Id, user.Username, user.DisplayName, user.Role, user.Permissions ?? Array.Empty<string>());
        // Any id other than the manager's gets the seller identity, including a named user whose
        // row was not found.
        return userId == BuiltInManager
            ? new D.PinIdentity(userId, "responsable", "Responsable", "Manager", Array.Empty<string>())
            : new D.PinIdentity(userId, "vendeur", "Vendeur", "Seller", Array.Empty<string>());
    }

    private async Task InvoiceDeliverySerialsAsync(IUnitOfWork tx, D.Scope scope, D.Sale invoice, D.CustomerDelivery delivery, CancellationToken ct)
    {
        if (!HasDeliverySerials(delivery)) return;
        var devices = await DeliveryOutDevicesAsync(tx, delivery, ct);
        var sold = new List<D.SerialNumber>();
        foreach (var serial in devices)
        {
            var months = (await tx.SerialProductAsync(serial.ProductId, ct))?.WarrantyMonths ?? 0;
            // The sale date is the UTC posting time plus one hour, so a post at 23:30 UTC is dated
            // the next day. Warranty then runs from that date for the product's months. Zero or a
            // missing product leaves WarrantyUntil null.
            var soldOn = DateOnly.FromDateTime(invoice.PostedAt.UtcDateTime.AddHours(1));
            var updated = serial with
            {
                Status = "Sold",
                SaleId = invoice.Id,
                SaleNumber = invoice.Number,
                SoldAt = invoice.PostedAt,
                Customer = invoice.CustomerName,
                WarrantyUntil = months <= 0 ? null : soldOn.AddMonths(months),
                Version = NextDeliverySerialVersion(serial.Version),
                History = serial.History.Append(D.SerialRules.Event("InvoiceDelivery", scope.UserId, _clock.GetUtcNow(), invoice.Id.ToString("D"))).ToArray(),
            };
            sold.Add(updated);
        }
        // All serials are saved in one call before any sale link is written. The fault hook fires
        // only after both steps finish.
        await tx.SaveSerialNumbersAsync(sold, ct);
        foreach (var serial in sold)
            await tx.LinkSaleSerialAsync(invoice.Id, serial, _clock.GetUtcNow(), ct);
        _faults.Hit("after-delivery-serials-invoiced");
    }
}
