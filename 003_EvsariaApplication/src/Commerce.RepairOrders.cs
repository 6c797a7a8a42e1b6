/*
 * Runs the repair (SAV) workflow: searching, reading, receiving, moving through steps, diagnosing
 * and delivering repair orders, along with customer schedule revisions and the restaurant overview
 * page. Read methods demand the permission themselves and open a read unit of work. Write methods
 * go through ExecuteAsync with a command id and an event name, and their callback returns the
 * result and its entity id. Every repair method first passes the repairs-ready flag to
 * RequireRepairs. Changes to an existing order read it with the lock flag and save it with the
 * loaded Version as the expected version. Delivery either issues warranty stock directly or posts
 * a sale that keeps the prices pinned on the order.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // ---------- SAV (repairs) ----------

    public async Task<RepairBoard> RepairsAsync(Scope scope, string? query,
        CancellationToken ct = default)
    {
        // Listing repairs needs the sale-creation permission, the same as every repair operation
        // here.
        scope.Demand(Permission.SaleCreate);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        RequireRepairs(await tx.RepairsReadyAsync(ct));
        DateTimeOffset nowR = _timeProvider.GetUtcNow();
        // The first search uses the trimmed query, or an empty string when it is null, with a
        // cutoff of 60 days before now.
        IReadOnlyList<RepairOrder> items = await tx.RepairsAsync((query ?? "").Trim(), nowR.AddDays(-60), ct);
        // An IMEI matches its item even when the dossier never recorded a typed serial.
        string q = new(((query ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-')).ToArray());
        // The query is reduced to non-space, non-dash characters, so "12-34 56" becomes "123456".
        // The extra serial search runs only when that value passes ImeiOk and the serials store is
        // ready.
        if (SerialRules.ImeiOk(q) && await tx.SerialsReadyAsync(ct))
        {
            // A serial record can hold two serials, and both are collected. OfType drops nulls,
            // and the typed value is excluded because the first search already covered it, so only
            // sibling serials start extra searches.
            var from = (await tx.SerialSearchAsync(q, ct)).SelectMany(s => new[] { s.Serial, s.Serial2 })
                .OfType<string>().Where(x => x != q).Distinct().ToArray();
            if (from.Length > 0)
            {
                var more = new List<RepairOrder>(items);
                // Each sibling serial runs its own repair search with the same 60-day cutoff.
                foreach (string m in from) more.AddRange(await tx.RepairsAsync(m, nowR.AddDays(-60), ct));
                // An order found both by the query and by a serial would appear twice, so
                // DistinctBy keeps its first copy. The list is then reordered newest-received
                // first, with Id breaking ties so the order is stable.
                items = more.DistinctBy(x => x.Id).OrderByDescending(x => x.ReceivedAt)
                    .ThenBy(x => x.Id).ToArray();
            }
        }
        // Every status in RepairRules.Statuses gets an entry, even with a count of zero. Statuses
        // not in that table are not counted.
        Dictionary<string, int> byStatus = RepairRules.Statuses.ToDictionary(s => s.Key,
            s => items.Count(i => i.Status == s.Key));
        DateOnly todayR = PromotionRules.Today(nowR);
        // Overdue means open, not yet Ready, and promised strictly before today's date. A promise
        // due today is not overdue, and an order without a promised date never counts.
        int overdue = items.Count(i => RepairRules.Open(i.Status) && i.Status != "Ready"
            && i.PromisedDate is { } pm && pm < todayR);
        return new RepairBoard(items, byStatus, overdue);
    }

    public async Task<RepairOrder> RepairAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleCreate);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        RequireRepairs(await tx.RepairsReadyAsync(ct));
        // The order is read without the lock flag; a missing id gives 404.
        return await tx.RepairAsync(id, false, ct)
            ?? throw new RuleException("REPAIR_NOT_FOUND", "Dossier introuvable. / الملف غير موجود.", 404);
    }

    public Task<RepairOrder> ReceiveRepairAsync(Scope scope, Guid commandId, ReceiveRepair request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SaleCreate, commandId, "repair.received", request, async tx =>
        {
            // The readiness check runs before the null check on the request, inside the command
            // transaction.
            RequireRepairs(await tx.RepairsReadyAsync(ct));
            if (request is null)
                throw new RuleException("INVALID_REQUEST", "Dossier requis. / الملف مطلوب.", 422);
            string name;
            // A customer id takes precedence: the stored customer's name is used. Only when no id
            // is given does the typed name go through Rules.Text with a 160-character limit.
            if (request.CustomerId is { } cid)
            {
                Customer c = await tx.CustomerAsync(cid, ct)
                    ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
                name = c.Name;
            }
            else name = Rules.Text(request.CustomerName, "Nom du client", 160);
            RepairOrder? previous = null;
            // A warranty link must point to an existing order. That order is handed to
            // RepairRules.Receive as the previous dossier.
            if (request.WarrantyOf is { } of)
                previous = await tx.RepairAsync(of, false, ct)
                    ?? throw new RuleException("REPAIR_NOT_FOUND",
                        "Dossier d’origine introuvable. / الملف الأصلي غير موجود.", 404);
            DateTimeOffset at = _timeProvider.GetUtcNow();
            // The numbering year comes from PromotionRules.Today of the same instant, not from the
            // UTC year.
            DateOnly local = PromotionRules.Today(at);
            // The generator counts the year's repairs plus one, padded to six digits: with 41
            // orders already, it yields "SAV-<year>-000042".
            string number = await NumberAsync(tx, "SAV", at, async () =>
                $"SAV-{local.Year}-{await tx.RepairCountAsync(local.Year, ct) + 1:000000}", ct);
            var order = RepairRules.Receive(request, number, at, scope.UserId,
                await WhoAsync(tx, scope, ct), name, previous);
            await tx.AddRepairAsync(order, ct);
            // ExecuteAsync receives the new order together with the id it is recorded under.
            return (order, order.Id);
        }, ct);


    public Task<RepairOrder> RepairStepAsync(Scope scope, Guid commandId, RepairStep request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SaleCreate, commandId, "repair.step", request, async tx =>
        {
            RequireRepairs(await tx.RepairsReadyAsync(ct));
            // The lock flag is set on this read because the order is rewritten below.
            RepairOrder cur = await tx.RepairAsync(request.Id, true, ct)
                ?? throw new RuleException("REPAIR_NOT_FOUND", "Dossier introuvable. / الملف غير موجود.", 404);
            // RepairRules.Step decides which transitions are allowed and stamps the time and the
            // acting user.
            RepairOrder next = RepairRules.Step(cur, request, _timeProvider.GetUtcNow(), scope.UserId,
                await WhoAsync(tx, scope, ct));
            // The version read above is passed as the expected version, tying the update to the
            // state the step was computed from.
            await tx.UpdateRepairAsync(next, cur.Version, ct);
            return (next, next.Id);
        }, ct);

    public Task<RepairOrder> DeliverRepairAsync(Scope scope, Guid commandId, DeliverRepair request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SaleCreate, commandId, "repair.delivered", request, async tx =>
        {
            RequireRepairs(await tx.RepairsReadyAsync(ct));
            RepairOrder cur = await tx.RepairAsync(request.Id, true, ct)
                ?? throw new RuleException("REPAIR_NOT_FOUND", "Dossier introuvable. / الملف غير موجود.", 404);
            // Delivery is accepted only from Ready or Refused, and only at the version the caller
            // expects.
            RepairRules.Require(cur, request.ExpectedVersion, "Ready", "Refused");
            DateTimeOffset at = _timeProvider.GetUtcNow();
            Sale? invoice = null;
            // A Refused order, or a Ready order with no lines, produces no stock movement and no
            // invoice, so invoice stays null.
            if (cur.Status == "Ready" && cur.Lines.Count > 0)
            {
                // Under warranty no sale is made, and only the stock-tracked lines leave stock.
                if (cur.UnderWarranty)
                {
                    // Shortages for all tracked lines are approved in one call before any stock
                    // movement is written.
                    await ApproveShortagesAsync(tx, scope,
                        cur.Lines.Where(l => l.TrackStock).Select(l => (l.ProductId, l.QuantityMilli)).ToArray(),
                        "Repair", cur.Id, cur.Number, at, scope.StockApproval, scope.StockConfirm, ct, driver: false);
                    // Each tracked line becomes one Issue movement with a negative quantity,
                    // written in product-id order.
                    foreach (RepairLine l in cur.Lines.Where(l => l.TrackStock).OrderBy(l => l.ProductId))
                        await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), l.ProductId, cur.Id,
                            "Issue", -l.QuantityMilli, at), ct);
                }
                else
                {
                    // Outside warranty, the basket is rebuilt from the order lines, using each
                    // product's current version. A product that no longer exists stops the
                    // delivery with 404.
                    List<BasketLine> basket = new();
                    foreach (RepairLine l in cur.Lines)
                        basket.Add(new BasketLine(l.ProductId, l.QuantityMilli,
                            (await tx.ProductAsync(l.ProductId, false, ct)
                                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404)).Version));
                    PosPricing pricing = await EffectivePricingAsync(tx, ct);
                    // The draft carries the order's customer, no discounts and the current pricing
                    // version. It is saved so that PostDraftAsync can post it.
                    Draft draft = Rules.Draft(new SaveDraft(Guid.NewGuid(), 0, cur.CustomerName,
                        basket, cur.CustomerId, 0, 0, null, pricing.Version), null);
                    await tx.SaveDraftAsync(draft, ct);
                    // The unit price and tax rate recorded at diagnosis are kept per product,
                    // taking the first line when a product repeats. PostDraftAsync receives them
                    // with the order's pricing mode, so the invoice is not repriced.
                    Dictionary<Guid, (long Unit, int Tax)> caught = cur.Lines
                        .GroupBy(l => l.ProductId)
                        .ToDictionary(g => g.Key, g => (g.First().PriceMinor, g.First().TaxBps));
                    // The amount received and the payment method come from the delivery request.
                    invoice = await PostDraftAsync(tx, scope, new Checkout(draft.Id, draft.Version, request.ReceivedMinor,
                        request.PaymentMethod), caught, ct, cur.PricingMode);
                }
            }
            // Delivered receives the posted sale, or null for warranty and refused orders.
            RepairOrder next = RepairRules.Delivered(cur, request, invoice, at, scope.UserId,
                await WhoAsync(tx, scope, ct));
            await tx.UpdateRepairAsync(next, cur.Version, ct);
            return (next, next.Id);
        }, ct);

    public async Task<CustomerScheduleRevision> RescheduleCustomerAsync(Scope scope, Guid commandId,
        RescheduleCustomer request, CancellationToken ct = default)
    {
        CustomerScheduleRevision result = await ExecuteAsync(scope, Permission.SaleSchedule, commandId,
            "customer.schedule.revised", request, async tx =>
        {
            // The sale-level lock is taken before the sale is read with its lock flag.
            await tx.LockAsync("sale:" + request.SaleId, ct);
            Sale sale = await tx.SaleAsync(request.SaleId, locked: true, ct: ct)
                ?? throw new RuleException("NOT_FOUND",
                    "Facture introuvable. / الفاتورة غير موجودة.", 404);
            IReadOnlyList<CustomerScheduleRevision> history = await tx.CustomerScheduleHistoryAsync(sale.Id, ct);
            // The most recent revision in the history is the base. A sale with no history has no
            // schedule to revise.
            CustomerScheduleRevision previous = history.LastOrDefault()
                ?? throw new RuleException("SCHEDULE_NOT_FOUND",
                    "Aucun échéancier à réviser. / لا يوجد جدول استحقاقات للمراجعة.", 404);
            // Paid is the sum of every payment recorded on the sale.
            long paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
            // Active credits stay active and shift together with the receivable.
            IReadOnlyList<CustomerCredit> reserved = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
            // The total of active credits is passed as credited, so the new schedule accounts for
            // money already reserved.
            CustomerScheduleRevision revision = RescheduleRules.Revise(sale, paid, previous, request,
                scope.UserId, _timeProvider.GetUtcNow(),
                credited: reserved.Sum(c => c.TotalMinor));
            // The request's ExpectedVersion ties the revision to the schedule the caller saw.
            await tx.ReviseCustomerScheduleAsync(revision, request.ExpectedVersion, ct);
            // Named fault point, reached after the revision is written and before the command
            // completes.
            _faults.Hit("after-customer-reschedule");
            return (revision, sale.Id);
        }, ct);
        return result;
    }

    public async Task<IReadOnlyList<CustomerScheduleRevision>> CustomerScheduleHistoryAsync(Scope scope,
        Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleSchedule);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        // The sale is checked first, so an unknown sale gives 404 instead of an empty history.
        _ = await tx.SaleAsync(saleId, false, ct)
            ?? throw new RuleException("NOT_FOUND",
                "Facture introuvable. / الفاتورة غير موجودة.", 404);
        return await tx.CustomerScheduleHistoryAsync(saleId, ct);
    }

    // ---------- Restaurant — addition commune (common bill) ----------

    private static RuleException RestaurantLocked()
        => new("RESTAURANT_ORDER_LOCKED",
            "Cette commande se modifie dans « Tables et commandes ». / يعدل هذا الطلب في «الطاولات والطلبات».", 409);

    /// <summary>
    /// A missing order counts as version 0, so an expected value of 0 means a new order. For
    /// example, an existing order at version 3 passes only with an expected value of 3, and only
    /// while its status is Open.
    /// </summary>
    private static void RestaurantVersion(RestaurantOrder? order, int expected)
    {
        if ((order?.Version ?? 0) != expected)
            throw new RuleException("VERSION_CONFLICT",
                "La commande a changé sur un autre poste : rechargez-la. / تغير الطلب في جهاز آخر: أعد تحميله.", 409);
        if (order is not null && order.Status != "Open")
            throw new RuleException("RESTAURANT_ORDER_CLOSED",
                "Commande déjà réglée ou annulée. / الطلب مسدد أو ملغى بالفعل.", 409);
    }

    /// <summary>
    /// The order is stored as JSON with Wire.Json, at its new version, with the caller's expected
    /// version.
    /// </summary>
    private static async Task RestaurantStoreAsync(IUnitOfWork tx, RestaurantOrder order, int expected,
        CancellationToken ct)
        => await tx.SaveTradeDocAsync(RestaurantOrderKind, order.Id, order.Version,
            JsonSerializer.Serialize(order, Wire.Json), expected, ct);

    /// <summary>
    /// Tables are read from the same "rs.plan" document that AddRestaurantTableAsync writes.
    /// Entries with an empty id are dropped.
    /// </summary>
    private static async Task<List<RestaurantTable>> RestaurantTablesInTxAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // Read the same document the plan writes.
        JsonElement? plan = await SingleVAsync(tx, "rs.plan", ct);
        JsonElement? raw = plan is { } p ? Jr.Get(p, "tables") : null;
        return Items(raw).Select(x => new RestaurantTable(
            Sx(x, "id"), Sx(x, "n"), (int)Nz(x, "seats"), Sx(x, "zone"))).Where(x => x.Id.Length > 0).ToList();
    }

    /// <summary>Open addition plus one local-day page.</summary>
    public async Task<RestaurantOverview> RestaurantOrdersAsync(Scope scope, DateOnly? day = null,
        int offset = 0, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleCreate);
        // A writable unit of work and the "restaurant-orders" lock make this read take turns with
        // the order writes that take the same lock.
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync("restaurant-orders", ct);
        // An offset outside 0 to 1,000,000 is rejected before any page is read.
        if (offset is < 0 or > 1_000_000)
            throw new RuleException("INVALID_PAGE", "Page invalide. / صفحة غير صحيحة.", 422);
        // With no day given, the selected day is Today().
        DateOnly selected = day ?? Today();
        IReadOnlyList<RestaurantOrder> open = await tx.RestaurantOrdersPageAsync(selected, 0, 0, true, ct);
        // 101 rows are requested so that the 101st only signals a further page. Just 100 are
        // shown, after the open orders.
        IReadOnlyList<RestaurantOrder> history = await tx.RestaurantOrdersPageAsync(selected, offset, 101, false, ct);
        IReadOnlyList<RestaurantTable> tables = await RestaurantTablesInTxAsync(tx, ct);
        IReadOnlyList<RestaurantOrder> items = [.. open, .. history.Take(100)];
        // The last flag is true as soon as any tables or orders exist. The store's used check runs
        // only when all three are empty.
        return new RestaurantOverview(tables, items, offset, history.Count > 100, selected,
            tables.Count > 0 || open.Count > 0 || history.Count > 0 || await tx.RestaurantUsedAsync(ct));
    }

    // from Commerce.ComputerSpecialOrder.cs (brought back from Unbuilt by 003-B: the diagnosis that fits Core RepairRules.Diagnose):8
    /// <summary>
    /// Records a repair diagnosis in one store transaction; priced lines are optional, and with
    /// none the order is saved with no lines, a product total of zero and no pricing mode.
    /// </summary>
    public async Task<RepairOrder> DiagnoseRepairAsync(Scope scope, Guid commandId, DiagnoseRepair request, CancellationToken ct = default)
    {
        // Diagnosis runs in one command transaction: it prices the optional lines, then saves the
        // order at the version it was read with.
        return await ExecuteAsync(scope, Permission.SaleCreate, commandId, "repair.diagnosed", request, async tx =>
        {
            var repairs = await tx.RepairsReadyAsync(ct);
            RequireRepairs(repairs);
            var o = await tx.RepairAsync(request.Id, true, ct) ?? throw new RuleException("REPAIR_NOT_FOUND", "Dossier introuvable. / الملف غير موجود.", 404);
            var repairLines = new List<RepairLine>();
            long productMinor = 0;
            string? mode = null;
            // A null or empty line list skips pricing, leaving no lines, a product total of zero
            // and a null pricing mode.
            if ((request.Lines?.Count ?? 0) > 0)
            {
                // The draft is never saved. It only passes the lines through the usual draft
                // validation and pricing.
                var draftx = Rules.Draft(new SaveDraft(Guid.NewGuid(), 0, o.CustomerName, request.Lines!, o.CustomerId), null);
                // Discount authorization is checked against the validated draft lines.
                DiscountRules.Authorize(scope, draftx.Lines);
                var products = new Dictionary<Guid, Product>();
                // Products are read with the lock flag, in ascending id order.
                foreach (var id in draftx.Lines.Select(l => l.ProductId).Order())
                    products[id] = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                var pricing = await EffectivePricingAsync(tx, ct);
                // Products are replaced by their sale-price view under the effective pricing, and
                // that pricing's mode is the one recorded.
                products = products.ToDictionary(p => p.Key, p => pricing.ForSale(p.Value));
                mode = pricing.Mode;
                var fiscalr = await FiscalContextAsync(tx, clock.GetUtcNow(), o.CustomerId, ct);
                // The fiscal context for the order's customer adjusts the products before pricing.
                products = ApplyFiscal(products, fiscalr, o.CustomerId);
                var actv = NoReg;
                Draft ss = draftx with { Lines = await DocumentLinesAsync(tx, draftx.Lines, products, actv, ct) };
                // Pricing uses no global discounts and pricing.FinalPrice.
                var (lines, total) = Rules.Price(ss, products, 0, 0, false, actv, pricing.FinalPrice, true, fiscalr);
                RequireNoVat(fiscalr, lines);
                await CheckCeilingsAsync(tx, lines, ct);
                // Each repair line keeps the priced values and the product version used.
                repairLines = lines.Select(l => new RepairLine(l.ProductId, l.Reference, l.Name, l.Unit, l.QuantityMilli, l.PriceMinor, l.TaxBps, l.TrackStock, products[l.ProductId].Version)).ToList();
                // Every line must equal unit price times quantity divided by 1000, rounded: price
                // 1500 with quantity 2500 milli must come to 3750. The comparison uses TotalMinor
                // with final prices and NetMinor otherwise, and any discount breaks the equality.
                if (lines.Any(l => (pricing.FinalPrice ? l.TotalMinor : l.NetMinor) != Rules.Round((decimal)l.PriceMinor * l.QuantityMilli / 1000)))
                    throw new RuleException("REPAIR_DISCOUNT", "Les remises ne s’appliquent pas sur un devis de réparation : ajustez le prix de la ligne dans la fiche article ou utilisez un article « main-d’œuvre ». / التخفيضات لا تطبق على عرض سعر التصليح: عدّل سعر السطر في بطاقة المادة أو استعمل مادة « اليد العاملة ».", 422);
                productMinor = total.TotalMinor;
            }
            // The pricing mode computed here overrides what Diagnose returns, so an empty
            // diagnosis sets it to null.
            var next = RepairRules.Diagnose(o, request, repairLines, productMinor, clock.GetUtcNow(), scope.UserId, await WhoAsync(tx, scope, ct)) with { PricingMode = mode };
            await tx.UpdateRepairAsync(next, o.Version, ct);
            return (next, next.Id);
        }, ct);
    }
}
