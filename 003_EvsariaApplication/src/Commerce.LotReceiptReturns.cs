using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // 100 lots maximum par réception (choix du métier). Articles non suivis dans
    // lots[], lots incomplets/trop, lot d’un autre article, même lot deux fois, lots
    // > quantité de l’article : refusés. Le suivi par LOT est activé article par
    // article, JAMAIS d’office (LOT_TRACKING_OFF) ;
    // tout se fait dans la transaction : tout ou rien. Les lots existants voient leur
    // total augmenter (historique) ; on ne change pas la date de péremption d’un
    // lot existant (LOT_EXPIRY_MISMATCH).
    private async Task<ReceiptWithLots> ReceiveWithLotsCoreAsync(
        IUnitOfWork tx, Scope scope, ReceivePurchaseWithLots request, CancellationToken ct)
    {
        // A null receipt or lot list is refused before any module check or write, so nothing else
        // in the method has to guard against them.
        if (request.Receipt == null || request.Lots == null)
            throw new RuleException("INVALID_LINES",
                "Réception incomplète. / الاستلام ناقص.", 422);
        // The cap is checked on the raw list, before normalisation or duplicate detection. A
        // request with 101 entries is refused even if some of them would later prove to be
        // duplicates.
        if (request.Lots.Count > 100)
            throw new RuleException("INVALID_LINES",
                "100 lots au maximum par réception. / 100 حصة على الأكثر لكل استلام.", 422);

        // Lots requis uniquement si la réception en porte (une réception sans lots ==
        // ReceivePurchase : aucun accès module).
        if (request.Lots.Count > 0)
            await RequireLotsAsync(tx, ct);

        // Coverage of the receipt lines by lots is checked before the receipt itself is written,
        // so a refusal here leaves no receipt behind.
        await RequireLotCoverageAsync(tx, request.Receipt, request.Lots, ct);

        // The receipt is written before the lot checks below. If any of those checks throws inside
        // the same transaction, the whole unit rolls back, receipt included.
        var receipt = await ReceiveCoreAsync(tx, request.Receipt, ct);

        // Received quantity per product is summed across all receipt lines. Two lines of 3000 and
        // 2000 milli for the same product allow up to 5000 milli of lots.
        var received = receipt.Lines
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.ReceivedMilli));

        // Normalisation et contrôles AVANT la moindre écriture : un doublon de
        // numéro (casse/espaces) ou de (article, numéro) court-circuite la fonction
        // entière — rollback du RECU autant que du reste.
        var normalized = request.Lots
            .Select(l => (lot: l, number: LotRules.Number(l.Number))).ToArray();
        // Duplicates are detected on the pair (product, normalised number). Two entries whose
        // numbers differ only in the way LotRules.Number normalises them count as the same lot.
        if (normalized.GroupBy(x => (x.lot.ProductId, x.number))
            .Any(g => g.Count() > 1))
            throw new RuleException("DUPLICATE_LOT",
                "Le même lot apparaît deux fois dans la réception. / نفس الحصة تظهر مرتين في الاستلام.", 409);
        // All per-product checks finish before the first lot is saved, so a refusal never leaves
        // some lots written and others not.
        foreach (var byProduct in normalized.GroupBy(x => x.lot.ProductId))
        {
            // A lot naming a product with no received line is refused here. Without this check,
            // TryGetValue would yield zero and the error would wrongly report an excess.
            if (!received.TryGetValue(byProduct.Key, out var qty))
                throw new RuleException("PRODUCT_NOT_ORDERED",
                    "Un lot vise un article absent de cette réception. / حصة تخص مادة غير موجودة في هذا الاستلام.", 409);
            // Rules.Quantity runs on each lot quantity inside the sum, so an out-of-range quantity
            // throws before the total is compared. Lots below the received quantity are accepted;
            // only an excess is refused.
            if (byProduct.Sum(x => { Rules.Quantity(x.lot.QuantityMilli); return x.lot.QuantityMilli; }) > qty)
                throw new RuleException("LOTS_EXCEED_RECEIPT",
                    "La quantité répartie en lots dépasse la quantité reçue. / الكمية الموزعة على الحصص تتجاوز الكمية المستلمة.", 422);
            // Le suivi par LOT est une caractéristique choisie article par article,
            // pas une conséquence du fournisseur : pas d’activation implicite ici.
            if (!await tx.LotTrackedAsync(byProduct.Key, ct))
                throw new RuleException("LOT_TRACKING_OFF",
                    "Activez d’abord le suivi par lot pour cet article. / فعّل أولا المتابعة بالحصص لهذه المادة.", 409);
        }

        // One timestamp is shared by every lot, history event and movement written in this call.
        var at = _timeProvider.GetUtcNow();
        var saved = new List<Lot>();
        foreach (var (l, number) in normalized)
        {
            // Expiry and note are validated per lot inside the write loop. A bad value on a later
            // lot throws after earlier lots were saved, and the transaction then undoes them.
            var expiry = LotRules.Expiry(l.ExpiryDate);
            var note = HrRules.Optional(l.Note, "Note", 240);
            // Existing lots are looked up by product and normalised number, so the same number
            // under another product is a different lot.
            var existing = (await tx.LotsAsync(l.ProductId, ct))
                .FirstOrDefault(x => x.Number == number);
            Lot lot;
            // An existing lot keeps its identity and its original note. The Id sent in the request
            // is ignored on this path.
            if (existing != null)
            {
                // Date différente sur un lot existant : nouveau lot requis, jamais
                // de modification silencieuse.
                if (existing.ExpiryDate != expiry)
                    throw new RuleException("LOT_EXPIRY_MISMATCH",
                        $"Le lot {number} existe déjà avec une autre date de péremption " +
                        $"({existing.ExpiryDate?.ToString("dd/MM/yyyy") ?? "sans date"}). " +
                        $"/ الحصة {number} موجودة مسبقا بتاريخ انتهاء صلاحية آخر " +
                        $"({existing.ExpiryDate?.ToString("dd/MM/yyyy") ?? "sans date"}).",
                        409);
                // Both the initial and the remaining quantities grow by the received amount, and
                // the version increases by one. Example: a lot at 5000/2000 receiving 1000 becomes
                // 6000/3000.
                lot = existing with
                {
                    InitialMilli = existing.InitialMilli + l.QuantityMilli,
                    RemainingMilli = existing.RemainingMilli + l.QuantityMilli,
                    Version = existing.Version + 1,
                    History = existing.History.Append(new HrEvent("Receipt",
                        scope.UserId, at, "Réception " + receipt.Reference)).ToArray(),
                };
            }
            else
            {
                // A new lot needs an Id supplied by the caller; an empty Guid is refused rather
                // than generated here.
                if (l.Id == Guid.Empty)
                    throw new RuleException("INVALID_ID",
                        "Identifiant de lot requis. / معرف الحصة مطلوب.", 422);
                // A new lot number whose Id already belongs to another lot is refused. This keeps
                // one row per Id.
                if (await tx.LotAsync(l.Id, ct) != null)
                    throw new RuleException("LOT_EXISTS",
                        "Ce lot existe déjà. / هذه الحصة موجودة مسبقا.", 409);
                lot = new Lot(l.Id, l.ProductId, number, expiry,
                    l.QuantityMilli, l.QuantityMilli, note, at, scope.UserId, 1,
                    [new HrEvent("Receipt", scope.UserId, at, "Réception " + receipt.Reference)]);
            }
            // A movement is recorded only for the quantity received now, not for the lot's new
            // total, so the movements of a lot sum to its receipts.
            await tx.SaveLotAsync(lot, ct);
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, lot.ProductId,
                receipt.Id, "PurchaseReceipt", l.QuantityMilli, at), ct);
            saved.Add(lot);
        }

        // This fault hook fires after all lots and movements are written but before the
        // transaction completes, so an injected failure rolls back everything.
        _faults.Hit("after-receipt-lots");

        // Only the lots touched by this receipt are returned, in request order.
        return new ReceiptWithLots(receipt.Id, receipt, saved);
    }

    /// <summary>Lecteur de l’archive des lots « par pièce source ».
    /// Un document source (réception, retour client, retour fournisseur, ordre d’atelier,
    /// ordre de fabrication, ordre de réparation) peut produire DES lots.
    /// Lecture pure : aucune écriture, aucun verrou ; lots non installés sur la base
    /// = liste vide. Permission.SaveProduct est demandée comme pour les autres
    /// actions Lots.</summary>
    public async Task<LotSource> LotsFromSourceAsync(Scope scope, Guid sourceId,
        CancellationToken ct = default)
    {
        // Read access to lot sources requires the same permission as changing products.
        scope.Demand(Permission.SaveProduct);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // A database without the lots tables yields an empty list rather than an error.
        if (!await tx.LotsReadyAsync(ct))
            return new LotSource(sourceId, []);
        return new LotSource(sourceId, await tx.LotIdsBySourceAsync(sourceId, ct));
    }


    /// <summary><c>SupplierReturn</c> avec lots, sous-arbre <c>Lots</c>
    /// comme la réception porteuse de lots. Retient la quantité d’un lot
    /// existant d’un article suivi par lot, mouvement signé négatif
    /// référençant le retour — même convention que <see cref="LotsFromSourceAsync"/>
    /// ci-dessus pour les documents lots. Tout passe par la voie d’idempotence
    /// <c>ExecuteAsync</c>.</summary>
    public Task<SupplierReturn> PostSupplierReturnWithLotsAsync(Scope scope, Guid commandId,
        PostSupplierReturnWithLots request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SaveProduct, commandId, "supplier.return.posted",
            request, async tx =>
            {
                // Unlike the receipt path, these refusals carry no explicit status code.
                if (request.Return == null || request.Lots == null)
                    throw new RuleException("INVALID_LINES", "Retour incomplet. / مرتجع ناقص.");
                if (request.Lots.Count > 100)
                    throw new RuleException("INVALID_LINES",
                        "100 retenues de lots au maximum. / 100 عملية حصة على الأكثر.");
                // Lots requis seulement avec retenues (comme la réception avec lots :
                // un retour sans retenues == PostSupplierReturnAsync, aucun accès
                // module).
                if (request.Lots.Count > 0)
                    await RequireLotsAsync(tx, ct);

                // The return is built before retentions are checked, but it is only stored by
                // AddSupplierReturnAsync further down, after every retention has passed.
                var ret = await PostSupplierReturnCoreAsync(tx, request.Return,
                    scope.UserId, _timeProvider.GetUtcNow(), ct);
                // Returned quantity per product is summed over all lines of the return.
                var returned = ret.Lines
                    .GroupBy(l => l.ProductId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.QuantityMilli));
                // Contrôles AVANT TOUTE écriture lots, tous en RuleException.
                var lockedIds = new HashSet<Guid>();
                // First pass: pure checks with no lot writes, so a bad retention is refused before
                // any stock moves.
                foreach (var r in request.Lots)
                {
                    // Même plafond que la réception avec lots.
                    Rules.Quantity(r.QuantityMilli);
                    // Only the first line for the product is used for the amount already retained.
                    var line = ret.Lines.FirstOrDefault(l => l.ProductId == r.ProductId)
                        ?? throw new RuleException("RETURN_PRODUCT_NOT_RETURNED",
                            "Un lot vise un article que vous ne rendez pas. / حصة تخص مادة لا ترجعها.");
                    // The allowed quantity is the returned total minus what this line has already
                    // allocated to retentions. Example: 5000 returned with 2000 allocated leaves
                    // 3000.
                    if (!returned.TryGetValue(r.ProductId, out var qty)
                        || request.Lots.Where(x => x.ProductId == r.ProductId)
                            .Sum(x => x.QuantityMilli) > qty - line.RetentionAllocatedMilli)
                        throw new RuleException("RETENTIONS_EXCEED_RETURN",
                            "Rétention de lot supérieure au reliquat non rétenu du retour. / الاستبقاء أكبر من الباقي غير المحتجز للمرتجع.");
                    var lot = await tx.LotAsync(r.LotId, ct)
                        ?? throw new RuleException("NOT_FOUND", "Lot inconnu. / حصة غير معروفة.", 404);
                    // A lot must belong to the same product as its retention.
                    if (lot.ProductId != r.ProductId)
                        throw new RuleException("LOT_PRODUCT_MISMATCH",
                            "Ce lot ne concerne pas cet article. / هذه الحصة لا تخص هذه المادة.");
                    // Une seule fois par lot pour CE retour.
                    if (!lockedIds.Add(r.LotId))
                        throw new RuleException("DUPLICATE_LOT",
                            "Le même lot apparaît deux fois dans ce retour. / نفس الحصة تظهر مرتين في هذا المرتجع.");
                }

                // Chaque retenue décaisse le stock du lot : RETENTION_OVER_STOCK si elle
                // dépasse le reliquat du lot.
                var seq = await tx.NextDocCounterAsync(SequenceKinds.SupplierReturn, 0, ct);
                // Locks are taken only after validation and before any stock is read, so the stock
                // computed below cannot change under a concurrent return.
                foreach (var lotId in lockedIds)
                    await tx.LockAsync("lot-stock-" + lotId, ct);
                // All movements of the locked lots are fetched in a single call and grouped by
                // lot.
                var movesByLot = new Dictionary<Guid, List<LotMovement>>();
                foreach (var m in await tx.LotMovementsAsync(lockedIds, ct))
                    movesByLot.GetOrAdd(m.LotId, () => []).Add(m);

                var portion = new List<RetentionPortion>(request.Lots.Count);
                foreach (var r in request.Lots)
                {
                    // The lot is read again after locking, because the copy from the first pass
                    // may be stale.
                    var lot = await tx.LotAsync(r.LotId, ct)
                        ?? throw new RuleException("NOT_FOUND", "Lot inconnu. / حصة غير معروفة.", 404);
                    // Stock is the sum of the lot's signed movements. checked
                    // turns an overflow into an exception instead of a wrapped value.
                    var stock = 0L;
                    if (movesByLot.TryGetValue(lot.Id, out var moves))
                        foreach (var m in moves)
                            stock = checked(stock + m.QuantityMilli);
                    // A negative computed stock stops the return rather than letting a retention
                    // go through on inconsistent data.
                    if (stock < 0)
                        throw new RuleException("STOCK_NEGATIVE", "Stock négatif détecté. / رصيد سلبي.");
                    if (r.QuantityMilli > stock)
                        throw new RuleException("RETENTION_OVER_STOCK",
                            "La quantité retenue dépasse le stock du lot. / الكمية المحتجزة أكثر من رصيد الحصة.", 409);

                    // StockOut yields the lot's new remaining quantity and the total value of the
                    // quantity taken out.
                    var (newMilli, total) = LotRules.StockOut(lot.RemainingMilli, r.QuantityMilli, (await tx.ProductAsync(r.ProductId, false, ct))?.PriceMinor ?? 0);
                    // The lot row is updated only when the return moves stock, but the retention
                    // portion and the negative movement below are always recorded.
                    if (ret.StockMovementsEnabled)
                        await tx.SaveLotAsync(lot with
                        {
                            RemainingMilli = newMilli,
                            Version = lot.Version + 1,
                            History = (lot.History ?? [])
                                .Append(new HrEvent("Return", scope.UserId, _timeProvider.GetUtcNow(),
                                    "Retenue sur retour fournisseur " + ret.Reference)).ToArray(),
                        }, ct);
                    portion.Add(new RetentionPortion(r.LotId, r.ProductId, r.QuantityMilli,
                        -1L, r.QuantityMilli, total));
                    // The movement is negative and references the return, the convention used for
                    // lot documents.
                    await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), r.LotId,
                        r.ProductId, ret.Id, LotAllocationRules.SupplierReturnKind,
                        -r.QuantityMilli, _timeProvider.GetUtcNow()), ct);
                }
                // The return is stored only after every retention has been processed.
                await tx.AddSupplierReturnAsync(ret, ct);

                await LotAllocationRules.Retrieve(tx, ret.Id, SequenceKinds.LotAllocationSupplierReturn,
                    LotAllocationRules.SupplierReturnKind,
                    portion, scope.UserId, _timeProvider.GetUtcNow(), ct);
                // Duplicate lot movements for this return are removed after allocation, before the
                // fault hook.
                await DedupeSupplierReturnLotMovementsAsync(tx, ret.Id, ct);
                _faults.Hit("after-supplier-return-lots");
                return (ret, scope.SiteId);
            }, ct);

    public async Task<ModulesView> ModulesAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ManageSettings);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var settings = await tx.ModuleSettingsAsync(ct);
        var installed = await tx.ModulesReadyAsync(ct);
        return View(installed, settings, await SetupTradeAsync(tx, settings, ct));
    }

    /// <summary>Métier lu dans les documents « setup.state » : null quand les réglages
    /// portent déjà leurs métiers, quand l’activité est une clé métier connue, quand
    /// les documents ne sont pas installés, ou quand aucune ligne n’apporte de
    /// champ <c>trade</c>.</summary>
    private static async Task<string> SetupTradeAsync(IUnitOfWork tx,
        ModuleSettings s, CancellationToken ct)
    {
        // Returns null without reading any documents when the settings already name trades, when
        // the activity is a known trade key, or when the documents are not installed.
        if (s.Trades != null || Modules.TradeKeys.Contains(s.Activity)
            || !await tx.TradeDocsReadyAsync(ct)) return null;
        // Vérité du trade = premier document APPORTANT le champ : `data.v` d'abord,
        // puis `v` brut ; champ absent/non-chaîne sur toutes les lignes → null.
        foreach (var (_, _, dataJson) in await tx.TradeDocsAsync("setup.state", ct))
        {
            // Malformed JSON in a row throws from Parse instead of being skipped.
            using var doc = JsonDocument.Parse(dataJson);
            var root = doc.RootElement;
            // `data` objet AVEC `v` interne → ce `v` ; sinon repli `v` brut.
            JsonElement v = root.TryGetProperty("data", out var dataEl)
                    && dataEl.ValueKind == JsonValueKind.Object
                    && dataEl.TryGetProperty("v", out var vFromDataEl)
                ? vFromDataEl
                : (root.TryGetProperty("v", out var vFromRootEl)
                    ? vFromRootEl
                    : default);
            // On ne lit QUE la propriété `trade` quand `v` EST un objet ; sinon
            // examiner la ligne suivante.
            if (v.ValueKind != JsonValueKind.Object
                || !v.TryGetProperty("trade", out var tv)
                || tv.ValueKind != JsonValueKind.String) continue;
            // The first row carrying a string trade wins; later rows are not read.
            return tv.GetString();
        }
        return null;
    }

    private static ModulesView View(bool installed, ModuleSettings settings,
        string setupTrade = null)
    {
        // The licence filter is applied first, so the effective modules and trades are computed
        // from the filtered settings.
        var view = Licensed(new ModulesView(
            installed, settings, Modules.All, Modules.Activities, null, null, null, null, null));
        return view with
        { Spaces = Modules.Spaces, Features = Modules.Features,
          Profiles = Modules.Profiles, Effective = Modules.Effective(view.Settings),
          Trades = Modules.EffectiveTrades(view.Settings, setupTrade) };
    }

    /// <summary>La licence borne ce que l’activité peut activer :
    /// les réglages ne gardent que les modules inclus dans la licence, et chaque
    /// module du catalogue est marqué <c>Licensed</c> selon la licence.
    /// Sans rapporteur de licence : identique à avant.</summary>
    private static ModulesView Licensed(ModulesView v)
    {
        // A null allowed list means no licence limit, and the view is returned unchanged.
        var allowed = LicencePolicy.LicensedModules();
        if (allowed == null) return v;
        return v with
        {
            Settings = v.Settings with { Enabled = [.. v.Settings.Enabled.Where(allowed.Contains)] },
            Modules = [.. v.Modules.Select(m => m with { Licensed = allowed.Contains(m.Key) })],
        };
    }

    /// <summary>Bornage des réglages aux modules inclus dans la licence, partagé par
    /// les lecteurs qui ne passent pas par <c>ModulesAsync</c> : une licence
    /// rétrogradée APRÈS coup ne doit pas laisser actif un module qu’elle n’inclut plus.</summary>
    internal static ModuleSettings LicensedSettings(ModuleSettings s)
    {
        // Bornage à l’entrée : le métier appliqué ne référence que des
        // modules inclus dans la licence (protège aussi les réglages importés).
        var allowed = LicencePolicy.LicensedModules();
        // The same null rule applies here: without a licence list, the settings are returned as
        // they are.
        return allowed == null ? s : s with
        {
            Enabled = [.. s.Enabled.Where(allowed.Contains)],
        };
    }

    public Task<ModulesView> ChangeModulesAsync(Scope scope, Guid commandId,
        ChangeModuleSettings request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageModules, commandId, "modules.changed", request,
            async tx =>
        {
            // Changing modules requires the settings table; reading them does not check this.
            if (!await tx.ModulesReadyAsync(ct))
                throw new RuleException("MODULES_NOT_INSTALLED",
                    "Réglage des modules non installé sur cette base : lancer le serveur une fois avec " +
                    "--init-modules après sauvegarde. / " +
                    "إعداد الوحدات غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-modules بعد النسخ الاحتياطي.",
                    409);
            // The lock is taken before reading the settings, so the version comparison and the
            // save see the same state.
            await tx.LockAsync("module-settings", ct);
            var current = await tx.ModuleSettingsAsync(ct);
            // Optimistic check: a client holding an older version is refused instead of
            // overwriting a concurrent change.
            if (current.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT",
                    "Les modules ont été modifiés entre-temps. Rechargez la page. / تم تعديل الوحدات في الأثناء. أعد تحميل الصفحة.",
                    409);
            var next = Modules.Validate(request, current, current.Version + 1, _timeProvider.GetUtcNow(),
                scope.UserId);
            // Au commit même : inclus dans la licence (patch du front compris).
            var allowed = LicencePolicy.LicensedModules();
            if (allowed != null)
            {
                // Only the first unlicensed key is reported.
                var missing = next.Enabled.FirstOrDefault(k => !allowed.Contains(k));
                if (missing != null)
                    throw new RuleException("LICENCE_MODULE",
                        $"Le module « {Modules.All.First(m => m.Key == missing).Label.Replace(" / ", "/")} » n’est pas inclus dans votre licence. / " +
                        $"الوحدة « {(Modules.All.First(m => m.Key == missing).LabelAr ?? Modules.All.First(m => m.Key == missing).Label).Replace(" / ", "/")} » غير مشمولة في رخصتك.",
                        402);
            }
            // The pending-work check runs after validation and the licence check, and before the
            // save.
            await PendingWorkAsync(tx, current, next, ct);
            await tx.SaveModuleSettingsAsync(next, request.ExpectedVersion, ct);
            // The response is built as an installed view from the new settings.
            return (View(true, next, await SetupTradeAsync(tx, next, ct)), scope.SiteId);
        }, ct);

    /// <summary>Contrôle au commit : on ne peut pas désactiver un module
    /// tant qu’il reste du travail ouvert (caisses, ordres, appareils, commandes).
    /// Concurrence : faible, assumée.</summary>
    private async Task PendingWorkAsync(IUnitOfWork tx,
        ModuleSettings current, ModuleSettings next, CancellationToken ct)
    {
        // A single "now" is shared by every pending-work query.
        var now = _timeProvider.GetUtcNow();
        // Caisses ouvertes : on bloque à l’origine, sans coût quand le module reste actif.
        if (Lost(current, next, "superette") && await tx.SuperetteReadyAsync(ct)
            && (await tx.CashSessionsAsync(now, now.AddMinutes(1), ct))
                .Where(s => s.Status == "Open").ToArray() is { Length: > 0 } open)
            throw new RuleException("PENDING_WORK",
                $"« Caisses multiples et balance » ne peut pas être désactivé : {open.Length} caisse(s) encore ouverte(s) " +
                $"({string.Join(", ", open.Take(3).Select(s => s.Number + " — " + s.UserName))}). Clôturez-les d’abord. / " +
                $"لا يمكن تعطيل « الصناديق المتعددة والميزان »: {open.Length} صندوق ما زال مفتوحا " +
                $"({string.Join(", ", open.Take(3).Select(s => s.Number + " — " + s.UserName))}). قم بإقفالها أولا.",
                409);
        if (Lost(current, next, "workshop") && await tx.WorkshopReadyAsync(ct)
            && (await tx.WorkOrdersAsync(now, ct)).Count(o => o.Status is "Planned" or "InProgress") is { } open2 and > 0)
            throw new RuleException("PENDING_WORK",
                $"« Atelier » ne peut pas être désactivé : {open2} ordre(s) de fabrication planifié(s) ou en cours. Terminez-les ou annulez-les d’abord. / " +
                $"لا يمكن تعطيل « الورشة »: {open2} أمر تصنيع مبرمج أو قيد التنفيذ. أنهها أو ألغها أولا.",
                409);
        if (Lost(current, next, "repairs") && await tx.RepairsReadyAsync(ct)
            && (await tx.RepairsAsync("", now, ct)).Count(o => o.Status is "Received" or "Diagnosed"
                or "Approved" or "InRepair" or "Ready") is { } open3 and > 0)
            throw new RuleException("PENDING_WORK",
                $"« Réparations/SAV » ne peut pas être désactivé : {open3} appareil(s) encore à l’atelier. Restituez-les d’abord. / " +
                $"لا يمكن تعطيل « التصليح وخدمة ما بعد البيع »: {open3} جهاز ما زال في الورشة. أعده إلى أصحابه أولا.",
                409);
        if (Lost(current, next, "fabrication") && await tx.FabricationReadyAsync(ct)
            && (await tx.FabOrdersAsync("", now, ct)).Count(o => o.Open) is { } open5 and > 0)
            throw new RuleException("PENDING_WORK",
                $"« Fabrication sur commande » ne peut pas être désactivé : {open5} commande(s) encore en cours. Livrez-les ou annulez-les d’abord. / " +
                $"لا يمكن تعطيل « التصنيع حسب الطلب »: {open5} طلبية ما زالت جارية. سلّمها أو ألغها أولا.",
                409);
        // Purchases has no readiness check; its orders are always queried when the module is
        // switched off.
        if (Lost(current, next, "purchases")
            && (await tx.PurchaseOrdersAsync(ct))
                .Count(o => o.Status == "Ordered"
                    || o.Status == "PartiallyReceived") is { } open6
            && open6 > 0)
            throw new RuleException("PENDING_WORK",
                $"« Achats » ne peut pas être désactivé : {open6} commande(s) fournisseur en attente de réception. Réceptionnez-les ou annulez-les d’abord. / " +
                $"لا يمكن تعطيل « المشتريات »: {open6} طلبية شراء في انتظار الاستلام. استلمها أو ألغها أولا.",
                409);
        // True only when k is enabled now and disabled in the next settings. Switching a module
        // on, or keeping it, costs nothing.
        static bool Lost(ModuleSettings a, ModuleSettings b, string k) =>
            a.Enabled.Contains(k) && !b.Enabled.Contains(k);
    }

    /// <summary>Produit compagnon des soldes d’ouverture CLIENT, créé à la première
    /// reprise s’il n’existe pas encore.</summary>
    private static async Task<Product> CustomerOpeningProductAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // The companion product is created on first use and reused afterwards.
        var existing = await tx.ProductAsync(OpeningBalanceRules.CustomerProductId, false, ct);
        if (existing != null) return existing;
        var product = OpeningBalanceRules.CustomerProduct();
        await tx.AddProductAsync(product, ct);
        return product;
    }

    /// <summary>Recherche de la vente de solde initial d’un client. Une vente annulée
    /// peut être <i>recréée</i> sous un nouvel identifiant suffixé (<c>2</c>, puis
    /// <c>3</c>… si une recréation a elle-même été annulée). Renvoie la première vente
    /// non annulée, ou le premier suffixe libre ; au-delà de la limite, suffixe 0 :
    /// refus franc — plus jamais de doublon silencieux.</summary>
    private static async Task<(Sale sale, int suffix)> CustomerOpeningAsync(IUnitOfWork tx, Guid pid,
        CancellationToken ct)
    {
        // 20 bornant le nombre de consultations autant que la boucle.
        const int maximumOpeningBalanceRecoveries = 20;
        // Suffix 1 maps to the plain id; later suffixes are recreations.
        var suffix = 1;
        // Example: sale 1 cancelled and sale 2 absent gives (null, 2), so the next opening balance
        // is written under suffix 2.
        while (suffix <= maximumOpeningBalanceRecoveries)
        {
            var sale = await tx.SaleAsync(GenId("vente", suffix, pid), false, ct);
            if (sale == null) return (null, suffix);
            if (sale.Status != "Cancelled") return (sale, suffix);
            suffix++;
        }
        // Every id up to 20 was cancelled: suffix 0 signals refusal.
        return (null, 0);
    }

    /// <summary>
    /// Suffix 1 gives "vente"; suffix 3 gives "vente#3", each hashed together with the partner id.
    /// </summary>
    private static Guid GenId(string what, int g, Guid pid) => OpeningBalanceRules.Id(what + (g == 1 ? "" : "#" + g), pid);

    /// <summary>« Déjà enregistré » : la facture NON annulée (ou une trop d’annulées).</summary>
    private static async Task<string> OpeningThereAsync(IUnitOfWork tx, bool customers, Guid partnerId,
        CancellationToken ct)
    {
        if (customers)
        {
            var (sale, suffix) = await CustomerOpeningAsync(tx, partnerId, ct);
            // Messages start with a space so they can be appended to other text. Null means
            // nothing is recorded yet.
            return sale != null ? " Solde initial déjà enregistré : non repris une deuxième fois. / الرصيد الافتتاحي مسجل مسبقا: لا يسترجع مرة ثانية."
                : suffix == 0 ? " Trop de soldes initiaux annulés pour ce client : saisissez-le autrement. / أرصدة افتتاحية ملغاة كثيرة لهذا الزبون: أدخله بطريقة أخرى."
                : null;
        }
        // Suppliers have one fixed invoice id per partner, with no recreation.
        var invoice = await tx.SupplierInvoiceAsync(StableId("solde-initial|" + partnerId), false, ct);
        // An invoice with zero total and zero paid does not count as recorded.
        return invoice is { TotalMinor: not 0 } or { PaidMinor: not 0 }
            ? " Solde initial déjà enregistré : non repris une deuxième fois. / الرصيد الافتتاحي مسجل مسبقا: لا يسترجع مرة ثانية."
            : null;
    }
}
