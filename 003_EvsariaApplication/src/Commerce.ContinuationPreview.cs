/*
 * Builds a read-only preview of the priced lines and totals for continuing a customer order as a
 * delivery or an invoice, starting from exactly one of an order id or a delivery id. It loads the
 * order, through the delivery when one is given, and rejects cancelled deliveries. For invoices it
 * also applies the recap and uninvoiced-return checks. With no stored delivery it builds an
 * unsaved one from the requested quantities, then hands pricing to CustomerInvoiceRules.Price.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<SalesContinuationPreview> SalesContinuationPreviewAsync(Scope scope, SalesContinuationPreviewRequest request, CancellationToken ct)
    {
        scope.Demand(Permission.SalesRead);
        // Comparing the two HasValue flags rejects requests that give both ids or neither, and the
        // empty Guid is refused for either id.
        if (request.Kind is not ("Delivery" or "Invoice") || request.OrderId.HasValue == request.DeliveryId.HasValue || request.OrderId == Guid.Empty || request.DeliveryId == Guid.Empty)
        {
            throw new RuleException("INVALID_REQUEST", "Source de l’aperçu invalide. / مصدر المعاينة غير صالح.", 400);
        }

        await using var uow = await _dataStore.BeginReadAsync(scope, ct);

        var delivery = request.DeliveryId is { } deliveryId
            ? await uow.CustomerDeliveryAsync(deliveryId, ct) ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404)
            : null;
        // A delivery's own OrderId takes precedence; otherwise the check above guarantees that
        // OrderId has a value.
        var order = await uow.CustomerOrderAsync(delivery?.OrderId ?? request.OrderId!.Value, false, ct)
            ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        if (delivery is not null && await uow.SalesCancellationAsync("Delivery", delivery.Id, ct) is not null)
        {
            throw SalesCancellationRules.Cancelled(delivery.Number);
        }
        var deliveries = await uow.CustomerDeliveriesAsync(order.Id, ct);
        var delivered = CustomerOrderRules.Delivered(order, deliveries);
        // An invoice started from the order covers all its deliveries, so each of them goes
        // through the uninvoiced-return check.
        if (request.Kind == "Invoice" && request.DeliveryId is null)
        {
            foreach (var existing in deliveries)
            {
                await RequireNoUninvoicedReturnAsync(uow, existing, ct);
            }
        }
        // The transient delivery has an empty Id and uses the requested lines, or none, against
        // quantities already delivered; a missing ExpectedVersion becomes -1.
        delivery ??= new CustomerDelivery(Guid.Empty, order.Id, order.CustomerId, order.CustomerName, "", "", clock.GetUtcNow(),
            CustomerOrderRules.Delivery(
                new DeliverCustomerOrder(
                    order.Id,
                    request.ExpectedVersion ?? -1,
                    "",
                    request.Lines ?? Array.Empty<DeliveryQuantity>(),
                    null,
                    null),
                order,
                delivered),
            null,
            null);
        // Only invoice previews take already issued invoices into account; delivery previews price
        // against none.
        var issued = request.Kind == "Invoice"
            ? await AsIssuedAsync(uow, await uow.CustomerOrderInvoicesAsync(order.Id, ct), ct)
            : Array.Empty<Sale>();
        if (request.Kind == "Invoice")
        {
            await RequireNoRecapAsync(uow, order, ct);
            if (request.DeliveryId is not null)
            {
                await RequireNoUninvoicedReturnAsync(uow, delivery, ct);
            }
        }
        var (lines, totals) = CustomerInvoiceRules.Price(order, delivery, issued, 0L);
        // An order without a pricing mode is reported as "ht".
        return new SalesContinuationPreview(order.Id, order.Version, order.PricingMode ?? "ht", lines, totals);
    }
}
