using System.Linq;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async System.Threading.Tasks.Task<BoClientsData> ReadBoClientsAsync(Scope scope, bool archived, System.Threading.CancellationToken ct)
    {
        scope.Demand(Permission.Read);
        var debts = scope.Can(Permission.DebtRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The clock is read once, so every balance in this listing is computed against the same
        // day.
        var now = _timeProvider.GetUtcNow();
        var day = PromotionRules.Today(now);
        var credit = await tx.WholesaleReadyAsync(ct);
        var first = await tx.BoFirstSalesAsync(ct);
        var last = await tx.BoLastSalesAsync(ct);
        var list = new System.Collections.Generic.List<BoClient>();
        foreach (var c in await tx.CustomersAsync(ct))
            if (c.Archived == archived && !WalkInRules.Is(c))
            {
                var open = new System.Collections.Generic.List<BoOpenInvoice>();
                long refundable = 0;
                // Without the debt-read right, every client reports empty open invoices and zero
                // due, overdue and refundable amounts.
                if (debts)
                {
                    foreach (var sale in await tx.CustomerSalesAsync(c.Id, ct))
                    {
                        // Cancelled sales count for nothing here, neither in the open balance nor
                        // in the refundable total.
                        if (sale.Status == "Cancelled") continue;
                        var paid = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
                        var credited = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(x => x.TotalMinor);
                        var balance = CustomerScheduleRules.Balance(sale, paid, await tx.CustomerScheduleAsync(sale.Id, ct), day, credited);
                        // The refundable amount is added before the due check, so fully paid or
                        // overpaid sales still count toward it.
                        refundable += CustomerCreditRules.Refundable(sale, paid, credited);
                        // Only sales with a positive amount due become open invoices. A zero or
                        // negative balance is left out of the due and overdue totals.
                        if (balance.DueMinor <= 0) continue;
                        open.Add(new BoOpenInvoice(sale.Id, sale.Number, sale.PostedAt,
                            balance.Instalments.Where(i => i.DueMinor > 0).Select(i => (System.DateOnly?)i.DueOn).Min(),
                            balance.DueMinor, balance.OverdueMinor, paid, sale.Totals.TotalMinor, balance));
                    }
                }
                // Credit limits are read only when the wholesale module reports ready. Otherwise
                // the limit is null and its version is 0.
                var limit = credit ? await tx.CreditLimitAsync(c.Id, ct) : null;
                // A client without a limit gets a limit version of 0, which is then sent as its
                // expected version.
                list.Add(new BoClient(c, limit?.LimitMinor, limit?.Version ?? 0, first.TryGetValue(c.Id, out var f) ? f : null,
                    open.Sum(x => x.DueMinor), open.Sum(x => x.OverdueMinor), refundable,
                    open.OrderBy(x => x.PostedAt).ToArray(), last.TryGetValue(c.Id, out var l) ? l : null));
            }
        // Recent payments cover the last 60 days from now, and only for callers with the debt-read
        // right.
        var payments = debts
            ? await tx.BoCustomerPaymentsAsync(now.AddDays(-60), ct)
            : System.Array.Empty<BoCustomerPayment>();
        // Clients are sorted by name using the current culture and ignoring case, so the order can
        // change with the server's culture.
        var clients = list.OrderBy(x => x.Customer.Name, System.StringComparer.CurrentCultureIgnoreCase).ToArray();
        var history = payments;
        var tariffs = await tx.TariffNamesAsync(ct);
        return new BoClientsData(clients, history, tariffs, credit);
    }

    /// <summary>Enregistre un client (fiche partenaire, tarif préféré et plafond de crédit).</summary>
    public System.Threading.Tasks.Task<Customer> SaveBoClientAsync(
        Scope scope, System.Guid commandId, SaveBoClient request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "customer.saved", request, async tx =>
        {
            if (request is null || request.Id == System.Guid.Empty)
                throw new RuleException("INVALID_REQUEST", "Client invalide. / زبون غير صالح.", 422);
            static string? Opt(string? v, string label, int max) => string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, label, max);
            var d = PartnerDetailsRules.Normalize(new PartnerDetails(
                Phone: BoClientRules.Phone(request.Phone), Address: Opt(request.Address, "Adresse", 240), Email: Opt(request.Email, "E-mail", 160),
                Activity: Opt(request.Type, "Type", 40), RegistrationNumber: Opt(request.RegistrationNumber, "RC", 80),
                TaxId: Opt(request.TaxId, "IF", 80), StatisticalId: Opt(request.StatisticalId, "NIS", 80), ArticleId: Opt(request.ArticleId, "Article", 80),
                Kind: BoClientRules.Kind(request.Type ?? ""), Nin: Opt(request.Nin, "NIN", 80), Rib: Opt(request.Rib, "RIB", 80),
                City: Opt(request.City, "Ville", 80), Contact: Opt(request.Contact, "Contact", 120), NameAr: Opt(request.NameAr, "Nom en arabe", 160),
                Geo: Opt(request.Geo, "Position", 80)));
            var tariff = Opt(request.Tariff, "Prix 1 à afficher", 80);
            await tx.LockAsync("customer-details:" + request.Id, ct);
            var current = await tx.CustomerAsync(request.Id, ct);
            if ((current?.Version ?? 0) != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "Le client a changé entre-temps. Rechargez la page. / تغير الزبون في الأثناء. أعد تحميل الصفحة.", 409);
            Customer c;
            if (current is null)
            {
                // A new client takes the next free "CL-0001" code.
                await tx.LockAsync("customer-code", ct);
                var used = (await tx.CustomersAsync(ct)).Select(x => Rules.Normalize(x.Code)).ToHashSet();
                var next = used.Count + 1;
                c = CustomerRules.Create(new NewCustomer(request.Id, PartnerNewCode("CL", ref next, used), request.Name))
                    with { Details = d, PreferredTariffName = tariff };
                await tx.AddCustomerAsync(c, ct);
            }
            else
            {
                if (WalkInRules.Is(current)) throw WalkInRules.ReadOnly();
                c = current with { Name = Rules.Text(request.Name, "Nom client", 160), Details = d, PreferredTariffName = tariff,
                    Version = checked(current.Version + 1) };
                await tx.UpdateCustomerDetailsAsync(c, current.Version, ct);
            }
            // The credit ceiling is set as SetCreditLimitAsync sets it, against the version the screen read.
            if (await tx.WholesaleReadyAsync(ct))
            {
                await tx.LockAsync("customer-receivables:" + c.Id, ct);
                var limit = await tx.CreditLimitAsync(c.Id, ct);
                if ((limit?.Version ?? 0) != request.LimitVersion)
                    throw new RuleException("VERSION_CONFLICT", "Le plafond de crédit a changé. Rechargez la page. / تغير سقف الدين. أعد تحميل الصفحة.", 409);
                if (limit?.LimitMinor != request.LimitMinor)
                {
                    scope.Demand(Permission.CustomerCreditSet);
                    await tx.SaveCreditLimitAsync(new CreditLimit(c.Id, WholesaleRules.Limit(request.LimitMinor), (limit?.Version ?? 0) + 1,
                        _timeProvider.GetUtcNow(), scope.UserId), limit?.Version ?? 0, ct);
                }
            }
            return (c, c.Id);
        }, ct);

    // ——— Grossiste

    /// <summary>
    ///     Recherche paginée dans le catalogue grossiste ; total et familles viennent de la même
    ///     requête, les familles ne sont rendues que sur la première page et les coûts sont
    ///     masqués sans le droit sur les marges.
    /// </summary>
    public async System.Threading.Tasks.Task<BoCatalogSearch> BoCatalogSearchAsync(Scope scope, string? q, string? family, int offset, int limit, System.Threading.CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        var nq = CatalogueQueryRules.Normalize(new CatalogueQuery(q, null, null, null, null, false, offset, limit, null, null, 0, false));
        var fam = (family ?? "").Trim();
        // After trimming, the family filter must be at most 80 characters and contain no control
        // characters. An empty value is passed on as is.
        if (fam.Length > 80 || fam.Any(char.IsControl))
            throw new RuleException("INVALID_FILTER", "Filtre invalide. / مرشح غير صالح.", 422);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Families are only requested for the first page (offset 0). On later pages the families
        // value comes back null from the method.
        var (rows, total, families) = await tx.BoCatalogSearchAsync(nq.Search ?? "", fam, nq.Offset, nq.Limit, offset == 0, ct);
        // La fabrication sur commande n'apparaît jamais dans le catalogue Gros.
        if (rows.Any(x => x.Family == FabFamily))
        {
            // The on-demand family is removed from this page's rows only after paging, so a page
            // can hold fewer rows than the limit.
            rows = rows.Where(x => x.Family != FabFamily).ToArray();
            families = families?.Where(f => f != FabFamily).ToArray();
        }
        var costs = scope.Can(Permission.Margins);
        // Hiding costs means copying each row with a null cost. Callers with the margins right get
        // the rows unchanged.
        var page = costs ? rows : rows.Select(x => x with { CostMinor = null }).ToArray<BoCatalogItem>();
        return new BoCatalogSearch(page, total, offset == 0 ? families : null);
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<BoCatalogItem>> BoCatalogAsync(Scope scope, System.Threading.CancellationToken ct = default, bool vente = false)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var rows = await tx.BoCatalogAsync(ct);
        // Only the sales view under the "exempt" pricing mode gets a zero tax rate. The stored
        // rates stay as they are.
        if (vente && (await EffectivePricingAsync(tx, ct)).Mode == "exempt")
            rows = rows.Select(x => x with { TaxBps = 0 }).ToArray(); // TVA invisible en franchise
        return scope.Can(Permission.Margins) ? rows : rows.Select(x => x with { CostMinor = null }).ToArray();
    }

    /// <summary>
    /// When no catalogue settings are stored, the built-in defaults are used, so callers never get
    /// null.
    /// </summary>
    private static async System.Threading.Tasks.Task<CatalogueSettings> GrosSettingsAsync(IUnitOfWork tx, System.Threading.CancellationToken ct) =>
        await tx.CatalogueSettingsAsync(ct) ?? CatalogueGrosRules.Defaults;

    /// <summary>Grilles grossiste + catalogue tarifé + clients actifs.</summary>
    public async System.Threading.Tasks.Task<GrosGrillesData> GrosGrillesAsync(Scope scope, System.Threading.CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireCatalogueGrosAsync(tx, ct);
        var costs = scope.Can(Permission.Margins);
        var settings = await GrosSettingsAsync(tx, ct);
        var products = (await tx.BoGrosProductsAsync(ct)).Select(x =>
        {
            var (p, grps) = x;
            // A tier with an empty name stands for the product's base price. A named tier is
            // matched to the product's own tariffs by normalized name, and tiers the product has
            // no price for are dropped rather than shown as zero.
            var prices = settings.Coefficients.Select(t => t.Tariff == ""
                    ? new GrosTierPrice("", p.PriceMinor)
                    : ProductTariffs(p).FirstOrDefault(pt => Rules.Normalize(pt.Name) == Rules.Normalize(t.Tariff))
                        is { } tr ? new GrosTierPrice(t.Tariff, tr.PriceMinor) : null)
                .Where(v => v != null).Select(v => v!).ToArray();
            // Without the margins right, the cost is sent as 0 here, while the catalogue searches
            // send null.
            return new GrosProductRow(p.Id, p.Reference, p.Name, grps?.NameAr, p.Classification?.Family,
                p.Unit, costs ? p.CostMinor : 0L, grps?.Location, grps?.WeightGrams, grps?.VolumeCm3, prices,
                p.Version, grps?.Version ?? 0);
        }).ToArray();
        var credit = await tx.WholesaleReadyAsync(ct);
        var clients = new System.Collections.Generic.List<GrosClientRow>();
        foreach (var c in await tx.CustomersAsync(ct))
            if (!c.Archived && !WalkInRules.Is(c))
            {
                var d = c.Details;
                var limit = credit ? await tx.CreditLimitAsync(c.Id, ct) : null;
                clients.Add(new GrosClientRow(c.Id, c.Code, c.Name, d?.NameAr, d?.Activity, d?.City, d?.Phone,
                    d?.TaxId, c.PreferredTariffName, limit?.LimitMinor, c.Version, limit?.Version ?? 0));
            }
        return new GrosGrillesData(settings, products,
            clients.OrderBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase).ToArray(), costs);
    }

    /// <summary>
    /// A product with no tariff list is treated as having an empty one.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<ProductTariff> ProductTariffs(Product p) =>
        p.Tariffs ?? System.Array.Empty<ProductTariff>();

    /// <summary>Fixe le prix d'un niveau Gros pour un produit.</summary>
    public System.Threading.Tasks.Task<Product> SetGrosPriceAsync(
        Scope scope, System.Guid commandId, SetGrosPrice request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<Product>(scope, Permission.Pricing, commandId, "product.tier.price", request, async tx =>
        {
            var (next, _) = await tx.SetTierPriceAsync(request.ProductId, request.Tariff, request.PriceMinor,
                request.ExpectedVersion, _timeProvider.GetUtcNow(), commandId, ct);
            return (next, commandId);
        }, ct);


    /// <summary>Enregistre niveaux et paliers de prix après contrôle de la version attendue.</summary>
    private static async System.Threading.Tasks.Task<CatalogueSettings> SaveGrosSettingsCoreAsync(IUnitOfWork tx, CatalogueSettings current,
        System.Collections.Generic.IReadOnlyList<TierCoefficient> tiers, System.Collections.Generic.IReadOnlyList<TierBreak> breaks,
        int expected, System.DateTimeOffset at, System.Threading.CancellationToken ct)
    {
        // The version is checked before the new settings are built, so a stale editor gets a 409
        // and nothing is written.
        if (current.Version != expected)
            throw new RuleException("VERSION_CONFLICT", "Les grilles ont changé entre-temps. Rechargez la page. / تغيرت جداول الأسعار في الأثناء. أعد تحميل الصفحة.", 409);
        var next = CatalogueGrosRules.Settings(new SaveCatalogueSettings(tiers, current.RoundingMinor, current.LandingBps, expected, breaks));
        await tx.SaveCatalogueSettingsAsync(next, expected, at, ct);
        return next;
    }

    public System.Threading.Tasks.Task<GrosPricesChanged> SaveGrosTierAsync(
        Scope scope, System.Guid commandId, SaveGrosTier request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, request.Create ? "tier.created" : "tier.saved", request, async tx =>
        {
            await RequireCatalogueGrosAsync(tx, ct);
            // The lock is taken before the settings are read, so concurrent tier, break and
            // deletion edits are serialized against the same version.
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            var name = (request.Tariff ?? "").Trim();
            if (request.Create && name == "")
                throw new RuleException("INVALID_TIER", "Nom du niveau requis. / اسم المستوى مطلوب.", 422);
            // An empty name is allowed when updating. It then matches a tier whose normalized name
            // is empty.
            if (name != "") Rules.Text(name, "Nom du niveau", 80);
            // Rounding must be between 0 and 1,000,000 minor units inclusive.
            if (request.RoundingMinor is < 0 or > 1000000)
                throw new RuleException("INVALID_ROUNDING", "Arrondi invalide. / تقريب غير صالح.", 422);
            var exists = cur.Coefficients.Any(t => Rules.Normalize(t.Tariff) == Rules.Normalize(name));
            if (request.Create && exists)
                throw new RuleException("TIER_EXISTS", "Ce niveau existe déjà. / هذا المستوى موجود مسبقا.", 409);
            if (!request.Create && !exists)
                throw new RuleException("TIER_NOT_FOUND", "Niveau de prix inconnu. / مستوى سعر غير معروف.", 404);
            // The 6-tier limit applies only when creating. Updates replace a tier in place.
            if (request.Create && cur.Coefficients.Count >= 6)
                throw new RuleException("TOO_MANY_TIERS", "6 niveaux maximum. / 6 مستويات على الأكثر.", 409);
            var tier = new TierCoefficient(name, GrosRules.CoefBps(request.MarginBps),
                request.NameAr, request.Description, request.RoundingMinor);
            var next = await SaveGrosSettingsCoreAsync(tx, cur,
                request.Create ? cur.Coefficients.Append(tier).ToArray()
                    : cur.Coefficients.Select(t => Rules.Normalize(t.Tariff) == Rules.Normalize(name)
                        ? tier with { Tariff = t.Tariff } : t).ToArray(),
                cur.Breaks, request.ExpectedVersion, _timeProvider.GetUtcNow(), ct);
            // The count is the number of regenerated prices. It stays 0 when regeneration is not
            // asked for.
            var count = request.Regenerate
                ? await RegenerateAsync(tx, name, request.MarginBps, request.RoundingMinor > 0 ? request.RoundingMinor : cur.RoundingMinor, null, ct)
                : 0;
            // Tier operations return an empty command id instead of the request's.
            return (new GrosPricesChanged(next, count), System.Guid.Empty);
        }, ct);

    public System.Threading.Tasks.Task<GrosPricesChanged> DeleteGrosTierAsync(
        Scope scope, System.Guid commandId, DeleteGrosTier request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, "tier.deleted", request, async tx =>
        {
            await RequireCatalogueGrosAsync(tx, ct);
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            if (!cur.Coefficients.Any(t => Rules.Normalize(t.Tariff) == Rules.Normalize(request.Tariff)))
                throw new RuleException("TIER_NOT_FOUND", "Niveau de prix inconnu. / مستوى سعر غير معروف.", 404);
            var next = CatalogueGrosRules.Settings(new SaveCatalogueSettings(
                cur.Coefficients.Where(t => Rules.Normalize(t.Tariff) != Rules.Normalize(request.Tariff)).ToArray(),
                cur.RoundingMinor, cur.LandingBps, request.ExpectedVersion, cur.Breaks));
            await tx.SaveCatalogueSettingsAsync(next, request.ExpectedVersion, _timeProvider.GetUtcNow(), ct);
            // The settings are saved before the tier's prices are deleted, both inside the same
            // transaction.
            await tx.DeleteGrosTierAsync(request.Tariff, ct);
            return (new GrosPricesChanged(next, 0), System.Guid.Empty);
        }, ct);

    public System.Threading.Tasks.Task<GrosPricesChanged> RecalcGrosTierAsync(
        Scope scope, System.Guid commandId, RecalcGrosTier request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, "tier.recalculated", request, async tx =>
        {
            await RequireCatalogueGrosAsync(tx, ct);
            // Recalculation neither locks nor rewrites the settings. It returns the settings as
            // they were read, along with the number of prices regenerated.
            var cur = await GrosSettingsAsync(tx, ct);
            var tier = cur.Coefficients.FirstOrDefault(t => Rules.Normalize(t.Tariff) == Rules.Normalize(request.Tariff));
            if (tier == null)
                throw new RuleException("TIER_NOT_FOUND", "Niveau de prix inconnu. / مستوى سعر غير معروف.", 404);
            // Margin and rounding come from the stored tier and settings, not from the request.
            var (margin, rounding) = CatalogueGrosRules.TierEconomics(cur, tier);
            // A family narrows regeneration to that family. A null family, as used when saving a
            // tier, covers the whole catalogue.
            var count = await RegenerateAsync(tx, request.Tariff, margin, rounding, request.Family, ct);
            return (new GrosPricesChanged(cur, count), System.Guid.Empty);
        }, ct);

    public System.Threading.Tasks.Task<GrosPricesChanged> SaveGrosBreaksAsync(
        Scope scope, System.Guid commandId, SaveGrosBreaks request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync<GrosPricesChanged>(scope, Permission.Pricing, commandId, "tier.breaks.saved", request, async tx =>
        {
            await RequireCatalogueGrosAsync(tx, ct);
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            // Only the breaks change here. Tiers, rounding and landing are carried over from the
            // current settings.
            var next = CatalogueGrosRules.Settings(new SaveCatalogueSettings(cur.Coefficients,
                cur.RoundingMinor, cur.LandingBps, request.ExpectedVersion, request.Breaks));
            await tx.SaveCatalogueSettingsAsync(next, request.ExpectedVersion, _timeProvider.GetUtcNow(), ct);
            return (new GrosPricesChanged(next, 0), System.Guid.Empty);
        }, ct);





    private static async System.Threading.Tasks.Task RequireLogisticsAsync(IUnitOfWork tx, System.Threading.CancellationToken ct)
    {
        if (!await tx.LogisticsReadyAsync(ct))
            throw new RuleException("MODULE_NOT_INSTALLED", "La logistique du grossiste n’est pas installée sur ce serveur. / تسيير التوزيع لتاجر الجملة غير مثبت على هذا الخادم.", 409);
    }

    /// <summary>Regenerates one tier's prices from cost (Commerce.RestaurantPaidAndReprice's RestoreActiveSupplierIntentsAsync); returns how many changed.</summary>
    private static System.Threading.Tasks.Task<int> RegenerateAsync(IUnitOfWork tx, string tariff, int marginBps, long rounding, string? family, System.Threading.CancellationToken ct) =>
        RestoreActiveSupplierIntentsAsync(tx, tariff, family, marginBps, rounding, ct);
}
