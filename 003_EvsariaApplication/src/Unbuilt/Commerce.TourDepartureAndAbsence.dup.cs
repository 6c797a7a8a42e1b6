/*
 * Records HR absence transitions and creates, edits or cancels GROS delivery tours. Each public
 * method checks a permission and then runs its whole body inside one ExecuteTransactionAsync
 * callback. Inside that callback the steps follow the same order: take lock keys, re-read the
 * record, compare the caller's ExpectedVersion, validate, and only then write. Tour methods also
 * push the change to the ERP departure through the transaction object; ErpTransientException
 * passes through unchanged, while any other failure becomes a 502 RuleException. The local tour is
 * saved only after the ERP call returns.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Sales cycle orchestration (reads connector + ERP with caches, plans, writes through UnitOfWork). / تنسيق دورة المبيعات (قراءات + تخزين مؤقت، خطط، كتابة عبر Domain).</summary>
public sealed partial class Commerce
{
    /// <summary>Registers an HR absence (request, approval, refusal or cancellation) as a same-transaction transition. / تسجيل غياب موارد بشرية (طلب أو موافقة أو رفض أو إلغاء) كانتقال في نفس العملية.</summary>
    public async Task<(Absence Absence, Guid Id)> SaveAbsenceAsync(SaveAbsenceRequest request, CancellationToken ct)
    {
        // The permission scope stays open for the whole method, and scope.UserId is later written
        // into the absence history.
        using var scope = accessControl.Require(SalesPermissions.HrManage);
        return await ExecuteTransactionAsync(async (tx) =>
        {
            // The HR check runs inside the transaction before any validation or read of the
            // request.
            await RequireHrAsync(tx, ct);
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant d’absence requis. / معرف الغياب مطلوب.", 422);
            var current = await tx.AbsenceAsync(request.Id, ct);
            // An existing absence keeps its own employee, so request.EmployeeId is only used when
            // the absence is new; if both are missing the call stops with 404.
            var employeeId = current?.EmployeeId ?? request.EmployeeId ?? throw new RuleException("EMPLOYEE_NOT_FOUND", "Salarié requis. / الموظف مطلوب.", 404);
            // The lock key is per employee, so it covers every absence of that employee, which the
            // overlap and balance checks below depend on.
            await tx.LockAsync("hr:employee:" + employeeId, ct);
            // The first read only supplies the employee id for the lock key; the absence is read
            // again after locking, and that second result is the one all checks use.
            current = await tx.AbsenceAsync(request.Id, ct);
            // A missing absence counts as version 0, so a new request must send ExpectedVersion 0;
            // approving an absence stored at version 1 needs ExpectedVersion 1 and stores version
            // 2.
            if ((current?.Version ?? 0) != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "L’absence a changé. Rechargez-la. / تغير الغياب. أعد تحميله.", 409);
            var employee = await tx.EmployeeAsync(employeeId, ct) ?? throw new RuleException("EMPLOYEE_NOT_FOUND", "Salarié introuvable. / الموظف غير موجود.", 404);
            var at = clock.GetUtcNow();
            // Request and Approve keep this optional reason; Refuse and Cancel replace it below
            // with a required one.
            var reason = HrRules.Optional(request.Reason, "Motif", 240);
            // The same list of the employee's absences feeds both the overlap check for requests
            // and the leave balance for approvals.
            var employeeAbsences = await tx.AbsencesAsync(employeeId, ct);
            Absence next;
            // Any action other than the four names below is rejected with 409 before anything is
            // written.
            switch (request.Action)
            {
                case "Request":
                    // The request id is chosen by the caller, so sending the same id twice is
                    // refused here instead of creating a duplicate.
                    if (current is not null) throw new RuleException("ABSENCE_EXISTS", "Cette absence existe déjà. / هذا الغياب موجود مسبقا.", 409);
                    if (employee.Status != "Active") throw new RuleException("EMPLOYEE_LEFT", "Ce salarié a quitté l’entreprise. / هذا الموظف غادر المؤسسة.", 409);
                    var kind = HrRules.AbsenceKind(request.Kind);
                    var start = HrRules.Date(request.StartDate, "Début");
                    var end = HrRules.Date(request.EndDate, "Fin");
                    var workingDays = HrRules.WorkingDays(start, end);
                    // A period whose days all fall on excluded days yields zero working days and
                    // is rejected with 422.
                    if (workingDays == 0) throw new RuleException("NO_WORKING_DAY", "Cette période ne contient aucun jour ouvré (vendredi et samedi exclus). / هذه الفترة لا تحتوي على أي يوم عمل (الجمعة والسبت مستثنيان).", 422);
                    // Only the start date is compared with the hire date; the end date is not
                    // checked against it.
                    if (start < employee.HireDate) throw new RuleException("INVALID_PERIOD", "L’absence commence avant l’embauche. / يبدأ الغياب قبل التوظيف.", 422);
                    // Annual leave is tied to one year's balance, so leave running from late
                    // December into January must be entered as two requests.
                    if (kind == "CongeAnnuel" && start.Year != end.Year) throw new RuleException("LEAVE_ACROSS_YEARS", "Un congé annuel doit rester dans une même année : saisissez deux demandes. / يجب أن تبقى العطلة السنوية في نفس السنة: أدخل طلبين.", 422);
                    // Only absences that HrRules.Counts accepts can block a new request, so
                    // existing absences it excludes never cause an overlap.
                    var overlapping = employeeAbsences.Where(a => HrRules.Counts(a) && HrRules.Overlaps(a.StartDate, a.EndDate, start, end)).ToArray();
                    if (overlapping.Length > 0) throw new RuleException("ABSENCE_OVERLAP", "Une autre absence couvre déjà une partie de cette période. / غياب آخر يغطي مسبقا جزءا من هذه الفترة.", 409);
                    // A new absence starts at version 1 with status Requested, an empty history,
                    // and the working-day count computed above.
                    next = new Absence(request.Id, 1, employeeId, kind, start, end, workingDays, "Requested", HrRules.Optional(request.Comment, "Commentaire", 240), at, []);
                    break;
                case "Approve":
                    if (current is null) throw new RuleException("NOT_FOUND", "Absence introuvable. / الغياب غير موجود.", 404);
                    if (current.Status != "Requested") throw new RuleException("ABSENCE_TRANSITION", "Seule une demande en attente peut être approuvée. / لا يمكن الموافقة إلا على طلب في الانتظار.", 409);
                    if (current.Kind == "CongeAnnuel")
                    {
                        // The balance is taken for the year of the start date, which the request
                        // step keeps equal to the year of the end date for annual leave.
                        var balance = HrRules.Balance(employee, employeeAbsences, current.StartDate.Year);
                        // For example, approving 5 working days when 3 remain for that year fails
                        // with 409 and the message shows 3.
                        if (current.WorkingDays > balance.RemainingDays) throw new RuleException("LEAVE_BALANCE", $"Solde de congés insuffisant : {balance.RemainingDays} jour(s) restant(s) pour {current.StartDate.Year}. / رصيد العطل غير كاف: {balance.RemainingDays} يوم متبق لسنة {current.StartDate.Year}.", 409);
                    }
                    // Approval changes only the version and the status; dates and working days
                    // stay as they were requested.
                    next = current with { Version = current.Version + 1, Status = "Approved" };
                    break;
                case "Refuse":
                    if (current is null) throw new RuleException("NOT_FOUND", "Absence introuvable. / الغياب غير موجود.", 404);
                    if (current.Status != "Requested") throw new RuleException("ABSENCE_TRANSITION", "Seule une demande en attente peut être refusée. / لا يمكن رفض إلا طلب في الانتظار.", 409);
                    // Refusal needs a reason: Rules.Text validates it with a 240-character limit,
                    // while requests and approvals accept an empty one.
                    reason = Rules.Text(request.Reason, "Motif du refus", 240);
                    next = current with { Version = current.Version + 1, Status = "Refused" };
                    break;
                case "Cancel":
                    if (current is null) throw new RuleException("NOT_FOUND", "Absence introuvable. / الغياب غير موجود.", 404);
                    // Cancellation is allowed from Requested and from Approved; Refused and
                    // Cancelled absences cannot be cancelled.
                    if (current.Status is not ("Requested" or "Approved")) throw new RuleException("ABSENCE_TRANSITION", "Cette absence ne peut plus être annulée. / لم يعد ممكنا إلغاء هذا الغياب.", 409);
                    reason = Rules.Text(request.Reason, "Motif d’annulation", 240);
                    next = current with { Version = current.Version + 1, Status = "Cancelled" };
                    break;
                default:
                    throw new RuleException("ABSENCE_TRANSITION", "Action inconnue. / إجراء غير معروف.", 409);
            }
            // Every successful action appends one event with the action name, the acting user, the
            // shared timestamp and the reason, so the history grows by exactly one entry per saved
            // version.
            next = next with { History = [.. next.History, new HrEvent(request.Action, scope.UserId, at, reason)] };
            await tx.SaveAbsenceAsync(next, ct);
            return (next, next.Id);
        }, ct);
    }

    /// <summary>Creates or replaces a GROS delivery tour in one transaction: journey, reserved trailer, distinct truck and driver (mutually exclusive across tours of the day).</summary>
    public async Task<(DeliveryTour Tour, Guid Id)> SaveGrosTourAsync(SaveGrosTour request, CancellationToken ct)
    {
        // Tours are guarded by the same HrManage permission as absences, then by the logistics
        // check inside the transaction.
        using var scope = accessControl.Require(SalesPermissions.HrManage);
        return await ExecuteTransactionAsync(async (tx) =>
        {
            await RequireLogisticsAsync(tx, ct);
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant de la tournée requis. / معرف الرحلة مطلوب.", 422);
            // Today is taken as the UTC calendar date of the clock, so the allowed window moves at
            // UTC midnight.
            var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
            var date = HrRules.Date(request.Date, "Date");
            // The accepted dates run from seven days before today to thirty days after; eight days
            // back is refused as past.
            if (date < today.AddDays(-7)) throw new RuleException("TOUR_DATE_PAST", "La date ne doit pas remonter à plus d’une semaine. / يجب ألا يتجاوز التاريخ أسبوعا.", 422);
            if (date > today.AddDays(30)) throw new RuleException("TOUR_DATE_FAR", "La date ne doit pas dépasser deux semaines (demain + 14 jours). / يجب ألا يتجاوز التاريخ أسبوعين.", 422);
            // The day lock is taken before the tour is read, so the version check, the peer list
            // and the conflict checks all see data read under this lock.
            await tx.LockAsync(Rules.DayKey(date), ct);
            var current = await tx.DeliveryTourAsync(request.Id, ct);
            // A tour that does not exist yet counts as version 0, so creating one requires
            // ExpectedVersion 0.
            if ((current?.Version ?? 0) != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La tournée a changé. Rechargez-la. / تغيرت الرحلة. أعد تحميلها.", 409);
            // Zone, truck and driver are each found by id in the full list the transaction
            // returns; an unknown id stops with 404.
            var zone = (await tx.DeliveryZonesAsync(ct)).FirstOrDefault(z => z.Id == request.ZoneId) ?? throw new RuleException("GROS_ZONE_REQUIRED", "Zone de livraison inconnue. / منطقة التوصيل غير معروفة.", 404);
            var truck = (await tx.TrucksAsync(ct)).FirstOrDefault(k => k.Id == request.TruckId) ?? throw new RuleException("GROS_TRUCK_REQUIRED", "Camion inconnu. / الشاحنة غير معروفة.", 404);
            var driver = (await tx.DriversAsync(ct)).FirstOrDefault(d => d.Id == request.DriverId) ?? throw new RuleException("DRIVER_REQUIRED", "Chauffeur inconnu. / السائق غير معروف.", 404);
            var planned = await tx.DeliveryToursAsync(date, ct);
            // Peers are the other tours of the day; the tour being edited is left out so it never
            // conflicts with itself.
            var peers = planned.Where(t => t.Id != request.Id && t.Date == request.Date).ToArray();
            if (peers.Length > 0) await tx.LockAsync(Rules.DayKey(date.AddDays(-1)), ct);
            var at = clock.GetUtcNow();
            DeliveryOrder[]? ordersReady = null;
            if (request.OrderIds.Count > 0)
            {
                // Order ids are resolved together, and any id that does not resolve stops the call
                // with 404 before the tour is created or changed.
                ordersReady = (await Task.WhenAll(request.OrderIds.Select(id => tx.DeliveryOrderAsync(id, ct))))
                    .Select((o, i) => o ?? throw new RuleException("GROS_ORDER_UNKNOWN", "Commande de tournée inconnue. / أمر الرحلة غير معروف.", 404)).ToArray();
            }
            if (current is null)
            {
                // With two other tours already on the day, a third is refused; an edit does not
                // run this limit because the tour is already counted.
                if (peers.Length >= 2) throw new RuleException("GROS_TOURS_DAILY_LIMIT", "Maximum deux tournées par jour (matin, soir). / حد أقصى رحلتان لكل يوم.", 409);
                var reservations = await tx.GrosReservationsAsync(ct);
                // Trailers already reserved on the chosen date are gathered into a set, and the
                // zone's trailer must not be among them.
                var busy = reservations.Where(r => r.Date == date).Select(r => r.TrailerId).ToHashSet();
                if (busy.Contains(zone.Trailer!)) throw new RuleException("GROS_TRAILER_RESERVED", "Cette remorque est déjà réservée ce jour. / هذا المطورة محجوز اليوم.", 409);
                if (peers.Any(t => t.TruckId == truck.Id)) throw new RuleException("GROS_TRUCK_ASSIGNED", "Ce camion est déjà affecté ce jour. / هذه الشاحنة مخصصة اليوم.", 409);
                if (peers.Any(t => t.DriverId == driver.Id)) throw new RuleException("GROS_DRIVER_ASSIGNED", "Ce chauffeur est déjà affecté ce jour. / هذا السائق مخصص اليوم.", 409);
                var createdAt = clock.GetUtcNow();
                TourDepartureResult created;
                try
                {
                    // The ERP command carries one line, numbered 1, holding the zone, its trailer,
                    // the truck and the driver; the note is passed both on the departure and on
                    // the line.
                    created = await tx.CreateTourAsync(new CreateTourDepartureCommand(Options.Tenant, new TourDepartureDraftDto(request.Id, date, request.ConnectorUserProFr, Rules.Optional(request.ConnectorUserAr, "Nom du connecteur", 120), request.RepresentativeOrEmployeeId, Rules.Optional(request.Note, "Note", 240), 0, 0, [new TourDepartureLineDraftDto(request.Id, zone.Id, zone.Name, zone.TitleAr, zone.Trailer, zone.TrailerName, zone.TrailerTitleAr, request.TruckId, request.DriverId, Rules.Optional(request.Note, "Note", 240), 1)]), 0), createdAt, scope.UserId, ct);
                }
                catch (ErpTransientException)
                {
                    // Transient ERP errors are rethrown with their own type so the caller can tell
                    // them apart from a permanent failure.
                    throw;
                }
                catch (Exception error)
                {
                    // Other failures become a 502 with the original message kept in details.cause,
                    // so the ERP cause stays visible without passing the raw exception on.
                    throw new RuleException("TOUR_CREATION_IMPOSSIBLE", "La tournée n’a pas pu être créée dans le système métier. / تعذر إنشاء الرحلة في النظام المهني.", 502, "tour_create_failed", "tour", request.Id.ToString("N"), details: new { line = 1, cause = error.Message });
                }
                // The tour is read back after the ERP call; if it cannot be found, the 502 carries
                // the ERP departure id and reference so the orphan departure can be traced.
                var confirmed = await tx.DeliveryTourAsync(request.Id, ct) ?? throw new RuleException("TOUR_CREATION_IMPOSSIBLE", "Tournée introuvable après création. / الرحلة غير موجودة بعد الإنشاء.", 502, "tour_create_failed", "tour", request.Id.ToString("N"), details: new { erpLocalId = created.DepartureId, reference = created.Reference });
                // The confirmed tour is stamped Planned at version 1 with the creation time and
                // user before it is saved.
                var tour = confirmed with { Status = "Planned", Version = 1, UpdatedAt = createdAt, UpdatedBy = scope.UserId };
                await tx.SaveDeliveryTourAsync(tour, ct);
                return (tour, request.Id);
            }
            // Edits are allowed only while the tour is Planned.
            if (current.Status != "Planned") throw new RuleException("GROS_TOUR_STATUS", "Seule une tournée planifiée peut être modifiée. / لا يمكن تعديل إلا رحلة مخططة.", 409);
            var currentTrailer = (await tx.DeliveryZonesAsync(ct)).FirstOrDefault(z => z.Id == current.ZoneId)?.Trailer;
            // The reservation check runs only when the new zone's trailer differs from the current
            // zone's trailer, so keeping the same trailer is never rejected because of a
            // reservation on it.
            if (zone.Trailer != currentTrailer && (await tx.GrosReservationsAsync(ct)).Any(r => r.Date == date && r.TrailerId == zone.Trailer)) throw new RuleException("GROS_TRAILER_RESERVED", "Cette remorque est déjà réservée ce jour. / هذا المطورة محجوز اليوم.", 409);
            if (peers.Any(t => t.TruckId == truck.Id)) throw new RuleException("GROS_TRUCK_ASSIGNED", "Ce camion est déjà affecté ce jour. / هذه الشاحنة مخصصة اليوم.", 409);
            if (peers.Any(t => t.DriverId == driver.Id)) throw new RuleException("GROS_DRIVER_ASSIGNED", "Ce chauffeur est déjà affecté ce jour. / هذا السائق مخصص اليوم.", 409);
            // The departure id is derived from the tenant and tour id, so the same tour always
            // yields the same id and its ERP order can be found again without storing the link.
            var departureId = UuidGenerator.V5(Options.Tenant.TenantId, "tour-departure:" + current.Id.ToString("N"));
            // When several ERP records match, the highest version is used; if none match, the tour
            // cannot be edited and the call fails with 404.
            var previousDeparture = (await tx.ErpSalesOrdersAsync(Options.Tenant.TenantId, ct))
                .Where(o => o.ErpLocalKind == TourDepartureInbox.ErpLocalKind && o.ErpLocalId == departureId).OrderByDescending(o => o.Version).FirstOrDefault()
                ?? throw new RuleException("TOUR_DEPARTURE_UNKNOWN", "Le bon d’enlèvement de cette tournée est introuvable dans le lien ERP. / قسيمة سحب هذه الرحلة غير موجودة في ربط النظام.", 404, "tour_departure_unknown", "tour", current.Id.ToString("N"));
            var verifiedDeparture = await tx.SalesOrderAsync(previousDeparture.PostfixId, ct) ?? throw new RuleException("TOUR_DEPARTURE_UNKNOWN", "Le bon d’enlèvement de cette tournée est introuvable. / قسيمة سحب هذه الرحلة غير موجودة.", 404, "tour_departure_unknown", "tour", current.Id.ToString("N"));
            // The departure is read once to confirm it exists, then locked and read again, so the
            // in-progress check uses the state seen after the lock.
            await tx.LockAsync(SearchProjector.HandoffAggregateFor(previousDeparture.PostfixId), ct);
            verifiedDeparture = await tx.SalesOrderAsync(previousDeparture.PostfixId, ct) ?? throw new RuleException("TOUR_DEPARTURE_UNKNOWN", "Le bon d’enlèvement de cette tournée est introuvable. / قسيمة سحب هذه الرحلة غير موجودة.", 404, "tour_departure_unknown", "tour", current.Id.ToString("N"));
            // A departure that is Sent or Validated, or that is Paid or Partially paid, counts as
            // in progress and blocks the edit with 409.
            if (verifiedDeparture.Status == "Sent" || verifiedDeparture.Status == "Validated" || verifiedDeparture.Payment == "Paid" || verifiedDeparture.Payment == "Partial") throw new RuleException("TOUR_IN_PROGRESS", "Cette tournée est déjà en cours : elle ne peut plus être modifiée. / هذه الرحلة قيد التنفيذ: لم يعد ممكنا تعديلها.", 409, "tour_locked", "tour", current.Id.ToString("N"));
            // The replacement departure is built from the verified departure plus the new zone,
            // truck and driver, using this call's time and user.
            var replacement = TourRules.Replace(verifiedDeparture, zone, truck, driver, at, scope.UserId);
            // The new version is computed before the ERP call because the cancellation request
            // passed with the update carries it.
            var nextTour = current with { Version = current.Version + 1, TruckId = truck.Id, DriverId = driver.Id, ZoneId = zone.Id, UpdatedAt = at, UpdatedBy = scope.UserId };
            try
            {
                // The update sends the mapped replacement, one new line numbered 1, the version of
                // the ERP record found above, and a cancellation request for the previous
                // departure that carries the new tour version.
                await tx.UpdateTourAsync(new UpdateTourDepartureCommand(Options.Tenant, MapTourDeparture(replacement), [new TourDepartureLineDraftDto(current.Id, zone.Id, zone.Name, zone.TitleAr, zone.Trailer, zone.TrailerName, zone.TrailerTitleAr, request.TruckId, request.DriverId, Rules.Optional(request.Note, "Note", 240), 1)], Rules.Optional(request.Note, "Note", 240), previousDeparture.Version, 0), new DeliveryTourCancellationRequest(nextTour.Id, nextTour.Version, "Remplacé par une nouvelle tournée.", at, scope.UserId), at, ct);
            }
            catch (ErpTransientException)
            {
                throw;
            }
            catch (Exception error)
            {
                // A failed update reuses the tour_create_failed tag but reports
                // TOUR_UPDATE_IMPOSSIBLE as its code.
                throw new RuleException("TOUR_UPDATE_IMPOSSIBLE", "La tournée n’a pas pu être modifiée dans le système métier. / تعذر تعديل الرحلة في النظام المهني.", 502, "tour_create_failed", "tour", request.Id.ToString("N"), details: new { line = 1, cause = error.Message });
            }
            // The local tour is saved only once the ERP update has returned, so a failed update
            // leaves the stored tour untouched.
            await tx.SaveDeliveryTourAsync(nextTour, ct);
            return (nextTour, nextTour.Id);
        }, ct);
    }

    /// <summary>Cancels a GROS tour that is not yet in progress.</summary>
    public async Task<(DeliveryTour Tour, Guid Id)> CancelGrosTourAsync(CancelGrosTourRequest request, CancellationToken ct)
    {
        using var scope = accessControl.Require(SalesPermissions.HrManage);
        return await ExecuteTransactionAsync(async (tx) =>
        {
            await RequireLogisticsAsync(tx, ct);
            // Unlike save, cancellation requires an existing tour and an exact version match,
            // because there is no version-0 case.
            var current = await tx.DeliveryTourAsync(request.Id, ct) ?? throw new RuleException("NOT_FOUND", "Tournée introuvable. / الرحلة غير موجودة.", 404);
            if (current.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La tournée a changé. Rechargez-la. / تغيرت الرحلة. أعد تحميلها.", 409);
            var departureId = UuidGenerator.V5(Options.Tenant.TenantId, "tour-departure:" + current.Id.ToString("N"));
            // A tour without a matching ERP departure is still cancelled, but only locally; every
            // ERP step below is skipped.
            var erpDeparture = (await tx.ErpSalesOrdersAsync(Options.Tenant.TenantId, ct))
                .Where(o => o.ErpLocalKind == TourDepartureInbox.ErpLocalKind && o.ErpLocalId == departureId).OrderByDescending(o => o.Version).FirstOrDefault();
            if (erpDeparture is not null)
            {
                var verifiedDeparture = await tx.SalesOrderAsync(erpDeparture.PostfixId, ct) ?? throw new RuleException("TOUR_DEPARTURE_UNKNOWN", "Le bon d’enlèvement de cette tournée est introuvable. / قسيمة سحب هذه الرحلة غير موجودة.", 404, "tour_departure_unknown", "tour", current.Id.ToString("N"));
                // The departure is locked and read again here as well, so the in-progress check
                // uses the state seen after the lock.
                await tx.LockAsync(SearchProjector.HandoffAggregateFor(erpDeparture.PostfixId), ct);
                verifiedDeparture = await tx.SalesOrderAsync(erpDeparture.PostfixId, ct) ?? throw new RuleException("TOUR_DEPARTURE_UNKNOWN", "Le bon d’enlèvement de cette tournée est introuvable. / قسيمة سحب هذه الرحلة غير موجودة.", 404, "tour_departure_unknown", "tour", current.Id.ToString("N"));
                if (verifiedDeparture.Status == "Sent" || verifiedDeparture.Status == "Validated" || verifiedDeparture.Payment == "Paid" || verifiedDeparture.Payment == "Partial") throw new RuleException("TOUR_IN_PROGRESS", "Cette tournée est déjà en cours : elle ne peut plus être annulée. / هذه الرحلة قيد التنفيذ: لم يعد ممكنا إلغاءها.", 409, "tour_locked", "tour", current.Id.ToString("N"));
            }
            var at = clock.GetUtcNow();
            // TourRules.Cancel builds the cancelled tour; its id and version are the ones sent to
            // the ERP.
            var next = TourRules.Cancel(current, request.Reason, at, scope.UserId);
            // The stock snapshot is taken before the ERP cancellation so the quantities released
            // by it can be measured afterwards.
            var stock = await tx.StockBalancesAsync(ct);
            if (erpDeparture is not null)
            {
                // The ERP cancellation reason goes through Rules.Text, so a tour with an ERP
                // departure needs a valid reason.
                var cancellation = new DeliveryTourCancellationRequest(next.Id, next.Version, Rules.Text(request.Reason, "Motif d’annulation"), at, scope.UserId);
                try
                {
                    await tx.CancelTourAsync(cancellation, ct);
                    var remainingStock = await tx.StockBalancesAsync(ct);
                    // Stock rows tied to this tour with a batch are matched to post-cancellation
                    // rows on product, site and batch, and the quantity is the after value minus
                    // the before value; for example, 4 before and 10 after gives a release of 6,
                    // while rows that did not grow are dropped.
                    var expectedReleased = stock
                        .Where(s => s.Tour == current.Id && s.Batch is { Length: > 0 })
                        .Join(remainingStock, r => (r.Product, r.Site, r.Batch, s: r.Site), s => (s.Product, s.Site, s.Batch, s: s.Site), (r, s) => new { r.Product, r.Site, r.Batch, Quantity = s.Quantity - r.Quantity })
                        .Where(s => s.Quantity > 0)
                        .Distinct()
                        .ToArray();
                    // Each release gets an order id derived from tenant, tour, product, site,
                    // batch and quantity, so the same release always produces the same id.
                    var observedReleased = expectedReleased.Select(_ => (OrderId: UuidGenerator.V5(Options.Tenant.TenantId, $"release:{current.Id:N}:{_.Product:N}:{_.Site}:{_.Batch}:{_.Quantity}"), _.Product, _.Site, Batch: (string?)_.Batch, _.Quantity)).ToArray();
                    // Untied positive batch rows are indexed by product, site and batch; duplicate
                    // keys would make ToDictionary throw, and the catch below turns that into
                    // TOUR_CANCEL_IMPOSSIBLE.
                    var releases = remainingStock
                        .Where(s => s.Tour is null && s.Quantity > 0 && s.Batch is { Length: > 0 })
                        .ToDictionary(_ => (_.Product, _.Site, _.Batch, s: _.Site), _ => _.Quantity) is var expected
                        && observedReleased.Length == expectedReleased.Length && observedReleased.All(_ => expected.GetValueOrDefault((_.Product, _.Site, _.Batch, s: _.Site)) == _.Quantity) ? observedReleased : [];
                    // The second collection is always empty, and nothing is synced when no release
                    // passed the checks above.
                    if (releases.Length != 0) await tx.SyncTourStockReleasesAsync(Options.Tenant.TenantId, at, releases, [], ct);
                }
                catch (ErpTransientException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    // Failures during cancellation or the stock release are wrapped into one 502,
                    // so the local tour is not saved as cancelled.
                    throw new RuleException("TOUR_CANCEL_IMPOSSIBLE", "La tournée n’a pas pu être annulée dans le système métier. / تعذر إلغاء الرحلة في النظام المهني.", 502, "tour_cancel_failed", "tour", current.Id.ToString("N"), details: new { cause = error.Message });
                }
            }
            // This save is reached after a successful ERP cancellation or when no ERP departure
            // exists.
            await tx.SaveDeliveryTourAsync(next, ct);
            return (next, next.Id);
        }, ct);
    }

    /// <summary>Maps the pure departure replacement onto the ERP creation command.</summary>
    private static TourDepartureDraftDto MapTourDeparture(TourDepartureReplacement replacement) => new(replacement.TourId, replacement.Date, replacement.ConnectorUserProFr, replacement.ConnectorUserAr, replacement.RepresentativeOrEmployeeId, replacement.Note, 0, 0, [.. replacement.Lines.Select((l, i) => new TourDepartureLineDraftDto(l.Line, l.ZoneId, l.ZoneNameFr, l.ZoneNameAr, l.ZoneProductId, l.ZoneProductName, l.ZoneProductTitleAr, l.TruckId, l.DriverId, l.ZoneNote, i + 1))]);
}
