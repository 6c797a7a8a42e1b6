using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Ventes : caisse séparée par personne, encaissements, acomptes, factures de vente et dépenses.
/// L’argent n’est jamais stocké (recalculé), le stock d’un devis ou d’une commande n’est jamais touché.
/// Contrôle des droits, jeton d’opération (idempotence) et journal d’audit.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>Un détail de facture de même produit, prix et code fiscal se regroupe ; une remise (en attente d'admin) reste une ligne à part.</summary>
    private static bool SameRecapGroup(SaleLine a, SaleLine b) => a.ProductId == b.ProductId && a.PriceMinor == b.PriceMinor && a.TaxBps == b.TaxBps && a.TaxCode == b.TaxCode && a.DiscountBps == b.DiscountBps && a.TariffName == b.TariffName && a.Name == b.Name && a.Unit == b.Unit;


    /// <summary>Une identité stable de scope par commande issue d’un devis (même devis ET même commande ⇒ même registre, prochain numéro).</summary>
    private static Guid ChainScopeId(Guid seed, Guid source)
    {
        // The hash input is the seed GUID, "/order/", then the source GUID. The same scope and
        // source always hash to the same value, so a recomputed chain gets back the same scope
        // identity.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed.ToString("D") + "/order/" + source.ToString("D")));
        // The first 16 bytes of the SHA-256 digest become the GUID. This keeps the id
        // deterministic across calls, whereas Guid.NewGuid would open a new register every time.
        return new(hash.AsSpan(0, 16));
    }

    /// <summary>Les devis composant une chaîne d’avant-vente (un par commande réelle).</summary>
    private static IReadOnlyList<Guid> ComponentQuotes(RecapChainGraph g) => g.Orders.Where(o => o.Quote is not null).Select(o => o.Quote!.Id).Order().ToArray();

    /// <summary>Le devis de référence de la chaîne : celui du document d’origine, sinon la première commande.</summary>
    private static ChainGraph MainRecapScope(RecapChainGraph g) => g.Orders.FirstOrDefault(o => (g.Kind == "Quote" && o.Quote?.Id == g.SourceId) || (g.Kind == "Order" && o.Order.Id == g.SourceId) || (g.Kind == "Delivery" && o.Deliveries.Any(d => d.Id == g.SourceId))) ?? g.Orders[0];

    private static SalesChainView RecapChainView(RecapChainGraph g)
    {
        ChainGraph main = MainRecapScope(g);
        // Per-group members are computed only when the source document is an invoice. In that case
        // Single requires the source id to be one of the chain's recap sales.
        Dictionary<int, List<RecapMember>>? invoicing = g.Kind == "Invoice" ? RecapMembers(g, g.Recaps.Single(r => r.Sale.Id == g.SourceId)) : null;
        // The discount list and the order-number list are both sorted by the same key, so the two
        // lists stay aligned index by index. Order numbers are de-duplicated per group.
        return new SalesChainView(g.Kind, g.SourceId, g.Snapshot, main.Quote, main.Order, [.. g.Orders.SelectMany(o => o.Deliveries)], [.. g.Recaps.Select(r => r.Sale)], [.. g.Orders.Select(o => o.Order)], [.. g.Recaps.Select(r => r.Info)], ComponentQuotes(g), invoicing is null ? null : [.. invoicing.OrderBy(p => p.Key).Select(p => GroupDiscount(p.Value))], invoicing is null ? null : [.. invoicing.OrderBy(p => p.Key).Select(p => string.Join(", ", p.Value.Select(m => g.Orders.Single(o => o.Order.Id == m.OrderId).Order.Number).Distinct()))]);
    }

    private Task<RecapChainBuild> BuildRecapChainAsync(IUnitOfWork tx, Scope scope, RecapChainGraph g, SalesChainEdit request, CancellationToken ct)
        => RecapChainAsync(tx, scope, request, g, ct);


    // ———————— Ventes : caisse, encaissements, acomptes, factures de vente, dépenses ————————
    //
    // La caisse séparée par personne est le cœur du contrôle anti-erreur : chaque vendeur ou
    // chaque responsable gère sa propre caisse — ses espèces en main, ses ventes, ses
    // encaissements, ses acomptes. La clôture rapproche ce qu’il a en main de ce qui lui est
    // dû (espèces : fond de caisse + ventes espèces + encaissements + reliquat d’acompte −
    // remboursements au client + entrées − sorties). Le montant attendu n’est jamais stocké :
    // il est recalculé à chaque lecture depuis les movements, en centimes entiers.

    /// <summary>Trace une ouverture du tiroir-caisse par l’appelant : motif, caisse ouverte éventuelle, idempotent par jeton.</summary>
    public async Task<DrawerOpening> OpenDrawerAsync(Scope scope, Guid commandId, DrawerOpen request, CancellationToken ct = default) => await ExecuteAsync(scope, Permission.Sell, commandId, "drawer.opened", request, async tx =>
    {
        RequireSuperette(await tx.SuperetteReadyAsync(ct));
        string reason = Rules.Text(request.Reason, "Motif", 160);
        // This role-based label is the fallback name, used when the users module is missing or the
        // user cannot be found.
        string name = scope.Role == Role.Manager ? "Responsable" : "Vendeur";
        AppUser? user = null;
        if ((await tx.UsersReadyAsync(ct)) && (user = await tx.AppUserAsync(scope.UserId, ct)) is not null)
        {
            name = user.DisplayName;
        }
        // The opening is linked to the caller's open session, if there is one. Without a session
        // it is still recorded, with a null session id.
        CashSession? open = await tx.OpenCashSessionForAsync(scope.UserId, false, ct);
        DrawerOpening record = new(Guid.NewGuid(), clock.GetUtcNow(), scope.UserId, name, reason, open?.Id, request.Physical);
        await tx.SaveSupFlagAsync(DrawerKind, record.Id, JsonSerializer.Serialize(record, Wire.Json), ct);
        return (record, record.Id);
    }, ct);

    /// <summary>Journal des ouvertures du jour : un responsable voit tous les vendeurs, un vendeur ne voit que les siennes.</summary>
    public async Task<IReadOnlyList<DrawerOpening>> DrawerOpeningsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sell);
        await using IUnitOfWork tx = await store.BeginReadAsync(scope, ct);
        if (!(await tx.SuperetteReadyAsync(ct)))
        {
            return [];
        }
        // "Today" is computed with the same rule as each opening's timestamp, so both sides of the
        // comparison use the same day boundary.
        DateOnly day = PromotionRules.Today(clock.GetUtcNow());
        // Scope courant restreint : re-vérifier le rôle ici pour ne pas livrer les ouvertures d’autres vendeurs à un '[Permission.Sell]'-only.
        bool manager = scope.Role == Role.Manager;
        IReadOnlyList<(Guid Id, string Body)> flags = await tx.SupFlagsAsync(DrawerKind, ct);
        // Only today's openings are kept. A non-manager sees only their own, because the role is
        // checked again here. The newest opening comes first.
        return flags.Select(x => JsonSerializer.Deserialize<DrawerOpening>(x.Body, Wire.Json)!).Where(o => PromotionRules.Today(o.At) == day && (manager || o.UserId == scope.UserId)).OrderByDescending(o => o.At).ToArray();
    }

    // ———————— Dépenses : justificatifs ————————
    //
    // Des pièces jointes à une dépense (facture fournisseur, photo du ticket, reçu). Jusqu’à
    // dix fichiers par dépense. L’enregistrement coûte une écriture — audit compris — et est
    // donc protégé par Depenses.

    /// <summary>Joint un justificatif à une dépense existante : fichier validé, 10 au plus par dépense.</summary>
    public async Task<ExpenseFile> AddExpenseFileAsync(Scope scope, AddExpenseFile request, CancellationToken ct = default)
    {
        scope.Demand(Permission.Expenses);
        (string name, string type, byte[] data) = ExpenseFileRules.Validate(request);
        await using IUnitOfWork tx = await store.BeginAsync(scope, ct);
        if (!(await tx.ExpenseFilesReadyAsync(ct)))
        {
            throw new RuleException("MODULE_NOT_INSTALLED", "Justificatifs non installés : ils s’installent avec la mise à jour. / وثائق الإثبات غير مثبتة: تُثبت مع التحديث.", 409);
        }
        _ = await tx.ExpenseAsync(request.ExpenseId, ct) ?? throw new RuleException("NOT_FOUND", "Dépense introuvable. / المصروف غير موجود.", 404);
        // The count and the insert are not guarded by a lock here. Ten is the limit checked before
        // each add.
        int existing = (await tx.ExpenseFilesAsync(request.ExpenseId, ct)).Count;
        if (existing >= 10)
        {
            throw new RuleException("TOO_MANY_FILES", "10 justificatifs au plus par dépense. / 10 وثائق إثبات على الأكثر لكل مصروف.", 409);
        }
        var file = new ExpenseFile(Guid.NewGuid(), request.ExpenseId, name, type, data.Length, clock.GetUtcNow(), scope.UserId);
        await tx.AddExpenseFileAsync(file, data, ct);
        await tx.AuditAsync("expense.file.added", request.ExpenseId, ct);
        await tx.CommitAsync(ct);
        return file;
    }

    /// <summary>Métadonnées des justificatifs d’une dépense, jamais les octets (récupérés par la route dédiée protégée par Expenses).</summary>
    public async Task<IReadOnlyList<ExpenseFile>> ExpenseFilesAsync(Scope scope, Guid expenseId, CancellationToken ct = default)
    {
        scope.Demand(Permission.Expenses);
        await using IUnitOfWork tx = await store.BeginReadAsync(scope, ct);
        return (await tx.ExpenseFilesReadyAsync(ct)) ? await tx.ExpenseFilesAsync(expenseId, ct) : [];
    }

    /// <summary>Les octets d’un justificatif, ou rien si le module n’est pas installé ou que l’identifiant est inconnu (le gestionnaire renvoie alors 404 sans distinguer les deux cas).</summary>
    public async Task<(ExpenseFile File, byte[] Data)?> ExpenseFileAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.Expenses);
        await using IUnitOfWork tx = await store.BeginReadAsync(scope, ct);
        return (await tx.ExpenseFilesReadyAsync(ct)) ? await tx.ExpenseFileAsync(id, ct) : null;
    }

    // ——— Dépenses ———

    /// <summary>La page Dépenses : toutes les dépenses.</summary>
    /// <remarks>Lecture seule protégée par <see cref="Permission.Expenses"/>.</remarks>
    public async Task<IReadOnlyList<Expense>> ExpensesAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Expenses);
        await using IUnitOfWork tx = await store.BeginReadAsync(scope, ct);
        return await tx.ExpensesAsync(ct);
    }

    /// <summary>Corrige une dépense : verrou par dépense, règles de modification, jeton d’opération et audit.</summary>
    public async Task<Expense> ChangeExpenseAsync(Scope scope, Guid commandId, ChangeExpense request, CancellationToken ct = default) => await ExecuteAsync(scope, Permission.Expenses, commandId, "expense.changed", request, async tx =>
    {
        // The per-expense lock serialises concurrent edits of the same expense before it is read.
        await tx.LockAsync("expense:" + request.Id, ct);
        Expense current = await tx.ExpenseAsync(request.Id, ct);
        Expense next = ExpenseRules.Apply(current, request, scope, clock.GetUtcNow());
        await tx.SaveExpenseAsync(next, ct);
        return (next, next.Id);
    }, ct);

    // ———————— Commandes de fabrication sur commande ————————

    private static RuleException FabNotFound() => new("FAB_NOT_FOUND", "Commande de fabrication introuvable. / طلبية التصنيع غير موجودة.", 404);

    /// <summary>Même message côté lecture et écriture : dire d’abord qu’il manque l’outillage.</summary>
    private static async Task RequireFabInstalledAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!(await tx.FabricationReadyAsync(ct)))
        {
            throw new RuleException("FABRICATION_NOT_INSTALLED", "Fabrication sur commande non installée sur cette base : lancer le serveur une fois avec --init-fabrication après sauvegarde. / وحدة التصنيع حسب الطلب غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-fabrication بعد النسخ الاحتياطي.", 409);
        }
    }

    private static async Task<bool> FabEnabledAsync(IUnitOfWork tx, CancellationToken ct) => LicensedSettings(await tx.ModuleSettingsAsync(ct)).Enabled.Contains("fabrication");

    /// <summary>Garde des écritures de fabrication : module installé et activé.</summary>
    private static async Task RequireFabricationAsync(IUnitOfWork tx, CancellationToken ct)
    {
        await RequireFabInstalledAsync(tx, ct);
        if (!(await FabEnabledAsync(tx, ct)))
        {
            throw new RuleException("FABRICATION_OFF", "Le module « Fabrication sur commande » est désactivé : le responsable l’active dans Réglages › Activités et modules. / وحدة « التصنيع حسب الطلب » معطلة: يفعّلها المسؤول في الإعدادات › الأنشطة والوحدات.", 409);
        }
    }

    private static async Task<FabSettings> FabSettingsOfAsync(IUnitOfWork tx, CancellationToken ct) => await tx.FabSettingsAsync(ct) ?? FabricationRules.Defaults;

    /// <summary>Sans le droit de voir les coûts, les coûts matières et main-d'œuvre sont masqués.</summary>
    private static FabOrder FabHide(Scope scope, FabOrder o) => scope.Can(Permission.SetCosts) ? o : o with { CostMaterialsMinor = 0, CostLabourMinor = 0 };

    private DateOnly FabToday() => CashDayRules.Day(clock.GetUtcNow());

    private static async Task<FabOrder> FabLoadAsync(IUnitOfWork tx, Guid id, bool locked, CancellationToken ct) => await tx.FabOrderAsync(id, locked, ct) ?? throw FabNotFound();

    // ---- Numérotation : préfixe CMF, par année, AAAA-00000N.
    private static async Task<string> FabNumberAsync(IUnitOfWork tx, DateTimeOffset at, CancellationToken ct)
    {
        // The lock serialises numbering, so two orders created in the same year cannot both read
        // the same count. For example, a count of 41 in 2025 gives CMF-2025-000042.
        await tx.LockAsync("number:fab", ct);
        int year = CashDayRules.Day(at).Year;
        long n = await tx.FabOrderCountAsync(year, ct);
        return string.Format(CultureInfo.InvariantCulture, "CMF-{0}-{1:000000}", year, n + 1);
    }

    private static async Task<string> FabReceiptNumberAsync(IUnitOfWork tx, DateTimeOffset at, CancellationToken ct)
    {
        // The receipt counter has its own lock and its own yearly count, separate from order
        // numbers. For example, a count of 6 gives RA-2025-000007.
        await tx.LockAsync("number:fab-receipt", ct);
        int year = CashDayRules.Day(at).Year;
        long n = await tx.FabPaymentCountAsync(year, ct);
        return string.Format(CultureInfo.InvariantCulture, "RA-{0}-{1:000000}", year, n + 1);
    }

    // ---- Caisse & banque : l'acompte passe par la caisse ouverte ou par le compte choisi, comme à l'encaissement de la vente.
    private async Task<bool> FabDrawerAsync(IUnitOfWork tx, Scope scope, string kind, long amount, string reason, CancellationToken ct)
    {
        // A zero or negative amount, or a missing superette module, touches no till, and false
        // tells the caller no cash move was made.
        if (amount <= 0 || !(await tx.SuperetteReadyAsync(ct)))
        {
            return false;
        }
        CashSession? session = await tx.OpenCashSessionForAsync(scope.UserId, true, ct);
        if (session is null)
        {
            // With no open session, the deposit is refused only when the settings require a
            // session. Otherwise it simply does not go through the till.
            if ((await tx.SuperetteSettingsAsync(ct)).RequireCashSession)
            {
                throw new RuleException("CASH_SESSION_REQUIRED", "Ouvrez d’abord votre caisse (fond de caisse) : menu Ventes › Ma caisse. / افتح صندوقك أولا (رصيد الافتتاح): قائمة المبيعات › صندوقي.", 409);
            }
            return false;
        }
        // The move is recorded as cash on the caller's own session. The reason is capped at 160
        // characters.
        await tx.AddCashSessionMoveAsync(new CashSessionMove(Guid.NewGuid(), session.Id, kind, null, "Cash", amount, clock.GetUtcNow(), Rules.Text(reason, "Motif", 160), scope.UserId), ct);
        return true;
    }

    private async Task<Guid?> FabAccountAsync(IUnitOfWork tx, string method, Guid? accountId, CancellationToken ct)
    {
        Guid id;
        // Cash, or a missing account, means no account entry. Only a non-cash method with a chosen
        // account goes through treasury.
        if (method == "Cash" || accountId is not { } selected)
        {
            return null;
        }
        else
        {
            id = selected;
        }
        await RequireTreasuryAsync(tx, ct);
        TreasuryAccount account = await OpenAccountForEntryAsync(tx, id, TreasuryToday(), ct);
        return account.Id;
    }

    /// <summary>
    /// Avant un mouvement sur un compte choisi : refuse un compte clos depuis le choix.
    /// </summary>
    private async Task FabAccountStillOpenAsync(IUnitOfWork tx, Guid? accountId, CancellationToken ct, string of = "de cet acompte", string ofAr = "لهذا التسبيق")
    {
        if (accountId is not { } id)
        {
            return;
        }
        // OpenAccountForEntryAsync checks the account as of today. The fresh read below then
        // refuses an account closed since it was chosen.
        _ = await OpenAccountForEntryAsync(tx, id, TreasuryToday(), ct);
        TreasuryAccount recorded = await tx.TreasuryAccountAsync(id, ct) ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
        if (recorded.Active) return;
        throw new RuleException("ACCOUNT_CLOSED", $"Le compte a été clos depuis que vous l'avez choisi {of} : rafraîchissez et recommencez. / أُقفل الحساب منذ أن اخترته {ofAr}: حدّث ثم أعد المحاولة.");
    }

    // ---- Client de passage : créé au premier besoin, sous un code libre.
    private static async Task<Customer> FabWalkInAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // The customer-code lock keeps two concurrent requests from both creating a walk-in
        // customer or both picking the same code.
        await tx.LockAsync("customer-code", ct);
        Customer? existing = await tx.WalkInCustomerAsync(ct);
        if (existing is not null)
        {
            return existing;
        }
        string code = "PASSAGE";
        int suffix = 1;
        // Tries PASSAGE first, then PASSAGE-1, PASSAGE-2 and so on, until a code is unused.
        while (await tx.CustomerCodeUsedAsync(code, ct))
        {
            code = "PASSAGE-" + suffix.ToString(CultureInfo.InvariantCulture);
            suffix++;
        }
        Customer created = WalkInRules.Create(Guid.NewGuid(), code);
        await tx.AddCustomerAsync(created, ct);
        return created;
    }

    /// <summary>Recalcule le cache soldé depuis les lignes d'avance concrètes : jamais de delta, donc double acompte impossible.</summary>
    private async Task<FabOrder> FabRecountAsync(IUnitOfWork tx, FabOrder o, CancellationToken ct)
    {
        FabOrder next = o;
        // The paid state is rebuilt from every recorded payment, never adjusted by a delta, so a
        // repeated request cannot count a deposit twice.
        IReadOnlyList<FabPayment> all = await tx.FabPaymentsAsync(o.Id, ct);
        return FabricationRules.Paid(next, all);
    }

    /// <summary>
    /// Réglages de la fabrication + comptes d'encaissement choisissables + comptes par défaut : tout ce dont la fiche a besoin pour acompter et approvisionner
    /// </summary>
    public async Task<FabSettingsView> FabricationSettingsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Account);
        await using IUnitOfWork tx = await store.BeginReadAsync(scope, ct);
        if (!(await tx.FabricationReadyAsync(ct)))
        {
            // When the tables are missing, the view reports not installed and disabled, with
            // defaults and no accounts, instead of failing.
            return new FabSettingsView(false, false, FabricationRules.Defaults, FabricationRules.Templates, null, null);
        }
        var (accounts, defaults) = await FabAccountsAsync(tx, ct);
        bool enabled = await FabEnabledAsync(tx, ct);
        FabSettings settings = await FabSettingsOfAsync(tx, ct);
        return new(true, enabled, settings, FabricationRules.Templates, accounts, defaults);
    }
}
