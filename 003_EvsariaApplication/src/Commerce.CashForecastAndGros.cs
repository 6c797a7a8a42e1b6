/*
 * Builds a weekly, read-only cash forecast and runs the commands around it and the wholesale
 * catalogue. The forecast reads opening balances in a first read session. A second session turns
 * customer instalments, supplier invoices, unbilled purchase orders, salaries, approved expenses,
 * manual items and an eight-week counter-sales average into dated flows, which
 * CashForecastRules.Build then assembles. Optional tables are checked once with
 * ExistingTablesAsync, and a section whose table is absent is skipped rather than failing. Manual
 * forecast items and catalogue settings are changed through ExecuteAsync under a command id. A
 * catalogue edit left unanswered is closed by recording a result under its original command id.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // ----------------------------------------------------------------
    // Prévision de trésorerie — hebdomadaire, en lecture seule
    // ----------------------------------------------------------------

    public async Task<CashForecast> CashForecastAsync(Scope scope, CashForecastOptions options,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.TreasuryRead);
        // Everything below reads the normalised options in o, never the raw options argument.
        var o = CashForecastRules.Options(options);
        var today = TreasuryToday();
        // The horizon is the last day included: with a today of day 1 and 4 weeks it is day 1 + 27
        // = day 28, so exactly 28 days.
        var horizon = today.AddDays(7 * o.Weeks - 1);
        var notes = new List<string>();
        var accounts = new List<ForecastAccount>();
        // Tells Build whether the opening balances come from real accounts; it stays false when
        // they are taken as 0.
        var treasury = false;

        // The balance read has its own session, closed before the flow session opens at the next
        // step.
        await using (var read = await _dataStore.BeginReadAsync(scope, ct))
        {
            if (await read.TreasuryReadyAsync(ct) == false)
            {
                notes.Add("Comptes de trésorerie non installés : la prévision part d’un solde de 0.");
            }
            else
            {
                treasury = true;
                var overview = await TreasuryOverviewAsync(scope, ct);
                // An inactive account is kept only while it still holds money; an inactive account
                // at 0 is dropped.
                accounts.AddRange(overview.Accounts.Where(
                        a => a.Account.Active || a.BalanceMinor != 0L)
                    .Select(a => new ForecastAccount(a.Account.Code, a.Account.Name, a.BalanceMinor)));
            }
        }

        // This session stays open until the method returns and serves every remaining query.
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Each optional section below tests membership in this set instead of querying the schema
        // again.
        var tables = await tx.ExistingTablesAsync(ForecastTables, ct);
        var flows = new List<ForecastFlow>();

        // Clients — soldes et échéances prises aux règles de l'encaissement.
        foreach (var customer in await tx.CustomersAsync(ct))
        {
            foreach (var sale in await tx.CustomerSalesAsync(customer.Id, ct))
            {
                // Only posted sales create receivables; sales in any other status are ignored.
                if (sale.Status == "Posted")
                {
                    var payments = await tx.PaymentsAsync(sale.Id, ct);
                    var paid = payments.Sum(p => p.AmountMinor);
                    // Without the schedules table the plan is null, and Balance works from the
                    // sale alone.
                    var plan = tables.Contains("customer_schedules")
                        ? await tx.CustomerScheduleAsync(sale.Id, ct) : null;
                    // Active customer credits on the sale are summed and passed to Balance as the
                    // reserved amount.
                    var reserved = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct))
                        .Sum(c => c.TotalMinor);
                    var balance = CustomerScheduleRules.Balance(sale, paid, plan, today, reserved);
                    // A sale with nothing left to collect adds no flow.
                    if (balance.DueMinor <= 0L)
                    {
                        continue;
                    }
                    var source = "/receivables.html";
                    // Each instalment still owing becomes an inflow on its own due date; 0 is
                    // passed where counter sales pass their week index.
                    foreach (var instalment in balance.Instalments.Where(i => i.DueMinor > 0L))
                    {
                        // Overdue instalments are dropped unless late receivables are wanted; when
                        // they are kept, they keep their past date.
                        if (instalment.DueOn < today && o.LateReceivables == false)
                        {
                            continue;
                        }
                        flows.Add(new ForecastFlow(instalment.DueOn, 0, "Clients",
                            $"{customer.Name} · {sale.Number} (échéance du {instalment.DueOn:dd/MM/yyyy})",
                            instalment.DueMinor, false, source));
                    }
                    if (balance.UnscheduledMinor > 0L)
                    {
                        var posted = sale.PostedAt.UtcDateTime;
                        // The UTC posting time is shifted one hour before the date is taken: a
                        // sale posted at 23:30 UTC counts from the next day, and UnscheduledDays
                        // is added to that day.
                        var calendarDay = DateOnly.FromDateTime(posted.AddHours(1))
                            .AddDays(o.UnscheduledDays);
                        // An estimated day already in the past is kept only when late receivables
                        // are counted.
                        if (calendarDay >= today || o.LateReceivables)
                        {
                            flows.Add(new ForecastFlow(calendarDay, 0, "Clients",
                                customer.Name + " · " + sale.Number + " (sans échéancier)",
                                balance.UnscheduledMinor, false, source));
                        }
                    }
                }
            }
        }
        if (o.LateReceivables == false)
        {
            notes.Add("Les retards de paiement des clients ne sont pas comptés.");
        }

        // Fournisseurs — reste à payer déduit des avoirs fournisseur.
        if (tables.Contains("supplier_invoices"))
        {
            foreach (var supplier in await tx.AllSuppliersAsync(ct))
            {
                // Credits are loaded once per supplier and matched to each invoice below; without
                // the credits table the list is empty.
                var credits = tables.Contains("supplier_credits")
                    ? await tx.SupplierCreditsAsync(supplier.Id, ct)
                    : (IReadOnlyList<SupplierCredit>)Array.Empty<SupplierCredit>();
                foreach (var inv in await tx.SupplierInvoicesAsync(supplier.Id, ct))
                {
                    if (inv.Status == "Cancelled")
                    {
                        continue;
                    }
                    // Owed is total minus paid minus the credits tied to this invoice: 1000 − 400
                    // − 100 gives an outflow of −500. Zero or negative leaves no flow.
                    var owed = inv.TotalMinor - inv.PaidMinor
                        - credits.Where(c => c.InvoiceId == inv.Id).Sum(c => c.AmountMinor);
                    if (owed > 0L)
                    {
                        // The due date is taken in UTC+1, as for sales. Unlike orders, a past due
                        // date is not moved up to today.
                        flows.Add(new ForecastFlow(DateOnly.FromDateTime(inv.DueDate.UtcDateTime
                            .AddHours(1)), 0, "Fournisseurs",
                            supplier.Name + " · facture " + inv.Number, -owed, false,
                            "/pos/achats.html?order=" + inv.PurchaseOrderId));
                    }
                }
            }
        }

        // Commandes fournisseur non facturées — montant connu d'après ce qui est commandé.
        if (o.PendingOrders && tables.Contains("purchase_orders"))
        {
            foreach (var order in await tx.PurchaseOrdersAsync(ct))
            {
                // Cancelled and closed orders are left out; every other status counts.
                if (order.Status is "Cancelled" or "Closed")
                {
                    continue;
                }
                // The ordered amount including tax is summed line by line from the milli-quantity,
                // the unit cost and the tax rate in basis points.
                var ordered = order.Lines.Sum(l => CashForecastRules.Ttc(
                    l.OrderedMilli, l.UnitCostMinor, l.TaxBps));
                // Non-cancelled invoices already booked against the order are subtracted. Without
                // the invoices table nothing is subtracted, so the whole order is pending.
                var booked = tables.Contains("supplier_invoices")
                    ? (await tx.PurchaseInvoicesAsync(order.Id, ct))
                        .Where(i => i.Status != "Cancelled").Sum(i => i.TotalMinor)
                    : 0L;
                var pending = ordered - booked;
                // An order invoiced in full or beyond, for example 1200 ordered and 1200 booked,
                // adds nothing.
                if (pending <= 0L)
                {
                    continue;
                }
                // The expected payment day is the order day (UTC+1) plus OrderDays, moved up to
                // today if it has already passed.
                var day = DateOnly.FromDateTime(order.OrderedAt.UtcDateTime.AddHours(1))
                    .AddDays(o.OrderDays);
                flows.Add(new ForecastFlow(day < today ? today : day, 0, "Commandes fournisseur",
                    order.SupplierName + " · commande " + order.Number + " (non facturée)",
                    -pending, false, "/pos/achats.html?order=" + order.Id));
            }
        }

        // Salaires — le salaire de base des contrats actifs, versé en fin de mois.
        if (o.Salaries && tables.Contains("hr_contracts") && await tx.HrReadyAsync(ct))
        {
            // Only active contracts with a positive monthly base are kept; they are filtered again
            // per month below.
            var active = (await tx.ContractsAsync(null, ct))
                .Where(c => c.Status == "Active" && c.MonthlyBaseMinor > 0L).ToArray();
            // Months run from the first of the current month while the first is still within the
            // horizon.
            for (var month = new DateOnly(today.Year, today.Month, 1); month <= horizon;
                month = month.AddMonths(1))
            {
                // The pay day is the month end, counted only if it falls in [today, horizon]. With
                // today on the 20th and the horizon on the 16th of the next month, only the
                // current month end is kept.
                var payDay = CashForecastRules.MonthEnd(month.Year, month.Month);
                if (payDay < today || payDay > horizon)
                {
                    continue;
                }
                // A contract counts if it started by the pay day and did not end before the first
                // of the month, so one ending mid-month still adds its full base.
                var present = active.Where(c => c.StartDate <= payDay
                    && (c.EndDate == null || c.EndDate >= month)).ToArray();
                var salary = present.Sum(c => c.MonthlyBaseMinor);
                if (salary > 0L)
                {
                    // The month name is formatted in French whatever the server culture.
                    flows.Add(new ForecastFlow(payDay, 0, "Salaires",
                        $"Salaires de {month.ToString("MMMM yyyy",
                            System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))}"
                        + $" ({present.Length} contrat(s), salaire de base)", -salary, false, "/hr.html"));
                }
            }
            // The note is added only when at least one active contract exists, even if no pay day
            // fell within the horizon.
            if (active.Length != 0)
            {
                notes.Add("Salaires : salaire de base des contrats actifs, versé en fin de mois (sans les charges sociales).");
            }
        }

        // Dépenses — approuvées mais pas encore payées, exigibles à la date du jour.
        if (tables.Contains("expenses"))
        {
            // Only approved expenses are counted, each as an outflow dated today.
            foreach (var expense in (await tx.ExpensesAsync(ct))
                .Where(e => e.Status == "Approved"))
            {
                flows.Add(new ForecastFlow(today, 0, "Dépenses",
                    expense.Description + " (" + expense.Category + ")", -expense.AmountMinor, false,
                    "/expenses.html"));
            }
        }

        // Postes suivis à la main — attribués à la date où ils tombent.
        var itemsInstalled = tables.Contains("cash_forecast_items");
        // Items are also handed to Build, together with whether their table exists.
        var items = itemsInstalled ? await tx.CashForecastItemsAsync(ct) : Array.Empty<CashForecastItem>();
        foreach (var item in items)
        {
            // Occurrences yields the days of each item that fall between today and the horizon.
            foreach (var occurred in CashForecastRules.Occurrences(item, today, horizon))
            {
                // "In" items are inflows; any other direction is taken as an outflow.
                flows.Add(new ForecastFlow(occurred, 0, "Prévisions", item.Label,
                    item.Direction == "In" ? item.AmountMinor : -item.AmountMinor, false, Link: null));
            }
        }

        // Ventes au comptoir — moyenne des ventes des huit dernières semaines.
        var since = new DateTimeOffset(today.AddDays(-56).ToDateTime(TimeOnly.MinValue),
            TimeSpan.FromHours(1));
        // The window covers the 56 days before today, from midnight UTC+1, and excludes today.
        var until = new DateTimeOffset(today.ToDateTime(TimeOnly.MinValue),
            TimeSpan.FromHours(1));
        var counter = await tx.CounterReceiptsAsync(since, until, ct);
        // The eight-week total is averaged and rounded half away from zero: 1000 gives 125 and
        // 1004 gives 126 (125.5 rounded up).
        var weekly = (long)Math.Round(counter / 8M, MidpointRounding.AwayFromZero);
        if (o.CounterSales && weekly > 0L)
        {
            // One flow per forecast week is dated today + 7 × week and carries the week index.
            for (var week = 0; week < o.Weeks; week++)
            {
                flows.Add(new ForecastFlow(today.AddDays(7 * week), week, "Ventes au comptoir",
                    "Ventes au comptoir (moyenne des 8 dernières semaines)", weekly, false, Link: null));
            }
        }
        // This note is added whenever counter sales are enabled, even when the average came out at
        // 0 and no flow was added.
        if (o.CounterSales)
        {
            notes.Add("Ventes au comptoir : estimation d’après la moyenne des 8 dernières semaines.");
        }

        // Build combines balances, flows, the weekly average, the items and the notes into the
        // weekly forecast.
        return CashForecastRules.Build(today, o, treasury, accounts, flows, weekly,
            itemsInstalled, items, notes);
    }

    // ----------------------------------------------------------------
    // Prévision — postes suivis à la main
    // ----------------------------------------------------------------

    public Task<CashForecastItem> ChangeCashForecastItemAsync(Scope scope, Guid commandId,
        ChangeCashForecastItem request, CancellationToken ct = default)
    {
        // ExecuteAsync runs the change under the command id with the TreasuryRead permission, and
        // records the item and its id.
        return ExecuteAsync(scope, Permission.TreasuryRead, commandId, "cash-forecast.item.changed", request, async tx =>
        {
            // The table check runs inside the command transaction, before the request is
            // validated.
            var installed = await tx.ExistingTablesAsync(new[] { "cash_forecast_items" }, ct);
            if (installed.Contains("cash_forecast_items") == false)
            {
                throw new RuleException("FORECAST_NOT_INSTALLED",
                    "Prévision de trésorerie non installée : lancer le serveur une fois avec --init-cash-forecast. "
                    + "/ توقعات الخزينة غير مثبتة: شغّل الخادم مرة واحدة مع --init-cash-forecast.", 409);
            }
            // A null request or an empty id is rejected with 422.
            if (request == null || request.Id == Guid.Empty)
            {
                throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            }
            // The per-item lock makes concurrent changes to the same item wait, so the read, Apply
            // and save below do not interleave.
            await tx.LockAsync("cash-forecast:" + request.Id, ct);
            // Apply receives the current item, which may be null, together with the request, and
            // stamps the acting user and the current UTC time.
            var next = CashForecastRules.Apply(await tx.CashForecastItemAsync(request.Id, ct), request,
                scope.UserId, _timeProvider.GetUtcNow());
            await tx.SaveCashForecastItemAsync(next, ct);
            return (next, next.Id);
        }, ct);
    }

    // ----------------------------------------------------------------
    // Fiche produit — correctif plein (famille, stockable, libellé, actif)
    // ----------------------------------------------------------------


    // ----------------------------------------------------------------
    // Fiche produit — clôture d'une modification restée sans réponse
    // ----------------------------------------------------------------

    public async Task<CatalogueResolution> ResolveCatalogueEditAsync(Scope scope,
        ResolveCatalogueEdit request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CatalogWrite);
        // Both the original command id and the product id must be given.
        if (request == null || request.OriginalCommandId == Guid.Empty || request.ProductId == Guid.Empty)
        {
            throw new RuleException("INVALID_REQUEST",
                "Identifiant de vérification requis. / معرف التحقق مطلوب.", 422);
        }
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // Locking the original command id makes a concurrent resolve of the same id wait until
        // this transaction ends.
        await tx.LockAsync("command:" + request.OriginalCommandId, ct);
        // If a result is already recorded under that id, it is returned unchanged instead of being
        // closed again.
        var recorded = await tx.CommandAsync(request.OriginalCommandId, ct);
        if (recorded != null)
        {
            using var document = JsonDocument.Parse(recorded.ResultJson);
            // A recorded result whose kind is missing or different belongs to another operation
            // and is refused as a conflict.
            if (document.RootElement.TryGetProperty("kind", out var kind) == false
                || kind.GetString() != "catalogue.edit.v1")
            {
                throw new RuleException("IDEMPOTENCY_CONFLICT",
                    "Cette opération a déjà été envoyée avec d’autres valeurs. Rechargez la page avant de recommencer. "
                    + "/ أرسلت هذه العملية مسبقا بقيم أخرى. أعد تحميل الصفحة قبل المحاولة من جديد.", 409);
            }
            var previous = JsonSerializer.Deserialize<CatalogueCommandResult>(recorded.ResultJson, Wire.Json)!;
            // A result recorded for another user or another product is also refused.
            if (previous.UserId != scope.UserId || previous.Id != request.ProductId)
            {
                throw new RuleException("IDEMPOTENCY_CONFLICT",
                    "Cette demande appartient à un autre auteur ou article. / هذا الطلب يخص مستخدما آخر أو مادة أخرى.", 409);
            }
            // A repeated resolve ends here and gets back the closed result, with version 0 and
            // nothing applied.
            return new CatalogueResolution(previous.Id, previous.Version, previous.Applied);
        }
        // The product must exist before a closing result is written for it.
        if (await tx.ProductAsync(request.ProductId, false, ct) == null)
        {
            throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        }
        // The closed result marks the edit as not applied, with version 0, and is saved under the
        // original command id so later lookups of that id find it.
        var closed = new CatalogueCommandResult("catalogue.edit.v1", scope.UserId, request.ProductId, 0, false);
        await tx.SaveCommandAsync(request.OriginalCommandId,
            new CommandRecord("CATALOGUE_EDIT_CLOSED", JsonSerializer.Serialize(closed, Wire.Json)), ct);
        await tx.AuditAsync("product.edit.closed-without-application", request.ProductId, ct);
        // The command record and the audit entry are committed together.
        await tx.CommitAsync(ct);
        return new CatalogueResolution(request.ProductId, 0, false);
    }

    // ----------------------------------------------------------------
    // Barème de prix : prix dégressifs de gros
    // ----------------------------------------------------------------

    private static async Task<IReadOnlyList<TierBreak>?> TierBreaksAsync(IUnitOfWork tx,
        CancellationToken ct)
    {
        // Returns null when the wholesale module is not ready or has no saved settings; otherwise
        // it returns the saved breaks.
        return await tx.CatalogueGrosReadyAsync(ct)
            ? (await tx.CatalogueSettingsAsync(ct))?.Breaks
            : null;
    }

    /// <summary>
    /// Refuse les opérations du catalogue de gros quand ses tables n'ont pas été installées.
    /// </summary>
    private static async Task RequireCatalogueGrosAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (await tx.CatalogueGrosReadyAsync(ct) == false)
        {
            throw new RuleException("MODULE_NOT_INSTALLED",
                "Catalogue de gros non installé sur ce serveur. / كتالوج الجملة غير مثبت على هذا الخادم.", 409);
        }
    }

    // ----------------------------------------------------------------
    // Catalogue de gros : lecture, enregistrement et réglages
    // ----------------------------------------------------------------

    public Task<CatalogueListPage> CatalogueGrosListAsync(Scope scope, CatalogueQuery query, CancellationToken ct = default)
        => CatalogueListPageAsync(scope, query, ct);

    /// <summary>Détails de gros, règle de réapprovisionnement et suivi des lots d'un article.</summary>
    public async Task<CatalogueExtras> CatalogueGrosExtrasAsync(Scope scope, Guid productId,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.CatalogRead);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // An unknown product is refused with 404 before any wholesale data is read.
        if (await tx.ProductAsync(productId, false, ct) == null)
        {
            throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        }
        var wholesale = await tx.WholesaleInfoAsync(productId, ct);
        if (wholesale != null && scope.Can(Permission.PurchaseRead) == false)
        {
            // L'acheteur voit les fiches fournisseur, pas les prix d'achat négociés.
            wholesale = wholesale with
            {
                Suppliers = wholesale.Suppliers.Select(s => s with { PriceMinor = null }).ToArray(),
            };
        }
        // When a module is not ready, its reorder rule is null and lot tracking is reported as
        // false; both readiness flags are returned as well.
        var reorderReady = await tx.ReorderReadyAsync(ct);
        var lotsReady = await tx.LotsReadyAsync(ct);
        return new CatalogueExtras(productId, wholesale,
            reorderReady ? await tx.ReorderRuleAsync(productId, ct) : null,
            lotsReady && await tx.LotTrackedAsync(productId, ct),
            lotsReady, reorderReady);
    }

    /// <summary>Crée l'article, ou applique son correctif quand sa version est déjà connue.</summary>
    public Task<CatalogueSaved> SaveCatalogueGrosAsync(Scope scope, Guid commandId,
        SaveCatalogueProduct request, CancellationToken ct = default)
    {
        // An expected version of 0 records a creation; any other value, including a null request
        // or sheet, records a save.
        return ExecuteAsync(scope, Permission.CatalogWrite, commandId,
            request?.Sheet?.ExpectedVersion == 0 ? "product.created" : "product.catalogue.saved", request,
            async tx =>
            {
                var saved = await ApplyCatalogueGrosAsync(tx, scope, request, ct);
                return (saved, saved.Id);
            }, ct);
    }

    /// <summary>
    /// Passes straight to SaveCatalogueProductAsync with the arguments reordered.
    /// </summary>
    private Task<CatalogueSaved> ApplyCatalogueGrosAsync(IUnitOfWork tx, Scope scope, SaveCatalogueProduct request, CancellationToken ct)
        => SaveCatalogueProductAsync(request, tx, scope, ct);

    public async Task<CatalogueSettingsView> CatalogueGrosSettingsAsync(Scope scope,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.CatalogRead);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // The supplier list is filled only for users allowed to write the catalogue or purchases,
        // sorted by name in the current culture; everyone else gets an empty list.
        var suppliers = scope.Can(Permission.CatalogWrite) || scope.Can(Permission.PurchaseWrite)
            ? (await tx.SuppliersAsync(ct)).Select(x => new SupplierRef(x.Id, x.Code, x.Name, x.Active))
                .OrderBy(x => x.Name, StringComparer.CurrentCulture).ToArray()
            : Array.Empty<SupplierRef>();
        var settings = await tx.CatalogueSettingsAsync(ct);
        // Without saved settings the defaults are shown.
        return new CatalogueSettingsView(settings ?? CatalogueGrosRules.Defaults,
            await tx.TariffNamesAsync(ct), suppliers);
    }

    /// <summary>Enregistre les réglages du catalogue de gros.</summary>
    public Task<CatalogueSettings> SaveCatalogueGrosSettingsAsync(Scope scope, Guid commandId,
        SaveCatalogueSettings request, CancellationToken ct = default)
    {
        return ExecuteAsync(scope, Permission.CatalogWrite, commandId, "catalogue.settings.saved", request,
            async tx =>
            {
                // The install check runs inside the command transaction, so a missing module
                // leaves nothing saved.
                await RequireCatalogueGrosAsync(tx, ct);
                var next = CatalogueGrosRules.Settings(request);
                // The request's expected version is passed to the save together with the current
                // UTC time.
                await tx.SaveCatalogueSettingsAsync(next, request.ExpectedVersion, _timeProvider.GetUtcNow(), ct);
                // Settings have no entity id of their own, so Guid.Empty is recorded.
                return (next, Guid.Empty);
            }, ct);
    }
}
