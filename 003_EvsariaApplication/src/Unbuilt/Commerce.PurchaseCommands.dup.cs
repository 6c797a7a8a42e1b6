// Left out of the build (Compile Remove src/Unbuilt/**): the whole of Commerce.PurchaseCommands.cs, moved unchanged.
// RegisterSerialsAsync(scope, request, ct): second copy; built: RegisterSerialsAsync(scope, commandId, request, ct) in
// Commerce.Documents.cs over the same RegisterSerialsInTxAsync (Commerce.Serial.cs). ChangeSerialAsync(scope, request, ct)
// is no copy (it replaces a serial number); it stays out for the reason in README.md.
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Register inbound serials in one transaction.</summary>
    public Task<(IReadOnlyList<SerialNumber> Serials, Guid ProductId)> RegisterSerialsAsync(
        Scope scope, RegisterSerials request, CancellationToken ct) =>
        db.InTransactionAsync(async tx =>
        {
            // All checks and writes happen in RegisterSerialsInTxAsync; the product id for the
            // audit row comes straight from the request.
            var serials = await RegisterSerialsInTxAsync(tx, scope, request, ct);
            return (serials, request.ProductId);
        }, ct);

    /// <summary>Replace a serial in one transaction.</summary>
    public Task<(SerialNumber Serial, Guid ProductId)> ChangeSerialAsync(
        Scope scope, ChangeSerial request, CancellationToken ct) =>
        db.InTransactionAsync(async tx =>
        {
            // A blank new serial is rejected before any query, and the stored value is the trimmed
            // text.
            if (string.IsNullOrWhiteSpace(request.Serial)) throw new RuleException("SERIAL_REQUIRED", "Serial number required.");
            var serial = request.Serial.Trim();
            // wh can be null, as the check on it below shows.
            var wh = ResolveWarehouse(scope, request.WarehouseId);

            // Locks the old serial only while it is live (in_stock or sold and not soft-deleted),
            // so a concurrent change of the same row waits for this transaction.
            var liveOld = await tx.QueryFirstOrDefaultAsync<SerialNumber>(
                "SELECT * FROM serial_numbers WHERE product_id = @ProductId AND serial = @Serial AND status IN ('in_stock','sold') AND deleted_at IS NULL FOR UPDATE",
                new { request.ProductId, Serial = request.OldSerial }, ct);
            // With no live row, a matching undeleted sale means the unit already left (409);
            // otherwise the old serial is unknown (404).
            if (liveOld is null)
            {
                var soldOld = await tx.QueryFirstOrDefaultAsync<Sale>(
                    "SELECT * FROM sales WHERE product_id = @ProductId AND serial = @Serial AND deleted_at IS NULL FOR UPDATE",
                    new { request.ProductId, Serial = request.OldSerial }, ct);
                if (soldOld is not null)
                    throw new RuleException("SERIAL_GONE", "This carcass was already sold. / هذا الهيكل بيع سابقاً.", 409);
                throw new RuleException("SERIAL_NOT_FOUND", "Old serial not found for this product.", 404);
            }

            // The duplicate check counts a row in any status and runs only when the new serial
            // differs beyond letter case, so ab12 to AB12 skips it.
            if (!serial.Equals(liveOld.Serial, StringComparison.OrdinalIgnoreCase))
            {
                var taken = await tx.QueryFirstOrDefaultAsync<SerialNumber>(
                    "SELECT * FROM serial_numbers WHERE product_id = @ProductId AND serial = @Serial AND deleted_at IS NULL FOR UPDATE",
                    new { request.ProductId, Serial = serial }, ct);
                if (taken is not null)
                    throw new RuleException("DUPLICATE_SERIAL", "Serial number already registered.", 409);
            }

            // A missing or soft-deleted product aborts the whole change, including the lock taken
            // above.
            var product = await tx.QueryFirstOrDefaultAsync<Product>(
                "SELECT * FROM products WHERE id = @ProductId AND deleted_at IS NULL",
                new { request.ProductId }, ct)
                ?? throw new RuleException("PRODUCT_NOT_FOUND", "Unknown product.", 404);
            // Only an in-stock old unit of a stock-tracked product writes a zero-quantity IN
            // movement against the old serial id. It goes through the AgenceMimelor mirror when
            // projectsToAgenceMimelor says so and through the plain stock mirror otherwise; a null
            // projection writes nothing.
            if (liveOld.Status == "in_stock" && product.TrackStock == 1)
            {
                var retirement = new WarehouseIdentityMap();
                ProjectedWarehouseStock projected;
                if (wh is not null && projectsToAgenceMimelor(retirement, productId: request.ProductId, stockWarehouseId: wh))
                    projected = ProjectToAgenceMimelorMirror(wh, request.ProductId, delta: 0);
                else
                    projected = ProjectToStockMirror(wh, request.ProductId, delta: 0);
                if (projected is not null)
                    await ApplyStockDeltaAsync(
                        tx,
                        request.ProductId,
                        projected.Warehouse.Id,
                        delta: 0,
                        Math.Abs(product.CostMinor),
                        "IN",
                        $"Serial replaced: {serial} (was {liveOld.Serial})",
                        "SerialNumber",
                        liveOld.Id,
                        scope.User.Id,
                        ct,
                        projected.ResolvedRef,
                        warehouseIdLocator: projected.Warehouse.Id);
            }

            // The old row is annotated and then soft-deleted under the lock; with null notes and
            // new serial S2, its notes become ' replaced by S2'.
            await tx.ExecuteAsync(
                "UPDATE serial_numbers SET notes = CONCAT(COALESCE(notes,''), CONCAT(' replaced by ', @NewSerial)) WHERE id = @Id",
                new { liveOld.Id, NewSerial = serial }, ct);
            await tx.ExecuteAsync(
                "UPDATE serial_numbers SET deleted_at = now() WHERE id = @Id",
                new { liveOld.Id }, ct);

            string status;
            // Untracked products get status unstocked and no stock movement.
            if (product.TrackStock != 1)
            {
                status = "unstocked";
            }
            else
            {
                var receivingWh = ResolveReceivingIdentityWarehouse(scope, wh);
                // Tracked products receive one unit at the receiving warehouse, whatever the old
                // status was. It is costed at the absolute product cost and referenced to the old
                // serial's purchase line.
                var received = await ApplyStockDeltaAsync(
                    tx,
                    request.ProductId,
                    receivingWh.Id,
                    1,
                    Math.Abs(product.CostMinor),
                    "IN",
                    $"Serial replaced: {serial}",
                    "PurchaseLine",
                    liveOld.PurchaseLineId,
                    scope.User.Id,
                    ct,
                    null,
                    warehouseIdLocator: receivingWh.Id);
                // Without a tenant the receiving warehouse counts as canonical; with one,
                // AgenceMimelorCanonicalAsync may return null and skip the block.
                var agenceMimelor = scope.Tenant is null
                    ? receivingWh
                    : await AgenceMimelorCanonicalAsync(tx, scope.Tenant.Id, ct);
                if (agenceMimelor is not null && received.ResolvedRef.WarehouseId == agenceMimelor.Id)
                {
                    // ownership decides how the single removed unit is counted: as a warehouse
                    // projection when set, else as a stock projection, never both.
                    var ownership = projectsToAgenceMimelor(received.ResolvedRef.IdentityMap, productId: request.ProductId, stockWarehouseId: receivingWh)
                        ? new IdentityStockOwnership(
                            IdentityWarehouseId: receivingWh.Id,
                            WarehouseLinkId: receivingWh.IdentityWarehouseLinkId,
                            AliasKind: receivingWh.IdentityAliasKind,
                            StockWarehouseId: receivingWh.Id)
                        : null;
                    await RemoveNativeRetirementProjectionAsync(
                        tx,
                        request.ProductId,
                        receivingWh,
                        RemovedProjectionQuantity(warehouseProjection: ownership is null ? null : 1, stockProjection: ownership is null ? 1 : null),
                        plannedProductIds: [request.ProductId],
                        stockLocator: ownership?.ToLocator(),
                        ct: ct);
                }

                // A serial_returns row with source 'replacement' is written only when no live sale
                // already carries the new serial.
                var existingSale = await tx.QueryFirstOrDefaultAsync<Sale>(
                    "SELECT * FROM sales WHERE product_id = @ProductId AND serial = @Serial AND deleted_at IS NULL FOR UPDATE",
                    new { request.ProductId, Serial = serial }, ct);
                if (existingSale is null)
                    await tx.ExecuteAsync(
                        "INSERT INTO serial_returns (id, product_id, purchase_line_id, original_serial, serial, source, created_at)"
                        + " VALUES (@Id, @ProductId, @PurchaseLineId, @OriginalSerial, @Serial, 'replacement', now())",
                        new { Id = UuidV7.NewGuid(), request.ProductId, liveOld.PurchaseLineId,
                              OriginalSerial = liveOld.Serial, Serial = serial }, ct);
                status = "in_stock";
            }

            // The replacement inherits the product and purchase line of the old row and takes its
            // notes from the request, not the appended old notes.
            var replacement = new SerialNumber(Guid.NewGuid(), request.ProductId, serial, status, liveOld.PurchaseLineId, request.Notes);
            await tx.ExecuteAsync(
                "INSERT INTO serial_numbers (id, product_id, serial, status, purchase_line_id, notes, updated_by)"
                + " VALUES (@Id, @ProductId, @Serial, @Status, @PurchaseLineId, @Notes, @uid)",
                new { replacement.Id, replacement.ProductId, replacement.Serial, replacement.Status,
                      replacement.PurchaseLineId, replacement.Notes, uid = scope.User.Id }, ct);

            // Two audit rows are written: the change on the old id with 'old → new' text, then an
            // 'in' entry on the new id.
            await Audit(tx, scope, "serial", "change", "SerialNumber", liveOld.Id, $"{liveOld.Serial} → {serial}", ct);
            await Audit(tx, scope, "serial", "in", "SerialNumber", replacement.Id, null, ct);
            // Returns the new row and the product id; the row's status is unstocked or in_stock,
            // never sold.
            return (replacement, request.ProductId);
        }, ct);
}
