/*
 * Saves a product sheet and restores serial numbers and lots on a return, all through a
 * caller-supplied unit of work. SaveProductSheetAsync creates a product when ExpectedVersion is 0
 * and otherwise edits the stored one. In both paths, callers without catalogue-write permission
 * cannot set costs, the optional check callback runs before tax validation, and a fault hook fires
 * after the write. ApplyReturnIdentitiesAsync puts returned serials back in stock after confirming
 * they still match the sale. It then adds returned quantities back to lots and records a lot
 * movement for each.
 */
using Evsaria.Core;

namespace Evsaria.Application;
/// <summary>Stock, achats, ventes, réservations...</summary>
public sealed partial class Commerce
{

    public async Task<(Product saved, Product? previous)> SaveProductSheetAsync(IUnitOfWork tx, ProductSheet request, Scope scope, CancellationToken ct, Action<Product, Product?>? check = null)
    {
        if (request is null || request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Article requis. / المادة مطلوبة.", 422);
        if (request.ExpectedVersion == 0)
        {
            // Without CatalogueWrite, the product cost and every packaging cost are cleared before
            // creation.
            if (!scope.Can(Permission.CatalogueWrite)) request = request with { CostMinor = 0, Packagings = request.Packagings?.Select(x => x with { CostMinor = null }).ToArray() };
            var added = ProductSheetRules.Create(request); check?.Invoke(added, null);
            var taxError = ArticleTaxError(await RealRegimeAsync(tx, ct), scope, added, null); if (taxError is not null) throw taxError;
            await tx.AddProductAsync(added, ct);
            // Only a positive opening stock is written, as an "Opening" adjustment stamped with
            // the current clock time; zero or below leaves stock untouched.
            if (request.OpeningStockMilli > 0) await tx.AdjustStockAsync(new(Guid.NewGuid(), added.Id, added.Id, "Opening", request.OpeningStockMilli, _clock.GetUtcNow()), ct);
            _faults.Hit("after-product-sheet");
            return (added, null);
        }
        var existing = await tx.ProductAsync(request.Id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        // On edit without permission, the stored cost is kept and packaging costs are carried over
        // from the existing sheet, so the request cannot change them.
        var changes = scope.Can(Permission.CatalogueWrite) ? request :
            request with { CostMinor = existing.CostMinor, Packagings = PackagingRules.KeepCosts(request.Packagings, existing.Packagings) };
        var updated = ProductSheetRules.Edit(existing, changes);
        check?.Invoke(updated, existing);
        var updateTaxError = ArticleTaxError(await RealRegimeAsync(tx, ct), scope, updated, existing); if (updateTaxError is not null) throw updateTaxError;
        // The version read at load is passed to the update, tying the write to the state that was
        // checked above.
        await tx.UpdateProductAsync(updated, existing.Version, ct);
        _faults.Hit("after-product-sheet");
        return (updated, existing);
    }
    async Task ApplyReturnIdentitiesAsync(IUnitOfWork tx, Scope scope, ReturnIdentityWrite ret, CustomerDelivery? delivery, string sourceKind, CancellationToken ct)
    {
        if (ret.Identification is null) return;
        // This flag decides whether returned serials are detached from their delivery fields.
        bool deliverySerials = delivery is not null && HasDeliverySerials(delivery);
        var sale = ret.Identification.SaleId is Guid saleId ? await tx.SaleAsync(saleId, false, ct) : null;
        // With a delivery id, serials go through the uninvoiced path instead of the loop below;
        // lots are handled afterwards in either case.
        if (ret.Identification.DeliveryId is not null) await ApplyUninvoicedSerialsAsync(tx, scope, ret, delivery, ct);
        else foreach (var choice in ret.Identification.Serials.OrderBy(x => x.Id))
        {
            var serial = await tx.SerialNumberAsync(choice.Id, ct) ?? throw ReturnIdentityError("RETURN_SERIAL_CHANGED", "Numéro introuvable.", "الرقم غير موجود.");
            // A serial is accepted only if it is Sold, belongs to this sale and is still at the
            // version the user selected.
            if (!(serial.Status == "Sold" && serial.SaleId == ret.Identification.SaleId && serial.Version == choice.ExpectedVersion))
                throw ReturnIdentityError("RETURN_SERIAL_CHANGED", "Ce numéro a changé. Actualisez la sélection.", "تغير هذا الرقم. حدّث الاختيار.");
            if (deliverySerials && !DeliverySoldIdentity(serial, delivery, sale)) throw DeliverySerialChanged();
            // Without a delivery, the return needs a posted sale linked to a delivery or order, or
            // a serial carrying its own delivery id.
            if (delivery is null && (sale is null || sale.Status != "Posted" || (sale.CustomerDeliveryId is null && sale.CustomerOrderId is null && serial.DeliveryId is null)))
                throw StrictTicketReturnRequired();
            // Status returns to InStock, the version rises with overflow checking, and a Return
            // event holding the return number and reason is appended.
            await tx.SaveSerialNumbersAsync([serial with { Status = "InStock", DeliveryId = deliverySerials ? null : serial.DeliveryId, DeliveryNumber = deliverySerials ? null : serial.DeliveryNumber, DeliveryVersion = deliverySerials ? null : serial.DeliveryVersion, Version = checked(serial.Version + 1), History = serial.History.Append(SerialRules.Event("Return", scope.UserId, ret.At, ret.Number + " · " + ret.Reason)).ToArray() }], ct);
        }
        // Lots with zero or negative quantity are skipped.
        foreach (var choice in ret.Identification.Lots.Where(x => x.QuantityMilli > 0).OrderBy(x => x.LotId))
        {
            var lot = await tx.LotAsync(choice.LotId!.Value, ct) ?? throw ReturnIdentityError("RETURN_LOT_CHANGED", "Lot introuvable.", "الحصة غير موجودة.");
            var restored = checked(lot.RemainingMilli + choice.QuantityMilli);
            // Example: 999,999,500 remaining plus 600 returned gives 1,000,000,100, over the
            // 1,000,000,000 cap, so the return is refused.
            if (restored > 1000000000) throw ReturnIdentityError("STOCK_LIMIT", "La quantité du lot dépasserait sa limite.", "كمية الحصة ستتجاوز الحد.");
            await tx.SaveLotAsync(lot with { RemainingMilli = restored, Version = checked(lot.Version + 1), History = lot.History.Append(new(sourceKind, scope.UserId, ret.At, ret.Number)).ToArray() }, ct);
            // Each restored quantity also gets a movement tied to the lot, its product and the
            // return id under sourceKind.
            await tx.AddLotMovementAsync(new(Guid.NewGuid(), lot.Id, lot.ProductId, ret.Id, sourceKind, choice.QuantityMilli, ret.At), ct);
        }
        _faults.Hit("after-return-identities");
    }
}
