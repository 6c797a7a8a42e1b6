using Evsaria.Core;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<List<GrosClientRow>> GrosClientsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // Credit limits are read only when wholesale data is ready; otherwise every row gets a
        // null limit and a limit version of 0.
        var credit = await tx.WholesaleReadyAsync(ct);
        var clients = new List<GrosClientRow>();
        foreach (var c in await tx.CustomersAsync(ct))
        {
            // Archived customers and those WalkInRules.Is matches are left out of the client list.
            if (c.Archived || WalkInRules.Is(c)) continue;
            var d = c.Details;
            var limit = credit ? await tx.CreditLimitAsync(c.Id, ct) : null;
            clients.Add(new GrosClientRow(c.Id, c.Code, c.Name, d?.NameAr,
                d?.Activity, d?.City, d?.Phone, d?.TaxId,
                c.PreferredTariffName, limit?.LimitMinor, c.Version, limit?.Version ?? 0));
        }
        // Sorts by name under the current culture, ignoring case, so "alpha" and "Alpha" sort
        // together.
        return [.. clients.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Turns the current UTC instant into a calendar date through PromotionRules.Today, so every
    /// date check in these commands uses the same day.
    /// </summary>
    private DateOnly Today() => PromotionRules.Today(_timeProvider.GetUtcNow());

    public async Task<GrosLogisticsData> GrosLogisticsAsync(Scope scope, CancellationToken ct = default)
    {
        // The read needs only CatalogView; cost prices are further gated by CostsView below.
        scope.Demand(Permission.CatalogView);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var today = Today();
        // When logistics is not ready, the result carries false, NoLogistics, empty lists and
        // today's date.
        if (!await tx.LogisticsReadyAsync(ct))
        {
            // The catalogue part must NOT depend on logistics migrations.
            return new GrosLogisticsData(false, NoLogistics,
                Array.Empty<GrosOrderRow>(), Array.Empty<DeliveryTour>(), Array.Empty<GrosProductInfo>(), Array.Empty<GrosClientRow>(), today);
        }
        // Checked once here and used for every product, so a caller without CostsView gets 0 for
        // each cost.
        var costs = scope.Can(Permission.CostsView);
        var credit = await tx.WholesaleReadyAsync(ct);
        var rows = new List<GrosOrderRow>();
        // Lists order logistics rows from the date 14 days before today, then loads each order and
        // customer one by one.
        foreach (var l in await tx.OrderLogisticsListAsync(today.AddDays(-14), ct))
        {
            var o = await tx.CustomerOrderAsync(l.OrderId, false, ct);
            // A logistics row whose order cannot be found is skipped rather than failing the whole
            // read.
            if (o is null) continue;
            var cust = await tx.CustomerAsync(o.CustomerId, ct);
            rows.Add(new GrosOrderRow(o, l, cust?.Details?.City,
                credit ? (await tx.CreditLimitAsync(o.CustomerId, ct))?.LimitMinor : null));
        }
        // The products that ship wholesale, with their tariffs.
        var settings = await tx.CatalogueGrosReadyAsync(ct) ? await GrosSettingsAsync(tx, ct) : null;
        var raw = await tx.BoGrosProductsAsync(ct);
        var products = raw.Select(x =>
        {
            var (p, w) = x;
            // The tier list always starts with an entry with an empty name that holds the base
            // price, followed by each named tariff; a null tariff list gives only that base entry.
            var all = new List<GrosTierPrice> { new("", p.PriceMinor) };
            all.AddRange((p.Tariffs ?? []).Select(t => new GrosTierPrice(t.Name, t.PriceMinor)));
            return new GrosProductInfo(p.Id, p.Reference, p.Name, w?.NameAr, p.Unit, w?.Location,
                w?.WeightGrams, w?.VolumeCm3,
                costs ? p.CostMinor : 0L /* The cost is never sent without the right. */,
                p.Version, all, p.Classification?.Family);
        }).ToArray();
        // A missing logistics record falls back to NoLogistics, so the result is never null there.
        var l0 = await tx.LogisticsAsync(false, ct);
        return new GrosLogisticsData(true, l0 ?? NoLogistics, rows,
            await tx.ToursAsync(today.AddDays(-14), ct), products, await GrosClientsAsync(tx, ct), today);
    }

    // ----------------------------------------------------------------------
    // Settings and catalogue.
    // ----------------------------------------------------------------------
    public Task<Logistics> SaveLogisticsAsync(
        Scope scope, Guid commandId, SaveLogistics request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "logistics.saved", request, async tx =>
        {
            // The version check treats a missing logistics record as version 0, so the first save
            // must send ExpectedVersion 0.
            await RequireLogisticsAsync(tx, ct);
            var current = await tx.LogisticsAsync(true, ct);
            if ((current?.Version ?? 0) != request.ExpectedVersion)
                throw new RuleException(
                    "VERSION_CONFLICT",
                    "La logistique a changé entre-temps. Rechargez la page. / تغير تسيير التوزيع في الأثناء. أعد تحميل الصفحة.",
                    409);
            var today = Today();
            // The request is validated into the next settings before any removal checks, and those
            // checks compare current against this validated result.
            var next = GrosLogisticsRules.Validate(request, today);
            // Nothing still used by a tour that is not closed is removed.
            var loadedTours = (await tx.ToursAsync(today.AddDays(-400), ct))
                .Where(t => t.Status != "close").ToArray();
            foreach (var t in current?.Trucks ?? [])
                if (!next.Trucks.Any(x => x.Id == t.Id) && loadedTours.Any(tr => tr.TruckId == t.Id))
                    throw new RuleException("TRUCK_IN_USE", "Camion utilisé par une tournée en cours ou planifiée. / الشاحنة مستعملة في جولة توزيع جارية أو مبرمجة.", 409);
            foreach (var d in current?.Drivers ?? [])
                if (!next.Drivers.Any(x => x.Id == d.Id) && loadedTours.Any(tr => tr.DriverId == d.Id))
                    throw new RuleException("DRIVER_IN_USE", "Chauffeur prévu sur une tournée en cours ou planifiée. / السائق مبرمج في جولة توزيع جارية أو مبرمجة.", 409);
            foreach (var z in current?.Zones ?? [])
                if (!next.Zones.Any(x => x.Id == z.Id) && loadedTours.Any(tr => tr.ZoneId == z.Id))
                    throw new RuleException("ZONE_IN_USE", "Zone utilisée par une tournée en cours ou planifiée. / المنطقة مستعملة في جولة توزيع جارية أو مبرمجة.", 409);

            // A picker still attached to an open preparation is not taken away either.
            var rows = await tx.OrderLogisticsListAsync(today.AddDays(-1), ct);
            foreach (var p in current?.Pickers ?? [])
                if (!next.Pickers.Any(x => x.Id == p.Id))
                {
                    var held = rows.Count(o => o.Delivery == "wait" && o.PickerId == p.Id && (o.Prep is "todo" or "prep"));
                    if (held > 0) throw new RuleException("PICKER_IN_USE", $"{held} commande(s) à réaffecter d’abord. / {held} طلبية يجب إسنادها لمحضّر آخر أولا.", 409);
                }
            // ExpectedVersion is passed on so the store can compare it against the stored version.
            await tx.SaveLogisticsAsync(next, request.ExpectedVersion, ct);
            // No aggregate id goes with this result, so Guid.Empty is returned beside it.
            return (next, Guid.Empty);
        }, ct);

    /// <summary>
    /// Builds one pick per order line with no picked quantity yet; two lines for the same product
    /// give two picks.
    /// </summary>
    private static IReadOnlyList<OrderPick> FreshPicks(CustomerOrder o)
        => [.. o.Lines.Select(l => new OrderPick(l.ProductId, null))];

    public Task<GrosOrderRow> SaveGrosOrderAsync(
        Scope scope, Guid commandId, SaveGrosOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.order.saved", request, tx => SaveGrosOrderInTxAsync(tx, scope, request, ct), ct);

    public Task<GrosOrderRow> CancelGrosOrderAsync(
        Scope scope, Guid commandId, GrosPrepAction request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.order.cancelled", request, tx => CancelAsync(tx, request, ct), ct);

    /// <summary>
    /// Reads the settings without the flag the write paths pass as true, and answers 404 when no
    /// picker has that id.
    /// </summary>
    private static async Task<Picker> PickerAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
        => (await tx.LogisticsAsync(false, ct) ?? NoLogistics).Pickers.FirstOrDefault(p => p.Id == id)
           ?? throw new RuleException("PICKER_NOT_FOUND", "Préparateur introuvable. / المحضّر غير موجود.", 404);

    public Task<OrderLogistics> GrosPrepAsync(
        Scope scope, Guid commandId, GrosPrepAction request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.prep." + request?.Action, request, tx => DoLogisticsResolveAsync(tx, request, ct), ct);

    public Task<int> GrosAssignAsync(
        Scope scope, Guid commandId, GrosAssign request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.prep.assign", request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            // Work is not assigned to a picker who is away that day.
            var picker = await PickerAsync(tx, request.PickerId, ct);
            // An inactive picker is refused before the order list is checked.
            if (!picker.Active) throw new RuleException("PICKER_ABSENT", "Ce préparateur est absent aujourd’hui. / هذا المحضّر غائب اليوم.", 409);
            // The list must hold between 1 and HaLinksMax ids, counting any repeats.
            if (request.Orders is null or { Count: < 1 } or { Count: > HaLinksMax })
                throw new RuleException("INVALID_REQUEST", "Cochez au moins une commande. / حدد طلبية واحدة على الأقل.", 422);
            var count = 0;
            // Distinct means a repeated id is locked and saved once, and count reports distinct
            // orders.
            foreach (var id in request.Orders.Distinct())
            {
                // The per-order lock is taken before the row is read, so two assignments of the
                // same order are applied one after the other.
                await tx.LockAsync("gros-order:" + id, ct);
                var line = await tx.OrderLogisticsAsync(id, true, ct)
                    ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
                if (line.Delivery != "wait" || line.Prep is not ("todo" or "prep"))
                    throw new RuleException("PREP_STATE", "Une commande cochée est déjà prête. / إحدى الطلبيات المحددة جاهزة مسبقا.", 409);
                await tx.SaveOrderLogisticsAsync(line with
                {
                    Version = line.Version + 1, PickerId = picker.Id,
                    Prep = request.Start && line.Prep == "todo" ? "prep" : line.Prep,
                }, line.Version, ct);
                count++;
            }
            // The second element is the picker's id, where the other writes give Guid.Empty or the
            // tour id.
            return (count, request.PickerId);
        }, ct);

    /// <summary>What a set of stops weighs and occupies, by reading each order as planned: a line
    /// that is already ready travels at the quantity the picker actually gathered.</summary>
    private static async Task<(long Weight, long Volume)> LoadOfAsync(
        IUnitOfWork tx, IReadOnlyList<Guid> stops, CancellationToken ct)
    {
        // Weight is summed in grams and volume in cubic centimetres across all stops.
        long weight = 0, volume = 0;
        // Caches each product's wholesale info so a product on several stops is fetched once.
        var infos = new Dictionary<Guid, WholesaleInfo?>();
        foreach (var id in stops)
        {
            var line = await tx.OrderLogisticsAsync(id, false, ct);
            var order = await tx.CustomerOrderAsync(id, false, ct);
            // A stop whose logistics row or order is missing adds nothing to the load.
            if (line is null || order is null) continue;
            foreach (var l in order.Lines)
            {
                if (!infos.TryGetValue(l.ProductId, out var p))
                    infos[l.ProductId] = p = await tx.WholesaleInfoAsync(l.ProductId, ct);
                // For a ready or loaded order the picked quantity of that product is used, falling
                // back to the ordered quantity when there is no pick or it is null.
                var q = line.Prep is "ready" or "loaded"
                    ? line.Picks.FirstOrDefault(k => k.ProductId == l.ProductId)?.PickedMilli ?? l.QuantityMilli
                    : l.QuantityMilli;
                // Quantities are in thousandths, so 2500 (2.5 units) of a 400 g product adds 2500
                // × 400 / 1000 = 1000 g; missing info counts as 0.
                weight += (long)Math.Round(q * (decimal)(p?.WeightGrams ?? 0) / 1000);
                volume += (long)Math.Round(q * (decimal)(p?.VolumeCm3 ?? 0) / 1000);
            }
        }
        return (weight, volume);
    }

    public Task<DeliveryTour> SaveGrosTourAsync(
        Scope scope, Guid commandId, SaveGrosTour request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.tour.saved", request, tx => SaveTourAsync(tx, _timeProvider, request, ct), ct);

    public Task<DeliveryTour> GrosTourActionAsync(
        Scope scope, Guid commandId, GrosTourAction request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.tour." + request?.Action, request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            // The shared "gros-tours" lock makes tour actions run one at a time, ahead of the
            // per-order locks taken through edit.
            await tx.LockAsync("gros-tours", ct);
            var t = await tx.TourAsync(request.TourId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Tournée introuvable. / الجولة غير موجودة.", 404);
            if (t.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La tournée a changé entre-temps. Rechargez la page. / تغيرت جولة التوزيع في الأثناء. أعد تحميل الصفحة.", 409);
            var edit = new TourEdit { tx = tx, t = t, outer = new TourRequest { ct = ct, request = request, commerce = this } };
            // Taken once, so LeftAt or ClosedAt gets the same instant the action was handled at.
            var now = _timeProvider.GetUtcNow();
            DeliveryTour tour;
            switch (request.Action)
            {
                case "remove":
                {
                    // Stops leave the tour only while it is planned; each removed order goes back to ready.
                    edit.EnsurePlanned();
                    // Ids in request.Stops mark the stops to take out; IsKept decides which
                    // remain, and the remaining order is unchanged.
                    var rm = new RemovedStops { rm = (request.Stops ?? []).ToArray() };
                    foreach (var id in t.Stops.Where(x => !rm.IsKept(x))) await edit.ReleaseOrderAsync(id);
                    tour = t with { Stops = t.Stops.Where(rm.IsKept).ToArray() };
                    break;
                }
                case "add":
                {
                    // Orders join the tour while it is planned: waiting, due that day, on no other tour; the load fits the truck.
                    edit.EnsurePlanned();
                    // Ids already on the tour are dropped and repeats removed; if nothing remains
                    // the request is rejected.
                    var added = (request.Stops ?? []).Where(edit.IsNotStop).Distinct().ToArray();
                    if (added.Length == 0) throw new RuleException("INVALID_REQUEST", "Cochez au moins une commande. / حدد طلبية واحدة على الأقل.", 422);
                    foreach (var id in added)
                    {
                        var line = await edit.LockOrderAsync(id);
                        // Each added order must still wait for delivery, belong to no tour and be
                        // due on the tour's date.
                        if (line.Delivery != "wait" || line.TourId is not null || line.DeliveryDate != t.Date)
                            throw new RuleException("STOP_STATE", "Commande déjà dans une tournée, traitée, ou prévue un autre jour. / الطلبية في جولة أخرى أو عولجت أو مبرمجة ليوم آخر.", 409);
                        await tx.SaveOrderLogisticsAsync(line with { Version = line.Version + 1, TourId = t.Id }, line.Version, ct);
                    }
                    // New stops are appended after the existing ones, and the load is computed
                    // over the whole tour.
                    tour = t with { Stops = [.. t.Stops, .. added] };
                    var (weight, volume) = await LoadOfAsync(tx, tour.Stops, ct);
                    // Payload in kg and volume in dm³ are scaled by 1000 to grams and cm³; a 3500
                    // kg truck allows 3,500,000 g. If no truck matches the tour, no capacity check
                    // is made.
                    if ((await tx.LogisticsAsync(false, ct) ?? NoLogistics).Trucks.FirstOrDefault(edit.IsTourTruck) is { } truck
                        && (weight > truck.PayloadKg * 1000L || volume > truck.VolumeDm3 * 1000L))
                        throw new RuleException("TRUCK_OVERLOAD", "Chargement au-delà de la capacité du camion. / الحمولة تتجاوز سعة الشاحنة.", 409);
                    break;
                }
                case "depart":
                {
                    // The truck leaves with every stop loaded.
                    edit.EnsurePlanned();
                    // A tour with no stops cannot depart.
                    if (t.Stops.Count == 0)
                        throw new RuleException("TOUR_EMPTY", "Aucune commande dans cette tournée. / لا توجد طلبية في هذه الجولة.", 409);
                    // Every stop is locked and must be in prep state loaded before the status
                    // becomes route.
                    foreach (var id in t.Stops)
                        if ((await edit.LockOrderAsync(id)).Prep != "loaded")
                            throw new RuleException("TOUR_NOT_LOADED", "Toutes les commandes doivent être chargées avant le départ. / يجب شحن كل الطلبيات قبل الانطلاق.", 409);
                    tour = t with { Status = "route", LeftAt = now };
                    break;
                }
                case "close":
                {
                    // The tour closes once every stop is delivered or failed.
                    if (t.Status != "route")
                        throw new RuleException("TOUR_STATE", "La tournée n’est pas en route. / جولة التوزيع ليست في الطريق.", 409);
                    // Closing needs every stop out of the wait delivery state.
                    foreach (var id in t.Stops)
                        if ((await edit.LockOrderAsync(id)).Delivery == "wait")
                            throw new RuleException("STOP_STATE", "Des arrêts restent à traiter. / بقيت توقفات لم تعالج.", 409);
                    tour = t with { Status = "close", ClosedAt = now };
                    break;
                }
                default:
                    throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422);
            }
            // Every branch that gets here bumps the version once and saves against the version
            // that was read, so a concurrent change is refused by the store.
            tour = tour with { Version = t.Version + 1 };
            await tx.SaveTourAsync(tour, t.Version, ct);
            return (tour, tour.Id);
        }, ct);
}
