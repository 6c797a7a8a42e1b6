/*
 * Reads regulated-product flags and turns them into price ceilings that sale lines and catalogue
 * prices are checked against. It also builds the restock shortage overview, saves per-product
 * reorder thresholds, generates one purchase order per supplier, and picks the "written by" name
 * on documents. RegFlagsAsync is the shared source: CeilingsAsync, the check methods and the
 * public read endpoints all start from its dictionary. Public reads open their own read
 * transaction after a permission demand, while writes run inside ExecuteAsync under one command
 * id.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{

    /// <summary>
    /// Ids of products flagged as regulated (<c>sup_product.flags.regulated</c>), sorted.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> RegulatedIdsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The set comes unordered, so sorting here gives callers a stable list of ids.
        var r = await RegulatedAsync(tx, ct);
        return r.Order().ToArray();
    }

    static async Task<IReadOnlySet<Guid>> RegulatedAsync(IUnitOfWork tx, CancellationToken ct) =>
        (await RegFlagsAsync(tx, ct)).Keys.ToHashSet();

    /// Regulated products with catalogue ceilings (packaging rule for descendants). Reads only.
    public async Task<IReadOnlyList<object>> RegulatedCeilingsAsync(Scope scope,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.DocumentsRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // CeilingsAsync reads the flags again itself, so these keys only limit which products are
        // looked up.
        var f = await RegFlagsAsync(tx, ct);
        var c = await CeilingsAsync(tx, f.Keys, ct);
        return c.Select(x => (object)new { productId = x.Key, reference = x.Value.Ref, ceiling = x.Value.Ceiling }).ToArray();
    }

    /// <summary>Current regulated flags by product (last win).</summary>
    internal static async Task<IReadOnlyDictionary<Guid, SupProductFlag>> RegFlagsAsync(
        IUnitOfWork tx, CancellationToken ct)
    {
        // Without the optional table the catalog and free sales are unrestricted.
        if (!await tx.SupBoReadyAsync(ct)) return new Dictionary<Guid, SupProductFlag>();
        // Only products whose last flag is marked regulated are kept, so a product whose latest
        // row is unregulated never appears in the result.
        var rows = (await tx.SupFlagsAsync("product", ct))
            .Select(x => JsonSerializer.Deserialize<SupProductFlag>(x.Json, Wire.Json)!);
        // GroupBy keeps the source order inside each group, so "last" means the last row in the
        // order SupFlagsAsync returned them.
        return rows.GroupBy(f => f.ProductId).Select(g => g.Last()).Where(f => f.Regulated)
            .ToDictionary(f => f.ProductId);
    }

    /// Regulated catalogue ceilings {ceiling, ref} for the given products (packaging rule + check).
    internal async Task<IReadOnlyDictionary<Guid, (string Ref, long Ceiling)>> CeilingsAsync(
        IUnitOfWork tx, IEnumerable<Guid> ids, CancellationToken ct)
    {
        var flags = await RegFlagsAsync(tx, ct);
        var res = new Dictionary<Guid, (string, long)>();
        // With no regulated flags, the result is empty and the pricing mode and products are never
        // read.
        if (flags.Count == 0) return res;
        var mode = (await tx.PosPricingAsync(ct)).Mode;
        foreach (var id in ids.Distinct())
        {
            // An id that is not flagged, or whose product is not found, is left out of the result,
            // so the checks below skip that line.
            if (flags.TryGetValue(id, out var f) && await tx.ProductAsync(id, false, ct) is Product p)
                res[id] = (p.Reference, RegulatedPriceRules.Ceiling(f, p, mode));
        }
        return res;
    }

    /// Reject over-ceiling lines for regulated products.
    internal async Task CheckCeilingsAsync(IUnitOfWork tx, IReadOnlyList<SaleLine> lines,
        CancellationToken ct) =>
        RegulatedPriceRules.Check(lines,
            await CeilingsAsync(tx, lines.Select(l => l.ProductId), ct), null);

    /// Frozen ceiling kept (no local mutation) → forced redo wording.
    internal async Task CheckFrozenCeilingsAsync(IUnitOfWork tx,
        IReadOnlyList<SaleLine> lines, CancellationToken ct) =>
        RegulatedPriceRules.Check(lines,
            await CeilingsAsync(tx, lines.Select(l => l.ProductId), ct),
            "Prix au-dessus du plafond réglementé actuel : refaites le devis.");

    /// Reject a catalogue tax/TTC that exceeds a regulated UMR ceiling.
    internal async Task CheckCatalogueCeilingAsync(IUnitOfWork tx, Product p,
        CancellationToken ct)
    {
        var flags = await RegFlagsAsync(tx, ct);
        if (!flags.TryGetValue(p.Id, out var f)) return;
        var mode = (await tx.PosPricingAsync(ct)).Mode;
        // A regulated flag with no CeilingMinor leaves the catalogue price unchecked.
        if (f.CeilingMinor is long cap) RegulatedPriceRules.CheckCatalogue(p, cap, mode);
    }

    // --- Documents: policy + one decomposition, server-side ---

    /// <summary>The B2C regime of a new document (system default). Invoice/PO use <c>TaxDocPricing</c>.</summary>
    async Task<PosPricing> DocPricingAsync(IUnitOfWork tx, CancellationToken ct) =>
        await EffectivePricingAsync(tx, ct);

    /// <summary>Products as priced by a document's decomposition ((-)-TVA removes tax).</summary>
    static Dictionary<Guid, Product> DocProducts(PosPricing pricing,
        Dictionary<Guid, Product> products) =>
        pricing.Mode == "exempt"
            ? products.ToDictionary(x => x.Key, x => x.Value with { TaxBps = 0 })
            : products;

    static string DocMode(PosPricing pricing) => pricing.Mode;

    /// <summary>As <see cref="DocProducts(PosPricing,Dictionary{Guid,Product})"/> for a known mode.</summary>
    static Dictionary<Guid, Product> DocProductsFor(string mode,
        Dictionary<Guid, Product> products) =>
        mode == "exempt"
            ? products.ToDictionary(x => x.Key, x => x.Value with { TaxBps = 0 })
            : products;

    /// <summary>
    /// Document lines after packaging expansion with the current tier breaks.
    /// </summary>
    static async Task<IReadOnlyList<BasketLine>> DocumentLinesAsync(IUnitOfWork tx,
        IReadOnlyList<BasketLine> lines, IReadOnlyDictionary<Guid, Product> products,
        IReadOnlySet<Guid> regulated, CancellationToken ct)
    {
        // Tier breaks are read inside the caller's transaction, so the expansion uses the
        // thresholds current in that unit of work.
        var packaging = await TierBreaksAsync(tx, ct);
        return PackagingRules.Lines(lines, products, packaging);
    }


    /// <summary>The restock shortage screen. With the "Principal" basis the secondary
    /// stock is deducted from each row's stock before statuses and suggestions.</summary>
    public async Task<ReorderOverview> ReorderOverviewAsync(Scope scope, int? windowDays,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.ReorderManage);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireReorderAsync(tx, ct);
        var settings = await tx.StockSettingsAsync(ct);
        // ReorderRules.Window receives the requested days together with the stored default
        // ReorderWindowDays.
        var win = ReorderRules.Window(windowDays, settings.ReorderWindowDays);
        // With any basis other than "Principal", an empty map is used, so no row has secondary
        // stock deducted.
        var sec = settings.ReorderBasis == "Principal"
            ? await tx.SecondaryStocksAsync(ct)
            : new Dictionary<Guid, long>() as IReadOnlyDictionary<Guid, long>;
        var now = _timeProvider.GetUtcNow();
        // The date is taken one hour ahead of UTC. For example, 23:30 UTC on one day gives the
        // next day as today.
        var today = DateOnly.FromDateTime(now.UtcDateTime.AddHours(1));
        var rules = (await tx.ReorderRulesAsync(ct)).ToDictionary(r => r.ProductId);
        var facts = await tx.ReorderFactsAsync(now.AddDays(-win), ct);
        // Deduction example: StockMilli 5000 with secondary stock 2000 becomes 3000 before the row
        // status and suggestion are computed.
        var rows = facts
            .Select(f => sec.TryGetValue(f.ProductId, out var s) ? f with { StockMilli = f.StockMilli - s } : f)
            .Select(f => ReorderRules.Row(f, rules.GetValueOrDefault(f.ProductId), win,
                settings.ReorderSafetyDays, settings.ReorderTargetDays, settings.ReorderRoundUnits))
            .Where(r => r.Rule is not null || r.OutMilli > 0 || r.StockMilli < 0)
            .OrderBy(r => ReorderRules.Rank(r.Status))
            .ThenBy(r => r.CoverDays ?? int.MaxValue)
            .ThenBy(r => r.Reference, StringComparer.Ordinal)
            .ToArray();
        // Per-supplier lists prefill the commandes page (which keeps the prices).
        var suppliers = (await tx.SuppliersAsync(ct))
            .Where(s => s.Active)
            .Select(s => new ReorderSupplier(s.Id, s.Code, s.Name))
            .OrderBy(s => s.Code, StringComparer.Ordinal).ToArray();
        // The counts and cost total cover every row, not only the first 500 returned. The
        // truncation is reported by the final flag.
        var suggested = rows.Where(r => r.SuggestedMilli > 0).ToArray();
        return new ReorderOverview(today, win, settings.ReorderSafetyDays,
            settings.ReorderTargetDays, settings.ReorderBasis, rows.Take(500).ToArray(),
            suppliers, rows.Count(r => r.Status == "Stockout"), suggested.Length,
            suggested.Sum(r => (long)Math.Round(r.CostMinor * (decimal)r.SuggestedMilli / 1000m)),
            rows.Length > 500);
    }

    /// <summary>Upsert (atomic, one command id) or remove the thresholds of the posted rows.</summary>
    public Task<ReorderRulesResult> SetReorderRulesAsync(Scope scope, Guid commandId,
        SetReorderRules request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ReorderManage, commandId, "reorder.rules.changed",
            request, async tx =>
            {
                await RequireReorderAsync(tx, ct);
                // The rules list must be non-null, hold 1 to 500 entries, and have no repeated
                // product id.
                if (request.Rules is not { Count: >= 1 and <= 500 } ||
                    request.Rules.Select(b => b.ProductId).Distinct().Count() != request.Rules.Count)
                    throw new RuleException("INVALID_LINES",
                        "Entre 1 et 500 articles distincts par enregistrement. / بين 1 و500 مادة مختلفة في كل حفظ.", 422);
                var at = _timeProvider.GetUtcNow();
                var saved = new List<ReorderRule>();
                var removed = 0;
                // Sorting by product id makes the order of reads and writes the same for any order
                // in which the rows were posted.
                foreach (var r in request.Rules.OrderBy(x => x.ProductId))
                {
                    ReorderRules.Validate(r);
                    var p = await tx.ProductAsync(r.ProductId, true, ct)
                        ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                    if (!p.TrackStock) throw new RuleException("SERVICE_STOCK",
                        "Une prestation n’a pas de stock à réapprovisionner. / الخدمة ليس لها مخزون للتموين.", 422);
                    var current = await tx.ReorderRuleAsync(p.Id, ct);
                    // Optimistic check: a product with no rule counts as version 0. A client
                    // creating a first rule must send ExpectedVersion 0, and a stale version fails
                    // the whole request with 409.
                    if ((current?.Version ?? 0) != r.ExpectedVersion)
                        throw new RuleException("VERSION_CONFLICT",
                            $"Le seuil de {p.Reference} a changé entre-temps. Rechargez la page. / تغيرت عتبة {p.Reference} في الأثناء. أعد تحميل الصفحة.", 409);
                    if (r.Remove)
                    {
                        // Removing a product that has no rule passes the version check with 0 and
                        // is a no-op. `removed` counts only actual deletions.
                        if (current is not null) { await tx.DeleteReorderRuleAsync(p.Id, ct); removed++; }
                        continue;
                    }
                    // The supplier is optional. When it is given, it must exist and be active.
                    if (r.SupplierId is { } sid)
                    {
                        var s = await tx.SupplierAsync(sid, false, ct)
                            ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
                        if (!s.Active)
                            throw new RuleException("SUPPLIER_INACTIVE", "Le fournisseur est inactif. / المورد غير نشط.", 422);
                    }
                    // The version goes up by one from the current rule, or starts at 1, and
                    // records the time and user of this command.
                    var rule = new ReorderRule(p.Id, r.MinMilli, r.TargetMilli, r.SupplierId,
                        (current?.Version ?? 0) + 1, at, scope.UserId);
                    await tx.SaveReorderRuleAsync(rule, ct);
                    saved.Add(rule);
                }
                // Hit once, after every posted row has been saved or removed and before the result
                // is returned.
                _faults.Hit("after-reorder-rules");
                return (new ReorderRulesResult(commandId, saved, removed), commandId);
            }, ct);

    /// <summary>One PO per posted supplier group, atomically, one command id.</summary>
    public Task<ReorderOrdersResult> CreateReorderOrdersAsync(Scope scope,
        Guid commandId, CreateReorderOrders request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ReorderManage, commandId, "reorder.orders.created",
            request, async tx =>
            {
                // The result is keyed by request.Id rather than by commandId, so request.Id must
                // be set.
                if (request.Id == Guid.Empty)
                    throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
                if (request.Orders is not { Count: >= 1 and <= 50 })
                    throw new RuleException("INVALID_LINES",
                        "Entre 1 et 50 commandes par génération. / بين 1 و50 طلبية في كل إنشاء.", 422);
                // Order ids and supplier ids must each be unique across the request, so no
                // supplier gets two orders.
                if (request.Orders.Select(o => o.OrderId).Distinct().Count() != request.Orders.Count ||
                    request.Orders.Select(o => o.SupplierId).Distinct().Count() != request.Orders.Count)
                    throw new RuleException("INVALID_LINES",
                        "Une seule commande par fournisseur. / طلبية واحدة فقط لكل مورد.", 422);
                var orders = new List<PurchaseOrder>();
                foreach (var o in request.Orders)
                {
                    // Each order goes through the same BuildPurchaseOrderAsync path as a manual
                    // PO, with null as the fourth argument.
                    orders.Add(await BuildPurchaseOrderAsync(tx,
                        new NewPurchaseOrder(o.OrderId, o.SupplierId, o.Lines, null), ct));
                    // Hit after each built order, so it runs once per order in the request.
                    _faults.Hit("after-reorder-order");
                }
                return (new ReorderOrdersResult(request.Id, orders), request.Id);
            }, ct);

    // Both modules are gated: a module that is off must refuse, not crash on missing tables.
    static async Task RequireReorderAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // Refusing with 409 keeps callers off the reorder tables when this database has not been
        // set up for them.
        if (!await tx.ReorderReadyAsync(ct))
            throw new RuleException("REORDER_NOT_INSTALLED",
                "Module Réapprovisionnement non installé sur cette base : lancer le serveur une fois avec --init-reorder après sauvegarde. / وحدة التموين غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-reorder بعد النسخ الاحتياطي.", 409);
    }

    /// <summary>
    /// The readiness flag is computed by the caller, so this method only turns false into the 409
    /// refusal.
    /// </summary>
    static void RequireRepairs(bool ready)
    {
        if (!ready)
            throw new RuleException("REPAIRS_NOT_INSTALLED",
                "Module réparations non installé sur cette base : lancer le serveur une fois avec --init-repairs après sauvegarde. / وحدة التصليح غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-repairs بعد النسخ الاحتياطي.", 409);
    }

    /// <summary>Facture/BL "written by" line: display name (fallback role).</summary>
    async Task<string> WhoAsync(IUnitOfWork tx, Scope scope,
        CancellationToken ct) =>
        await tx.UsersReadyAsync(ct)
            && await tx.AppUserAsync(scope.UserId, ct) is { } u
            ? u.DisplayName
            : scope.Role == Role.Admin ? "Responsable" : "Vendeur";
}
