/*
 * Closes bank reconciliations, saves unified articles, and checks whether customer returns hold
 * back invoicing. Closing a reconciliation validates the statement and the ticked lines under the
 * "treasury" lock and records a numbered reconciliation only when the balances match exactly.
 * Saving an article starts in SaveUnifiedArticleAsync and runs inside one ExecuteAsync command.
 * SaveUnifiedProductAsync locks and version-checks the "article.options" document, merges option
 * values, and saves either one product or one product per variant combination through
 * SaveCatalogueGrosAsync. It calls ApplyUnifiedLinks after each product save, then
 * ApplyOpeningLots, and writes the options document last. All writes share the same IUnitOfWork.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Runs as one command under TreasuryReconcile. Each check below rejects the request before
    /// anything is written, and only the final AddReconciliationAsync persists.
    /// </summary>
    public Task<Reconciliation> CloseReconciliationAsync(Scope scope, Guid commandId, CloseReconciliation request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.TreasuryReconcile, commandId, "treasury.reconciled", request, async tx =>
        {
            await RequireTreasuryAsync(tx, ct);
            // The caller supplies the reconciliation id, and it cannot be empty.
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            // Taken before reading existing reconciliations, so the last statement date, the
            // previous balance and the next number cannot change during the check.
            await tx.LockAsync("treasury", ct);
            var account = await tx.TreasuryAccountAsync(request.AccountId, ct)
                ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
            var statement = TreasuryRules.Date(request.StatementDate, "Date du relevé");
            if (statement < account.OpeningDate) throw new RuleException("BEFORE_OPENING", "Relevé antérieur à l’ouverture du compte. / الكشف سابق لفتح الحساب.", 422);
            if (statement > TreasuryToday()) throw new RuleException("FUTURE_DATE", "Date de relevé future. / تاريخ الكشف في المستقبل.", 422);
            // The bound is symmetric: the statement balance must lie between -MaxAmount and
            // +MaxAmount inclusive.
            if (request.StatementBalanceMinor < -TreasuryRules.MaxAmount || request.StatementBalanceMinor > TreasuryRules.MaxAmount)
                throw new RuleException("INVALID_MONEY", "Solde du relevé hors limites. / رصيد الكشف خارج الحدود.", 422);
            var existing = await tx.ReconciliationsAsync(account.Id, ct);
            // The first returned reconciliation is treated as the latest one. Both the date-order
            // check and the previous balance depend on that.
            var last = existing.FirstOrDefault();
            if (last is not null && statement <= last.StatementDate)
                throw new RuleException("STATEMENT_ORDER", $"Le dernier relevé rapproché est daté du {last.StatementDate:dd/MM/yyyy} : choisissez une date postérieure. / آخر كشف مطابق مؤرخ في {last.StatementDate:dd/MM/yyyy}: اختر تاريخا لاحقا.", 409);
            // Null keys become an empty list. A statement with no ticked lines then balances only
            // if it equals the previous balance.
            var keys = request.Keys ?? [];
            // Refuses more than KioskMax keys, blank keys, or repeated keys. With duplicates
            // removed, the count comparison below detects every key that no longer resolves.
            if (keys.Count > KioskMax || keys.Any(string.IsNullOrWhiteSpace) || keys.Distinct().Count() != keys.Count)
                throw new RuleException("INVALID_LINES", "Liste d’opérations invalide. / قائمة العمليات غير صالحة.", 422);
            var lines = keys.Count == 0 ? Array.Empty<JournalLine>() : await tx.TreasuryLinesByKeyAsync(keys, ct);
            if (lines.Count != keys.Count)
                throw new RuleException("LINE_NOT_FOUND", "Une opération cochée n’existe plus : rechargez. / إحدى العمليات المؤشر عليها لم تعد موجودة: أعد التحميل.", 409);
            foreach (var l in lines)
            {
                if (l.AccountId != account.Id) throw new RuleException("LINE_OTHER_ACCOUNT", "Une opération cochée n’appartient pas à ce compte : rechargez. / إحدى العمليات المؤشر عليها لا تخص هذا الحساب: أعد التحميل.", 409);
                if (l.ReconciliationId is not null) throw new RuleException("ALREADY_CLEARED", "Une opération est déjà rapprochée. / إحدى العمليات مطابقة مسبقا.", 409);
                // Each line must fall between the account opening date and the statement date,
                // both inclusive.
                if (l.Date < account.OpeningDate || l.Date > statement)
                    throw new RuleException("LINE_OUT_OF_PERIOD", "Une opération cochée est hors de la période du relevé. / إحدى العمليات المؤشر عليها خارج فترة الكشف.", 409);
            }
            // The reference balance is the last reconciled statement balance, or the opening
            // balance for a first reconciliation.
            var previous = last?.StatementBalanceMinor ?? account.OpeningBalanceMinor;
            var total = lines.Sum(l => l.AmountMinor);
            // Example: previous 100000 plus lines totalling -25000 expects a statement of 75000. A
            // statement of 74950 gives a gap of -50, shown as -0.50 DA.
            var gap = request.StatementBalanceMinor - (previous + total);
            if (gap != 0)
                throw new RuleException("RECONCILIATION_GAP", $"Écart de {(decimal)gap / 100m:N2} DA entre le relevé et les opérations cochées : le rapprochement n’est pas équilibré. / فارق {(decimal)gap / 100m:N2} دج بين الكشف والعمليات المؤشر عليها: المطابقة غير متوازنة.", 409);
            var at = _timeProvider.GetUtcNow();
            var year = statement.Year;
            // The sequence is per statement year, not per current year.
            var number = TreasuryRules.Number(year, await tx.NextReconciliationNumberAsync(statement.Year, ct));
            var rec = new Reconciliation(request.Id, number, account.Id, statement, request.StatementBalanceMinor,
                previous, keys.ToArray(), total, scope.UserId, at);
            await tx.AddReconciliationAsync(rec, ct);
            return (rec, rec.Id);
        }, ct);

    /// <summary>
    /// Called first by CloseReconciliationAsync so that a base without the treasury module fails
    /// with a 409 before any lock or read.
    /// </summary>
    private static async Task RequireTreasuryAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.TreasuryReadyAsync(ct))
            throw new RuleException("TREASURY_NOT_INSTALLED", "Module Comptes de trésorerie non installé sur cette base : lancer le serveur une fois avec --init-treasury après sauvegarde. / وحدة حسابات الخزينة غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-treasury بعد النسخ الاحتياطي.", 409);
    }

    /// <summary>
    /// locked is passed through, so the save path reads the options document under lock while other
    /// callers can read it freely.
    /// </summary>
    private async Task<TdItem?> ArticleOptionsDoc(IUnitOfWork tx, Guid id, bool locked, CancellationToken ct) =>
        await DocAsync<TdItem>(tx, "article.options", id, locked, ct);

    // The article sheet (route GET unified article) is the Core-shaped read of Commerce.UnifiedArticleRead.
    public Task<UnifiedArticleView> UnifiedArticleAsync(Scope scope, Guid id, CancellationToken ct = default) =>
        GetArticleAsync(id, scope, ct);


    /// <summary>
    /// A paint document already linked by ProductId wins, and two linked documents are a conflict.
    /// Otherwise an unlinked document with the same normalized name is adopted, and two such names
    /// are a conflict. If nothing matches, the result is null.
    /// </summary>
    private async Task<TdItem?> FindArticlePaint(IUnitOfWork tx, Product p, CancellationToken ct)
    {
        var docs = await DocsAsync<TdItem>(tx, "pt.product", ct);
        var linked = docs.Where(d => R<PtProduct>(d.Data).ProductId == p.Id).ToArray();
        if (linked.Length > 1)
            throw new RuleException("ARTICLE_LINK_CONFLICT", "Plusieurs fiches peinture sont liées à cet article. / عدة بطاقات دهان مرتبطة بهذه المادة.", 409);
        if (linked.Length == 1) return linked[0];
        var same = docs.Where(d => { var pp = R<PtProduct>(d.Data); return pp.ProductId is null && Rules.Normalize(pp.Name) == Rules.Normalize(p.Name); }).ToArray();
        if (same.Length > 1)
            throw new RuleException("ARTICLE_LINK_CONFLICT", "Plusieurs peintures portent ce nom : vérifiez les fiches existantes. / عدة دهانات تحمل هذا الاسم: تحقق من البطاقات الموجودة.", 409);
        return same.SingleOrDefault();
    }

    public Task<UnifiedArticleSaved> SaveUnifiedArticleAsync(Scope scope, Guid commandId, SaveUnifiedArticle request, CancellationToken ct = default)
    {
        // StockWrite is demanded up front when opening lots are sent or lots or serial tracking is
        // enabled. ExecuteAsync then also demands CatalogueWrite.
        if (request?.OpeningLots != null || request?.Options?.Enabled?.Any(k => k == "lots" || k == "serial") == true) scope.Demand(Permission.StockWrite);
        return SaveUnifiedArticleCoreAsync(scope, commandId, request!, ct);
    }

    private Task<UnifiedArticleSaved> SaveUnifiedArticleCoreAsync(Scope scope, Guid commandId, SaveUnifiedArticle request, CancellationToken ct) =>
        ExecuteAsync<UnifiedArticleSaved>(scope, Permission.CatalogueWrite, commandId, "article.unified.saved", request,
            async tx => await SaveUnifiedProductAsync(tx, scope, request, ct), ct);


    private async Task ApplyOpeningLots(
        IUnitOfWork tx, Scope scope, SaveUnifiedArticle request, ArticleOptions options,
        List<CatalogueSaved> saved, CancellationToken ct)
    {
        scope.Demand(Permission.StockWrite);
        // Opening lots need the "lots" option enabled and at most 500 rows.
        if (!options.Enabled.Contains("lots") || request.OpeningLots.Count > 500)
            throw new RuleException("INVALID_OPENING_LOTS", "Répartition initiale en lots invalide (500 lignes au maximum). / توزيع الحصص الأولي غير صالح (500 سطر كحد أقصى).", 422);
        await RequireLotsAsync(tx, ct);
        var targets = new Dictionary<string, (Guid ProductId, long Stock)>();
        // Without a model, only a new product (expected version 0) with stock tracking on can
        // receive lots. Its target key is "".
        if (request.Model is null)
        {
            if (request.Product.Sheet.ExpectedVersion != 0 || !(request.Product.Sheet.TrackStock ?? false))
                throw new RuleException("OPENING_LOTS_NEW_ONLY", "La répartition initiale concerne uniquement un nouvel article stocké. / التوزيع الأولي يخص مادة مخزنة جديدة فقط.", 422);
            targets.Add("", (saved[0].Id, request.Product.Sheet.OpeningStockMilli));
        }
        else
            for (var i = 0; i < VariantRules.Combinations(VariantRules.Axes(request.Model.Axes)).Count; i++)
            {
                var cell = request.Model.Cells.Single(c => VariantRules.Key(c.Values) == VariantRules.Key(VariantRules.Combinations(VariantRules.Axes(request.Model.Axes))[i]));
                if (cell.ProductId is null && cell.ExpectedVersion == 0)
                    targets.Add(VariantRules.Key(VariantRules.Combinations(VariantRules.Axes(request.Model.Axes))[i]), (saved[i].Id, cell.OpeningStockMilli));
            }
        // Tracks the running lot total per target, starting at zero.
        var assigned = targets.ToDictionary(x => x.Key, _ => 0L);
        var ids = new HashSet<Guid>(); var numbers = new HashSet<(Guid Product, string Number)>();
        // The shelf life comes from "fresh" when that option is enabled with a positive value, and
        // from "lots" otherwise. A positive result makes expiry dates mandatory. For example,
        // fresh at 0 and lots at 30 still requires dates.
        var requireDate = (options.Enabled.Contains("fresh") && ArticleOptionRules.Num(options, "fresh", "shelfLifeDays") > 0
            ? ArticleOptionRules.Num(options, "fresh", "shelfLifeDays")
            : ArticleOptionRules.Num(options, "lots", "shelfLifeDays")) > 0;
        foreach (var row in request.OpeningLots)
        {
            // A row is refused when it is null, has an empty id, repeats an id within the request,
            // or reuses an id that already exists as a lot.
            if (row == null || row.Id == Guid.Empty || !ids.Add(row.Id) || await tx.LotAsync(row.Id, ct) is not null)
                throw new RuleException("INVALID_OPENING_LOTS", "Identifiant de lot invalide ou répété. / معرف الحصة غير صالح أو مكرر.", 422);
            // Rows without variant values use key "", which matches only the no-model target.
            var key = row.VariantValues == null ? "" : VariantRules.Key(row.VariantValues);
            if (!targets.TryGetValue(key, out var target))
                throw new RuleException("INVALID_OPENING_LOTS", "Choisissez une nouvelle variante pour chaque lot. / اختر متغيرا جديدا لكل حصة.", 422);
            Rules.Quantity(row.QuantityMilli);
            // The check is cumulative, so each row must fit in what earlier rows left of that
            // target's opening stock.
            if (row.QuantityMilli > target.Stock - assigned[key])
                throw new RuleException("OPENING_LOTS_TOTAL", "Les lots dépassent le stock initial. / تتجاوز الحصص المخزون الأولي.", 422);
            var number = LotRules.Number(row.Number); var expiry = LotRules.Expiry(row.ExpiryDate);
            // Lot numbers must be unique per target product within this request.
            if (!numbers.Add((target.ProductId, number)))
                throw new RuleException("DUPLICATE_LOT", "Numéro de lot répété pour cet article ou cette variante. / رقم الحصة مكرر لهذه المادة أو المتغير.", 422);
            if (requireDate && expiry is null)
                throw new RuleException("OPENING_LOT_DATE", "Indiquez la date limite de chaque lot. / أدخل تاريخ انتهاء كل حصة.", 422);
            var at = _timeProvider.GetUtcNow();
            var lot = new Lot(row.Id, target.ProductId, number, expiry, row.QuantityMilli, row.QuantityMilli, null, at, scope.UserId, 1, [new HrEvent("Assign", scope.UserId, at, null)]);
            await tx.SaveLotAsync(lot, ct);
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, target.ProductId, lot.Id, "Assign", row.QuantityMilli, at), ct);
            assigned[key] += row.QuantityMilli;
        }
        // Each target must be split exactly. For example, an opening stock of 10000 milli accepts
        // lots of 6000 and 4000, but 6000 alone fails.
        if (targets.Any(x => assigned[x.Key] != x.Value.Stock))
            throw new RuleException("OPENING_LOTS_TOTAL", "Le total des lots doit correspondre au stock initial de chaque article ou variante. / يجب أن يساوي مجموع الحصص المخزون الأولي لكل مادة أو متغير.", 422);
    }


    /// <summary>
    /// Does nothing unless "paint" is enabled. A paint article must use unit "L". It then creates
    /// or updates the one "pt.product" document tied to the article, under its lock and an
    /// optimistic version check.
    /// </summary>
    private async Task ApplyUnifiedLinks(
        IUnitOfWork tx, Scope scope, SaveUnifiedArticle request, ArticleOptions o, Product? previous, Product p, CancellationToken ct)
    {
        if (!o.Enabled.Contains("paint")) return;
        if (p.Unit != "L") throw new RuleException("PAINT_UNIT", "La peinture à teinter est suivie en litres. Choisissez L comme unité avant sa création. / يتابع دهان التلوين باللتر. اختر L كوحدة قبل إنشائه.", 422);
        await TdLocksAsync(tx, ["pt.product"], ct);
        using var c = TdBegin(scope, false);
        // The lookup uses the previous product when there is one, so a renamed article still finds
        // its document by its old name.
        var cur = await FindArticlePaint(tx, previous ?? p, ct);
        var link = request.Links?.SingleOrDefault(l => l.Kind == "pt.product");
        // When a paint document exists, the request must carry a "pt.product" link whose version
        // equals the document's current version.
        if (cur is not null && (link is null || link.Version != cur.Version)) throw new RuleException("VERSION_CONFLICT", "La fiche peinture a changé. Rechargez l’article. / تغيرت بطاقة الدهان. أعد تحميل المادة.", 409);
        var pricing = await EffectivePricingAsync(tx, ct);
        // In "final" or "exempt" pricing the price is used as is. Otherwise it is grossed up by
        // TaxBps and rounded: for example, 10000 at 1900 bps becomes 11900.
        var final = pricing.Mode is "final" or "exempt";
        // The Arabic name falls back to the product name when there is no wholesale info.
        var data = J<PtProduct>(new PtProduct(p.Name, (await tx.WholesaleInfoAsync(p.Id, ct))?.NameAr ?? p.Name, ArticleOptionRules.Text(o, "paint", "brand"),
            ArticleOptionRules.Num(o, "paint", "yield"), final ? p.PriceMinor : Rules.Round(p.PriceMinor * (decimal)(10000 + p.TaxBps) / 10000m),
            5000, 25000, false, p.Id));
        var kind = Td["pt.product"]; scope.Demand(kind.Write);
        // An existing document keeps its id. A new one gets a fresh id and is saved at version 1
        // with expected version 0.
        var id = cur?.Id ?? Guid.NewGuid();
        data = await kind.Validate(data, tx, Today(), id);
        await TdKeyCheckAsync(tx, "pt.product", kind, id, data, cur?.Data, null, ct);
        var item = new TdItem(id, (cur?.Version ?? 0) + 1, data);
        await tx.SaveTradeDocAsync("pt.product", id, item.Version, JsonSerializer.Serialize(item, Wire.Json), cur?.Version ?? 0, ct);
        // Hands the before and after data to TdAfterAsync in the same unit of work.
        await TdAfterAsync(tx, scope, [new TdChange("pt.product", id, cur?.Data, data)], ct);
    }

    private static RuleException UninvoicedReturnSourceChanged() => ReturnIdentityError(
        "RETURN_SOURCE_CHANGED", "Ce retour exige un BL jamais facturé. Pour un BL facturé, utilisez l’avoir de sa facture.",
        "يتطلب هذا الإرجاع وصلا لم يفوتر من قبل. للوصل المفوتر استعمل الإشعار الدائن للفاتورة.");

    private static RuleException UninvoicedReturnBlocksInvoice() => ReturnIdentityError(
        "DELIVERY_HAS_UNINVOICED_RETURN", "Ce BL comporte un retour physique actif. Sa facturation est suspendue pour ne pas facturer les quantités rendues. Annulez ce retour si les marchandises restent livrées ; une livraison corrigée relève du parcours de correction.",
        "يحتوي الوصل على إرجاع فعلي نشط. أوقفت فوترته كي لا تفوتر الكميات المرجعة. ألغ الإرجاع إذا بقيت البضاعة مسلمة؛ الوصل المصحح يتبع مسار التصحيح.");

    /// <summary>
    /// Active returns are sorted by Id before serializing, so the snapshot does not depend on list
    /// order. The result is a 64-character lowercase SHA-256 hex string.
    /// </summary>
    private static string UninvoicedReturnSnapshot(IReadOnlyList<CustomerReturn> active) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            active.OrderBy(r => r.Id).Select(r => new { r.Id, r.Lines, r.Identification })))))
            .ToLowerInvariant();

    /// <summary>
    /// Finds the returns still active for the delivery after reversals. It fails on inconsistent
    /// origin data and otherwise reports whether any active return is tied to no sale.
    /// </summary>
    private static async Task<bool> HasUninvoicedReturnAsync(IUnitOfWork tx, CustomerDelivery d, CancellationToken ct)
    {
        var submitted = await tx.CustomerReturnsAsync(d.Id, ct);
        var reversals = await tx.CustomerReturnReversalsAsync(d.Id, ct);
        var active = CustomerReturnReversalRules.Active(d, submitted, reversals);
        // An identified active return must point to this delivery and carry no sale in its
        // identification; anything else is treated as corrupted origin data.
        foreach (var x in active.Where(r => r.Identification is { } i && (i.DeliveryId != d.Id || i.SaleId is not null)))
            throw ReturnIdentityError("RETURN_INTEGRITY", "Origine du retour incohérente.", "مصدر الإرجاع غير متناسق.");
        // A return with no identification, or with an identification that has no SaleId, counts as
        // uninvoiced.
        return active.Any(r => r.Identification?.SaleId is null);
    }

    /// <summary>
    /// Raises the specific error that suspends invoicing of a delivery that still carries an active
    /// physical return.
    /// </summary>
    private static async Task RequireNoUninvoicedReturnAsync(IUnitOfWork tx, CustomerDelivery d, CancellationToken ct)
    {
        if (await HasUninvoicedReturnAsync(tx, d, ct)) throw UninvoicedReturnBlocksInvoice();
    }

    // from Commerce.UnifiedProductSave.cs (brought back from Unbuilt by 003-B: the unified article save that fits Core):8
    // It ran on an ambient Tx; the unit of SaveUnifiedArticleCoreAsync's command is handed in.
    private async Task<(UnifiedArticleSaved Result, Guid Etag)> SaveUnifiedProductAsync(
        IUnitOfWork Tx, Scope scope, SaveUnifiedArticle request, CancellationToken ct)
    {
        // Validates the request shape before any read, so a missing sheet or info fails with a 422
        // and nothing is locked.
        if (request?.Product?.Sheet is null || request.Product.Info is null)
            throw new RuleException("INVALID_REQUEST", "Fiche article incomplète. / بطاقة المادة ناقصة.", 422);
        await RequireTradeDocsAsync(Tx, ct);
        var options = ArticleOptionRules.Validate(request.Options);
        var product = request.Product;
        var sheet = product.Sheet;
        var model = request.Model;
        // The options document belongs to the model when there is one, otherwise to the single
        // product. The lock and version check below are scoped to it.
        var documentId = model?.Id ?? sheet.Id;
        if (documentId == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        await Tx.LockAsync("article.options:" + documentId, ct);

        var currentOptionsDoc = await ArticleOptionsDoc(Tx, documentId, true, ct);
        // A new article has no options document, so its OptionsVersion must be 0.
        if ((currentOptionsDoc?.Version ?? 0) != request.OptionsVersion)
            throw new RuleException("VERSION_CONFLICT",
                "Les options de cet article ont changé. Rechargez sa fiche. / تغيرت خيارات المادة. أعد تحميل بطاقتها.", 409);
        if (currentOptionsDoc is not null)
        {
            // Stored values are kept, and the request overrides them key by key. Clone detaches
            // each JsonElement from the stored document so it stays valid after that document is
            // released.
            var merged = R<ArticleOptions>(currentOptionsDoc.Data).Values
                .ToDictionary(v => v.Key, v => v.Value.Clone());
            foreach (var value in options.Values) merged[value.Key] = value.Value;
            options = options with { Values = merged };
        }

        var savedIds = new List<CatalogueSaved>();
        if (model is null)
        {
            // Enabling variants requires a model in the same request.
            if (options.Enabled.Contains("variants"))
                throw new RuleException("INVALID_AXES", "Complétez les tailles et couleurs. / أكمل المقاسات والألوان.", 422);
            // A product that already belongs to a model must be saved through its model.
            if (await Tx.VariantsReadyAsync(ct) && await Tx.ProductModelOfAsync(sheet.Id, ct) is not null)
                throw new RuleException("MODEL_REQUIRED",
                    "Cet article possède des variantes. Rechargez sa fiche complète. / هذه المادة لها متغيرات. أعد تحميل بطاقتها الكاملة.", 409);
            // Read before saving so that ApplyUnifiedLinks can still find the paint document under
            // the old name.
            var currentSheet = sheet.ExpectedVersion <= 0 ? null
                : await Tx.ProductAsync(sheet.Id, false, ct);
            var saved = await SaveCatalogueGrosAsync(product, options, scope, Tx, ct);
            savedIds.Add(saved);
            var savedProduct = await Tx.ProductAsync(saved.Id, false, ct)
                ?? throw new InvalidOperationException();
            await ApplyUnifiedLinks(Tx, scope, request, options, currentSheet, savedProduct, ct);
        }
        else
        {
            RequireVariants(await Tx.VariantsReadyAsync(ct));
            var current = await Tx.ProductModelAsync(model.Id, true, ct);
            // The model is read under lock, and its version must equal what the client expects. A
            // new model expects 0.
            if ((current?.Version ?? 0) != model.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT",
                    "Le modèle a changé. Rechargez la fiche. / تغير الموديل. أعد تحميل البطاقة.", 409);
            // An existing stand-alone product cannot become the first member of a new model.
            if (current is null && sheet.ExpectedVersion > 0)
                throw new RuleException("NEW_MODEL_REQUIRED",
                    "Créez les déclinaisons avec « Dupliquer » pour conserver l’historique de cet article. / أنشئ التنويعات عبر «نسخ» للحفاظ على سجل هذه المادة.", 409);

            var axes = VariantRules.Axes(model.Axes);
            var combinations = VariantRules.Combinations(axes);
            // There must be exactly one cell per combination, with no two cells sharing a key.
            if (model.Cells is null || model.Cells.Count != combinations.Count
                || model.Cells.Select(c => VariantRules.Key(c.Values)).Distinct().Count() != combinations.Count)
                throw new RuleException("INVALID_VARIANTS",
                    "La grille des variantes est incomplète. / جدول المتغيرات ناقص.", 422);
            // Every existing variant's values must still appear among the combinations, and the
            // axis count cannot change, so no variant is dropped here.
            if (current is not null
                && (axes.Count != current.Axes.Count || current.Variants.Any(v =>
                    combinations.All(c => !v.Values.SequenceEqual(c)))))
                throw new RuleException("VARIANT_REMOVAL",
                    "Conservez les variantes existantes : leur retrait se fait depuis la grille de stock. / احتفظ بالمتغيرات الموجودة: تزال من جدول المخزون.", 409);
            if (current is not null && !axes.Select(a => a.Name).SequenceEqual(current.Axes.Select(a => a.Name)))
                throw new RuleException("INVALID_AXES",
                    "Les noms et l’ordre des axes existants sont conservés. / تحفظ أسماء المحاور الموجودة وترتيبها.", 409);

            var baseReference = current?.Reference ?? VariantRules.Prefix(sheet.Reference);
            var baseName = Rules.Text(sheet.Name, "Nom du modèle", 120);
            var variants = new List<ModelVariant>();
            for (var index = 0; index < combinations.Count; index++)
            {
                var values = combinations[index];
                var cell = model.Cells.SingleOrDefault(c => c.Values.SequenceEqual(values))
                    ?? throw new RuleException("INVALID_VARIANTS", "Combinaison manquante. / تنويعة ناقصة.", 422);
                var modelVariant = current?.Variants.SingleOrDefault(v => v.Values.SequenceEqual(values));
                // A cell for an existing variant must carry that variant's ProductId. A cell for a
                // new variant must carry no ProductId and zero versions.
                if (modelVariant is not null
                        ? cell.ProductId != modelVariant.ProductId
                        : cell.ProductId is not null || cell.ExpectedVersion != 0 || cell.InfoVersion != 0)
                    throw new RuleException("INVALID_VARIANTS",
                        "Identité de variante invalide. / هوية المتغير غير صالحة.", 422);
                var variantId = modelVariant?.ProductId ?? Guid.NewGuid();
                var currentVariant = modelVariant is not null ? await Tx.ProductAsync(variantId, true, ct) : null;
                var fields = request.ChangedFields;
                // A new variant, or a request that changed "codes", takes the sheet's non-barcode
                // identifiers. Otherwise the variant keeps its own non-barcode identifiers plus
                // packaging barcodes whose context starts with "Conditionnement : ". The cell's
                // own barcode is then appended.
                var ids = (currentVariant is null || fields?.Contains("codes") == true
                        ? sheet.Identifiers.Where(x => x.Kind != "barcode")
                        : currentVariant.Identifiers.Where(x => x.Kind != "barcode" || x.Context.StartsWith("Conditionnement : ", StringComparison.Ordinal))).ToList();
                if (!string.IsNullOrWhiteSpace(cell.Barcode)) ids.Add(new Identifier("barcode", cell.Barcode.Trim(), ""));
                var currentClass = currentVariant?.Classification
                    ?? new ProductClassification(null, null, null, null);
                var baseClass = sheet.Classification;
                // For an existing variant, each classification level is taken from the sheet only
                // when its field is listed as changed.
                var classification = currentVariant is null ? baseClass : new ProductClassification(
                    fields.Is("family") ? baseClass.Family : currentClass.Family,
                    fields.Is("spec1") ? baseClass.Spec1 : currentClass.Spec1,
                    fields.Is("spec2") ? baseClass.Spec2 : currentClass.Spec2,
                    fields.Is("spec3") ? baseClass.Spec3 : currentClass.Spec3);
                // A new variant takes everything from the sheet and the cell. An existing one
                // keeps its own values except for fields listed in ChangedFields. Its name is
                // replaced only when "name" changed and its current name still equals the name
                // generated from the old model name, so a name edited by hand survives.
                var member = sheet with
                {
                    Id = variantId,
                    ExpectedVersion = cell.ExpectedVersion,
                    Reference = currentVariant?.Reference ?? VariantRules.VariantReference(baseReference, values, index),
                    Name = currentVariant is not null && (!fields.Is("name") || currentVariant.Name
                        != VariantRules.VariantName(current!.Name, values))
                        ? currentVariant.Name
                        : VariantRules.VariantName(baseName, values),
                    Identifiers = ids,
                    PriceMinor = cell.PriceMinor ?? sheet.PriceMinor,
                    CostMinor = currentVariant is not null && !fields.Is("cost") ? currentVariant.CostMinor : sheet.CostMinor,
                    Classification = classification,
                    Tariffs = currentVariant is null || fields.Is("tariffs") ? sheet.Tariffs : currentVariant.Tariffs ?? [],
                    Packagings = currentVariant is not null && !fields.Is("packs") ? currentVariant.Packagings : sheet.Packagings,
                    PriceBreaks = currentVariant?.PriceBreaks ?? sheet.PriceBreaks,
                    FiscalNature = currentVariant?.FiscalNature ?? sheet.FiscalNature,
                    TaxBps = currentVariant is not null && !fields.Is("tax") ? currentVariant.TaxBps : sheet.TaxBps,
                    TaxCode = currentVariant is not null && !fields.Is("tax") ? currentVariant.TaxCode : sheet.TaxCode,
                    TaxRef = currentVariant is not null && !fields.Is("tax") ? currentVariant.TaxRef : sheet.TaxRef,
                    Unit = currentVariant is not null ? null : current?.Unit ?? sheet.Unit,
                    TrackStock = currentVariant is not null ? null : true,
                    OpeningStockMilli = currentVariant is null ? cell.OpeningStockMilli : 0
                };
                // Stock of an existing variant cannot be set here.
                if (currentVariant is not null && cell.OpeningStockMilli != 0)
                    throw new RuleException("IMMUTABLE_FIELD",
                        "Le stock existant se modifie dans Stocks. / يعدل المخزون الموجود في المخزون.", 409);
                var currentWholesale = currentVariant is null ? null : await Tx.WholesaleInfoAsync(variantId, ct);
                // Reference-only wholesale fields (landing, rounding, lead days, shelf life,
                // weight, volume) always keep the stored values for an existing variant.
                var wholesale = currentWholesale is null ? product.Info : new WholesaleInfoInput(
                    fields.Is("nameAr") ? product.Info.NameAr : currentWholesale.NameAr,
                    fields.Is("brand") ? product.Info.Brand : currentWholesale.Brand,
                    currentWholesale.LandingBps, currentWholesale.RoundingMinor,
                    fields.Is("location") ? product.Info.Location : currentWholesale.Location,
                    currentWholesale.LeadDays, currentWholesale.ShelfLifeDays,
                    fields.Is("suppliers") ? product.Info.Suppliers : currentWholesale.Suppliers,
                    currentWholesale.WeightGrams, currentWholesale.VolumeCm3);
                var saved = await SaveCatalogueGrosAsync(new SaveCatalogueProduct(member,
                    wholesale, cell.InfoVersion, null), options, scope, Tx, ct);
                savedIds.Add(saved);
                var savedProduct = await Tx.ProductAsync(variantId, false, ct)
                    ?? throw new InvalidOperationException();
                await ApplyUnifiedLinks(Tx, scope, request, options, currentVariant, savedProduct, ct);
                variants.Add(new ModelVariant(values, variantId));
            }
            // The model is saved at version + 1, and CreatedAt is kept from the existing model.
            var nextModel = new ProductModel(model.Id, baseReference, baseName,
                current?.Unit ?? sheet.Unit ?? "pièce", (current?.Version ?? 0) + 1, axes,
                variants, current?.CreatedAt ?? _clock.GetUtcNow());
            await Tx.SaveProductModelAsync(nextModel, current?.Version ?? 0, ct);
        }
        // Runs after every product is saved, so the ids in savedIds exist before lots reference
        // them.
        if (request.OpeningLots is not null)
            await ApplyOpeningLots(Tx, scope, request, options, savedIds, ct);
        _faults.Hit("after-unified-opening-lots");
        _faults.Hit("after-unified-children");
        // The options document is written last, at OptionsVersion + 1 with OptionsVersion as the
        // expected version. A concurrent save that passed the same check fails here.
        var nextOptions = new TdItem(documentId, request.OptionsVersion + 1, J(options));
        await Tx.SaveTradeDocAsync("article.options", documentId, nextOptions.Version,
            System.Text.Json.JsonSerializer.Serialize(nextOptions, Wire.Json), request.OptionsVersion, ct);
        _faults.Hit("after-unified-options");
        // The first saved product is reported as the main one. The etag is the options document
        // id.
        var first = savedIds[0];
        return (new UnifiedArticleSaved(first.Id, first.Version, nextOptions.Version, model?.Id,
            savedIds.Select(x => x.Id).ToArray()), documentId);
    }
}
