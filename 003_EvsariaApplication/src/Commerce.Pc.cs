/*
 * Records the outcome of stops on delivery tours for wholesale orders, and maintains vehicle,
 * equivalence and article records that are stored as JSON trade documents. Each public command
 * runs through ExecuteAsync with a permission, a command id and an event name. Its lambda works on
 * the unit of work tx and returns the new state together with an entity id. The stop commands
 * check the tour, lock the order, compare the caller's expected version and then save with the
 * prior version as the expected one. The PC commands lock a whole document kind before reading
 * every entry to check versions and uniqueness.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Delivers the picked quantities against the customer order, invoices that delivery, records a
    /// cheque payment if there is one, closes a partially delivered order, and then saves the
    /// logistics record with Delivery "ok".
    /// </summary>
    public Task<OrderLogistics> GrosStopDeliveredAsync(
        Scope scope,
        Guid commandId,
        GrosStopDelivered request,
        CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.DispatchOrders, commandId, "gros.stop.delivered", request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            var tour = await tx.TourAsync(request.TourId, false, ct)
                ?? throw new RuleException("NOT_FOUND", "Tournée introuvable. / جولة التوزيع غير موجودة.", 404);
            // The tour is read without a lock, and the order must be one of the stops of a tour
            // whose status is "route".
            if (tour.Status != "route" || !tour.Stops.Contains(request.OrderId))
            {
                throw new RuleException("TOUR_STATE",
                    "Cette commande n’est pas sur une tournée en route. / هذه الطلبية ليست في جولة توزيع في الطريق.", 409);
            }
            // The lock keyed by the order is taken before the locked read, so the version check
            // and the save below both happen under it.
            await tx.LockAsync($"gros-order:{request.OrderId}", ct);
            var current = await tx.OrderLogisticsAsync(request.OrderId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
            // Optimistic check: ExpectedVersion must equal the stored Version, and the save below
            // raises the version by one.
            if (current.Version != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT",
                    "La commande a changé entre-temps. Rechargez la page. / تغيرت الطلبية في الأثناء. أعد تحميل الصفحة.", 409);
            }
            // A stop can only be delivered while it is still waiting and its preparation is
            // "loaded"; the failed command checks only "wait".
            if (current.Delivery != "wait" || current.Prep != "loaded")
            {
                throw new RuleException("STOP_STATE", "Arrêt déjà traité. / التوقف معالج مسبقا.", 409);
            }
            // The method is checked even when nothing is paid, because Cash or Cheque decides how
            // the amount reaches invoicing below.
            if (request.Method is not ("Cash" or "Cheque"))
            {
                throw new RuleException("INVALID_METHOD", "Mode : espèces ou chèque. / طريقة الدفع: نقدا أو صك.", 422);
            }
            var order = await tx.CustomerOrderAsync(current.OrderId, false, ct)
                ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
            // Only picks with a positive PickedMilli become delivery lines, so picks of 1500, 0
            // and null give a single line of 1500.
            var lines = current.Picks
                .Where(p => p.PickedMilli is > 0)
                .Select(p => new DeliveryQuantity(p.ProductId, p.PickedMilli!.Value))
                .ToArray();
            if (lines.Length == 0)
            {
                throw new RuleException("PICK_EMPTY", "Rien à livrer. / لا شيء للتسليم.", 409);
            }
            // Delivers against the customer order's current version, with an empty string and two
            // nulls for the other fields.
            var delivery = await DeliverCoreAsync(tx, scope, new DeliverCustomerOrder(
                order.Id,
                order.Version,
                "",
                lines,
                null,
                null),
                ct);
            // The paid amount counts only when Pay is "cod"; for any other pay term it is forced
            // to 0, whatever the request carries.
            var paid = current.Pay == "cod" ? request.PaidMinor : 0L;
            if (paid < 0)
            {
                throw new RuleException("INVALID_MONEY", "Montant invalide. / مبلغ غير صالح.", 422);
            }
            // Cash goes in as the invoice's cash amount, while a cheque passes 0 there and is
            // recorded as a Payment below. For example, Cash 5000 gives (5000, null), Cheque 5000
            // gives (0, "Cheque") and a paid amount of 0 gives (0, "Credit").
            var invoice = await InvoiceDeliveryCoreAsync(tx, scope, new InvoiceCustomerDelivery(
                delivery.Id,
                request.Method == "Cash" ? paid : 0,
                false,
                paid > 0 ? request.Method == "Cheque" ? "Cheque" : null : "Credit"),
                ct);
            // The total is only known once the invoice exists, so the overpayment check comes
            // after invoicing and not before it.
            if (paid > invoice.Totals.TotalMinor)
            {
                throw new RuleException("OVERPAYMENT",
                    "Montant entre 0 et le total du BL. / المبلغ بين 0 ومجموع وصل التسليم.", 409);
            }
            if (request.Method == "Cheque" && paid > 0)
            {
                // The cheque is recorded as a separate payment on the new invoice, stamped with
                // the current UTC time from the time provider.
                await tx.AddPaymentAsync(new Payment(
                    Guid.NewGuid(),
                    invoice.Id,
                    paid,
                    "Cheque",
                    _timeProvider.GetUtcNow(),
                    null,
                    0,
                    null),
                    ct);
            }
            // The order is read again, with a lock, after delivery and invoicing, whose calls can
            // change its status and version. A "PartiallyDelivered" order is then closed with a
            // shortage reason, with its read version as the expected one.
            var live = await tx.CustomerOrderAsync(order.Id, true, ct);
            if (live?.Status == "PartiallyDelivered")
            {
                await tx.UpdateCustomerOrderAsync(live with
                {
                    Status = "Closed",
                    Version = live.Version + 1,
                    CloseReason = "Manquant à la préparation"
                }, live.Version, ct);
            }
            var next = current with
            {
                Version = current.Version + 1,
                Delivery = "ok",
                PaidMinor = paid,
                InvoiceId = invoice.Id,
                DeliveryId = delivery.Id
            };
            // The expected version is the one read under the lock, matching the check above.
            await tx.SaveOrderLogisticsAsync(next, current.Version, ct);
            return (next, next.OrderId);
        }, ct);

    /// <summary>
    /// Marks a waiting stop as failed with a listed reason. No delivery, invoice or payment is
    /// created, and PaidMinor is reset to 0.
    /// </summary>
    public Task<OrderLogistics> GrosStopFailedAsync(
        Scope scope,
        Guid commandId,
        GrosStopFailed request,
        CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.DispatchOrders, commandId, "gros.stop.failed", request, async tx =>
        {
            await RequireLogisticsAsync(tx, ct);
            // The reason is validated against GrosLogisticsRules.Reasons before any tour or order
            // is read.
            if (!GrosLogisticsRules.Reasons.Contains(request.Reason))
            {
                throw new RuleException("INVALID_REASON", "Choisissez le motif. / اختر السبب.", 422);
            }
            var tour = await tx.TourAsync(request.TourId, false, ct)
                ?? throw new RuleException("NOT_FOUND", "Tournée introuvable. / جولة التوزيع غير موجودة.", 404);
            if (tour.Status != "route" || !tour.Stops.Contains(request.OrderId))
            {
                throw new RuleException("TOUR_STATE",
                    "Cette commande n’est pas sur une tournée en route. / هذه الطلبية ليست في جولة توزيع في الطريق.", 409);
            }
            await tx.LockAsync($"gros-order:{request.OrderId}", ct);
            var current = await tx.OrderLogisticsAsync(request.OrderId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
            if (current.Version != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT",
                    "La commande a changé entre-temps. Rechargez la page. / تغيرت الطلبية في الأثناء. أعد تحميل الصفحة.", 409);
            }
            // Unlike the delivered command, this one does not check the preparation state, so a
            // stop that has not been loaded can still fail.
            if (current.Delivery != "wait")
            {
                throw new RuleException("STOP_STATE", "Arrêt déjà traité. / التوقف معالج مسبقا.", 409);
            }
            var next = current with
            {
                Version = current.Version + 1,
                Delivery = "fail",
                Reason = request.Reason,
                PaidMinor = 0
            };
            await tx.SaveOrderLogisticsAsync(next, current.Version, ct);
            return (next, next.OrderId);
        }, ct);

    /// <summary>
    /// Every PC command calls this first, so it stops with a 409 before touching documents when
    /// trade documents are not ready.
    /// </summary>
    private static async Task RequireTradeDocsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.TradeDocsReadyAsync(ct))
        {
            throw new RuleException("MODULE_NOT_INSTALLED",
                "Back-office métier non installé : lancer le serveur une fois avec --init-superette après sauvegarde. / إدارة النشاط غير مثبتة: شغّل الخادم مرة واحدة مع --init-superette بعد النسخ الاحتياطي.", 409);
        }
    }

    /// <summary>
    /// Reads every document of one kind and deserializes Item3 of each row with the shared
    /// Wire.Json options.
    /// </summary>
    private static async Task<List<T>> DocsAsync<T>(IUnitOfWork tx, string kind, CancellationToken ct = default)
    {
        var docs = await tx.TradeDocsAsync(kind, ct);
        return docs.Select(x => JsonSerializer.Deserialize<T>(x.Item3, Wire.Json)!).ToList();
    }

    /// <summary>
    /// Returns null when no document of that kind and id exists, and otherwise deserializes Item2.
    /// The locked flag is passed straight through to the store.
    /// </summary>
    private static async Task<T?> DocAsync<T>(IUnitOfWork tx, string kind, Guid id, bool locked = false, CancellationToken ct = default)
        where T : class
    {
        var doc = await tx.TradeDocAsync(kind, id, locked, ct);
        return doc is { } found ? JsonSerializer.Deserialize<T>(found.Item2, Wire.Json) : null;
    }

    /// <summary>
    /// version is the new version written; expected is the version the caller read, passed as the
    /// expected one.
    /// </summary>
    private static Task SaveDocAsync<T>(IUnitOfWork tx, string kind, Guid id, int version, T value, int expected, CancellationToken ct)
        => tx.SaveTradeDocAsync(kind, id, version, JsonSerializer.Serialize(value, Wire.Json), expected, ct);

    /// <summary>
    /// Locks the kind's number key before counting, then numbers as count + 1 padded to four
    /// digits: 41 existing documents with prefix "BL" give "BL-0042".
    /// </summary>
    private static async Task<string> NextNumberAsync(IUnitOfWork tx, string kind, string prefix, CancellationToken ct)
    {
        await tx.LockAsync($"number:{kind}", ct);
        var count = await tx.TradeDocCountAsync(kind, ct);
        return $"{prefix}-{count + 1:0000}";
    }

    /// <summary>
    /// Returns false without recording anything when the amount is not positive, the superette
    /// module is not ready, or the user has no open cash session. Otherwise it adds one Cash move
    /// to that session, with the reason passed through Rules.Text under the label "Motif" with 160.
    /// </summary>
    private async Task<bool> CashMoveAsync(IUnitOfWork tx, Scope scope, string kind, long amount, string reason, CancellationToken ct = default)
    {
        if (amount <= 0 || !await tx.SuperetteReadyAsync(ct))
        {
            return false;
        }
        var session = await tx.OpenCashSessionForAsync(scope.UserId, true, ct);
        if (session is null)
        {
            return false;
        }
        await tx.AddCashSessionMoveAsync(new CashSessionMove(
            Guid.NewGuid(),
            session.Id,
            kind,
            null,
            "Cash",
            amount,
            _timeProvider.GetUtcNow(),
            Rules.Text(reason, "Motif", 160),
            scope.UserId),
            ct);
        return true;
    }


    /// <summary>
    /// Creates a vehicle when Version is 0 and updates it otherwise; the stored result is
    /// PcRules.Vehicle's output and not the raw request.
    /// </summary>
    public Task<PcVehicle> SavePcVehicleAsync(Scope scope, Guid commandId, PcVehicle request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Parameters, commandId, "pc.vehicle.saved", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var value = PcRules.Vehicle(request);
            // The whole vehicle kind is locked, so the version, code and duplicate checks over all
            // vehicles and the save happen under one lock.
            await tx.LockAsync(PcVeh, ct);
            var all = await DocsAsync<PcVehicle>(tx, PcVeh, ct);
            var current = all.FirstOrDefault(x => x.Id == value.Id);
            // A new vehicle has no current entry, so its Version must be 0; an existing one must
            // match exactly, so stored 3 with request 3 saves as 4.
            if ((current?.Version ?? 0) != value.Version)
            {
                throw new RuleException("VERSION_CONFLICT",
                    "Ce véhicule a été modifié entre-temps. Rechargez la page. / عدلت هذه المركبة في الأثناء. أعد تحميل الصفحة.", 409);
            }
            // The code stays fixed because articles refer to vehicles by code, as the delete
            // command below shows.
            if (current is not null && current.Code != value.Code)
            {
                throw new RuleException("CODE_LOCKED",
                    "Le code d’un véhicule ne change pas. / رمز المركبة لا يتغير.", 422);
            }
            if (all.Any(x => x.Id != value.Id && x.Code == value.Code))
            {
                throw new RuleException("DUPLICATE_CODE",
                    "Code véhicule déjà utilisé. / رمز المركبة مستعمل مسبقا.", 409);
            }
            var next = value with { Version = value.Version + 1 };
            await SaveDocAsync(tx, PcVeh, value.Id, next.Version, next, value.Version, ct);
            return (next, next.Id);
        }, ct);

    /// <summary>
    /// Removes the vehicle's code from every article that lists it, raising each article's version,
    /// and then deletes the vehicle with the caller's expected version.
    /// </summary>
    public Task<EntityResult> DeletePcVehicleAsync(Scope scope, Guid commandId, DeletePcDoc request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Parameters, commandId, "pc.vehicle.deleted", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            // The vehicle is read with a lock so its code is known before any article is changed.
            var current = await DocAsync<PcVehicle>(tx, PcVeh, request.Id, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Véhicule introuvable. / المركبة غير موجودة.", 404);
            var articles = await DocsAsync<PcArticleExtra>(tx, PcArt, ct);
            foreach (var art in articles)
            {
                if (!art.Vehicles.Contains(current.Code))
                {
                    continue;
                }
                var next = art with
                {
                    Vehicles = art.Vehicles.Where(c => c != current.Code).ToArray(),
                    Version = art.Version + 1
                };
                await SaveDocAsync(tx, PcArt, art.Id, next.Version, next, art.Version, ct);
            }
            await tx.DeleteTradeDocAsync(PcVeh, current.Id, request.ExpectedVersion, ct);
            // The result carries version 0 because the entity no longer exists.
            return (new EntityResult(current.Id, 0), current.Id);
        }, ct);

    /// <summary>
    /// Same save pattern as vehicles, but uniqueness is on the brand and reference pair after
    /// PcRules.Norm, and a brand or reference may change.
    /// </summary>
    public Task<PcEquiv> SavePcEquivAsync(Scope scope, Guid commandId, PcEquiv request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Parameters, commandId, "pc.equiv.saved", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var value = PcRules.Equiv(request);
            await tx.LockAsync(PcEq, ct);
            var all = await DocsAsync<PcEquiv>(tx, PcEq, ct);
            var current = all.FirstOrDefault(x => x.Id == value.Id);
            if ((current?.Version ?? 0) != value.Version)
            {
                throw new RuleException("VERSION_CONFLICT",
                    "Cette équivalence a été modifiée entre-temps. Rechargez la page. / عدل هذا المرجع المكافئ في الأثناء. أعد تحميل الصفحة.", 409);
            }
            if (all.Any(x => x.Id != value.Id
                && PcRules.Norm(x.Brand) == PcRules.Norm(value.Brand)
                && PcRules.Norm(x.Ref) == PcRules.Norm(value.Ref)))
            {
                throw new RuleException("DUPLICATE_REF",
                    "Cette référence existe déjà pour cette marque. / هذا المرجع موجود مسبقا لهذه العلامة.", 409);
            }
            var next = value with { Version = value.Version + 1 };
            await SaveDocAsync(tx, PcEq, value.Id, next.Version, next, value.Version, ct);
            return (next, next.Id);
        }, ct);

    public Task<EntityResult> DeletePcEquivAsync(Scope scope, Guid commandId, DeletePcDoc request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Parameters, commandId, "pc.equiv.deleted", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            // There is no lock or existence read here; the id and expected version go straight to
            // DeleteTradeDocAsync.
            await tx.DeleteTradeDocAsync(PcEq, request.Id, request.ExpectedVersion, ct);
            return (new EntityResult(request.Id, 0), request.Id);
        }, ct);

    public Task<PcArticleExtra> SavePcArticleAsync(Scope scope, Guid commandId, SavePcArticle request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Parameters, commandId, "pc.article.saved", request,
            tx => SavePcArticleAsync(tx, scope, request, ct), ct);

    /// <summary>
    /// This read goes straight to GetAsync with only the scope, and takes no permission, command id
    /// or event name.
    /// </summary>
    public Task<PcData> PcDataAsync(Scope scope, CancellationToken ct = default) => GetAsync(scope, ct);
}
