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

    /// <summary>La chaîne complète d’un document d’avant-vente : le devis, les commandes générées (scopes distincts) et la facture de recap.</summary>
    private async Task<RecapChainGraph> RecapChainGraphAsync(IUnitOfWork tx, Scope scope, string kind, Guid id, CancellationToken ct)
    {
        Guid hub;
        if (kind == "Quote")
        {
            hub = id;
        }
        else if (kind == "Order")
        {
            hub = (await OrderAsync(tx, id, ct, locked: false, scope: scope)).Id;
        }
        else
        {
            // Kinds other than "Quote" and "Order" are validated before the delivery lookup, so an
            // unknown kind fails here and not on a missing row.
            DeliveryRules.Validate(kind);
            // For a delivery, the hub is the delivery's CustomerOrderId, which is then looked up
            // as a quote id. The chain is only found when that id matches a quote.
            hub = (await DeliveryAsync(tx, id, ct, locked: false, scope: scope)).CustomerOrderId;
        }
        CustomerQuote quote = await tx.QuoteByIdAsync(hub, ct) ?? throw CommerceFail.E("QUOTE_NOT_FOUND", "Devis introuvable");
        IReadOnlyList<CustomerOrder> all = await tx.OrdersByQuoteAsync(hub, ct);
        // A quote with no generated orders still produces a one-order chain. That order is read
        // under the scope derived from the quote, so MainRecapScope and g.Orders[0] always have an
        // entry to return.
        IReadOnlyList<CustomerOrder> orders = all.Count > 0 ? all : [await OrderAsync(tx, hub, ct, locked: false, scope: ChainScopeId(scope.Id, hub), quoteId: quote.Id)];
        List<ChainGraph> graphs = [];
        foreach (CustomerOrder order in orders)
        {
            graphs.Add(new(order, await tx.DeliveriesByOrderAsync(order.Id, ct), await tx.DeliveryInvoicesOfOrderAsync(order.Id, ct), await tx.InvoicesByOrderAsync(order.Id, ct)));
        }
        IReadOnlyList<RecapInfo> recaps = await tx.RecapsOfQuoteAsync(quote.Id, ct);
        IReadOnlyList<Sale> invoices = await tx.SalesByQuoteAsync(quote.Id, ct);
        List<RecapChainInvoice> chain = [];
        foreach (Sale invoice in invoices)
        {
            // Single throws when an invoice of the quote has no recap entry or has two of them.
            // The chain view depends on exactly one entry per invoice.
            RecapInfo info = recaps.Single(r => r.InvoiceId == invoice.Id);
            // Every invoice kind must match exactly one entry in RecapRules.All. Its Sign sets the
            // direction of the remaining amount.
            RecapOp closed = RecapRules.All.Single(o => o.Kind == invoice.Kind);
            IReadOnlyList<CustomerePayment> payments = await tx.CustomerePaymentsBySaleAsync(invoice, ct);
            // Only a deposit invoice takes an advance, and only its first payment counts. Later
            // payments on the same deposit are ignored here.
            CustomerePayment? advance = invoice.Kind == RecapRules.DepositKind ? payments.FirstOrDefault() : null;
            // A deposit invoice contributes the negated applied total and receives the chain list
            // built so far, meaning the invoices that come before it. Any other invoice
            // contributes the negated first payment, or its rest when it has no payment. Invoice
            // order therefore changes the result.
            chain.Add(new(invoice, info, payments, closed.Sign * -invoice.RestMinor, invoice.Kind == RecapRules.DepositKind ? -RecapRules.AppliedTotal(invoice) : advance is { } a ? -a.AmountMinor : invoice.RestMinor, invoice.Kind == RecapRules.DepositKind ? chain : []));
        }
        return new(kind, id, quote, graphs, chain);
    }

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

    private async Task<RecapChainBuild> BuildRecapChainAsync(IUnitOfWork tx, Scope scope, RecapChainGraph g, SalesChainEdit request, CancellationToken ct)
    {
        DateOnly today = CashDayRules.Day(clock.GetUtcNow());
        ChainGraph main = MainRecapScope(g);
        CustomerQuote quote = request.Quote is null ? main.Quote! : request.Quote with { Id = main.Quote!.Id, Number = main.Quote.Number, CreatedOn = main.Quote.CreatedOn };
        // Rejects an edit whose expiry, judged from today, ends later than the expiry judged from
        // the quote's creation date. Keeping the original Id, Number and CreatedOn above prevents
        // the date from being reset to get around this.
        if (quote.Expired(today) > quote.Expired(main.Quote!.CreatedOn)) throw CommerceFail.E("QUOTE_EXPIRY_NOT_EXTENDABLE", "Prolongation du prix non autorisée");
        // Every order that has a non-cancelled delivery or a paid invoice must be present in the
        // request by its Existing id. Otherwise the whole edit fails.
        IReadOnlyList<CustomerOrder> retained = [.. g.Orders.Where(o => o.Deliveries.Any(d => d.Status != "Cancelled") || o.Invoices.Any(s => s.Status == OrderRules.Paid)).Select(o => request.Orders.FirstOrDefault(x => x.Existing == o.Order.Id) ?? throw CommerceFail.E("DELIVERY_SCOPE_RETAINED", "Toutes les commandes avec ventilation ou réglement sont nécessaires"))];
        // Stops two request entries from claiming the same existing order.
        if (retained.Select(x => x.Existing).Distinct().Count() != retained.Count) throw CommerceFail.E("ORDER_RETAINED_DUPLICATE", "1 commande à l’origine par scope");
        // x.Single() throws when the request gives two movements for one recap. The indexer on the
        // next loop throws when a recap has no movement.
        Dictionary<Guid, DeliveryRecap> movements = request.Deliveries.GroupBy(m => m.RecapId).ToDictionary(x => x.Key, x => x.Single());
        InvoiceMovement[][] components = new InvoiceMovement[g.Recaps.Count][];
        for (int i = 0; i < g.Recaps.Count; i++)
        {
            RecapChainInvoice item = g.Recaps[i];
            DeliveryRecap mine = movements[item.Sale.Id];
            // The selected line indexes are sorted so the SequenceEqual below matches them
            // regardless of the order they were sent in. taken[0] throws when the selection is
            // empty.
            int[] taken = mine.SourceLines.OrderBy(x => x).ToArray();
            SaleLine firstTaken = item.Sale.Lines[taken[0]];
            // Exactly one recorded movement must cover the same products and the same sorted
            // indexes as the selection. Otherwise Single throws.
            InvoiceMovement hit = item.Info.Movements.Single(m => m.Indexes.Select(ix => item.Sale.Lines[ix].ProductId).Distinct().Order().SequenceEqual(taken.Select(ix => firstTaken.ProductId).Distinct().Order()) && m.Indexes.SequenceEqual(taken.OrderBy(ix => ix)));
            // The components are the sub-movements whose group key starts with the matched key
            // followed by ":". The trailing colon keeps a key like "1:1" from also matching
            // "1:10".
            components[i] = RecapRules.Movements(item.Sale).Where(o => o.LogicalLine.GroupKey.StartsWith(hit.LogicalLine.GroupKey + ":", StringComparison.Ordinal)).ToArray();
        }
        // Par commande : ce qui reste en attente plus ce qui est rattaché à un des recaps + intersection exacte avec les quantités réellement prises.
        foreach (var orderGroup in g.Recaps.Zip(components).SelectMany(c => c.Second.Select(o => new { Order = c.First.Sale.CustomerOrderId, Taken = new DocumentGroupUnit(o.Line, o.Quantity) })).GroupBy(x => x.Order))
        {
            CustomerOrder order = g.Orders.Single(o => o.Order.Id == orderGroup.Key).Order;
            // Takes the order's stored group units minus those taken by the recaps. What is left
            // has to equal exactly what RecapRules.Complete derives for the order.
            DocumentGroupUnit[] expected = (await tx.SaleGroupsByOrderAsync(order.Id, ct)).Except(orderGroup.Select(x => x.Taken), DocumentGroupUnitComparer.Instance).ToArray();
            if (!expected.SequenceEqual(RecapRules.Complete(order.Sale, order.Documents, order.Groups), DocumentGroupUnitComparer.Instance)) throw CommerceFail.E("TAKEN_GROUPS_MISMATCH", "Les éléments facturés ne correspondent pas aux groupes réellement pris");
            // Quantities taken for the same unit across several recaps are summed under checked
            // arithmetic, so an overflow throws instead of wrapping.
            Dictionary<DocumentGroupUnit, long> plan = orderGroup.GroupBy(x => x.Taken, DocumentGroupUnitComparer.Instance).ToDictionary(x => x.Key, x => x.Aggregate(0L, (s, v) => checked(s + v.Taken.Quantity)), DocumentGroupUnitComparer.Instance);
            // Each taken unit needs a positive total and must be one of the expected units, and
            // the totals must follow the quantities of the order's groups. A group therefore
            // cannot be split or taken only in part.
            if (orderGroup.Any(x => plan[x.Taken] <= 0) || plan.Keys.Any(size => !expected.Contains(size, DocumentGroupUnitComparer.Instance)) || !plan.Select(x => x.Value).Sequence().SequenceEqual(order.Groups.Select(x => x.Logical.Line.Quantity))) throw CommerceFail.E("TAKEN_GROUPS_INVALID", "Chaque élément pris doit rester entier et complet en une fois");
        }
        // Stock is planned only when the snapshot has no quote document and at least one delivery
        // is not linked to a commande. In every other case it stays null.
        string? preSaleStock = !g.Snapshot.Documents.OfType<CustomerQuote>().Any() && g.Orders.SelectMany(o => o.Deliveries).Any(d => d.CommandeId is null)
            ? SaleRules.PlanAndAllocate(main.Quote!.Sale, g.Recaps.Select(r => r.Sale), await tx.AllPricingRulesAsync(ct))?.Stock
            : null;
        for (int ii = 0; ii < g.Recaps.Count; ii++)
        {
            RecapChainInvoice item = g.Recaps[ii];
            Sale consumed = item.Sale;
            // Each consumed invoice is rebuilt from its own lines and settlement and must come out
            // equal to the stored sale. A validated invoice therefore cannot change amounts
            // through this path.
            if (recomputed(new SaleIssueRequest(null, consumed.Lines.Select(l => new CartLineRequest(l.ProductId, l.Quantity, l.PriceKind, l.CustomUnitPriceMinor, l.ProvidedTariffName, l.DiscountBps)).ToArray(), consumed.Settlement.Method, consumed.Settlement.PaidMinor, consumed.Settlement.AccountId, consumed.Customerer.CustomereceiverId, consumed.SaleDate, consumed.SalesAgentId, consumed.Comment, consumed.DiscountNeedsAdmin)) != consumed) throw CommerceFail.E("CONSUMED_TOTALS_MISMATCH", "Une facture déjà validée ne peut pas changer de montants : utilisez un avoir.");
        }
        bool backfill = g.Kind == "Quote";
        // This local function recomputes against the main quote's sale, with the customer kind set
        // to 1 when there is a receiver and 0 when there is none. The admin discount cap from the
        // request applies.
        Sale? recomputed(SaleIssueRequest x) => SaleRules.Recompute(main.Quote!.Sale with { Customerer = new() { Kind = x.CustomereceiverId is null ? 0 : 1, CustomereceiverId = x.CustomereceiverId } }, x, request.MaxDiscountPercent);
        Snapshot s = g.Snapshot;
        for (int it = 0; it < g.Recaps.Count; it++)
        {
            RecapChainInvoice item = g.Recaps[it];
            if (backfill)
            {
                // In quote mode the customer of each recap is copied onto the quote and onto new
                // orders, meaning those with a null Existing. Existing orders keep their own
                // customer. Orders are matched to g.Orders by position.
                s = s with { Quotes = [s.Quotes[0] with { Sale = main.Quote!.Sale with { Customerer = new() { Kind = item.Sale.Customerer.Kind, CustomereceiverId = item.Sale.Customerer.CustomereceiverId } } }], Orders = [.. s.Orders.Select((order, oi) => order with { Sale = g.Orders[oi].Order.Sale with { Customerer = new() { Kind = order.Existing is null ? item.Sale.Customerer.Kind : g.Orders[oi].Order.Sale.Customerer.Kind, CustomereceiverId = order.Existing is null ? item.Sale.Customerer.CustomereceiverId : g.Orders[oi].Order.Sale.Customerer.CustomereceiverId } } })], Sales = [.. s.Sales.Select(x => x == item.Sale ? recomputed(new(null, [new(x.ProductId, x.Weighed?.Quantity ?? x.Quantity, x.PriceKind, x.CustomUnitPriceMinor, x.ProvidedTariffName, x.DiscountBps)], x.Settlement.Method, x.Settlement.PaidMinor, x.Settlement.AccountId, x.Customerer.CustomereceiverId, x.SaleDate, x.SalesAgentId, x.Comment, x.DiscountNeedsAdmin)) ?? throw CommerceFail.E("TOTALS_RECOMPUTE_FAILED", "Totaux non recalculables") : x)] };
            }
            else
            {
                // A deposit is reset to an empty settlement, keeping only its indexes, and loses
                // its movements. Any other sale is recomputed.
                s = s with { Sales = [.. s.Sales.Select(x => x == item.Sale ? (item.Sale.Kind == RecapRules.DepositKind ? item.Sale with { Settlement = Settlement.Empty with { Indexes = item.Sale.Settlement.Indexes }, Movements = [] } : Evsaria.Core.RECAP.Recompute(item.Sale)) : x)] };
                // Each invoice line absorbs the matching component quantities, with amounts
                // re-derived by AmountOf. The line's identity and tariff fields are carried over
                // from the original line, so only the quantity, the amount and the logical line
                // change.
                SaleLine[] line = item.Sale.Lines.Select(l => components[it].Where(m => m.Line.ProductId == l.ProductId && m.Line.Unit == l.Unit && m.Line.PriceMinor == l.PriceMinor && m.Line.TaxBps == l.TaxBps && m.Line.TaxCode == l.TaxCode && m.Line.DiscountBps == l.DiscountBps).Select(m => m.Line with { Quantity = m.Quantity, AmountMinor = RecapRules.AmountOf(m.Line.Unit, m.Quantity, m.Line.PriceMinor) }).Aggregate(l, (a, m) => m with { ProductId = a.ProductId, Unit = a.Unit, PriceMinor = a.PriceMinor, TaxBps = a.TaxBps, TaxCode = a.TaxCode, DiscountBps = a.DiscountBps, TariffName = a.TariffName, Replaces = a.Replaces, ChainScopeKey = l.ChainScopeKey, LogicalLine = l.LogicalLine with { Line = m, Reason = a.LogicalLine.Reason }, ManualTariffName = a.ManualTariffName, SystemTariffName = a.SystemTariffName, DefaultTariffName = a.DefaultTariffName, FromSystemTariff = a.FromSystemTariff, FromTariffRule = a.FromTariffRule, RuleDestination = a.RuleDestination, Promotion = a.Promotion })).ToArray();
                s = s with { Sales = [.. s.Sales.Select((x, i) => x == item.Sale ? Evsaria.Core.RECAP.Recompute(item.Sale with { Lines = line, Movements = RecapRules.Movements(item.Sale) with { AmountMinor = RecapRules.Movements(item.Sale).AmountMinor } }) ?? throw CommerceFail.E("TOTALS_RECOMPUTE_FAILED", "Totaux non recalculables") : x)] };
            }
            // A final recompute runs on every pass, so every touched sale ends with consistent
            // totals. A failure raises TOTALS_RECOMPUTE_FAILED.
            s = s with { Sales = [.. s.Sales.Select((x, i) => x == item.Sale ? Evsaria.Core.RECAP.Recompute(x) ?? throw CommerceFail.E("TOTALS_RECOMPUTE_FAILED", "Totaux non recalculables") : x)] };
        }
        ComponentPlan[] plans = [.. g.Recaps.Select((v, ii) => new ComponentPlan(v.Sale, components[ii], null, false))];
        // Admin approval is flagged whenever a new order exists, or when any order or recap sale
        // needs a discount approval or carries a gift mode.
        return new(quote, main.Quote!.Snapshot["quote"]!.Deserialize<QuoteState>(Wire.Json)!.Status, [.. g.Recaps.Select(v => v.Sale)], s, request.MaxDiscountPercent, [.. retained], [.. request.Deliveries], plans, request.Orders.Except(retained).ToArray(), request.NewOrders, g.Orders.Any(o => o.Existing is null) || g.Orders.Select(o => o.Order.Sale).Concat(g.Recaps.Select(r => r.Sale)).Any(x => x.DiscountNeedsAdmin || x.GiftMode != RecapRules.None), preSaleStock);
    }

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
        if (!recorded.ClosedOn.HasValue) return;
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
