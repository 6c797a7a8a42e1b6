using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Hash of the counts as reviewed, compared at validation. Lines are sorted by product first so
    /// the same counts always give the same hex string whatever order the store returns them in.
    /// Any change to a count, its author, its time, pass number or prepared identity changes the
    /// hash.
    /// </summary>
    static string StocktakeCountsSnapshot(IReadOnlyList<StocktakeLine> lines) => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(lines.OrderBy(x => x.ProductId).Select(x => new
        {
            x.ProductId, x.CountedMilli, x.ExpectedAtCountMilli, x.CountedAt, x.CountedBy, x.Passes, x.PreparedCount, x.PreparedSnapshot
        }), Wire.Json)));

    static async Task<Stocktake> OpenStocktakeAsync(IUnitOfWork tx, CloseStocktake request, CancellationToken ct)
    {
        var stocktake = await tx.StocktakeAsync(request.Id, forUpdate: true, ct)
            ?? throw new RuleException("NOT_FOUND", "Inventaire introuvable. / الجرد غير موجود.", 404);
        if (stocktake.Status != "Open")
            throw new RuleException("STOCKTAKE_CLOSED", "Cet inventaire est déjà terminé. / هذا الجرد منته مسبقا.", 409);
        if (stocktake.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "L’inventaire a changé. Rechargez-le. / تغير الجرد. أعد تحميله.", 409);
        return stocktake;
    }

    static async Task RequireStocktakesAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.StocktakesReadyAsync(ct) || !await tx.WarehousesReadyAsync(ct))
            throw new RuleException(
                "STOCKTAKES_NOT_INSTALLED",
                "Inventaire guidé non installé sur cette base : lancer le serveur une fois avec " +
                "--init-stocktakes après sauvegarde. / الجرد الموجّه غير مثبت في هذه القاعدة: " +
                "شغّل الخادم مرة واحدة مع --init-stocktakes بعد النسخ الاحتياطي.",
                409);
    }

    static void RequireSuperette(bool ready)
    {
        if (!ready)
        {
            throw new RuleException(
                "SUPERETTE_NOT_INSTALLED",
                "Module supérette non installé sur cette base : lancer le serveur une fois avec " +
                "--init-superette après sauvegarde. / وحدة السوبيرات غير مثبتة في هذه القاعدة: " +
                "شغّل الخادم مرة واحدة مع --init-superette بعد النسخ الاحتياطي.",
                409);
        }
    }

    /// <summary>Terminates a guided stocktake: observed stock becomes real stock, by documented adjustment.</summary>
    public Task<Stocktake> ValidateStocktakeAsync(
        Scope scope, string who, Guid commandId, CloseStocktake request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.StockWrite, commandId, "stocktake.validated", request, async tx =>
        {
            await RequireStocktakesAsync(tx, ct);
            if (request == null || request.Id == Guid.Empty) throw new RuleException(
                "INVALID_ID", "Inventaire requis. / الجرد مطلوب.", 422);
            // The warehouses lock is taken before the stocktake row and product rows, so this path
            // locks in the same order as other stock adjustments.
            await tx.LockAsync("warehouses", ct); // single main store → same order as stock adjustments
            var stocktake = await OpenStocktakeAsync(tx, request, ct);
            var lines = await tx.StocktakeLinesAsync(stocktake.Id, ct);
            // The displayed snapshot makes "validate" an act of consent to exactly what was reviewed. Without it,
            // a concurrent mobile count could be confirmed while its quantity is still the server's fresh read,
            // with no recovery path except editing the finished document.
            if (request.ExpectedCountsSnapshot is not null && request.ExpectedCountsSnapshot != StocktakeCountsSnapshot(lines))
                throw new RuleException(
                    "STOCKTAKE_COUNTS_CHANGED",
                    "Les comptages ont changé depuis votre vérification. Rechargez la campagne avant de confirmer. " +
                    "Aucun stock n’a été modifié. / تغيرت الأعداد منذ المراجعة. أعد تحميل الجرد قبل التأكيد. لم يتغير المخزون.",
                    409);
            // Validating with nothing counted is refused unless uncounted lines are to be zeroed;
            // with zeroing, an empty count is a deliberate full reset.
            if (!request.UncountedAsZero && lines.All(l => l.CountedMilli is null))
                throw new RuleException("NOTHING_COUNTED", "Aucun article n’a encore été compté. / لم تُعد أي مادة بعد.", 409);

            var mainWarehouse = await ActiveWarehouseAsync(tx, stocktake.WarehouseId, "Dépôt inventorié", ct);
            var at = _timeProvider.GetUtcNow();
            var documentId = Guid.NewGuid();
            int year = AlgYear(at);
            // The number sequence and the document year both come from the same instant, so a
            // validation near year end stays consistent with its INV number.
            var number = WarehouseRules.Number("INV", year, await tx.NextWarehouseNumberAsync("INV", AlgYear(at), ct));
            var documentLines = new List<WarehouseDocumentLine>();
            var identityResults = new List<IdentifiedWarehouseCountResult>();

            // Lines and product rows are locked in ascending product order, the same order the
            // counts snapshot uses, so two validations touching overlapping products cannot wait
            // on each other crosswise.
            foreach (var line in lines.OrderBy(x => x.ProductId)) // stable deadlock ordering
            {
                // When uncounted lines are not forced to zero, an uncounted line changes nothing
                // and gets no document line.
                if (line.CountedMilli is null && !request.UncountedAsZero) continue;
                var product = await tx.ProductAsync(line.ProductId, locked: true, ct);
                // A PLU/caddie/IMEI count already touched a specific stock. If that product is gone or has become
                // generic, the old prepared reference cannot be reused: never reinterpret it as plain warehouse stock.
                if (product is not { TrackStock: true })
                {
                    if (line.PreparedCount is not null) throw StocktakeIdentityChanged(line.Reference);
                    continue;
                }
                if (product.Archived) throw new RuleException(
                    "PRODUCT_ARCHIVED", product.Reference + " : réactivez l’article avant de valider. / أعد تفعيل المادة قبل التأكيد.", 409);
                // The same three-domain snapshot as a plain count: locked warehouse(s) + product stock row.
                long total = (await tx.StockBalanceAsync(product.Id, ct)).QuantityMilli,
                    secondary = await tx.SecondaryWarehouseQuantityAsync(product.Id, ct),
                    main = WarehouseRules.IsPrincipal(mainWarehouse) ? 0 : await tx.WarehouseQuantityAsync(mainWarehouse, product.Id, ct);
                long before = WarehouseRules.Available(mainWarehouse, total, secondary, main);
                long target = StocktakeRules.Target(line, before, request.UncountedAsZero);
                // checked: an overflowing difference throws instead of wrapping into a wrong
                // adjustment.
                long delta = checked(target - before);
                var tracking = await StockTrackingAsync(tx, product.Id, ct);
                if (line.PreparedCount is { } prepared)
                {
                    // A prepared identified count is replayed only if nothing it relied on has
                    // moved: the reconciliation snapshot, the destination warehouse, the counted
                    // quantity and the availability expected at count time must all equal what was
                    // recorded on the line. Any drift refuses the whole validation instead of
                    // applying a stale identity.
                    if ((await ReconciliationStateAsync(tx, product.Id, locked: true, ct)).Snapshot != line.PreparedSnapshot
                        || prepared.WarehouseId != mainWarehouse || prepared.CountedMilli != line.CountedMilli
                        || prepared.ExpectedAvailableMilli != line.ExpectedAtCountMilli)
                        throw StocktakeIdentityChanged(product.Reference);
                    // No snapshot, expected, destination or count drift may enter a validation.
                    var result = await CountIdentifiedWarehouseInTxAsync(tx, scope, Guid.NewGuid(), prepared, ct);
                    identityResults.Add(result);
                    // For an identified line the counted quantity is the target, so the delta is
                    // computed here from that count rather than from the generic target.
                    documentLines.Add(new WarehouseDocumentLine(
                        product.Id, product.Reference, product.Name, product.Unit,
                        before, prepared.CountedMilli, prepared.CountedMilli - before, prepared.CountedMilli));
                    _faults.Hit("after-stocktake-identified-line");
                    continue;
                }
                // A finished inventory is NOT an off-ramp for identity. The generic path may only
                // continue for untracked products; any batch/serial/spec product stops validation instead.
                if ((tracking.Lots || tracking.Serials)
                    && (delta != 0 || line.CountedMilli is null && request.UncountedAsZero))
                    throw StocktakeIdentityRequired(product.Reference);
                // Stocktake validation is atomic: if any counted line would refuse the negative-stock gate,
                // the whole document stops, leaving the campaign open for a recount — never zeroing lines.
                await GuardGenericStockChangeAsync(tx, product.Id, delta, total + delta, ct);
                if (delta != 0)
                {
                    // Only a non-principal warehouse keeps its own quantity row; it is set to the
                    // absolute target, while the product-wide balance moves by the delta.
                    if (!WarehouseRules.IsPrincipal(mainWarehouse))
                        await tx.SetWarehouseQuantityAsync(mainWarehouse, product.Id, target, ct);
                    await tx.AdjustStockAsync(new Movement(
                        Guid.NewGuid(), product.Id, documentId, "WarehouseCount", delta, at), ct);
                    _faults.Hit("after-stocktake-line");
                }
                // A counted line that matched stock still appears in the document with a zero
                // delta, so the audit shows it was checked. An uncounted line appears only if
                // zeroing changed it, with 0 as its counted value.
                if (delta != 0 || line.CountedMilli is not null)
                    documentLines.Add(new WarehouseDocumentLine(
                        product.Id, product.Reference, product.Name, product.Unit,
                        before, target, delta, line.CountedMilli ?? 0));
            }

            var note = $"Inventaire guidé « {stocktake.Name} »" + (request.UncountedAsZero ? " (articles non comptés mis à zéro)" : "");
            await tx.AddWarehouseDocumentAsync(new WarehouseDocument(
                documentId, number, "Count", at, scope.UserId, mainWarehouse, mainWarehouse,
                note.Length > 240 ? note[..240] : note, documentLines), ct);
            // The version bump makes any later close or cancel carrying the old version fail with
            // VERSION_CONFLICT.
            var saved = stocktake with
            {
                Version = stocktake.Version + 1, Status = "Validated", ClosedAt = at, ClosedBy = scope.UserId,
                ClosedByName = who, DocumentId = documentId, DocumentNumber = number,
                UncountedAsZero = request.UncountedAsZero, Result = StocktakeRules.Progress(lines, withValue: true),
                IdentityResults = identityResults.Count > 0 ? identityResults : null
            };
            await tx.SaveStocktakeAsync(saved, ct);
            _faults.Hit("after-stocktake-validated");
            return (saved, saved.Id);
        }, ct);

    /// <summary>
    /// Abandons a guided stocktake without touching stock; the campaign is kept for the audit trail.
    /// </summary>
    public Task<Stocktake> CancelStocktakeAsync(
        Scope scope, string who, Guid commandId, CloseStocktake request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.StockWrite, commandId, "stocktake.cancelled", request, async tx =>
        {
            await RequireStocktakesAsync(tx, ct);
            var stocktake = await OpenStocktakeAsync(tx, request, ct);
            // Cancelling reads no lines and writes no movement; only the campaign state changes.
            var saved = stocktake with
            {
                Version = stocktake.Version + 1, Status = "Cancelled", ClosedAt = _timeProvider.GetUtcNow(), ClosedBy = scope.UserId,
                ClosedByName = who
            };
            await tx.SaveStocktakeAsync(saved, ct);
            return (saved, stocktake.Id);
        }, ct);

    /// <summary>State of the supermarket module, read when its block is opened.</summary>
    public async Task<SuperetteView> SuperetteAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        bool ready = await tx.SuperetteReadyAsync(ct);
        var superette = await tx.SuperetteSettingsAsync(ct);
        return new SuperetteView(ready, superette, SuperetteSettings.Default, (await tx.PosPricingAsync(ct)).Mode);
    }

    /// <summary>
    /// Opt-in adaptive mode for the cash register and the scale barcodes. Disabled, every screen behaves
    /// exactly as before this existed.
    /// </summary>
    public Task<SuperetteView> ChangeSuperetteSettingsAsync(
        Scope scope, Guid commandId, ChangeSuperetteSettings request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ReceptionConfigure, commandId, "superette.settings.changed", request, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            await tx.LockAsync("superette-settings", ct);
            var current = await tx.SuperetteSettingsAsync(ct);
            // The version is checked under the settings lock and passed again to the save, so two
            // editors cannot both succeed.
            if (current.Version != request.ExpectedVersion) throw new RuleException(
                "VERSION_CONFLICT", "Les réglages ont été modifiés entre-temps. Rechargez la page. / تم تعديل الإعدادات في الأثناء. أعد تحميل الصفحة.", 409);
            var next = ScaleRules.Validate(request, current.Version + 1, _timeProvider.GetUtcNow(), scope.UserId, current);
            await tx.SaveSuperetteSettingsAsync(next, request.ExpectedVersion, ct);
            var pricing = await tx.PosPricingAsync(ct);
            return (new SuperetteView(true, next, SuperetteSettings.Default, pricing.Mode), scope.SiteId);
        }, ct);

    /// <summary>A customer's card balance: current value and the most recent movements.</summary>
    public async Task<LoyaltyAccount> LoyaltyAccountAsync(
        Scope scope, Guid customerId, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sale);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var settings = await tx.SuperetteSettingsAsync(ct);
        var balance = await tx.LoyaltyBalanceAsync(customerId, locked: false, ct);
        // A negative balance is valued as zero. Redeeming is offered only when the programme is
        // enabled and the balance reaches the minimum.
        return new LoyaltyAccount(customerId, balance, LoyaltyRules.Value(settings, Math.Max(0, balance)),
            settings.LoyaltyEnabled && balance >= settings.LoyaltyMinRedeem, settings.LoyaltyMinRedeem,
            settings.LoyaltyPointMinor, await tx.LoyaltyMovesAsync(customerId, 50, ct));
    }

    /// <summary>
    /// Manual correction of a card. Separate permission: it is the only thing that can create points out of
    /// nowhere, and it leaves a signed trace with its reason.
    /// </summary>
    public Task<LoyaltyAccount> AdjustLoyaltyAsync(
        Scope scope, Guid commandId, LoyaltyAdjust request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.LoyaltyAdjust, commandId, "loyalty.adjusted", request, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            string reason = Rules.Text(request.Reason, "Motif", 240);
            // Zero is refused because it would leave a trace with no effect. The ±1,000,000 bound
            // also keeps a single adjustment far from long overflow.
            if (request.Points == 0 || Math.Abs(request.Points) > 1_000_000)
                throw new RuleException(
                    "INVALID_POINTS", "Points : un nombre non nul, de −1 000 000 à 1 000 000. / النقاط: عدد غير معدوم، من −1 000 000 إلى 1 000 000.", 422);
            if (await tx.CustomerAsync(request.CustomerId, ct) is null)
                throw new RuleException("NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // The balance is read for write so that a concurrent adjustment or sale cannot pass
            // the same non-negative check.
            long balance = await tx.LoyaltyBalanceAsync(request.CustomerId, locked: true, ct);
            // A debit may bring the balance to exactly zero but never below it; for example, a
            // balance of 30 allows −30 but refuses −31.
            if (balance + request.Points < 0)
                throw new RuleException(
                    "LOYALTY_BALANCE", $"Ce client n'a que {balance} points. / لهذا الزبون {balance} نقطة فقط.", 409);
            await tx.AddLoyaltyMoveAsync(new LoyaltyMove(
                Guid.NewGuid(), request.CustomerId, null, "Adjust", request.Points,
                _timeProvider.GetUtcNow(), scope.UserId, reason), ct);
            var settings = await tx.SuperetteSettingsAsync(ct);
            long updated = balance + request.Points;
            // The checkout panel shows this balance without a second request: send it back with the adjustment.
            return (new LoyaltyAccount(request.CustomerId, updated, LoyaltyRules.Value(settings, updated),
                settings.LoyaltyEnabled && updated >= settings.LoyaltyMinRedeem, settings.LoyaltyMinRedeem,
                settings.LoyaltyPointMinor, await tx.LoyaltyMovesAsync(request.CustomerId, 50, ct)),
                request.CustomerId);
        }, ct);

    /// <summary>
    /// Barcode read at the scale: identifies the product and turns the packed value into what to ring up.
    /// Nothing is transact'd here — the register still posts through the normal, stock-protected path.
    /// </summary>
    public async Task<ScaleScan> ScanScaleAsync(
        Scope scope, string code, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sale);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var settings = await tx.SuperetteSettingsAsync(ct);
        if (!settings.ScaleEnabled) throw new RuleException(
            "SCALE_DISABLED",
            "La lecture des étiquettes de balance est désactivée (Réglages › Caisse et balance). / قراءة ملصقات الميزان معطلة (الإعدادات › الصندوق والميزان).",
            409);
        var (plu, value) = ScaleRules.Parse(settings, code);
        var product = await tx.ProductByScalePluAsync(plu, ct) ?? throw new RuleException(
            "SCALE_PLU_UNKNOWN",
            $"Code balance {plu} inconnu : indiquez-le dans la fiche de l’article (onglet Codes, « Code balance »). / رمز الميزان {plu} غير معروف: اكتبه في بطاقة المادة (تبويب الرموز، « رمز الميزان »).",
            404);
        if (product.Archived) throw new RuleException(
            "ARTICLE_ARCHIVED",
            $"L’article {product.Reference} est archivé : il ne se vend plus. / المادة {product.Reference} مؤرشفة: لم تعد تُباع.",
            409);
        var effective = (await EffectivePricingAsync(tx, ct)).Apply(product);
        var (quantity, label) = ScaleRules.Quantity(settings, value, effective.PriceMinor);
        // The derived quantity goes through the same validation as a typed one before anything is
        // shown to the register.
        Rules.Quantity(quantity); // values too small to ring up are refused with the usual message
        var priced = new ProductView(
            product.Id, product.Reference, product.Name, product.Unit, product.TrackStock,
            product.PriceMinor, product.TaxBps, product.Version, product.Identifiers,
            await tx.StockAsync(product.Id, ct),
            // Users without the purchase permission must not receive purchase prices through this path.
            scope.Can(Permission.Purchase) ? product.CostMinor : null,
            product.Classification, product.Tariffs, product.Photo?.Hash, product.Archived,
            PackagingRules.ForView(product.Packagings, scope.Can(Permission.Purchase)), product.PriceBreaks);
        return new ScaleScan(
            code.Trim(), plu, priced, quantity, label, Rules.Round((decimal)effective.PriceMinor * quantity / 1000));
    }

    /// <summary>
    /// The scale's label file: five semicolon-separated columns; the prices are the shop's current ones at the
    /// time of the export.
    /// </summary>
    public async Task<string> ScaleExportAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.CatalogWrite);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var pricing = await EffectivePricingAsync(tx, ct);
        var lines = new System.Text.StringBuilder("PLU;Reference;Nom;Prix;Unite\r\n");
        foreach (var product in await tx.ScaleProductsAsync(ct))
        {
            if (product.Archived) continue; // an archived article must not keep selling by weighing
            // First() assumes every product returned by ScaleProductsAsync carries a "scale"
            // identifier.
            string plu = product.Identifiers.First(i => i.Kind == "scale").Value;
            long price = ScaleLabelPrice(pricing, product);
            // The price is written in major units with two decimals and an invariant culture, so a
            // decimal comma never breaks the semicolon columns. For example, 1250 becomes "12.50".
            lines.Append(plu).Append(';').Append(Csv(product.Reference)).Append(';').Append(Csv(product.Name)).Append(';')
                .Append((price / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                .Append(';').Append(Csv(product.Unit)).Append("\r\n");
        }
        return lines.ToString();
    }

    /// <summary>What the product sticker must carry: the shop's final price, tax included.</summary>
    static long ScaleLabelPrice(PosPricing pricing, Product product)
    {
        // In final-price or exempt mode the stored price is already what the customer pays.
        // Otherwise tax in basis points is added: 1000 at 1900 bps gives 1000 + 190 = 1190.
        bool alreadyFinal = pricing.FinalPrice || pricing.Mode == "exempt";
        return alreadyFinal ? product.PriceMinor : product.PriceMinor + Rules.Round(product.PriceMinor * product.TaxBps / 10000m);
    }

    /// <summary>
    /// The PLU file for Aclas scales. Articles the scale cannot carry — not sold by weight, no price, PLU too
    /// long — are reported back by name instead of being silently dropped: the cashier must know before the
    /// item is weighed.
    /// </summary>
    public async Task<(string Text, ScaleAclasSummary Summary)> ScaleAclasAsync(
        Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.CatalogWrite);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var pricing = await EffectivePricingAsync(tx, ct);
        var rows = new List<(int Plu, string Name, long Price)>();
        var skipped = new List<ScaleAclasSkip>();
        foreach (var product in await tx.ScaleProductsAsync(ct))
        {
            if (product.Archived) continue;
            string plu = product.Identifiers.First(i => i.Kind == "scale").Value;
            long price = ScaleLabelPrice(pricing, product);
            // The Aclas PLU must be an integer from 1 to 99999; anything else, including
            // non-numeric codes, is reported as PLU_TOO_LONG.
            bool pluOk = int.TryParse(plu, out int n) && n >= 1 && n <= 99999;
            string? problem = !ScaleRules.IsKilo(product.Unit) ? "NOT_KG"
                : !pluOk ? "PLU_TOO_LONG"
                : ScaleRules.AclasPrice(price) < 1 ? "NO_PRICE"
                : null;
            if (problem is null) rows.Add((n, product.Name, price));
            else skipped.Add(new ScaleAclasSkip(product.Reference, product.Name, plu, problem));
        }
        // Rows are sorted by PLU, and skips are sorted ordinally by reference, so repeated exports
        // of the same catalogue are identical.
        return (ScaleRules.AclasPlu(rows.OrderBy(r => r.Plu)),
            new ScaleAclasSummary(rows.Count, skipped.OrderBy(s => s.Reference, StringComparer.Ordinal).ToArray()));
    }

    #region Caisse

    static async Task<CashSessionView> SessionViewAsync(IUnitOfWork tx, CashSession s, CancellationToken ct)
    {
        var moves = await tx.CashSessionMovesAsync(s.Id, ct);
        // A stored summary, written when the session was closed, wins over one recomputed from the
        // moves.
        return new CashSessionView(s, s.Summary ?? CashSessionRules.Summarize(s.OpeningFloatMinor, moves), moves);
    }

    /// <summary>
    /// State of the caller's cash session, for the checkout bar. Before the module is configured this is
    /// <c>Installed = false</c> rather than an error: every shop without --init-superette must keep ringing up.
    /// </summary>
    public async Task<CashSessionState> CashSessionStateAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sale);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Returning not-installed instead of throwing keeps the checkout usable on bases without
        // the module.
        if (!await tx.SuperetteReadyAsync(ct)) return new CashSessionState(false, false, null);
        var mine = await tx.OpenCashSessionForAsync(scope.UserId, locked: false, ct);
        var settings = await tx.SuperetteSettingsAsync(ct);
        return new CashSessionState(true, settings.RequireCashSession, mine is null ? null : await SessionViewAsync(tx, mine, ct));
    }
    #endregion
}
