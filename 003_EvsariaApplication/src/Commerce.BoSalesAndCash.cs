/*
 * Builds the back-office read screens for sales, cash sessions and expenses, and records backup
 * actions and backup reports through the command journal. Each read screen first demands a
 * permission on the scope, then opens a single data-store transaction, gathers rows and shapes
 * them into view records. Optional features such as reorder rules, cash sessions, users, backups
 * and expense files are probed with their readiness checks before being queried, so a store
 * without them yields empty or default parts. The two backup writes go through ExecuteAsync with a
 * command id. BoUsersAsync and the private BoCashSessionAsync are helpers that reuse an already
 * open transaction.
 */
#nullable enable
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Commerce — arrière-boutique (BO) : ventes, caisses, dépenses, sauvegardes.</summary>
public sealed partial class Commerce
{
    /// <summary>Écran BO : bons de la fenêtre + stock bas + alertes. Coûts masqués sans Finance.</summary>
    public async Task<BoSalesData> BoSalesAsync(Scope scope, DateTimeOffset from, DateTimeOffset to,
        CancellationToken ct = default, bool light = false)
    {
        // The Sell demand comes before the period check, so a caller without Sell gets the
        // permission failure even when the period is also invalid.
        scope.Demand(Permission.Sell);
        // Rejects empty or reversed windows and any span over 400 days. Because only TotalDays >
        // 400 fails, a span of exactly 400 days is accepted and 400.5 days is refused.
        if (to <= from || (to - from).TotalDays > 400)
        {
            throw new RuleException("INVALID_PERIOD",
                "Période invalide (400 jours au plus). / فترة غير صالحة (400 يوم على الأكثر).", 422);
        }
        // The Finance permission decides both whether costs are shown and whether the caller sees
        // every voucher. The flag is also returned, so the screen knows the costs were zeroed.
        var costs = scope.Can(Permission.Finance);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        var sales = await tx.BoSalesAsync(from, to, ct);
        if (!costs)
        {
            // Line costs are set to 0 on record copies rather than removed, so each line keeps the
            // same shape.
            sales = sales.Select(s => s with
            {
                Lines = s.Lines.Select(l => l with { CostMinor = 0 }).ToArray(),
            }).ToArray();
        }
        if (!costs)
        {
            // Caissier sans Finance : uniquement SES bons.
            sales = sales.Where(s => s.UserId == scope.UserId).ToArray();
        }
        // In light mode, or when reorder rules are not installed, no rules are loaded. No product
        // then gets a minimum, and the low-stock list comes out empty.
        var rules = light || !await tx.ReorderReadyAsync(ct)
            ? new Dictionary<Guid, ReorderRule>()
            : (await tx.ReorderRulesAsync(ct)).ToDictionary(r => r.ProductId);
        // Collects the products on the shown lines plus every product that has a reorder rule,
        // deduplicated so each product is loaded once.
        var ids = sales.SelectMany(s => s.Lines).Select(l => l.ProductId)
            .Concat(rules.Keys).Distinct().ToArray();
        var infos = (await tx.WholesaleInfosAsync(ids, ct)).ToDictionary(i => i.ProductId);
        var products = new List<BoProduct>();
        foreach (var id in ids)
        {
            var p = await tx.ProductAsync(id, false, ct);
            // A product id that no longer resolves is skipped. Its sale lines still appear, but it
            // gets no product entry.
            if (p is null)
            {
                continue;
            }
            var min = rules.TryGetValue(id, out var rule) ? (long?)rule.MinMilli : null;
            // Untracked products report a stock of 0 without querying the store.
            products.Add(new BoProduct(p.Id, p.Reference, p.Name,
                infos.GetValueOrDefault(id)?.NameAr, p.Classification?.Family, p.Unit,
                p.TrackStock ? await tx.StockAsync(p.Id, ct) : 0, min));
        }
        // A product is low only when it has a minimum and its stock is strictly below it. The list
        // is sorted by shortfall, most negative first: stock 2000 with min 5000 (−3000) comes
        // before stock 4500 with min 5000 (−500).
        var low = products.Where(p => p.MinMilli is { } min && p.StockMilli < min)
            .OrderBy(p => p.StockMilli - p.MinMilli!.Value).ToArray();
        var users = new Dictionary<Guid, string>();
        // If the store cannot list users and throws NotSupportedException, the screen receives an
        // empty user map instead of failing.
        try
        {
            foreach (var u in await tx.AppUsersAsync(ct))
            {
                // A blank or whitespace-only display name falls back to the username.
                users[u.Id] = string.IsNullOrWhiteSpace(u.DisplayName) ? u.Username : u.DisplayName;
            }
        }
        catch (NotSupportedException) { }
        var customers = new Dictionary<Guid, string>();
        foreach (var c in await tx.CustomersAsync(ct))
        {
            customers[c.Id] = c.Name;
        }
        // Impayés : montants échus selon l'échéancier de chaque vente client.
        var late = 0;
        long? lateMinor = null;
        // Overdue totals are computed only outside light mode and when the caller has the Stripe
        // permission. Otherwise lateMinor stays null, which separates "not computed" from an
        // overdue amount of 0.
        if (!light && scope.Can(Permission.Stripe))
        {
            long amount = 0;
            // Le jour de référence est celui d'Alger (UTC+1), pas l'UTC du serveur.
            var day = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime.AddHours(1));
            var customersAll = await tx.CustomersAsync(ct);
            foreach (var c in customersAll)
            {
                foreach (var sale in await tx.CustomerSalesAsync(c.Id, ct))
                {
                    if (sale.Status == nameof(SaleStatus.Cancelled))
                    {
                        continue;
                    }
                    // For each non-cancelled sale, the paid total, the schedule and the active
                    // credits are combined by CustomerScheduleRules.Balance at the reference day.
                    // A sale with anything overdue counts once in late, and its overdue amount is
                    // added to the total.
                    var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                    var schedule = await tx.CustomerScheduleAsync(sale.Id, ct);
                    var credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
                    var balance = CustomerScheduleRules.Balance(sale, paid, schedule, day,
                        credits.Sum(x => x.TotalMinor));
                    if (balance.OverdueMinor > 0)
                    {
                        late++;
                        amount += balance.OverdueMinor;
                    }
                }
            }
            lateMinor = amount;
        }
        DateTimeOffset? openedAt = null;
        string? who = null;
        if (!light && await tx.SuperetteReadyAsync(ct))
        {
            // BO : la plus ancienne caisse encore ouverte, visible d'un coup d'œil.
            foreach (var s in await tx.CashSessionsAsync(
                _timeProvider.GetUtcNow().AddDays(-7), _timeProvider.GetUtcNow().AddDays(1), ct))
            {
                if (s.Status != nameof(CashSessionStatus.Open))
                {
                    continue;
                }
                // Keeps the earliest OpenedAt. Because the comparison is strict, the first session
                // seen wins when two times are equal.
                if (openedAt is null || s.OpenedAt < openedAt)
                {
                    openedAt = s.OpenedAt;
                    who = s.UserName;
                }
            }
        }
        // The summary holds the low-stock count, the overdue sale count, the overdue amount (null
        // when not computed), and the oldest open session's time and user name.
        return new(from, to, costs, sales, products, users, customers, low,
            new(low.Length, late, lateMinor, openedAt, who));
    }

    /// <summary>Enregistre une action sur les sauvegardes dans le journal des commandes, sans autre effet.</summary>
    public Task<BackupAction> RecordBackupActionAsync(Scope scope, Guid commandId, BackupAction request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.EditCatalog, commandId, "backup." + request.Action, request,
            _ => Task.FromResult((request, commandId)), ct);

    /// <summary>Écran « Sauvegardes » du BO : état du suivi et historique des sauvegardes.</summary>
    public async Task<BackupsView> BackupsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.EditCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var installed = await tx.BackupsReadyAsync(ct);
        // When backups are not installed, no history is queried and an empty list is passed. The
        // current time lets BackupRules judge the state of each run.
        return BackupRules.View(installed,
            installed ? await tx.BackupRunsAsync(ct) : [], _timeProvider.GetUtcNow());
    }

    /// <summary>Le serveur déclare une sauvegarde accomplie — ou ratée. Un doublon est refusé.</summary>
    public Task<BackupRun> ReportBackupAsync(Scope scope, Guid commandId, ReportBackupRun request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.EditCatalog, commandId, "backup.reported", request, async tx =>
        {
            // Readiness is checked inside the command, so a report sent before installation fails
            // with 409.
            if (!await tx.BackupsReadyAsync(ct))
            {
                throw new RuleException("BACKUPS_NOT_INSTALLED",
                    "Suivi des sauvegardes non installé : lancer le serveur une fois avec --init-backups. / متابعة النسخ الاحتياطي غير مثبتة: شغّل الخادم مرة واحدة مع --init-backups.", 409);
            }
            // Validation uses the current time and produces the run whose Id is then checked for
            // duplicates.
            var run = BackupRules.Validate(request, _timeProvider.GetUtcNow());
            // A run id that is already stored is refused with 409 rather than overwritten.
            if (await tx.BackupRunExistsAsync(run.Id, ct))
            {
                throw new RuleException("DUPLICATE_BACKUP",
                    "Cette sauvegarde est déjà enregistrée. / هذه النسخة الاحتياطية مسجلة مسبقا.", 409);
            }
            await tx.SaveBackupRunAsync(run, ct);
            return (run, run.Id);
        }, ct);

    /// <summary>Table utilisateur→libellé. Utilisateurs non installés ⇒ table vide ; une source sans
    /// utilisateurs est tolérée.</summary>
    private static async Task<Dictionary<Guid, string>> BoUsersAsync(IUnitOfWork tx, CancellationToken ct)
    {
        var users = new Dictionary<Guid, string>();
        try
        {
            // Users are listed only when the feature is ready. A NotSupportedException from either
            // call leaves the map empty.
            if (await tx.UsersReadyAsync(ct))
            {
                foreach (var u in await tx.AppUsersAsync(ct))
                {
                    users[u.Id] = string.IsNullOrWhiteSpace(u.DisplayName) ? u.Username : u.DisplayName;
                }
            }
        }
        catch (NotSupportedException) { }
        return users;
    }

    /// <summary>Une caisse + le crédit laissé par les ventes qu'elle a encaissées.</summary>
    private static async Task<BoCashSession> BoCashSessionAsync(IUnitOfWork tx, CashSession s,
        CancellationToken ct)
    {
        var view = await SessionViewAsync(tx, s, ct);
        long credit = 0;
        // Only collection moves that carry a sale reference count toward the credit.
        foreach (var m in view.Moves.Where(m => m.Kind == "Encaissement" && m.RefId is not null))
        {
            var sale = await tx.SaleAsync(m.RefId!.Value, false, ct);
            if (sale is not null && sale.Status != nameof(SaleStatus.Cancelled))
            {
                // The due amount of each non-cancelled sale is clamped at 0, so an overpaid sale
                // (due −500) adds nothing instead of lowering the total.
                credit += Math.Max(0, sale.Totals.DueMinor);
            }
        }
        return new(view, credit);
    }

    /// <summary>Mon écran « Caisse » : les caisses du scope (les miennes, toutes pour le responsable)
    /// + le fonds prévu par ma dernière caisse fermée.</summary>
    public async Task<BoCashData> BoCashAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Cash);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var users = await BoUsersAsync(tx, ct);
        // When the caller has no entry in the user map, a role label is used as the name.
        var meName = users.GetValueOrDefault(scope.UserId)
            ?? (scope.Role == Role.Admin ? "Responsable" : "Vendeur");
        var manager = scope.Role == Role.Admin;
        // Without the cash-session feature, the screen comes back with its ready flag false and no
        // sessions.
        if (!await tx.SuperetteReadyAsync(ct))
        {
            return new(false, scope.UserId, meName, manager,
                Array.Empty<BoCashSession>(), Array.Empty<CashSession>(), null);
        }
        var now = _timeProvider.GetUtcNow();
        var open = new List<BoCashSession>();
        var closed = new List<CashSession>();
        // Reads sessions from 45 days back to 1 day ahead. Non-managers keep only their own
        // sessions.
        foreach (var s in await tx.CashSessionsAsync(now.AddDays(-45), now.AddDays(1), ct))
        {
            if (!manager && s.UserId != scope.UserId)
            {
                continue;
            }
            if (s.Status == nameof(CashSessionStatus.Open))
            {
                // Open sessions get the full view with their credit, while closed ones stay plain
                // records.
                open.Add(await BoCashSessionAsync(tx, s, ct));
            }
            else
            {
                closed.Add(s);
            }
        }
        // Mes caisses d'abord, puis les plus anciennes.
        open = open.OrderBy(o => o.View.Session.UserId != scope.UserId)
            .ThenBy(o => o.View.Session.OpenedAt).ToList();
        // The caller's most recently closed session supplies the proposed float. This is null when
        // the caller has no closed session in the window.
        var last = closed.Where(s => s.UserId == scope.UserId)
            .OrderByDescending(s => s.ClosedAt).FirstOrDefault();
        return new(true, scope.UserId, meName, manager, open,
            closed.OrderByDescending(s => s.ClosedAt).ToArray(), last?.NextFloatMinor);
    }

    /// <summary>Une caisse d'un caissier, pour le responsable ; la sienne pour lui.</summary>
    public async Task<BoCashSession> BoCashSessionAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.Cash);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var s = await tx.CashSessionAsync(id, false, ct)
            ?? throw new RuleException("CASH_SESSION_NOT_FOUND", "Caisse introuvable. / الصندوق غير موجود.", 404);
        // A missing session gives 404. Another cashier's session gives 403 unless the caller is an
        // admin.
        if (s.UserId != scope.UserId && scope.Role != Role.Admin)
        {
            throw new RuleException("FORBIDDEN",
                "Seul le responsable voit la caisse d’un autre caissier. / المسؤول وحده يرى صندوق أمين صندوق آخر.", 403);
        }
        return await BoCashSessionAsync(tx, s, ct);
    }

    /// <summary>Dépenses de la journée : mon tiroir, et les dossiers rangés (photos + facture).</summary>
    public async Task<BoExpensesData> BoExpensesAsync(Scope scope, CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null)
    {
        scope.Demand(Permission.RecordExpense);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The open flag is true only when the cash-session feature is installed and the caller has
        // an open session. The && skips the second query otherwise.
        var open = await tx.SuperetteReadyAsync(ct)
            && await tx.OpenCashSessionForAsync(scope.UserId, false, ct) is not null;
        // The range is checked only when both bounds are given; with one or no bound, all expenses
        // are read. From equal to to is accepted, and the day difference may reach 800.
        if (from is not null && to is not null && (from > to || to.Value.DayNumber - from.Value.DayNumber > 800))
        {
            throw new RuleException("INVALID_PERIOD",
                "Période invalide (800 jours au plus). / فترة غير صالحة (800 يوم على الأكثر).", 422);
        }
        var expenses = from is { } f && to is { } t
            ? await tx.ExpensesBetweenAsync(f, t, ct)
            : await tx.ExpensesAsync(ct);
        // Cancelled expenses are dropped before the list is returned.
        var list = expenses.Where(e => e.Status != nameof(ExpenseStatus.Cancelled)).ToArray();
        var users = await BoUsersAsync(tx, ct);
        return new(list, users, scope.UserId, open,
            await tx.ExpenseFileCountsAsync(ct), await tx.ExpenseFilesReadyAsync(ct));
    }

}
