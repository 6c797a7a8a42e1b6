/*
 * Handles customer returns against delivery notes that were never invoiced, plus user account
 * listing, creation and editing. The preview computes remaining quantities, the serial numbers
 * that can still be returned and a snapshot of active returns. The receive step, run inside a
 * caller's transaction, repeats the source checks and rejects the request if that snapshot has
 * changed. It then locks, records the return, applies serial identification and adds stock
 * movements. A serial is offered or accepted only when its current state and history prove it left
 * on this delivery and has not been sold or invoiced since.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Rejects a delivery that has been cancelled, that is the source of a correction (so a newer
    /// document supersedes it), or that has any invoice history on itself or its order.
    /// </summary>
    static async Task RequireUninvoicedReturnSourceAsync(
        IUnitOfWork tx, CustomerDelivery d, CancellationToken ct)
    {
        if (await tx.SalesCancellationAsync("Delivery", d.Id, ct) is not null)
            throw SalesCancellationRules.Cancelled(d.Number);
        if ((await tx.DocumentCorrectionsAsync(d.Id, ct)).Any(c => c.SourceId == d.Id))
            throw CorrectionPath(
                "Ce BL appartient à une correction. Ouvrez le document actif.",
                "هذا الوصل تابع لتصحيح. افتح الوثيقة السارية.");
        if (await tx.DeliveryHasInvoiceHistoryAsync(d.Id, d.OrderId, ct))
            throw UninvoicedReturnSourceChanged();
    }

    /// <summary>
    /// The identification must point at this delivery only: no sale id, and a delivery id that is
    /// non-empty and equal to the delivery's id.
    /// </summary>
    static void RequireUninvoicedIdentification(
        ReturnIdentification ids, CustomerDelivery d)
    {
        if (ids.SaleId is not null || ids.DeliveryId != d.Id ||
            ids.DeliveryId == Guid.Empty)
            throw UninvoicedReturnSourceChanged();
    }

    /// <summary>
    /// Returns true only for a serial that is still out on this delivery, with no sale, sale
    /// number, sold date or warranty. There are two accepted histories. If the last event is the
    /// original Deliver, its detail must name this delivery and the version must be unchanged since
    /// delivery. If the last event is a ReturnDeliveryReversal, the reversal and the return it
    /// undoes must both belong to this delivery.
    /// </summary>
    static async Task<bool> DeliveryReturnOutProofAsync(
        IUnitOfWork tx, SerialNumber s, CustomerDelivery d,
        DeliverySerial original, CancellationToken ct)
    {
        if (!SameDeliveryIdentity(s, original, d.Id) || s.Status != "Out" ||
            s.SaleId is not null || s.SaleNumber is not null ||
            s.SoldAt is not null || s.WarrantyUntil is not null) return false;
        var last = s.History.LastOrDefault();
        if (last?.Action == "Deliver")
            return last.Detail == d.Id.ToString("D") && s.Version == original.Version;
        if (last?.Action != "ReturnDeliveryReversal" ||
            !Guid.TryParse(last.Detail, out var reversalId)) return false;
        var reversal = (await tx.CustomerReturnReversalsAsync(d.Id, ct))
            .SingleOrDefault(r => r.Id == reversalId);
        if (reversal is null) return false;
        var ret = (await tx.CustomerReturnsAsync(d.Id, ct)).SingleOrDefault(r => r.Id == reversal.ReturnId);
        var id = ret?.Identification;
        if (id?.DeliveryId != d.Id || id.SaleId is not null) return false;
        // After a return and its reversal the serial must be exactly two versions past what the
        // return expected, and its serial values must match the return's choice. For example,
        // ExpectedVersion 3 requires Version 5. The reversal must also not be dated before the
        // return.
        var choice = id.Serials.SingleOrDefault(c => c.Id == s.Id);
        return choice is not null && choice.Serial == s.Serial &&
            choice.Serial2 == s.Serial2 &&
            s.Version == choice.ExpectedVersion + 2 && reversal.At >= ret!.At;
    }

    /// <summary>
    /// For each product option, keeps only the delivered serials of that product that pass the
    /// out-on-delivery proof. Serials that are missing or fail the proof are left out rather than
    /// raising an error.
    /// </summary>
    static async Task<IReadOnlyList<ReturnProductIdentity>> UninvoicedReturnOptionsAsync(
        IUnitOfWork tx, CustomerDelivery d,
        IReadOnlyList<CustomerReturn> active, CancellationToken ct)
    {
        var options = await ReturnIdentityOptionsAsync(tx, null, d, active, ct);
        var result = new List<ReturnProductIdentity>();
        foreach (var option in options)
        {
            var available = new List<ReturnSerialOption>();
            foreach (var original in (d.Serials ?? []).Where(s => s.ProductId == option.ProductId))
            {
                var s = await tx.ReadSerialNumberAsync(original.SerialId, ct);
                if (s is not null &&
                    await DeliveryReturnOutProofAsync(tx, s, d, original, ct))
                    available.Add(new ReturnSerialOption(
                        s.Id, s.Serial, s.Serial2, s.Version));
            }
            // The option's own serial list is replaced with this filtered list, so callers only
            // see serials that can be returned now.
            result.Add(option with { Serials = available });
        }
        return result;
    }

    /// <summary>
    /// Accepts a serial whose last two events are InvoiceDelivery followed by CancelDeliveryInvoice
    /// for the same sale, where that sale is cancelled and tied to this delivery. It then removes
    /// those two events, rolls the version back by 2, and applies the normal delivery proof to that
    /// earlier state.
    /// </summary>
    static async Task<bool> CancelledInvoiceOutProofAsync(
        IUnitOfWork tx, SerialNumber s, CustomerDelivery d, DeliverySerial original,
        CancellationToken ct)
    {
        if (s.History.Count < 2 || s.Version < 2) return false;
        var invoice = s.History[^2];
        var cancellation = s.History[^1];
        if (cancellation.Action != "CancelDeliveryInvoice" ||
            invoice.Action != "InvoiceDelivery" || invoice.Detail != cancellation.Detail ||
            !Guid.TryParse(cancellation.Detail, out var saleId)) return false;
        var sale = await tx.SaleAsync(saleId, false, ct);
        if (sale is not { Status: "Cancelled" } || sale.CustomerDeliveryId != d.Id)
            return false;
        var beforeInvoice = s with
        {
            Version = s.Version - 2,
            History = [.. s.History.Take(s.History.Count - 2)]
        };
        return await DeliveryReturnOutProofAsync(tx, beforeInvoice, d, original, ct);
    }

    /// <summary>
    /// Ordering by product id gives a stable order for the per-product reads, and they take locks
    /// when locked is true. Each product must exist, must not be archived, and must keep the unit
    /// and stock tracking recorded on the delivery line.
    /// </summary>
    static async Task ValidateUninvoicedProductsAsync(
        IUnitOfWork tx, IReadOnlyList<CustomerDeliveryLine> lines, bool locked,
        CancellationToken ct)
    {
        foreach (var line in lines.OrderBy(l => l.ProductId))
        {
            var p = await tx.ProductAsync(line.ProductId, locked, ct) ??
                throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (p.Archived) throw new RuleException("PRODUCT_ARCHIVED",
                "Réactivez l’article avant son retour. / أعد تفعيل المادة قبل إرجاعها.", 409);
            if (p.Unit != line.Unit || p.TrackStock != line.TrackStock)
                throw new RuleException("ORDER_PRODUCT_CHANGED",
                    "La nature ou l’unité a changé. / تغيرت الطبيعة أو الوحدة.", 409);
        }
    }

    static async Task RequireUninvoicedNoContainersAsync(
        IUnitOfWork tx, CustomerDelivery d, IReadOnlyList<CustomerDeliveryLine> lines,
        CancellationToken ct)
    {
        var movements = await tx.ContainerSourceAsync([d.Id], ct);
        ContainerRules.Active(movements);
        // && binds tighter than ||, so a tracked line is refused when the delivery moved
        // containers for that product, or when containers are enabled and the product has any
        // stock containers.
        foreach (var line in lines.Where(l => l.TrackStock))
            if (movements.Any(m => m.ProductId == line.ProductId) ||
                await tx.ContainersReadyAsync(ct) &&
                (await tx.StockContainersAsync(line.ProductId, ct)).Count > 0)
                throw new RuleException("CONTAINER_RETURN_REVIEW",
                    "Cet article exige de rapprocher ses contenants d’origine avant un retour. Ce parcours ne les remplit pas automatiquement. / تتطلب هذه المادة مطابقة أوعيتها الأصلية قبل الإرجاع. لا يملؤها هذا المسار آليا.", 409);
    }

    public async Task<UninvoicedReturnPreview> PreviewUninvoicedReturnAsync(
        Scope scope, UninvoicedReturnPreviewRequest request,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesWrite);
        scope.Demand(Permission.CustomersWrite);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var d = await tx.CustomerDeliveryAsync(request.DeliveryId, ct) ??
            throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND",
                "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        await RequireUninvoicedReturnSourceAsync(tx, d, ct);
        ContainerRules.Active(await tx.ContainerSourceAsync([d.Id], ct));
        var activeReturns = CustomerReturnReversalRules.Active(
            d, await tx.CustomerReturnsAsync(d.Id, ct),
            await tx.CustomerReturnReversalsAsync(d.Id, ct));
        var returned = CustomerReturnRules.Returned(d, activeReturns);
        // Only stock-tracked lines with quantity left appear. For example, 5000 milli delivered
        // and 2000 returned leaves 3000, and a fully returned line is dropped.
        var remaining = d.Lines.Where(l => l.TrackStock && l.QuantityMilli > returned[l.ProductId])
            .Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli - returned[l.ProductId]))
            .ToArray();
        var options = await UninvoicedReturnOptionsAsync(
            tx, d, activeReturns, ct);
        var complete = false;
        // Without proposed lines the preview only reports remaining quantities and options, and
        // complete stays false.
        if (request.Lines is { Count: > 0 })
        {
            // The reference and reason here are fixed preparation texts, used only to run the same
            // quantity rules that receiving uses.
            var lines = CustomerReturnRules.Receive(
                new ReceiveCustomerReturn(d.Id, "Préparation", "Préparation retour", request.Lines),
                d, activeReturns);
            await ValidateUninvoicedProductsAsync(tx, lines, false, ct);
            await RequireUninvoicedNoContainersAsync(tx, d, lines, ct);
            // Complete when none of the returned products has an identification option, or when an
            // identification was supplied. Only then is the identification validated.
            complete = !options.Any(o => lines.Any(l => l.ProductId == o.ProductId)) ||
                request.Identification is not null;
            if (complete)
                await ValidateReturnIdentificationAsync(
                    tx, null, lines, options, request.Identification, false, ct, d);
        }
        return new(d, remaining, options,
            UninvoicedReturnSnapshot(activeReturns), complete);
    }

    /// <summary>
    /// Expects to run inside the caller's transaction. Its checks repeat the preview's, but with
    /// locked reads, and nothing is written until all of them have passed.
    /// </summary>
    async Task<CustomerReturn> ReceiveUninvoicedReturnInTxAsync(
        IUnitOfWork tx, Scope scope, ReceiveCustomerReturn request,
        CustomerDelivery d, CancellationToken ct)
    {
        scope.Demand(Permission.CustomersWrite);
        RequireUninvoicedIdentification(request.Identification, d);
        if (await tx.CustomerOrderAsync(d.OrderId, true, ct) is null)
            throw new RuleException("CUSTOMER_ORDER_NOT_FOUND",
                "Commande introuvable. / الطلبية غير موجودة.", 404);
        await RequireUninvoicedReturnSourceAsync(tx, d, ct);
        ContainerRules.Active(await tx.ContainerSourceAsync([d.Id], ct));
        var activeReturns = CustomerReturnReversalRules.Active(
            d, await tx.CustomerReturnsAsync(d.Id, ct),
            await tx.CustomerReturnReversalsAsync(d.Id, ct));
        // The snapshot from the preview must match the active returns exactly, so that a return or
        // reversal made in the meantime forces the user to refresh.
        if (request.ExpectedReturnSnapshot is null ||
            !string.Equals(request.ExpectedReturnSnapshot,
                UninvoicedReturnSnapshot(activeReturns), StringComparison.Ordinal))
            throw ReturnIdentityError("RETURN_SOURCE_CHANGED",
                "Les retours de ce BL ont changé. Actualisez avant de valider.",
                "تغيرت إرجاعات الوصل. حدّث قبل التأكيد.");
        var lines = CustomerReturnRules.Receive(request, d, activeReturns);
        var at = _timeProvider.GetUtcNow();
        // The return's timestamp is taken from the clock and may not come before the delivery
        // date.
        if (at < d.DeliveredAt)
            throw new RuleException("INVALID_DATE",
                "Le retour ne peut pas précéder la livraison. / لا يمكن أن يسبق الإرجاع التسليم.", 422);
        await ValidateUninvoicedProductsAsync(tx, lines, true, ct);
        await RequireUninvoicedNoContainersAsync(tx, d, lines, ct);
        // These locks are taken before the serial options are recomputed, so the proof and the
        // later serial writes see the same serial state.
        await tx.LockAsync("serials:delivery:" + d.Id, ct);
        await tx.LockAsync("serials:imei", ct);
        var options = await UninvoicedReturnOptionsAsync(
            tx, d, activeReturns, ct);
        await ValidateReturnIdentificationAsync(
            tx, null, lines, options, request.Identification, true, ct, d);
        // The identification is frozen against the locked options before the return record is
        // built, and the return stores that frozen form.
        var ids = FreezeReturnIdentification(request.Identification, options);
        var number = await CustomerNumberAsync(tx, "RC", at, ct);
        var ret = new CustomerReturn(
            Guid.NewGuid(), d.Id, d.OrderId, d.CustomerId, d.CustomerName, number,
            Rules.Text(request.Reference, "Référence du retour", 80),
            Rules.Text(request.Reason, "Motif du retour", 240),
            at, scope.UserId, lines, ids);
        await tx.AddCustomerReturnAsync(ret, ct);
        await ApplyReturnIdentificationAsync(tx, scope, ret, ct);
        // Each return line adds its quantity back to stock as a CustomerReturn movement tied to
        // the return id, in product id order.
        foreach (var line in lines.OrderBy(l => l.ProductId))
        {
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId,
                ret.Id, "CustomerReturn", line.QuantityMilli, at), ct);
            // The fault hooks sit between writes, so a failure can be injected after each line and
            // after all stock.
            _faults.Hit("after-customer-return-line");
        }
        _faults.Hit("after-customer-return-stock");
        return ret;
    }

    /// <summary>
    /// Needs the delivery. Each chosen serial is re-read, and must still have the expected version
    /// and serial values and pass the out-on-delivery proof. Otherwise the whole apply fails with a
    /// changed-serial error.
    /// </summary>
    static async Task ApplyUninvoicedSerialsAsync(
        IUnitOfWork tx, Scope scope, ReturnIdentityWrite ret,
        CustomerDelivery? d, CancellationToken ct)
    {
        var ids = ret.Identification;
        if (d is null) throw UninvoicedReturnSourceChanged();
        RequireUninvoicedIdentification(ids, d);
        foreach (var choice in ids.Serials.OrderBy(c => c.Id))
        {
            var s = await tx.SerialNumberAsync(choice.Id, ct);
            var original = d.Serials?.SingleOrDefault(x => x.SerialId == choice.Id);
            if (s is null || original is null || s.Version != choice.ExpectedVersion ||
                choice.Serial != s.Serial || choice.Serial2 != s.Serial2 ||
                !await DeliveryReturnOutProofAsync(tx, s, d, original, ct))
                throw DeliverySerialChanged();
            // The serial goes back to InStock with its delivery fields cleared. A ReturnDelivery
            // event carrying the return id is appended, which later reversal checks depend on.
            await tx.SaveSerialNumbersAsync([
                s with
                {
                    Status = "InStock",
                    DeliveryId = null,
                    DeliveryNumber = null,
                    DeliveryVersion = null,
                    Version = NextDeliverySerialVersion(s.Version),
                    History = [.. s.History,
                        SerialRules.Event("ReturnDelivery", scope.UserId, ret.At,
                            ret.Id.ToString("D"))]
                }], ct);
        }
    }

    public async Task<UsersView> UsersAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.UsersWrite);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // When the user store is not ready, the user list is empty while roles, grantable
        // permissions and profiles are still returned.
        var ready = await tx.UsersReadyAsync(ct);
        return new(ready, ready ? await tx.AppUsersAsync(ct) : [], ["responsable", "vendeur"],
            [.. Core.PermissionRules.Grantable.Select(p => p.ToString())],
            Core.PermissionRules.Profiles.ToDictionary(k => k.Key, k =>
                k.Value.Select(p => p.ToString()).ToArray()));
    }

    /// <summary>
    /// The request passes through Redacted before being handed to ExecuteAsync, and only a hash of
    /// the password is stored.
    /// </summary>
    public Task<AppUser> CreateUserAsync(Scope scope, Guid commandId, NewAppUser request,
        CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.UsersWrite, commandId, "user.created", Redacted(request), async tx =>
        {
            await Ready(tx, ct);
            // The users lock serialises the duplicate-name check with the insert, so two
            // concurrent creations of the same name cannot both pass.
            await tx.LockAsync("users", ct);
            var user = UserRules.Create(request, _timeProvider.GetUtcNow());
            if (await tx.AppUserByNameAsync(user.Username, ct) is not null)
                throw new RuleException("DUPLICATE_USER", "Cet identifiant est déjà utilisé. / هذا المعرف مستعمل مسبقا.", 409);
            await tx.AddAppUserAsync(user, PasswordHasher.Hash(request.Password), ct);
            return (user, user.Id);
        }, ct);

    public Task<AppUser> EditUserAsync(Scope scope, Guid commandId, EditAppUser request,
        CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.UsersWrite, commandId, "user.edited", request, async tx =>
        {
            await Ready(tx, ct);
            await tx.LockAsync("users", ct);
            // Load is given the expected version, and the update is conditioned on the version
            // read here.
            var current = await Load(tx, request.Id, request.ExpectedVersion, ct);
            var role = UserRules.Role(request.Role);
            // A user cannot deactivate their own account or change their own role away from
            // Manager.
            if (current.Id == scope.UserId && (!request.Active || role != "Manager"))
                throw new RuleException("SELF_LOCKOUT", "Vous ne pouvez pas désactiver votre propre compte ni retirer votre rôle de responsable. / لا يمكنك تعطيل حسابك ولا سحب دور المسؤول منك.", 409);
            var next = current with
            {
                DisplayName = UserRules.Display(request.DisplayName),
                Role = role,
                Active = request.Active,
                Version = current.Version + 1,
                Permissions = PermissionRules.Normalize(request.Permissions ?? current.Permissions, role)
            };
            await tx.UpdateAppUserAsync(next, current.Version, ct);
            return (next, next.Id);
        }, ct);
}
