/*
 * Cancels a wholesale shipping order within one unit of work. It takes a lock keyed on the order
 * id, loads the logistics record, and rejects a stale version, an order already past preparation,
 * or a tour no longer planned. It then closes the linked customer order if it is still open, drops
 * the order from its tour's stops, and marks the logistics record cancelled. Each write passes the
 * version read earlier and stores that version plus one.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Gros — cycle de vie d’une commande expédiable : validation → picking →
/// emballage → prêt → chargement → remise / annulation.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Annule une commande pas encore prête ni chargée. Clôt la commande client
    /// encore ouverte et retire la commande de sa tournée planifiée.
    /// <c>VERSION_CONFLICT</c> (409) si la commande a changé,
    /// <c>ORDER_NOT_CANCELLABLE</c> (409) si elle est prête ou chargée,
    /// <c>TOUR_LEFT</c> (409) si le camion est déjà parti.
    /// </summary>
    private async Task<(GrosOrderRow Row, Guid CustomerOrderId)> CancelAsync(IUnitOfWork tx, GrosPrepAction request, CancellationToken ct)
    {
        {
            await RequireLogisticsAsync(tx, ct);
            // The lock comes before the reads, so the version check and the writes below see one
            // consistent state of this order.
            await tx.LockAsync("gros-order:" + request.OrderId, ct);
            var logistics = await tx.OrderLogisticsAsync(request.OrderId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
            // The client must send the version it displayed; any mismatch rejects the call before
            // anything is written.
            if (logistics.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La commande a changé entre-temps. Rechargez la page. /" +
                    " تغيرت الطلبية في الأثناء. أعد تحميل الصفحة.", 409);
            if (logistics.Delivery != "wait" || logistics.Prep is not ("todo" or "prep"))
                throw new RuleException("ORDER_NOT_CANCELLABLE", "Commande prête ou chargée : déchargez-la avant de" +
                    " l’annuler. / طلبية جاهزة أو محملة: أنزلها من الشاحنة قبل إلغائها.", 409);
            // A missing tour id or a tour that cannot be found does not block the cancellation.
            if (logistics.TourId is Guid tourId
                && await tx.TourAsync(tourId, false, ct) is { } tour
                && tour.Status != "planif")
                throw new RuleException("TOUR_LEFT", "Le camion est déjà parti. / غادرت الشاحنة مسبقا.", 409);

            var customerOrder = await tx.CustomerOrderAsync(logistics.OrderId, true, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            // Any other status is left as is and returned unchanged in the row.
            if (customerOrder.Status is "Ordered" or "PartiallyDelivered")
            {
                var closedOrder = customerOrder with
                {
                    Status = "Closed",
                    Version = customerOrder.Version + 1,
                    CloseReason = "Annulée avant livraison"
                };
                await tx.UpdateCustomerOrderAsync(closedOrder, customerOrder.Version, ct);
                customerOrder = closedOrder;
            }

            // The tour is read again, this time with the flag set to true, before its stop list is
            // rewritten without this order.
            if (logistics.TourId is Guid loadedTourId
                && await tx.TourAsync(loadedTourId, true, ct) is { } lockedTour)
                await tx.SaveTourAsync(lockedTour with
                {
                    Stops = lockedTour.Stops.Where(x => x != logistics.OrderId).ToArray(),
                    Version = lockedTour.Version + 1
                }, lockedTour.Version, ct);

            // Clearing TourId detaches the order, matching its removal from the tour's stops.
            var cancelled = logistics with { Version = logistics.Version + 1, Delivery = "cancel", TourId = null };
            await tx.SaveOrderLogisticsAsync(cancelled, logistics.Version, ct);
            return (new GrosOrderRow(customerOrder, cancelled, null, null), customerOrder.Id);
        }
    }
}
