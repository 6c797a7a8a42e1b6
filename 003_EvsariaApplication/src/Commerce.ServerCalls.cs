/*
 * Maps the names the server and the documents call onto Commerce operations; most are one-line
 * forwards. The writing calls go through ExecuteAsync with a permission, the command id, an event
 * name and the request, and their body runs on the transaction it supplies. A few carry their own
 * logic: tint production draws colorant levels down before saving the tint, and the trade-document
 * batch checks every operation's kind and permission before ExecuteAsync. The psychotropic unsplit
 * folds the monthly documents back into one, and purchase/stock cancellation dispatches on the
 * document kind. The cash-interface choice lives in one trade document, written by UiWriteAsync
 * under a lock and cached by InterfaceAdminAsync in UiCache, which each write and ForgetCaches
 * clear.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

// Members the server (001) and the documents (004) call on Commerce under a name nothing declared:
// each passes on to the operation that does the job.
public sealed partial class Commerce
{
    /// <summary>Drops the per-dossier caches (fiscal badge, interface choices) after a licence
    /// change, a restore or a dossier swap, so the next read goes to the database.</summary>
    public static void ForgetCaches()
    {
        // Both caches are static, so clearing them affects every dossier, not just the current
        // one.
        BadgeCache.Clear();
        UiCache.Clear();
    }

    public Task<int> ApplyScheduledPricesAsync(Scope scope, CancellationToken ct = default) => ApplyPriceChangesAsync(scope, ct);

    public Task<int> StampScheduledTicketsAsync(Scope scope, CancellationToken ct = default) => ApplyDueTicketStampAsync(scope, ct);

    /// <summary>
    /// Only the argument order changes here: warehouseId moves ahead of the token, and its default
    /// (Guid.Empty) is passed through as is.
    /// </summary>
    public Task<StockIssueContext> StockIssueContextAsync(Scope scope, Guid productId, CancellationToken ct = default, Guid warehouseId = default)
        => GetStockIssueContextAsync(scope, productId, warehouseId, ct);

    public Task<WarehouseDocument> TransferIdentifiedStockAsync(Scope scope, Guid commandId, TransferIdentifiedStock request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.StockWrite, commandId, "warehouse.transferred.identified", request, tx => TransferIdentifiedCoreAsync(tx, scope, request, ct), ct);

    public Task<FiscalRegimeEntry> CancelPendingRegimeAsync(Scope scope, Guid commandId, CancelPendingRegime request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFiscal, commandId, "fiscal.regime.cancel", request, tx => CancelPendingCoreAsync(tx, request, ct), ct);

    /// <summary>
    /// The flag has no request type of its own, so an anonymous object { On } is what ExecuteAsync
    /// receives as the request.
    /// </summary>
    public Task<CompanyProfile> SetTicketStampAsync(Scope scope, Guid commandId, bool on, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFiscal, commandId, "fiscal.stamp-tickets", new { On = on }, tx => CompanyCoreAsync(tx, on, scope, ct), ct);

    public Task<TdItem> PtRefillAsync(Scope scope, Guid commandId, PtRefillRequest request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.TradeWrite, commandId, "pt.refill", request, tx => RefillColorantAsync(tx, request, ct), ct);

    /// <summary>Produces a tint: the recipe's doses (rounded to 0.01 ml, empty ones left out) are
    /// drawn from their colorant containers and the tint keeps the volume and doses produced.</summary>
    public Task<TdItem> PtProduceAsync(Scope scope, Guid commandId, PtProduceRequest request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.TradeWrite, commandId, "pt.produce", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            // A null recipe counts as empty. Each dose is rounded to two decimals before
            // filtering, so 0.004 ml becomes 0 and is dropped, while 2.346 ml becomes 2.35 ml and
            // is both drawn and stored.
            var doses = (request.Recipe ?? []).Select(r => new PtDose(r.Code, Math.Round(r.Ml, 2))).Where(r => r.Ml > 0).ToArray();
            // The tint is read with the locked flag set; a missing tint ends the command with a
            // 404 before any colorant is touched.
            var row = await DocAsync<TdItem>(tx, "pt.tint", request.TintId, true, ct) ?? throw new RuleException("NOT_FOUND", "Teinte introuvable. / اللون غير موجود.", 404);
            // The stored tint data is kept but its volume and recipe are replaced by the request's
            // volume and the rounded doses, and PtRules.Tint then derives the tint from that.
            var tint = PtRules.Tint(R<PtTint>(row.Data) with { Vol = request.Vol, Recipe = doses });
            foreach (var dose in doses)
            {
                var (item, colorant) = await ColorantAsync(tx, dose.Code, ct);
                // A dose larger than what is left stops production at once. For example, with 10
                // ml left, a 12 ml dose throws INSUFFICIENT_COLORANT (409), while a 4 ml dose
                // leaves 6 ml. Earlier doses of the loop were already written on the same
                // transaction.
                if (dose.Ml > colorant.Level)
                    throw new RuleException("INSUFFICIENT_COLORANT", $"Colorant {colorant.Code} : {colorant.Level} ml restant. / الملون {colorant.Code}: يبقى {colorant.Level} مل.", 409);
                await TdPutAsync(tx, "pt.colorant", item, colorant with { Level = colorant.Level - dose.Ml }, ct);
            }
            // The tint is saved only after every colorant has been drawn, so it is never stored
            // with doses that failed.
            var saved = await TdPutAsync(tx, "pt.tint", row, tint, ct);
            return (saved, saved.Id);
        }, ct);

    /// <summary>Writes a batch of trade documents in one transaction. A dry run is refused here, as
    /// on the other import routes.</summary>
    public Task<EntityResult> TradeDocsBatchAsync(Scope scope, Guid commandId, TdBatch request, CancellationToken ct = default)
    {
        // The batch is refused as a whole (422) when the request is null, has no operations, holds
        // a null operation, or names any kind missing from Td. A null kind is looked up as the
        // empty string.
        if (request?.Ops is not { Count: > 0 } ops || ops.Any(o => o is null || !Td.ContainsKey(o.Kind ?? "")))
            throw new RuleException("INVALID_KIND", "Type de document inconnu. / نوع وثيقة غير معروف.", 422);
        if (request.DryRun) throw new RuleException("INVALID_REQUEST", "Utilisez la vérification pour un essai. / استعمل التحقق للتجربة.", 422);
        // Each operation contributes one permission: partenaire_total for kinds that TdDeferDemand
        // defers, otherwise that kind's Write permission. Because ops is non-empty, at least one
        // distinct permission always remains.
        var permissions = ops.Select(o => TdDeferDemand(o.Kind) ? Permission.partenaire_total : Td[o.Kind].Write).Distinct().ToArray();
        // The first permission is handed to ExecuteAsync. The others are demanded here, before any
        // transaction opens, so a missing right fails the whole batch.
        foreach (var p in permissions.Skip(1)) scope.Demand(p);
        return ExecuteAsync(scope, permissions[0], commandId, request.Import ? "td.batch.import" : "td.batch", request, async tx =>
        {
            // The value from TdBegin lives for the body and is disposed when it returns or throws;
            // the import flag is passed to it and also picks the event name.
            using var _td = TdBegin(scope, request.Import);
            await RequireTradeDocsAsync(tx, ct);
            var changes = await TdApply(tx, ops, ct, scope);
            // The result carries the number of changes applied and no entity id.
            return (new EntityResult(Guid.Empty, changes.Count), Guid.Empty);
        }, ct);
    }

    /// <summary>Puts the psychotropic register back into its single legacy document: the monthly
    /// documents and the meta document are folded into sa.psyMoves and removed. The next write
    /// splits it again.</summary>
    public Task<EntityResult> SaPsyUnsplitAsync(Scope scope, Guid commandId, SaPsyUnsplit request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Setup, commandId, "sa.psy.unsplit", request, async tx =>
        {
            // A null reason counts as empty, and surrounding spaces are trimmed, so "  abc  " (3
            // characters) is refused with a 400.
            if ((request.Reason ?? "").Trim().Length < 5)
                throw RuleError("NOTE_REQUIRED", "Motif obligatoire (5 caractères au moins). / السبب إجباري (5 أحرف على الأقل).", 400);
            await RequireTradeDocsAsync(tx, ct);
            // The meta key is locked before the meta document is read, so two unsplits of the same
            // register run one after the other.
            await TdLocksAsync(tx, [PsyMetaK], ct);
            var meta = await DocAsync<TdItem>(tx, PsyMetaK, SingleId, true, ct)
                ?? throw RuleError("PSY_NOT_SPLIT", "Le registre n’est pas réparti par mois. / السجل غير موزع حسب الأشهر.", 409);
            // The first item's data from PsyReadAsync is taken as the full list of moves written
            // into the legacy document.
            var moves = (await PsyReadAsync(tx, ct))[0].Data;
            var legacy = await DocAsync<TdItem>(tx, PsyLegacyK, SingleId, true, ct);
            // The version is the legacy version plus one, or 1 when no legacy document exists; the
            // save below expects the old version (0 when absent).
            var saved = new TdItem(SingleId, (legacy?.Version ?? 0) + 1, moves);
            await tx.SaveTradeDocAsync(PsyLegacyK, SingleId, saved.Version, JsonSerializer.Serialize(saved, Wire.Json), legacy?.Version ?? 0, ct);
            // Each monthly document is deleted against the version it was read with.
            foreach (var month in await DocsAsync<TdItem>(tx, PsyMonthK, ct))
                await tx.DeleteTradeDocAsync(PsyMonthK, month.Id, month.Version, ct);
            // The meta document is deleted last, after the legacy document is saved and the months
            // are removed.
            await tx.DeleteTradeDocAsync(PsyMetaK, SingleId, meta.Version, ct);
            return (new EntityResult(SingleId, saved.Version), SingleId);
        }, ct);

    /// <summary>Cancels one purchase or stock document. The kind picks the permission and the
    /// cancellation that undoes it.</summary>
    public Task<PurchaseStockCancellation> CancelPurchaseStockAsync(Scope scope, Guid commandId, CancelPurchaseStockDocument request, string? who = null, CancellationToken ct = default)
    {
        // A null request or an empty id is refused (400) before the kind and the reason are
        // normalised.
        if (request is null || request.Id == Guid.Empty)
            throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);
        var kind = AnnulationAchatsRules.Kind(request.Kind);
        var reason = AnnulationAchatsRules.Reason(request.Reason);
        // A supplier payment or invoice also needs the CancelSale right, on top of the permission
        // the kind selects below.
        if (kind is "SupplierPayment" or "SupplierInvoice" && !scope.Can(Permission.CancelSale)) throw AnnulationAchatsRules.NeedCancelRight();
        return ExecuteAsync(scope, AnnulationAchatsRules.PermissionFor(kind), commandId, "purchase-stock.cancelled." + kind, request, async tx =>
        {
            // The lock key includes the document id, so two cancellations of the same document
            // cannot run at the same time.
            await tx.LockAsync("stock-cancel:" + request.Id, ct);
            // When no name is passed in, WhoAsync resolves one inside the transaction.
            var cancel = new DocCancel(_timeProvider.GetUtcNow(), scope.UserId, who ?? await WhoAsync(tx, scope, ct), reason);
            var notFound = new RuleException("NOT_FOUND", "Document introuvable. / الوثيقة غير موجودة.", 404);
            // Any kind other than Transfer, Adjustment, SupplierPayment or SupplierInvoice falls
            // through to the supplier-return cancellation.
            var result = kind switch
            {
                // A transfer made without identities (/warehouses/transfer) has its own cancellation.
                "Transfer" => await Pcu(tx).WarehouseDocumentLockedAsync(request.Id, ct) is not { } doc ? throw notFound
                    : doc.Identities is null ? await CancelTransferAsync(tx, scope, doc, cancel, ct) : await CancelIdentifiedTransferAsync(tx, scope, doc, cancel, ct),
                "Adjustment" => await ReverseIdentifiedIssueAsync(tx, scope, await Pcu(tx).StockDocumentAsync(request.Id, true, ct) ?? throw notFound, cancel, ct),
                "SupplierPayment" => await CancelSupplierPaymentAsync(tx, scope, request.Id, cancel, ct),
                "SupplierInvoice" => await CancelSupplierInvoiceAsync(tx, request.Id, cancel, ct),
                _ => await CancelSupplierReturnAsync(tx, request.Id, cancel, ct),
            };
            return (result, result.DocumentId);
        }, ct);
    }

    public async Task<SalesCancellation?> DeliveryCancellationAsync(Scope scope, Guid deliveryId, CancellationToken ct = default)
        => (await CustomerDeliveryViewAsync(deliveryId, scope, ct)).Cancellation;

    public Task<object> MentionsCheckAsync(Scope scope, Guid? customerId, CancellationToken ct = default) => SettingsAsync(scope, customerId, ct);

    public Task<PurchaseDocumentList> PurchaseDocumentListAsync(Scope scope, DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct = default)
        => PurchaseDocumentsAsync(new(scope, from, to), ct);

    // ---- Invoice corrections ----
    public Task<InvoiceCorrectionResult> CorrectInvoiceAsync(Scope scope, Guid commandId, CorrectInvoice request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SaleWrite, commandId, "sale.invoice.corrected", request, async tx => (await CorrectInvoiceCoreAsync(tx, scope, request, true, ct), request.SaleId), ct);

    /// <summary>The correction as it would be applied, computed in a write transaction (the sale is
    /// read under lock) that is never committed.</summary>
    public async Task<InvoiceCorrectionResult> PreviewInvoiceCorrectionAsync(Scope scope, CorrectInvoice request, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleWrite);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // false here against true in CorrectInvoiceAsync; the transaction is disposed at the end
        // of the method without CommitAsync.
        return await CorrectInvoiceCoreAsync(tx, scope, request, false, ct);
    }

    public async Task<InvoiceCorrectionInfo> InvoiceCorrectionInfoAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The sale is read without a lock, on a read transaction.
        var sale = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        return new(await CorrectionStateAsync(tx, scope, sale, ct), await tx.SaleCorrectionsAsync(sale.Id, ct));
    }

    // ---- Import dossiers ----
    /// <summary>What receiving a dossier would do (parties, stock rows, debts, issues), without
    /// writing anything.</summary>
    public async Task<ImpReceivePreview> ImportReceivePreviewAsync(Scope scope, ReceiveImport request, CancellationToken ct = default)
    {
        DemandImports(scope);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireImportsAsync(tx, ct);
        // When the imports stock tables are not ready, the preview comes back with both flags
        // false and every list empty, and the dossier is not even loaded.
        if (!await tx.ImportsStockReadyAsync(ct)) return new(false, false, [], [], [], []);
        var analysis = await ImpAnalyzeAsync(tx, await ImpLoadAsync(tx, request.Id, false, ct), request, ct);
        return new(true, analysis.Ok, analysis.Parties, analysis.Stock, analysis.Debts, analysis.Issues);
    }

    // ---- Cash interface (old or new) per admin and user ----
    public Task<InterfaceState> SetOwnInterfaceAsync(Scope scope, Guid commandId, InterfaceChoice request, Guid[] builtIns, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ReadSelf, commandId, "ui.interface.own", request, tx => SetOwnInterfaceChoiceAsync(tx, scope, builtIns, UiChoice(request.Value)!, ct), ct);

    /// <summary>
    /// UiChoice turns a blank value into null and throws on an unknown value; the null-forgiving
    /// operator only silences the compiler.
    /// </summary>
    public Task<InterfaceAdmin> SetUserInterfaceAsync(Scope scope, Guid commandId, InterfaceUserChoice request, Guid[] builtIns, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.UsersWrite, commandId, "ui.interface.user", request, tx => SetUserInterfaceChoiceAsync(tx, scope, builtIns, request, UiChoice(request.Value)!, ct), ct);

    public Task<InterfaceAdmin> SetDefaultInterfaceAsync(Scope scope, Guid commandId, InterfaceDefault request, Guid[] builtIns, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.UsersWrite, commandId, "ui.interface.default", request, async tx =>
        {
            // Unlike the per-user routes, a blank default is refused with INVALID_INTERFACE, so
            // the default always names a value.
            var value = UiChoice(request.Value) ?? throw new RuleException("INVALID_INTERFACE", "Interface inconnue. / واجهة غير معروفة.", 422);
            var (def, users, version) = await UiWriteAsync(tx, scope, builtIns, doc => doc.Def = value, ct);
            return (new InterfaceAdmin(def, users, version), UiId);
        }, ct);

    public async Task<InterfaceAdmin> InterfaceAdminAsync(Scope scope, Guid[] builtIns, CancellationToken ct = default)
    {
        scope.Demand(Permission.UsersWrite);
        // The dossier is part of the key, so entries from different dossiers of the same tenant
        // and site never collide.
        var key = (DossierContext.Current, scope.TenantId, scope.SiteId);
        // A hit is served only until its deadline (stored time plus UiTtl); the third value cached
        // is the document version.
        if (UiCache.TryGetValue(key, out var hit) && hit.Until > _timeProvider.GetUtcNow())
            return new(hit.Doc.Def, hit.Doc.Users, hit.Doc.Active);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var (doc, version) = await UiReadAsync(tx, false, ct);
        UiCache[key] = new((doc.Def, doc.Users, version), _timeProvider.GetUtcNow() + UiTtl);
        return new(doc.Def, doc.Users, version);
    }

    /// <summary>An interface value: blank means "no own choice", anything else must be one of UiValues.</summary>
    private static string? UiChoice(string? value) => string.IsNullOrWhiteSpace(value) ? null
        : UiValues.Contains(value) ? value : throw new RuleException("INVALID_INTERFACE", "Interface inconnue. / واجهة غير معروفة.", 422);

    /// <summary>The stored interface document (trade doc "ui.interface", id UiId) and its version; 0 when none is stored.</summary>
    private static async Task<(UiDoc Doc, int Version)> UiReadAsync(IUnitOfWork tx, bool locked, CancellationToken ct)
    {
        var doc = new UiDoc();
        // Without trade-document storage, or with no stored document, a fresh UiDoc with version 0
        // is returned; a later save then expects version 0 and writes version 1.
        if (!await tx.TradeDocsReadyAsync(ct) || await DocAsync<TdItem>(tx, "ui.interface", UiId, locked, ct) is not { } item) return (doc, 0);
        // def is taken only when it is a JSON string, so any other kind keeps the UiDoc default.
        if (Jr.Get(item.Data, "def")?.GetString() is { } def) doc.Def = def;
        // users is taken only when it is a JSON object; a deserialisation that yields null leaves
        // an empty map.
        if (Jr.Get(item.Data, "users") is { ValueKind: JsonValueKind.Object } users)
            doc.Users = users.Deserialize<Dictionary<Guid, string>>(Wire.Json) ?? [];
        return (doc, item.Version);
    }

    /// <summary>Applies one change to the interface document under its lock and saves it. Choices of
    /// accounts that no longer exist for this scope are dropped on the way.</summary>
    private async Task<(string Def, Dictionary<Guid, string> Users, int Version)> UiWriteAsync(IUnitOfWork tx, Scope scope, IEnumerable<Guid> builtIns, Action<UiDoc> change, CancellationToken ct)
    {
        await RequireTradeDocsAsync(tx, ct);
        // The lock is taken before the locked read, so two writers cannot both apply a change to
        // the same version.
        await tx.LockAsync("ui.interface", ct);
        var (doc, version) = await UiReadAsync(tx, true, ct);
        change(doc);
        var accounts = await UiAccountsAsync(tx, scope, builtIns, ct);
        // ToList copies the keys first, because removing entries while iterating the dictionary
        // itself would throw.
        foreach (var gone in doc.Users.Keys.Where(id => !accounts.Contains(id)).ToList()) doc.Users.Remove(gone);
        var saved = new TdItem(UiId, version + 1, J(new { def = doc.Def, users = doc.Users }));
        await tx.SaveTradeDocAsync("ui.interface", UiId, saved.Version, JsonSerializer.Serialize(saved, Wire.Json), version, ct);
        // The cache entry for this dossier, tenant and site is dropped after the save, so the next
        // InterfaceAdminAsync reads the new version.
        UiCache.TryRemove((DossierContext.Current, scope.TenantId, scope.SiteId), out _);
        return (doc.Def, doc.Users, saved.Version);
    }

    /// <summary>The accounts an interface choice may name: the built-in accounts and the users.</summary>
    private static async Task<HashSet<Guid>> UiAccountsAsync(IUnitOfWork tx, Scope scope, IEnumerable<Guid> builtIns, CancellationToken ct)
    {
        // The caller's own id is always allowed, even when no user list can be read.
        var ids = new HashSet<Guid>(builtIns) { scope.UserId };
        // Named users are added only when the users module is ready; otherwise only the built-in
        // accounts and the caller remain.
        if (await tx.UsersReadyAsync(ct)) ids.UnionWith((await tx.AppUsersAsync(ct)).Select(u => u.Id));
        return ids;
    }

    /// <summary>What one user sees: their own choice when they made one, else the admin's default.</summary>
    private static InterfaceState UiState(Guid userId, (string Def, Dictionary<Guid, string> Users, int Version) doc)
        => doc.Users.TryGetValue(userId, out var own)
            ? new(own, "own", own, doc.Def, doc.Version)
            : new(doc.Def, "default", "", doc.Def, doc.Version);
}
