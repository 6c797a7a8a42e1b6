/*
 * Helper types for editing a delivery tour in one unit of work. TourEdit pairs the transaction and
 * the loaded tour with the outer request, and every database call reuses that request's
 * cancellation token. An order is changed only after LockOrderAsync has taken the named lock and
 * done a locked read.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed class TourRequest
    {
        public CancellationToken ct;
        public GrosTourAction request;
        public Commerce commerce;
    }

    private sealed class TourEdit
    {
        public IUnitOfWork tx;
        public DeliveryTour t;
        public TourRequest outer;

        /// <summary>
        /// The named lock is taken before the locked read. A missing order ends the edit with a 404
        /// NOT_FOUND rule error.
        /// </summary>
        internal async Task<OrderLogistics> LockOrderAsync(Guid id)
        {
            await tx.LockAsync($"gros-order:{id}", outer.ct);
            return await tx.OrderLogisticsAsync(id, locked: true, outer.ct)
                   ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
        }

        internal async Task ReleaseOrderAsync(Guid id)
        {
            // Verrou préalable : le retrait d'une commande sérialise avec les mutations concurrentes.
            var current = await LockOrderAsync(id);
            // Detaches the order: Version goes up by one, TourId is cleared, and Prep steps back
            // from loaded to ready while any other Prep value is kept. The version that was read
            // is passed to the save as well.
            await tx.SaveOrderLogisticsAsync(current with
            {
                Version = current.Version + 1,
                TourId = null,
                Prep = current.Prep == "loaded" ? "ready" : current.Prep
            }, current.Version, outer.ct);
        }

        internal void EnsurePlanned()
        {
            // Only a tour whose status is still planif may be edited; any other status gives a 409
            // TOUR_LEFT error.
            if (t.Status != "planif")
            {
                throw new RuleException("TOUR_LEFT", "Tournée partie ou clôturée : modification impossible. / جولة التوزيع غادرت أو أقفلت: لا يمكن التعديل.", 409);
            }
        }

        internal bool IsNotStop(Guid id)
        {
            return !t.Stops.Contains(id);
        }

        internal bool IsOutsideTour(Guid x)
        {
            return !t.Stops.Contains(x);
        }

        internal bool IsTourTruck(Truck k)
        {
            return k.Id == t.TruckId;
        }
    }

    private sealed class RemovedStops
    {
        public Guid[] rm;

        internal bool IsKept(Guid x)
        {
            return !rm.Contains(x);
        }
    }
}
