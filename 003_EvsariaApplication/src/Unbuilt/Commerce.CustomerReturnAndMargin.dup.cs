/*
 * Receives a customer return against a delivery and reprices wholesale rows from a margin, with
 * both working inside one unit of work. A return first takes a per-delivery lock. If the
 * identification names a delivery, it goes down the uninvoiced path. Otherwise it checks
 * cancellation, containers, prior returns and reversals, and product identity, then resolves the
 * originating sale and validates serial and lot identification. Only after that does it write the
 * return, bind the container correction, apply the identification and adjust stock line by line.
 * The margin method takes a tariff lock, then marks history and updates price for each eligible
 * row.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<CustomerReturn> ReceiveCustomerReturnInTxAsync(IUnitOfWork tx, Scope scope, ReceiveCustomerReturn request, Guid? originatingSaleId, CancellationToken ct)
    {
        // The lock comes before the delivery, its prior returns and reversals are read, so every
        // later check runs under it.
        await tx.LockAsync("customer-delivery-return:" + request.DeliveryId, ct);
        var delivery = await tx.CustomerDeliveryAsync(request.DeliveryId, ct) ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        Guid? linkedDelivery = request.Identification?.DeliveryId;
        if (linkedDelivery.HasValue)
        {
            // A delivery identification together with an originating sale is rejected, not routed
            // down either path.
            if (originatingSaleId.HasValue) throw UninvoicedReturnSourceChanged();
            return await ReceiveUninvoicedReturnInTxAsync(tx, scope, request, delivery, ct);
        }
        // A delivery carrying serials can only be returned through a call that supplies the
        // originating sale.
        if (HasDeliverySerials(delivery) && !originatingSaleId.HasValue) throw DeliverySerialReturnPath();
        if (await tx.SalesCancellationAsync("Delivery", delivery.Id, ct) is not null) throw SalesCancellationRules.Cancelled(delivery.Number);
        ContainerRules.Active(await tx.ContainerSourceAsync(new(delivery.Id), ct));
        var priorReturns = await tx.CustomerReturnsAsync(delivery.Id, ct);
        var reversals = CustomerReturnReversalRules.Active(delivery, priorReturns, await tx.CustomerReturnReversalsAsync(delivery.Id, ct));
        // The returnable selection is derived from the request, the delivery and only the
        // still-active reversals.
        var selection = CustomerReturnRules.Receive(request, delivery, reversals);
        var occurredAt = _commerce.GetUtcNow();
        // The timestamp comes from the injected clock, so a clock earlier than the delivery
        // rejects the return with 422.
        if (occurredAt < delivery.DeliveredAt) throw new RuleException("INVALID_DATE", "Le retour ne peut pas précéder la livraison. / لا يمكن أن يسبق الإرجاع التسليم.", 422);
        if (scope.UserId == Guid.Empty) throw new RuleException("INVALID_ID", "Responsable requis. / المسؤول مطلوب.", 422);
        foreach (var line in selection.OrderBy(x => x.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            // Each selected product must still have the unit and stock-tracking flag recorded on
            // its line, or the call fails with 409.
            if (product.Unit != line.Unit || product.TrackStock != line.TrackStock) throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
        }
        Sale? lineage = null;
        // An explicit originating sale takes precedence over the sale named in the identification.
        var returnedFrom = originatingSaleId ?? request.Identification?.SaleId;
        if (returnedFrom.HasValue)
        {
            lineage = await tx.SaleAsync(returnedFrom.Value, false, ct);
            if (lineage is null || lineage.Status != "Posted" || lineage.CustomerDeliveryId != delivery.Id || lineage.CustomerId != delivery.CustomerId) throw ReturnIdentityError("RETURN_SOURCE_CHANGED", "Facture d’origine différente ou annulée.", "الفاتورة الأصلية مختلفة أو ملغاة.");
            await RequireNotInvoicedAsync(tx, lineage, "", ct);
        }
        else
        {
            var matches = (await tx.CustomerOrderInvoicesAsync(delivery.OrderId, ct)).Where(sale => sale.Status == "Posted" && sale.CustomerDeliveryId == delivery.Id && sale.CustomerId == delivery.CustomerId).ToArray();
            // Without an explicit source, the originating sale is inferred only when exactly one
            // posted invoice matches. Zero or several matches leave it null.
            if (matches.Length == 1) lineage = matches[0];
        }
        if (request.Identification is not null)
        {
            // Supplying an identification requires settings permission, and the serial locks are
            // taken before identities are read and validated.
            scope.Demand(Permission.SettingsManage);
            await tx.LockAsync("serials:sale:" + request.Identification.SaleId, ct);
            await tx.LockAsync("serials:imei", ct);
        }
        var identities = await Commerce.ReturnIdentityOptionsAsync(tx, lineage, delivery, reversals, ct);
        await Commerce.ValidateReturnIdentificationAsync(tx, lineage, selection, identities, request.Identification, true, ct);
        // Selected IMEIs and lots are sorted ordinally, so the stored identification does not
        // depend on request order.
        var identification = request.Identification is null ? null : request.Identification with
        {
            Serials = request.Identification.Serials.Select(choice => choice with { Selected = choice.Selected.OrderBy(selected => selected.ImeiCanonical, StringComparer.Ordinal).ToArray() }).ToArray(),
            Lots = request.Identification.Lots.Select(choice => choice with { Selected = choice.Selected.OrderBy(allocation => allocation.LotNumber, StringComparer.Ordinal).ToArray() }).ToArray()
        };
        var number = await Commerce.CustomerNumberAsync(tx, "RC", occurredAt, ct);
        var cr = new CustomerReturn(Guid.NewGuid(), delivery.Id, delivery.OrderId, delivery.CustomerId, delivery.CustomerName, number, Rules.Text(request.Reference, "Référence du retour", 80), Rules.Text(request.Reason, "Motif du retour", 240), occurredAt, scope.UserId, selection, identification);
        // The return is persisted first, because container binding and identification apply both
        // use its id.
        await tx.AddCustomerReturnAsync(cr, ct);
        tx.BindContainerCorrectionReturn(delivery.Id, cr.Id);
        await ApplyReturnIdentificationAsync(tx, scope, cr, ct);
        foreach (var line in selection.OrderBy(x => x.ProductId))
        {
            // Stock is adjusted per line in ProductId order, the same order as the product checks.
            // The fault hooks mark points after each line and after all lines.
            await tx.AdjustStockAsync(new(Guid.NewGuid(), line.ProductId, cr.Id, nameof(CustomerReturn), line.QuantityMilli, occurredAt, null), ct);
            _faults.Hit("after-customer-return-line");
        }
        _faults.Hit("after-customer-return-stock");
        return cr;
    }

    private static async Task<int> ApplyWholesaleMarginAsync(IUnitOfWork tx, string tariff, string family, int marginBps, long rounding, CancellationToken ct)
    {
        // The margin is in basis points and must lie strictly between 0 and 10000. For example,
        // 2500 means 25%.
        if (marginBps is <= 0 or >= 10_000 || rounding <= 0) throw new RuleException("INVALID_MARGIN", "Marge ou arrondi invalide. / هامش أو تقريب غير صالح.");
        await tx.LockSaleTariffProtectionAsync(tariff, ct);
        int changed = 0;
        foreach (var p in await tx.WholesaleRowsAsync(tariff, family, ct))
        {
            if (p.Info is null || Rules.IsFinite(p.Info.PurchaseMicros) || p.Info.GrossCents < 0) continue;
            // For example, gross 1000 and discount 100 give a net of 900. That net is
            // margin-rounded, the discount is added back with ExactAdd, and the sum is cast to
            // int.
            var net = p.Info.GrossCents - p.Info.DiscountCents;
            await tx.SetProductHistoryMarkerAsync(p.Product.Id, nameof(ApplyWholesaleMarginAsync), ct);
            await tx.UpdateWholesaleSaleAsync(p.Product.Id, (int)Rules.ExactAdd(MarginRound(net, marginBps, rounding), p.Info.DiscountCents), marginBps, rounding, ct);
            changed++;
        }
        // The count covers only rows actually updated. Skipped rows are not counted.
        return changed;
    }
}
