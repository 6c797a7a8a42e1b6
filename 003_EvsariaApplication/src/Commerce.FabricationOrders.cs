using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// The POS use cases. Every mutation goes through ExecuteAsync.
/// </summary>
public sealed partial class Commerce
{
    // ── Fabrication: settings ------------------------------------------

    public Task<FabSettingsView> ChangeFabricationSettingsAsync(Scope scope,
        Guid commandId, ChangeFabSettings request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ConfigManage, commandId, "fabrication.settings", request, async tx =>
        {
            await RequireFabInstalledAsync(tx, ct);
            // Settings change one at a time, so the version check below
            // is exact.
            await tx.LockAsync("fab-settings", ct);
            var current = await FabSettingsOfAsync(tx, ct);
            // Validation takes the current settings so it can judge the change against them; the
            // version check at save time rejects a write based on stale settings.
            var next = FabricationRules.Validate(request, current, clock.GetUtcNow(), scope.UserId);
            await tx.SaveFabSettingsAsync(next, current.Version, ct);
            return (new FabSettingsView(true, await FabEnabledAsync(tx, ct), next,
                FabricationRules.Templates, null, null), scope.SiteId);
        }, ct);

    // ── Fabrication: kanban, card, receipt, stats -----------------------
    // Read-only commands of the module: the Store branch of ExecuteAsync
    // has no mutation to write, so they open their own unit through
    // BeginReadAsync. The report stays one read transaction.
    public async Task<FabBoard> FabricationAsync(Scope scope,
        string? query, string? filter, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockRead);
        await using var tx = await store.BeginReadAsync(scope, ct);
        await RequireFabricationAsync(tx, ct);
        var now = clock.GetUtcNow();
        var today = FabToday();
        var settings = await FabSettingsOfAsync(tx, ct);
        // Orders are read back sixty days; older closed orders do not reach the board.
        var all = await tx.FabOrdersAsync((query ?? "").Trim(), now.AddDays(-60), ct);
        var open = all.Where(o => o.Open).ToArray();
        // Counters and columns below always use the open orders, whatever filter picks the cards
        // shown.
        IEnumerable<FabOrder> shown = (filter ?? "all") switch
        {
            "all" => open,
            "late" => open.Where(o => FabricationRules.Late(o, today)),
            "week" => open.Where(o => o.PromisedDate <= today.AddDays(6)),
            "deposit" => open.Where(o => o.PaidMinor < FabricationRules.Required(o)),
            "ready" => open.Where(o => o.Status == "Ready"),
            "closed" => all.Where(o => !o.Open),
            _ => throw new RuleException("INVALID_FILTER",
                "Filtre inconnu : all, late, week, deposit, ready ou closed. / مرشح غير معروف.", 422),
        };
        var columns = new List<FabBoardColumn>();
        // One column per active configured step, counting orders whose current step has that key.
        foreach (var s in settings.Steps.Where(s => s.Active))
            columns.Add(new(s.Key, s.Label, s.LabelAr,
                open.Count(o => o.Status == "InProgress"
                    && o.Steps[o.Current].Key == s.Key)));
        // Custom steps of orders in progress get columns of their own after the configured ones,
        // labelled from the first order found with that key.
        foreach (var g in open.Where(o => o.Status == "InProgress")
            .Select(o => o.Steps[o.Current]).Where(s => s.Extra)
            .GroupBy(s => s.Key))
            columns.Add(new(g.Key, g.First().Label, g.First().LabelAr,
                open.Count(o => o.Status == "InProgress"
                    && o.Steps[o.Current].Key == g.Key)));
        // Ready orders are no longer at any step, so they get a closing column of their own.
        columns.Add(new("ready", "À livrer", "للتسليم",
            open.Count(o => o.Status == "Ready")));
        // Cards shown to a Seller have the phone number hidden.
        return new(shown.Select(o => FabHide(scope, o)).ToArray(), columns,
            open.Count(o => FabricationRules.Late(o, today)),
            open.Count(o => o.PromisedDate <= today.AddDays(6)),
            open.Count(o => o.PaidMinor < FabricationRules.Required(o)),
            open.Where(o => o.Status == "Ready").Select(o => FabHide(scope, o)).ToArray(),
            scope.Can(Permission.FabInvoice));
    }

    public async Task<FabOrderView> FabricationOrderAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockRead);
        await using var tx = await store.BeginReadAsync(scope, ct);
        await RequireFabricationAsync(tx, ct);
        var o = await FabLoadAsync(tx, id, false, ct);
        return await FabViewAsync(tx, scope, o, ct);
    }

    // View of an already-loaded order, on a transaction the caller
    // holds open.
    private async Task<FabOrderView> FabViewAsync(IUnitOfWork tx, Scope scope, FabOrder o, CancellationToken ct)
    {
        var required = FabricationRules.Required(o);
        long keepStamp = 0;
        // The stamp is only worked out for an open order with cash already received, and only when
        // the policy keeps it.
        if (o.Open && o.PaidMinor > 0 && o.CashPaidMinor > 0
            && (await StampPolicyAsync(tx, ct)).Switch)
        {
            // Cash-only base, capped by the money received so far — a
            // balance settled with a card never costs any stamp; the
            // rate follows the client's fiscal context.
            var approved = Math.Min(o.CashPaidMinor, o.PaidMinor);
            var fiscal = await FiscalContextAsync(tx, clock.GetUtcNow(), o.CustomerId, ct);
            keepStamp = StampDutyRules.Compute(approved, fiscal.Stamp);
        }
        // Amount due never goes negative: an overpaid order shows 0, not a credit.
        return new(FabHide(scope, o), required, Math.Max(0, required - o.PaidMinor),
            FabricationRules.Late(o, FabToday()),
            await tx.FabPaymentsAsync(o.Id, ct),
            await tx.FabStepLogsAsync(o.Id, ct),
            keepStamp,
            scope.Can(Permission.FabInvoice) ? await WorkerLabourAsync(tx, o.Id, ct) : 0,
            // Reference photos live on Trade; their absence empties this
            // one component without taking anything else down.
            await tx.TradeDocsReadyAsync(ct) ? await tx.FabPhotosAsync(o.Id, ct) : []);
    }

    // One confirmation note per payment: the cashier prints it from
    // the card. The paid total runs through this payment and the ones
    // before it; the balance is what remains of the order price.
    // Business card read, no seller hiding: this is the cashier's tool,
    // on the same footing as the Sales receipt.
    public async Task<FabReceipt> FabricationReceiptAsync(Scope scope,
        Guid orderId, Guid paymentId, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockRead);
        await using var tx = await store.BeginReadAsync(scope, ct);
        await RequireFabricationAsync(tx, ct);
        var o = await FabLoadAsync(tx, orderId, false, ct);
        var payments = await tx.FabPaymentsAsync(o.Id, ct);
        // Payments keep their stored order, and the receipt's running total depends on it: a
        // payment's position decides which earlier ones count.
        var index = payments.ToList().FindIndex(p => p.Id == paymentId);
        if (index < 0)
            throw new RuleException("FAB_PAYMENT_NOT_FOUND", "Reçu introuvable. / الوصل غير موجود.", 404);
        var payment = payments[index];
        // Running paid total through this payment. With payments of 300 and 200 on a 1000 price,
        // the second receipt shows paid 500 and balance 500.
        var balance = payments.Take(index + 1).Sum(x => x.AmountMinor);
        return new(payment.Number, payment.At, o.Number,
            WalkInRules.DocumentName(o.CustomerName, o.Phone), o.Product,
            payment.Card ? "Card" : payment.Method, payment.Kind,
            payment.AmountMinor, o.PriceMinor, balance, o.PriceMinor - balance,
            payment.ByName, payment.Reference, payment.Note);
    }

    public async Task<FabStats> FabricationStatsAsync(Scope scope,
        DateOnly? from, DateOnly? to, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockRead);
        await using var tx = await store.BeginReadAsync(scope, ct);
        await RequireFabricationAsync(tx, ct);
        var t = to ?? FabToday();
        var f = from ?? t.AddDays(-30);
        // A reversed range or one spanning more than 366 days is refused; with no dates, the last
        // 31 days through today are used.
        if (f > t || t.DayNumber - f.DayNumber > 366)
            throw new RuleException("INVALID_PERIOD",
                "Choisissez une période d’un an au plus. / اختر فترة لا تتجاوز سنة واحدة.", 422);
        var start = DayStart(f);
        // The end bound is the start of the day after the last date, so the whole last day is
        // included.
        var end = DayStart(t.AddDays(1));
        // Orders are read from the period start; the step logs and payments come from the same
        // start and end.
        var orders = await tx.FabOrdersAsync("", start, ct);
        // The labour book is read only where the workers module is
        // installed; otherwise the stats go without it.
        IReadOnlyDictionary<Guid, long>? labour = await tx.WorkersReadyAsync(ct)
            ? await tx.FabWorkerLabourAsync(orders.Where(o => o.Status == "Delivered")
                .Select(o => o.Id).ToArray(), ct)
            : null;
        return FabricationRules.Stats(f, t, orders,
            await tx.FabStepLogsBetweenAsync(start, end, ct),
            await tx.FabPaymentsBetweenAsync(start, end, ct),
            scope.Can(Permission.FabInvoice), labour);
    }

    // Creates the custom order: the client (a named one, or the walk-in client under the name
    // given), the workshop's active steps and deposit rule, the sizes and the price. Deposits are
    // then taken by FabDepositAsync.
    public Task<FabOrder> CreateFabOrderAsync(Scope scope,
        Guid commandId, CreateFabOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.OrderCreate, commandId, "fabrication.created", request, async tx =>
        {
            await RequireFabricationAsync(tx, ct);
            var now = clock.GetUtcNow();
            var settings = await FabSettingsOfAsync(tx, ct);
            Customer customer;
            if (request.CustomerId is { } customerId)
            {
                // The customer row is locked so it stays fixed while the order takes its name.
                await tx.LockAsync("customer-details:" + customerId, ct);
                customer = await tx.CustomerAsync(customerId, ct)
                    ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            }
            else customer = await FabWalkInAsync(tx, ct);
            var walkIn = WalkInRules.Is(customer);
            var name = walkIn ? Rules.Text(request.WalkInName, "Nom du client", 160) : customer.Name;
            var quote = request.QuoteId is { } quoteId ? await tx.QuoteAsync(quoteId, false, ct)
                ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404) : null;
            var o = FabricationRules.Create(request, await FabNumberAsync(tx, now, ct), settings, customer.Id, name, walkIn,
                quote?.Number, now, scope.UserId, await WhoAsync(tx, scope, ct));
            await tx.AddFabOrderAsync(o, ct);
            return (o, o.Id);
        }, ct);

    // Edits only the free text: the terms of a contract already made
    // (identity, measures, price) cannot be altered afterwards.
    public Task<FabOrder> EditFabOrderAsync(Scope scope,
        Guid commandId, EditFabOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.OrderCreate, commandId, "fabrication.edited", request, async tx =>
        {
            await RequireFabricationAsync(tx, ct);
            var o = await FabLoadAsync(tx, request.Id, true, ct);
            // The edit is saved against the version loaded, so a concurrent change fails it.
            var edited = FabricationRules.Edit(o, request);
            await tx.UpdateFabOrderAsync(edited, o.Version, ct);
            return (edited, o.Id);
        }, ct);

    // One kanban gesture. next: the deposit gate holds it until the
    // required amount is paid, unless an admin approves or a manager's
    // cash-desk code is given. back: a regression.
    public Task<FabOrder> FabStepAsync(Scope scope,
        Guid commandId, FabStepAction request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.OrderCreate, commandId, "fabrication.step." + request?.Action, request, async tx =>
        {
            await RequireFabricationAsync(tx, ct);
            var o = await FabLoadAsync(tx, request.Id, true, ct);
            var now = clock.GetUtcNow();
            var who = await WhoAsync(tx, scope, ct);
            switch (request.Action)
            {
                case "next":
                    {
                        Guid? deposit = null;
                        // The gate only applies when the step being entered carries it and the
                        // paid amount is below the required one; otherwise deposit stays null and
                        // no override is audited.
                        if (FabricationRules.DepositGate(o, o.Current + 1) && o.PaidMinor < FabricationRules.Required(o))
                        {
                            if (request.Approve)
                            {
                                // Approve is honoured for the admin role only; every other role
                                // must go the PIN route.
                                if (scope.Role != Role.Admin)
                                    throw new RuleException("FORBIDDEN",
                                        "Accord réservé au responsable : demandez-lui son code de caisse. / الموافقة من صلاحية المسؤول: اطلب منه رمز صندوقه.", 403);
                                deposit = scope.UserId;
                            }
                            else if (!string.IsNullOrEmpty(request.ApprovalPin))
                            {
                                if (!await tx.StockOverrideReadyAsync(ct))
                                    throw new RuleException("MODULE_NOT_INSTALLED",
                                        "Codes de caisse non installés sur cette base. / رموز الصندوق غير مثبتة في هذه القاعدة.", 409);
                                // The verified manager's id becomes the approver recorded on the
                                // step and in the audit.
                                deposit = await VerifyPinAsync(tx, scope, request.ApprovalPin,
                                    (t, u, c) => IsManagerAsync(t, u, c),
                                    "APPROVAL_PIN_INVALID", ct);
                            }
                        }
                        var worker = request.WorkerId is { } wid
                            ? await WorkerForStepAsync(tx, wid, ct)
                            : null;
                        var plan = FabricationRules.Next(o, request.ExpectedVersion,
                            worker?.Name ?? request.Worker, request.Note,
                            deposit, now, scope.UserId, who);
                        // Audited before the order is written, inside the same unit, so the
                        // override and the move succeed or fail together.
                        if (deposit != null)
                            // The trail of a just approved step: auditable
                            // apart.
                            await tx.AuditAsync("fabrication.deposit-override", deposit.Value, ct);
                        // Runs after Next so the worker bookkeeping sees the planned order, and
                        // its returned plan replaces the one written below.
                        plan = await ResolveLegacyFabStepAsync(plan, now, worker, request.Worker, tx, scope.UserId, who, ct);
                        // Written against the version loaded above; a concurrent move makes this
                        // save fail instead of overwriting it.
                        await tx.UpdateFabOrderAsync(plan.Order, o.Version, ct);
                        await tx.AddFabStepLogAsync(plan.Log, ct);
                        return (FabHide(scope, plan.Order), o.Id);
                    }
                case "back":
                    {
                        var plan = FabricationRules.Back(o, request.ExpectedVersion, request.Note, now, scope.UserId, who);
                        await WorkerStepBackAsync(tx, plan.Order, plan.Log, now, who, ct);
                        await tx.UpdateFabOrderAsync(plan.Order, o.Version, ct);
                        await tx.AddFabStepLogAsync(plan.Log, ct);
                        return (FabHide(scope, plan.Order), o.Id);
                    }
                default:
                    throw new RuleException("FAB_STEP", "Action inconnue : next ou back. / إجراء غير معروف.", 422);
            }
        }, ct);

    // The client comes back with an idea: a custom step inserted after
    // the one in progress, or anywhere later — never in the past.
    public Task<FabOrder> AddFabStepAsync(Scope scope,
        Guid commandId, AddFabStep request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.OrderCreate, commandId, "fabrication.step.added", request, async tx =>
        {
            await RequireFabricationAsync(tx, ct);
            var o = await FabLoadAsync(tx, request.Id, true, ct);
            // AddStep checks where the step may go; the write below carries the loaded version for
            // concurrency.
            var (updated, log) = FabricationRules.AddStep(o, request, clock.GetUtcNow(),
                scope.UserId, await WhoAsync(tx, scope, ct));
            await tx.UpdateFabOrderAsync(updated, o.Version, ct);
            await tx.AddFabStepLogAsync(log, ct);
            return (FabHide(scope, updated), o.Id);
        }, ct);
}
