using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Runs once per commandId inside ExecuteAsync; the returned id is the reconciliation's own id.
    /// </summary>
    public Task<Reconciliation> CloseReconciliationAsync(Scope scope, Guid commandId, CloseReconciliation request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.TreasuryReconcile, commandId, "treasury.reconciled", request, async tx =>
        {
            await RequireTreasuryAsync(tx, ct);
            if (request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            // The treasury lock is taken before any reads, so two concurrent closings cannot both
            // see the same last statement or clear the same line.
            await tx.LockAsync("treasury", ct);
            var account = await tx.TreasuryAccountAsync(request.AccountId, ct)
                ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
            var statement = TreasuryRules.Date(request.StatementDate, "Date du relevé");
            if (statement < account.OpeningDate) throw new RuleException("BEFORE_OPENING", "Relevé antérieur à l’ouverture du compte. / الكشف سابق لفتح الحساب.", 422);
            if (statement > TreasuryToday()) throw new RuleException("FUTURE_DATE", "Date de relevé future. / تاريخ الكشف في المستقبل.", 422);
            // Bounds the balance to plus or minus 100 billion minor units so the sum with the
            // previous balance and the line total stays well within long range.
            if (request.StatementBalanceMinor < -100_000_000_000 || request.StatementBalanceMinor > 100_000_000_000)
                throw new RuleException("INVALID_MONEY", "Solde du relevé hors limites. / رصيد الكشف خارج الحدود.", 422);
            var existing = await tx.ReconciliationsAsync(account.Id, ct);
            var last = existing.FirstOrDefault();
            // Only the first reconciliation returned is compared, so this relies on
            // ReconciliationsAsync listing the latest statement first. Equal dates are rejected
            // too, so at most one statement per day is reconciled.
            if (last is not null && statement <= last.StatementDate)
                throw new RuleException("STATEMENT_ORDER", $"Le dernier relevé rapproché est daté du {last.StatementDate:dd/MM/yyyy} : choisissez une date postérieure. / آخر كشف مطابق مؤرخ في {last.StatementDate:dd/MM/yyyy}: اختر تاريخا لاحقا.", 409);
            var keys = request.Keys ?? [];
            // Keys must be non-blank and unique so that the line count can be compared one to one
            // with the keys found below. An empty list is allowed and reconciles only a balance
            // carried over with no movements.
            if (keys.Count > KioskMax || keys.Any(string.IsNullOrWhiteSpace) || keys.Distinct().Count() != keys.Count)
                throw new RuleException("INVALID_LINES", "Liste d’opérations invalide. / قائمة العمليات غير صالحة.", 422);
            var lines = keys.Count == 0 ? Array.Empty<JournalLine>() : await tx.TreasuryLinesByKeyAsync(keys, ct);
            // A shorter result means at least one ticked key no longer matches a stored line, so
            // the screen is stale and must be reloaded.
            if (lines.Count != keys.Count)
                throw new RuleException("LINE_NOT_FOUND", "Une opération cochée n’existe plus : rechargez. / إحدى العمليات المؤشر عليها لم تعد موجودة: أعد التحميل.", 409);
            foreach (var l in lines)
            {
                if (l.AccountId != account.Id) throw new RuleException("LINE_OTHER_ACCOUNT", "Une opération cochée n’appartient pas à ce compte : rechargez. / إحدى العمليات المؤشر عليها لا تخص هذا الحساب: أعد التحميل.", 409);
                if (l.ReconciliationId is not null) throw new RuleException("ALREADY_CLEARED", "Une opération est déjà rapprochée. / إحدى العمليات مطابقة مسبقا.", 409);
                // A line is cleared only once, must belong to this account and must fall between
                // the opening date and the statement date inclusive.
                if (l.Date < account.OpeningDate || l.Date > statement)
                    throw new RuleException("LINE_OUT_OF_PERIOD", "Une opération cochée est hors de la période du relevé. / إحدى العمليات المؤشر عليها خارج فترة الكشف.", 409);
            }
            // The new statement continues from the last reconciled statement's balance, or from
            // the account's opening balance on the first reconciliation, so statements form an
            // unbroken chain per account.
            var previous = last?.StatementBalanceMinor ?? account.OpeningBalanceMinor;
            var total = lines.Sum(l => l.AmountMinor);
            // The statement balance must equal the previous balance plus every ticked line
            // exactly, in minor units. Example: previous 150000, ticked lines +20000 and -5000,
            // statement 165000 gives a gap of 0; a statement of 165050 gives a gap of 50, shown as
            // 0,50 DA.
            var gap = request.StatementBalanceMinor - (previous + total);
            if (gap != 0)
                throw new RuleException("RECONCILIATION_GAP", $"Écart de {(decimal)gap / 100m:N2} DA entre le relevé et les opérations cochées : le rapprochement n’est pas équilibré. / فارق {(decimal)gap / 100m:N2} دج بين الكشف والعمليات المؤشر عليها: المطابقة غير متوازنة.", 409);
            var at = cok.GetUtcNow();
            var year = statement.Year;
            // Numbering runs per statement year, not per closing date, so a statement dated in an
            // earlier year takes that year's next number.
            var number = TreasuryRules.Number(year, await tx.NextReconciliationNumberAsync(statement.Year, ct));
            var rec = new Reconciliation(request.Id, number, account.Id, statement, request.StatementBalanceMinor,
                previous, keys.ToArray(), total, scope.UserId, at);
            await tx.AddReconciliationAsync(rec, ct);
            return (rec, rec.Id);
        }, ct);

    private static async Task RequireTreasuryAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.TreasuryReadyAsync(ct))
            throw new RuleException("TREASURY_NOT_INSTALLED", "Module Comptes de trésorerie non installé sur cette base : lancer le serveur une fois avec --init-treasury après sauvegarde. / وحدة حسابات الخزينة غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-treasury بعد النسخ الاحتياطي.", 409);
    }

    private async Task<TdItem?> ArticleOptionsDoc(IUnitOfWork tx, Guid id, bool locked, CancellationToken ct) =>
        await DocAsync<TdItem>(tx, "article.options", id, locked, ct);

    public async Task<UnifiedArticleView> UnifiedArticleAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        if (id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        scope.Demand(Permission.CatalogueRead);
        await using var tx = await _store.BeginAsync(ct);
        var p = await tx.ProductAsync(id, ct) ?? throw new RuleException("UNKNOWN_PRODUCT", "Article introuvable. / المادة غير موجودة.", 404);
        var opt = await ArticleOptionsDoc(tx, p.Id, false, ct);
        // A decommissioned article is reported as not found, the same as a deleted one. The flag
        // is read only when the options document holds a JSON object.
        if (p.Deleted || (opt?.Data.Type == JsonValueKind.Object && ArticleOptionRules.Bool(opt.Data, "decommissioned")))
            throw new RuleException("UNKNOWN_PRODUCT", "Article introuvable. / المادة غير موجودة.", 404);
        var d = opt?.Data ?? JsonSerializer.SerializeToElement(new { });
        var paint = await FindArticlePaint(tx, p, ct);
        // An article without a paint sheet gets an empty paint record so that brand and yield can
        // still be read without null checks.
        var pr = paint is null ? new PtProduct("", "", "", 0, 0, 0, 0, false, null) : R<PtProduct>(paint.Data);
        var comp = await tx.CompositionAsync(p.Id, ct);
        var conversion = ArticleOptionRules.Bool(d, "prodEnabled") ? new
        {
            qtyMilli = ArticleOptionRules.Number(d, "prodQtyMilli", 0),
            workCenterId = ArticleOptionRules.NullableGuid(d, "prodWorkCenterId"),
            timeSeconds = (int)ArticleOptionRules.Number(d, "prodTimeSeconds", 0),
            componentLots = comp is not null && ArticleOptionRules.StringArray(d, "composition")
                .Any(k => Var(comp.Lines, k)?.LotBatchTracked == true)
        } : null as object;
        var pricing = await EffectivePricingAsync(tx, ct);
        return new UnifiedArticleView(p.Id, p.Code, p.Name, p.ArabicName, p.Family, p.Category, p.ProductType, p.Unit, p.PriceMinor,
            p.PricesIncludingTax, p.BarcodeEan13, p.BarcodeCode128, p.PurchaseCost, p.LastPurchasePriceMinor,
            p.CurrentInputUnitPriceMinor, p.CurrentStorageUnitPriceMinor, p.Supplier, p.StockThresholdMilli, p.ReorderQuantityMilli,
            p.StockAlertThreshold, p.Page, p.ImageDataUrl, p.TrackStock ?? false, p.OpeningStockMilli, p.StockMilli,
            p.OpeningStockEffective, p.TaxRegimeId, p.Deleted, p.Version,
            ArticleOptionRules.Out(d), paint is not null, pricing.Mode, pricing.Mode != "net" && p.PricesIncludingTax != true, conversion,
            paint is null ? null : new PaintLink(paint.Id, paint.Version, paint.Data), ApprovalStatus: "NotEligible",
            CurrencyCode: "DZD", CurrencyScale: 2, pr.Brand, pr.YieldSquareMetersPerLiter, p.ReputationRef);
    }

    /// <summary>
    /// An explicit link by product id takes priority. Failing that, an unlinked sheet whose
    /// normalised name matches is used. Two candidates at either step are a conflict rather than an
    /// arbitrary pick.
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
        // Opening lots and enabling lot or serial tracking also change stock, so stock write
        // rights are demanded on top of catalogue write.
        if (request?.OpeningLots != null || request?.Options?.Enabled?.Any(k => k == "lots" || k == "serial") == true) scope.Demand(Permission.StockWrite);
        return SaveUnifiedArticleCoreAsync(scope, commandId, request!, ct);
    }

    private Task<UnifiedArticleSaved> SaveUnifiedArticleCoreAsync(Scope scope, Guid commandId, SaveUnifiedArticle request, CancellationToken ct) =>
        ExecuteAsync(scope, Permission.CatalogueWrite, commandId, "article.unified.saved", request, async tx =>
        {
            if (request is null) throw new RuleException("INVALID_ARTICLE", "Article invalide.", 422);
            var o = request.Options ?? new ArticleOptions();
            var saved = await ApplyCatalogue(tx, scope, new SaveCatalogue(request.Product, request.Mode, request.Cells, request.Follow), commandId, ct);
            if (request.OpeningLots is not null)
                await ApplyOpeningLots(tx, scope, request, o, saved, ct);
            var cur = await ArticleOptionsDoc(tx, saved[0].Id, true, ct);
            // A missing options document is allowed only for an expected version of 0 or 1,
            // meaning a first save.
            if (cur is null && request.ExpectedVersion > 1) throw new RuleException("VERSION_CONFLICT", "Fiche modifiée par un autre utilisateur. / تم تغيير السجل من مستخدم آخر.", 409);
            if (cur is not null && cur.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Fiche modifiée par un autre utilisateur. / تم تغيير السجل من مستخدم آخر.", 409);
            // Reads only the latest tax entry; index 0 assumes the catalogue save has just left at
            // least one history row.
            var latestTax = await tx.ProductTaxHistoryAsync(saved[0].Id, 1, ct);
            var data = JsonSerializer.SerializeToElement(new
            {
                article = new { tax = TaxRules.Id(latestTax[0].Id, latestTax[0].Rate, latestTax[0].UseDefaultRate, latestTax[0].RoundTotalOnly), scaleToProduction = false },
                paint = new { enabled = false },
                prod = new
                {
                    enabled = o.Enabled.Contains("prod"),
                    qtyMilli = ArticleOptionRules.Num(o, "prod", "qtyMilli"),
                    workCenterId = ArticleOptionRules.Text(o, "prod", "workCenterId") is not null ? ArticleOptionRules.Num(o, "prod", "workCenterId") : (decimal?)null,
                    outputDesignationId = ArticleOptionRules.Text(o, "prod", "outputDesignationId") is not null ? ArticleOptionRules.Num(o, "prod", "outputDesignationId") : (decimal?)null,
                    timeSeconds = ArticleOptionRules.Num(o, "prod", "timeSeconds")
                },
                decommissioned = o.Enabled.Count == 0
            });
            await tx.SaveTradeDocAsync(
                new TradeDoc("article.options", saved[0].Id, cur is null ? 1 : cur.Version + 1, data, cur is null ? SaveMode.Create : SaveMode.Update, cur?.Version ?? 0), ct);
            // The variant key of the base article is the empty string, so keys of length above
            // zero are variant cells.
            var cells = saved.ToDictionary(s => s.VariantKey ?? "", s => s, StringComparer.Ordinal);
            var comp = o.Enabled.Contains("compos") && o.Enabled.Contains("prod");
            if (o.Enabled.Contains("compos"))
            {
                if (o.CompositionHeader is not { WorkCenterId: { } wc } ||
                    o.CompositionHeader.QtyMilli <= 0 ||
                    await tx.WorkCenterByIdAsync(wc, ct) is null)
                    throw new RuleException("INVALID_COMPOSITION_CONTEXT", "Contexte de composition incomplet. / سياق التركيب غير مكتمل.", 422);
                // Without a model, the composition is attached to the base cell. With a model, the
                // header is replaced with no lines here, and the lines are written per variant in
                // the loop below.
                if (request.Model is null ? cells.ContainsKey("") : cells.Keys.Any(k => k.Length > 0))
                    await tx.ReplaceCompositionAsync(new ProductionComposition(saved[0].Id, o.CompositionHeader.QtyMilli, o.CompositionHeader.WorkCenterId, 0,
                        request.Model is null ? o.Composition.Select(l => new ProductionCompositionLine(cells[""].Id, l.MaterialId, l.QuantityMilli, l.Loss, l.IsBatched)).ToArray() : []), ct);
            }
            foreach (var cell in cells.Where(c => c.Key.Length > 0))
            {
                if (comp) await tx.ReplaceCompositionAsync(new ProductionComposition(saved[0].Id, o.CompositionHeader!.QtyMilli, o.CompositionHeader.WorkCenterId, 0,
                    o.Composition.Select(l => new ProductionCompositionLine(cell.Value.Id, l.MaterialId, l.QuantityMilli, l.Loss, l.IsBatched)).ToArray()), ct);
                await tx.SaveTradeDocAsync(
                    new TradeDoc("article.variantOptions", Stable(saved[0].Id, cell.Key), 1,
                        JsonSerializer.SerializeToElement(new { productId = saved[0].Id, variantKey = cell.Key, parameters = new ProductionVariantParameters(saved[0].Id, cell.Key, o.Composition.ToDictionary(x => x.MaterialId, x => x.QuantityMilli), 0, [], o.CompositionHeader?.WorkCenterId, 0) })), ct);
            }
            return (new UnifiedArticleSaved(saved, cur is null ? 1 : cur.Version + 1), saved[0].Id);
        }, ct);

    private async Task ApplyOpeningLots(
        IUnitOfWork tx, Scope scope, SaveUnifiedArticle request, ArticleOptions options,
        List<CatalogueSaved> saved, CancellationToken ct)
    {
        scope.Demand(Permission.StockWrite);
        // Caps opening lots at 500 rows and requires the lots option to be enabled.
        if (!options.Enabled.Contains("lots") || request.OpeningLots.Count > 500)
            throw new RuleException("INVALID_OPENING_LOTS", "Répartition initiale en lots invalide (500 lignes au maximum). / توزيع الحصص الأولي غير صالح (500 سطر كحد أقصى).", 422);
        await RequireLotsAsync(tx, ct);
        var targets = new Dictionary<string, (Guid ProductId, long Stock)>();
        if (request.Model is null)
        {
            // Opening lots apply only to a new stocked article, which has an expected version of
            // 0.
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
        var assigned = targets.ToDictionary(x => x.Key, _ => 0L);
        var ids = new HashSet<Guid>(); var numbers = new HashSet<(Guid Product, string Number)>();
        // A fresh shelf life, when enabled and above zero, takes precedence over the lots shelf
        // life. Any positive shelf life makes an expiry date mandatory.
        var requireDate = (options.Enabled.Contains("fresh") && ArticleOptionRules.Num(options, "fresh", "shelfLifeDays") > 0
            ? ArticleOptionRules.Num(options, "fresh", "shelfLifeDays")
            : ArticleOptionRules.Num(options, "lots", "shelfLifeDays")) > 0;
        foreach (var row in request.OpeningLots)
        {
            // A lot id must be non-empty, unique in this request and not already stored.
            if (row == null || row.Id == Guid.Empty || !ids.Add(row.Id) || await tx.LotAsync(row.Id, ct) is not null)
                throw new RuleException("INVALID_OPENING_LOTS", "Identifiant de lot invalide ou répété. / معرف الحصة غير صالح أو مكرر.", 422);
            var key = row.VariantValues == null ? "" : VariantRules.Key(row.VariantValues);
            if (!targets.TryGetValue(key, out var target))
                throw new RuleException("INVALID_OPENING_LOTS", "Choisissez une nouvelle variante pour chaque lot. / اختر متغيرا جديدا لكل حصة.", 422);
            Rules.Quantity(row.QuantityMilli);
            // Checked against the remaining stock for the target so that the running total never
            // exceeds the opening stock. Example: with a stock of 10000 and 6000 already assigned,
            // a row of 5000 fails.
            if (row.QuantityMilli > target.Stock - assigned[key])
                throw new RuleException("OPENING_LOTS_TOTAL", "Les lots dépassent le stock initial. / تتجاوز الحصص المخزون الأولي.", 422);
            var number = LotRules.Number(row.Number); var expiry = LotRules.Expiry(row.ExpiryDate);
            // Lot numbers are unique per product or variant, not across the whole request.
            if (!numbers.Add((target.ProductId, number)))
                throw new RuleException("DUPLICATE_LOT", "Numéro de lot répété pour cet article ou cette variante. / رقم الحصة مكرر لهذه المادة أو المتغير.", 422);
            if (requireDate && expiry is null)
                throw new RuleException("OPENING_LOT_DATE", "Indiquez la date limite de chaque lot. / أدخل تاريخ انتهاء كل حصة.", 422);
            var at = cok.GetUtcNow();
            var lot = new Lot(row.Id, target.ProductId, number, expiry, row.QuantityMilli, row.QuantityMilli, null, at, scope.UserId, 1, [new HrEvent("Assign", scope.UserId, at)]);
            await tx.SaveLotAsync(lot, ct);
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, target.ProductId, lot.Id, "Assign", row.QuantityMilli, at), ct);
            assigned[key] += row.QuantityMilli;
        }
        // After every row, each target's lots must add up exactly to its opening stock; a target
        // with stock but no rows fails here.
        if (targets.Any(x => assigned[x.Key] != x.Value.Stock))
            throw new RuleException("OPENING_LOTS_TOTAL", "Le total des lots doit correspondre au stock initial de chaque article ou variante. / يجب أن يساوي مجموع الحصص المخزون الأولي لكل مادة أو متغير.", 422);
    }

    private async Task<CatalogueSaved> ApplyUnifiedProduct(
        IUnitOfWork tx, Scope scope, SaveCatalogueProduct request, ArticleOptions o, CancellationToken ct)
    {
        request = new SaveCatalogueProduct(request.Id, request.ExpectedVersion, request.Code, request.Name, request.Family, request.ProductType, request.Unit,
            request.TrackStock, request.OpeningStockMilli, request.ArabicName, request.Category, request.PriceMinor, request.TaxRegimeId,
            request.PricesIncludingTax, request.BarcodeEan13, request.BarcodeCode128, request.PurchaseCost, request.LastPurchasePriceMinor,
            request.CurrentInputUnitPriceMinor, request.CurrentStorageUnitPriceMinor, request.Supplier, request.StockThresholdMilli,
            request.ReorderQuantityMilli, request.StockAlertThreshold, request.Page, request.ImageDataUrl, request.Deleted,
            o.Out.GetProperty("saleApprovalEnabled").GetBoolean());
        if (request.ProductType == "Paint") throw new RuleException("INVALID_ARTICLE", "Le type peinture est réservé à l’encadré peinture. / نوع الدهان محجوز للإطار الخاص بالدهان.", 422);
        if (!await tx.SaleApprovalReadyAsync(ct))
            throw new RuleException("SALE_APPROVAL_NOT_INSTALLED", "Ce logiciel n’est pas compatible avec l’approbation des ventes.", 409);
        PartnerRules.ValidateVatTax(request.Name, request.ProductType, request.TaxRegimeId,
            await tx.TaxRegimesAsync(request.TaxRegimeId is null ? [] : [request.TaxRegimeId.Value], ct));
        return await ApplyCatalogue(tx, scope, new SaveCatalogue(request, null, null), Id(), ct);
    }

    private async Task ApplyUnifiedLinks(
        IUnitOfWork tx, Scope scope, SaveUnifiedArticle request, ArticleOptions o, Product? previous, Product p, CancellationToken ct)
    {
        if (!o.Enabled.Contains("paint")) return;
        if (p.Unit != "L") throw new RuleException("PAINT_UNIT", "La peinture à teinter est suivie en litres. Choisissez L comme unité avant sa création. / يتابع دهان التلوين باللتر. اختر L كوحدة قبل إنشائه.", 422);
        await TdLocksAsync(tx, ["pt.product"], ct);
        using var c = TdBegin(scope, false);
        var cur = await FindArticlePaint(tx, previous ?? p, ct);
        var link = request.Links?.SingleOrDefault(l => l.Kind == "pt.product");
        // An existing paint sheet may be updated only when the client sends its link at the same
        // version, which blocks silent overwrites.
        if (cur is not null && (link is null || link.Version != cur.Version)) throw new RuleException("VERSION_CONFLICT", "La fiche peinture a changé. Rechargez l’article. / تغيرت بطاقة الدهان. أعد تحميل المادة.", 409);
        var pricing = await EffectivePricingAsync(tx, ct);
        var final = pricing.Mode is "final" or "exempt";
        var data = J<PtProduct>(new PtProduct(p.Name, (await tx.WholesaleInfoAsync(p.Id, ct))?.NameAr ?? p.Name, ArticleOptionRules.Text(o, "paint", "brand"),
            ArticleOptionRules.Num(o, "paint", "yield"), final ? p.PriceMinor : Commands.MakeWholesale(p.PriceMinor, 5, 25),
            5000, 25000, false, p.Id));
        var kind = Td["pt.product"]; scope.Demand(kind.Write);
        var id = cur?.Id ?? Guid.NewGuid();
        data = await kind.Validate(data, tx, Today(), id);
        await TdKeyCheckAsync(tx, "pt.product", kind, id, data, cur?.Data, null, ct);
        var item = new TdItem(id, (cur?.Version ?? 0) + 1, data);
        await tx.SaveTradeDocAsync("pt.product", id, item.Version, JsonSerializer.Serialize(item, Wire.Json), cur?.Version ?? 0, ct);
        await TdAfterAsync(tx, scope, [new TdChange("pt.product", id, cur?.Data, data)], ct);
    }

    private static RuleException UninvoicedReturnSourceChanged() => ReturnIdentityError(
        "RETURN_SOURCE_CHANGED", "Ce retour exige un BL jamais facturé. Pour un BL facturé, utilisez l’avoir de sa facture.",
        "يتطلب هذا الإرجاع وصلا لم يفوتر من قبل. للوصل المفوتر استعمل الإشعار الدائن للفاتورة.");

    private static RuleException UninvoicedReturnBlocksInvoice() => ReturnIdentityError(
        "DELIVERY_HAS_UNINVOICED_RETURN", "Ce BL comporte un retour physique actif. Sa facturation est suspendue pour ne pas facturer les quantités rendues. Annulez ce retour si les marchandises restent livrées ; une livraison corrigée relève du parcours de correction.",
        "يحتوي الوصل على إرجاع فعلي نشط. أوقفت فوترته كي لا تفوتر الكميات المرجعة. ألغ الإرجاع إذا بقيت البضاعة مسلمة؛ الوصل المصحح يتبع مسار التصحيح.");

    /// <summary>
    /// A hash over the active returns in id order. The same set of returns always gives the same
    /// hex string, whatever order they were loaded in.
    /// </summary>
    private static string UninvoicedReturnSnapshot(IReadOnlyList<CustomerReturn> active) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            active.OrderBy(r => r.Id).Select(r => new { r.Id, r.Lines, r.Identification })))))
            .ToLowerInvariant();

    private static async Task<bool> HasUninvoicedReturnAsync(IUnitOfWork tx, CustomerDelivery d, CancellationToken ct)
    {
        var submitted = await tx.CustomerReturnsAsync(d.Id, ct);
        var reversals = await tx.CustomerReturnReversalsAsync(d.Id, ct);
        var active = CustomerReturnReversalRules.Active(d, submitted, reversals);
        // An active return must point to this delivery and carry no sale in its identification;
        // anything else is treated as corrupted origin data.
        foreach (var x in active.Where(r => r.Identification.DeliveryId != d.Id || r.Identification.SaleId is not null))
            throw ReturnIdentityError("RETURN_INTEGRITY", "Origine du retour incohérente.", "مصدر الإرجاع غير متناسق.");
        // A return with no sale is an uninvoiced physical return and blocks invoicing of the
        // delivery.
        return active.Any(r => !r.SaleId.HasValue);
    }

    private static async Task RequireNoUninvoicedReturnAsync(IUnitOfWork tx, CustomerDelivery d, CancellationToken ct)
    {
        if (await HasUninvoicedReturnAsync(tx, d, ct)) throw UninvoicedReturnBlocksInvoice();
    }
}
