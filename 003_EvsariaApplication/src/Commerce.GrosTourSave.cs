/*
 * Saves delivery tours and import files inside one unit of work. SaveTourAsync takes the tour
 * lock, checks the version, status, date, zone, truck and driver, and makes sure neither the truck
 * nor the driver is on another tour that day. It then writes the tour at ExpectedVersion + 1 and,
 * if the date changed, re-dates each stop's order under that order's lock. SaveImpFileAsync runs
 * in InTransactionAsync, numbers only new files under a numbering lock, and saves the result of
 * ImpRules.Save against the stored version.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    async Task<(DeliveryTour, Guid)> SaveTourAsync(IUnitOfWork tx, TimeProvider banking, SaveGrosTour request, CancellationToken ct)
    {
        await RequireLogisticsAsync(tx, ct);
        // Serializes every tour save, so the same-day busy checks and the tour count used for
        // numbering cannot race another save.
        await tx.LockAsync("gros-tours", ct);
        var logistics = await tx.LogisticsAsync(false, ct) ?? NoLogistics;
        var today = Today(banking);
        var existing = await tx.TourAsync(request.Id, true, ct);
        // A missing tour counts as version 0, so a create must send ExpectedVersion 0; if version
        // 3 is stored, the request must send 3 and the tour is written as 4.
        if ((existing?.Version ?? 0) != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "La tournée a changé entre-temps. Rechargez la page. / تغيرت جولة التوزيع في الأثناء. أعد تحميل الصفحة.", 409);
        // Only tours still in "planif" can be edited.
        if (existing != null && existing.Status != "planif")
            throw new RuleException("TOUR_LEFT", "Tournée partie ou clôturée : modification impossible. / جولة التوزيع غادرت أو أقفلت: لا يمكن التعديل.", 409);
        if (request.Date < today)
            throw new RuleException("INVALID_DATE", "Date passée impossible. / لا يمكن إدخال تاريخ ماض.", 422);
        if (!logistics.Zones.Any(z => z.Id == request.ZoneId))
            throw new RuleException("ZONE_NOT_FOUND", "Zone inconnue. / منطقة غير معروفة.", 404);
        var truck = logistics.Trucks.FirstOrDefault(k => k.Id == request.TruckId)
            ?? throw new RuleException("TRUCK_NOT_FOUND", "Camion inconnu. / شاحنة غير معروفة.", 404);
        var driver = logistics.Drivers.FirstOrDefault(d => d.Id == request.DriverId)
            ?? throw new RuleException("DRIVER_NOT_FOUND", "Chauffeur inconnu. / سائق غير معروف.", 404);
        if (!truck.Active)
            throw new RuleException("TRUCK_INACTIVE", "Camion hors service. / الشاحنة خارج الخدمة.", 409);
        if (!driver.Active)
            throw new RuleException("DRIVER_INACTIVE", "Chauffeur indisponible. / السائق غير متاح.", 409);
        // Checked against the tour date, not today: a licence that expires the day before the tour
        // is rejected.
        if (driver.LicenceExpiry < request.Date)
            throw new RuleException("LICENCE_EXPIRED", "Permis du chauffeur expiré à cette date. / رخصة السياقة للسائق منتهية في هذا التاريخ.", 409);
        if (truck.InspectionDue < request.Date)
            throw new RuleException("INSPECTION_EXPIRED", "Contrôle technique du camion dépassé à cette date. / المراقبة التقنية للشاحنة منتهية في هذا التاريخ.", 409);
        // One truck and one driver serve one tour a day.
        var others = (await tx.ToursAsync(request.Date, ct)).Where(t => t.Id != request.Id && t.Date == request.Date).ToArray();
        if (others.Any(t => t.TruckId == truck.Id))
            throw new RuleException("TRUCK_BUSY", "Camion déjà en tournée ce jour. / الشاحنة في جولة توزيع مسبقا في هذا اليوم.", 409);
        if (others.Any(t => t.DriverId == driver.Id))
            throw new RuleException("DRIVER_BUSY", "Chauffeur déjà en tournée ce jour. / السائق في جولة توزيع مسبقا في هذا اليوم.", 409);
        var helper = string.IsNullOrWhiteSpace(request.Helper) ? null : Rules.Text(request.Helper, "Aide-livreur", 80);
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Consignes", 240);
        // An edited tour keeps its number; with 7 tours on record a new one gets TR-08, and with
        // 120 it gets TR-121.
        var number = existing?.Number ?? $"TR-{await tx.TourCountAsync(ct) + 1:00}";
        var saved = new DeliveryTour(request.Id,
            number, request.ExpectedVersion + 1,
            request.Date, request.ZoneId, truck.Id, driver.Id, helper, GrosLogisticsRules.Time24(request.Start), "planif",
            existing?.Stops ?? Array.Empty<Guid>(), note, null, null);
        await tx.SaveTourAsync(saved, request.ExpectedVersion, ct);
        // Moving the tour to another day carries its commandes with it.
        if (existing is not null && existing.Date != request.Date)
            foreach (var orderId in saved.Stops)
            {
                // Each order is locked before it is read for update; orders that no longer exist
                // are skipped.
                await tx.LockAsync($"gros-order:{orderId}", ct);
                var order = await tx.OrderLogisticsAsync(orderId, true, ct);
                if (order is null) continue;
                // Writes the order at its next version, using the version just read as the
                // expected one.
                await tx.SaveOrderLogisticsAsync(order with { Version = order.Version + 1, DeliveryDate = request.Date }, order.Version, ct);
            }
        return (saved, saved.Id);
    }

    public async Task<(ImpFileView, Guid)> SaveImpFileAsync(Scope scope, SaveImpFile request, CancellationToken ct = default)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            DemandImports(scope);
            await RequireImportsAsync(tx, ct);
            var existing = await tx.ImpFileAsync(request.Id, true, ct);
            var now = clock.GetUtcNow();
            string? number = null;
            // Only a new file takes a number; an edit passes null.
            if (existing is null)
            {
                // This lock keeps two new files from the same year from reading the same count.
                await tx.LockAsync("number:imp", ct);
                // The year comes from CashDayRules.Day(now), not from the raw UTC timestamp.
                var year = Evsaria.Core.CashDayRules.Day(now).Year;
                number = ImpRules.Number(year, await tx.ImpFileCountAsync(year, ct) + 1);
            }
            var catalog = await ImpCatalogAsync(tx, request, ct);
            var saved = ImpRules.Save(catalog, existing, number, CashDayRules.Day(now), now, scope.UserId);
            // A new file is saved with expected version 0.
            await tx.SaveImpFileAsync(saved, existing?.Version ?? 0, ct);
            return (await ImpViewAsync(tx, saved, ct), saved.Id);
        }, ct);
    }
}
