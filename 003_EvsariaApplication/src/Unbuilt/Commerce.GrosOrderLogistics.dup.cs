// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.GrosOrderLogistics.cs (tour save on another model; built copy: SaveTourAsync in Commerce.GrosTourSave.cs, called by the wrapper left in place):287
    public Task<DeliveryTour> SaveGrosTourAsync(
        Scope scope, Guid commandId, SaveGrosTour request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.tour.saved", request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            var logic = await tx.LogisticsAsync(ct: ct) ?? NoLogistics;
            var today = Today();
            // What the vehicle can carry is computed here, from the stops' own volume and weight.
            var (weight, volume) = await LoadOfAsync(tx, request.Draft.Stops, ct);
            var tour = GrosLogisticsRules.ToTour(request.Draft, today, logic, weight, volume);
            // An empty id marks a new tour. Only creation is capped.
            if (tour.Id == Guid.Empty)
            {
                var open = Filters.TourDate(today);
                // Creation is refused once more than 14 non-closed tours match today's filter,
                // that is from the 15th on. Edits of an existing tour skip this check.
                if ((await tx.ToursAsync(open, ct)).Count(t => t.Status != "close") > 14)
                    throw new RuleException("BO_TOUR_CREATION_DISABLED", "Encore 14 tournées sont actives aujourd'hui. Clôturez des tournées de plus de 24 heures ou modifiez les permissions réservées ; la création s'ouvre automatiquement sous 14 actives.");
            }
            var prepDependent = tour.Stops.Where(s => !s.Deleted);
            var stops = prepDependent.Select(s => s.OrderId).ToArray();
            // A tour with no live stops skips the order check. Deleted stops are never checked.
            if (stops.Length > 0)
                await tx.RequireOrderLogisticsAsync(stops, ct);
            await tx.SaveToursAsync([tour], [request.Expected], ct);
            return (tour, tour.Id);
        }, ct);

    // from Commerce.GrosOrderLogistics.cs (prep on another model; built copy: DoLogisticsResolveAsync in Commerce.GrosOrderPreparation.cs, called by the wrapper left in place):195
    public Task<OrderLogistics> GrosPrepAsync(
        Scope scope, Guid commandId, GrosPrepAction request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.prep." + request.Action, request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            // This is the same lock key that assignment takes, so preparation changes and
            // assignment on one order run one after the other.
            await tx.LockAsync("gros-order:" + request.OrderId, ct);
            var line = await tx.OrderLogisticsAsync(request.OrderId, true, ct) ?? throw new RuleException(
                "NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
            if (line.Delivery != "wait" || line.Prep is "todo" or "prep")
                throw new RuleException(
                    "PREP_STATE",
                    request.Action == "accept"
                        ? "Cette commande n’attend pas de préparation. / هذه الطلبية لا تنتظر تحضيرا."
                        : "Cette commande a changé de préparation. / تغيرت تحضيرات هذه الطلبية.",
                    409);
            var next = request.Action == "accept"
                ? GrosLogisticsRules.Accept(line, await PickerAsync(tx, request.PickerId, ct), request.Today, tx.Actor.Id, request.At)
                : GrosLogisticsRules.Refuse(line, await PickerAsync(tx, request.PickerId, ct), request.Today, tx.Actor.Id, request.At);
            await tx.SaveOrderLogisticsAsync(next, line.Version, ct);
            return (next, request.OrderId);
        }, ct);

    // from Commerce.GrosOrderLogistics.cs (order save on another model; built copy: SaveGrosOrderInTxAsync in Commerce.GrosOrderSave.cs, called by the wrapper left in place):130
    // ----------------------------------------------------------------------
    // Wholesale orders, preparation, tours.
    // ----------------------------------------------------------------------
    public Task<GrosOrderRow> SaveGrosOrderAsync(
        Scope scope, Guid commandId, SaveGrosOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.order.saved", request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            // Every product a commerce line was built over must still be wholesale. A revision
            // needs the order's cost to equal the lines kept; a brand-new order starts at zero.
            var costKeeping = request.ExpectedVersion > 0;
            var priced = await tx.CustomerOrderAsync(request.Id, false, ct);
            if (costKeeping) AssertUnchangedCost(priced, request.Commerce);
            // A new order keeps no earlier lines, even if an order with this id already exists.
            var kept = costKeeping ? priced?.Lines ?? [] : Array.Empty<SaleLine>();
            await ValidateSaleLinesAsync(tx, request.Commerce, request.ExpectedVersion, kept, ct);

            var info = await tx.WholesaleInfoAsync(tx.Actor.Id, ct);
            var profile = await tx.CommerceProfileAsync(ct) ?? new CommerceProfile(CommerceRules.DefaultWarehouseId);
            var sale = CommerceRules.CreateSale(request.Id, request.ExpectedVersion, request.Commerce,
                request.Reference, request.Date, request.ExpectedVersion == 0, tx.Actor, info,
                profile, cok.GetUtcNow());
            if (CommerceRules.IsPaid(request.Commerce.Mode))
            {
                // Paid modes fail without a payment. Other modes ignore Pay.
                var pay = request.Pay ?? throw new RuleException("BO_PAY_REQUIRED", "Versement manquant.");
                sale = CommerceRules.ApplyPayment(sale, pay.Amount, pay.Date, pay.Treasury, pay.Reference);
            }
            // The customer is ensured before the order is saved, so the order never points to an
            // absent customer.
            await EnsureCustomerExistsAsync(tx, sale.CustomerId, ct);
            await tx.SaveOrderAsync(sale, request.ExpectedVersion, ct);

            var todayAfter = Today();
            var line = await tx.OrderLogisticsAsync(sale.Id, true, ct);
            // If the checker was with it, its work goes back in the same move. The whole order is
            // covered, the products included: the ones already done and the ones changed after.
            await tx.SaveOrderLogisticsAsync(line is null
                ? new OrderLogistics(sale.Id, null, Enumerable.Range(0, request.Snapshot.Length).Select(i => GrosPrepIndex(i, sale.Lines.Count)).Distinct().OrderBy(i => i).ToArray(), null, "todo", LocalRules.LocalDate(cok.GetUtcNow()), todayAfter, null, null, [], null, null, 0)
                : GrosLogisticsRules.ApplyStability(line, request.Snapshot, sale.Lines.Count, GrosOperators(sale)).Line, 0, ct);
            return (new GrosOrderRow(sale, null, info?.City), sale.Id);
        }, ct);

    // from Commerce.GrosOrderLogistics:CancelGrosOrderAsync (another order model: IsProForma, MovementType, tx.Actor; built copy: Commerce.GrosOrderCancel.cs CancelAsync, first-commit, on Core's CustomerOrder):134
    public Task<GrosOrderRow> CancelGrosOrderAsync(
        Scope scope, Guid commandId, GrosPrepAction request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.order.cancelled", request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            var o = CommerceRules.Require(await tx.CustomerOrderAsync(request.OrderId, true, ct));
            // Only active, non-pro-forma sales with credit kind "out" count as wholesale orders
            // that can be cancelled.
            if (o.IsProForma || !o.IsActive || o.MovementType != MovementType.Sale || o.CreditKind != "out")
                throw new RuleException(
                    "BO_ORDER_NOT_WHOLESALE",
                    "Cette commande n'est pas une commande gros en cours. / هذه الطلبية ليست طلبية جملة جارية.",
                    409);
            await tx.CancelOrderAsync(request.OrderId, tx.Actor, ct);
            // The returned row is patched in memory and carries no logistics or city.
            return (new GrosOrderRow(o with { Status = "cancelled", CancelledBy = tx.Actor.Id }, null, null), request.OrderId);
        }, ct);

    // from Commerce.GrosOrderLogistics:GrosTourActionAsync (another tour model: Expected/At/Trays/Doubts; rewritten on Core's GrosTourAction with Commerce.DeliveryTourEdit's TourEdit):249
    public Task<DeliveryTour> GrosTourActionAsync(
        Scope scope, Guid commandId, GrosTourAction request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CommerceWrite, commandId, "gros.tour." + request.Action, request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            var current = await tx.ToursAsync(ct: ct);
            var tours = current.Where(t => t.Id == request.TourId).ToArray();
            // Exactly one tour must match the id. Zero or several is a 404.
            if (tours.Length != 1) throw new RuleException("NOT_FOUND", "Tournée introuvable. / الجولة غير موجودة.", 404);
            var today = Today();
            var logic = await tx.LogisticsAsync(ct: ct) ?? NoLogistics;
            var tour = request.Action switch
            {
                "load" => GrosLogisticsRules.LoadTour(tours[0], request.Expected, today, logic, tx.Actor.Id, request.At),
                "depart" => GrosLogisticsRules.Depart(tours[0], today, logic, tx.Actor.Id, request.At),
                "unload" => GrosLogisticsRules.Unload(tours[0], request.Stops!, request.Expected, today, logic, tx.Actor.Id, request.At),
                _ => GrosLogisticsRules.Return(tours[0], request.Trays!.Value, request.Expected, today, logic, tx.Actor.Id, request.At)
            };
            // Leaving or returning with doubts needs the approval of the patron.
            if (request.Doubts)
                foreach (var q in GrosLogisticsRules.TourQuestions(tours[0], tour, logic, false))
                    await tx.AddQuestionAsync(q, ct);
            await tx.SaveToursAsync([tour], [request.Expected], ct);
            return (tour, tour.Id);
        }, ct);
}
