// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere (see 003-left-out.md):36
    /// <summary>
    /// Decides one open local regularisation of a ticket. KeepReception removes the entry because a
    /// reception was recorded. Any other decision updates it against the depot's current quantity.
    /// Three versions must match: the sale ledger, the local ledger and the regularisation itself.
    /// </summary>
    internal async Task<HabillementLocalStockResolution> ResolveHabillementLocalStockRegularizationInternallyAsync(
        Scope scope,
        Guid commandId,
        ResolveHabillementLocalStockRegularization request,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.StockAdjust);
        return await ExecuteAsync(
            scope,
            Permission.StockAdjust,
            commandId,
            "stock.regularization.resolved",
            request,
            async tx =>
            {
                using var _ = TdBegin(scope);
                HaPosRequire(request is not null &&
                    request.SaleId != Guid.Empty &&
                    request.RegularizationId != Guid.Empty &&
                    request.ExpectedLedgerVersion > 0 &&
                    request.ExpectedLocalLedgerVersion > 0 &&
                    request.ExpectedRegularizationVersion > 0 &&
                    Enum.IsDefined(request.Decision),
                    "Rechargez le ticket et sa régularisation avant de décider.",
                    "أعد تحميل التذكرة وتسويتها قبل القرار.");
                await RequireTradeDocsAsync(tx, ct);
                await tx.LockAsync(HaLinksGate, ct);
                await tx.LockAsync("sale:" + request!.SaleId, ct);
                HaPosState state = await HaPosReadAsync(tx, request.SaleId, ct);
                HaPosRequire(state.Local is not null, "Ce ticket n'a pas de régularisation locale.", "ليست لهذه التذكرة تسوية محلية.", "HA_LOCAL_STOCK_NOT_FOUND", 404);
                HaLocalState local = state.Local!;
                HaPosRequire(state.Document.Version == request.ExpectedLedgerVersion && local.Document.Version == request.ExpectedLocalLedgerVersion, "Les mouvements du ticket ont changé. Rechargez-le.", "تغيرت حركات التذكرة. أعد تحميلها.", "VERSION_CONFLICT", 409);
                // The id must be among the ticket's current regularisations, so an id from another
                // sale gets 404 rather than being resolved here.
                HaPosRequire(HaLocalCurrent(local.Ledger).TryGetValue(request.RegularizationId, out StockRegularization? expected),
                    "Cette régularisation n'appartient pas à ce ticket.", "هذه التسوية لا تنتمي إلى هذه التذكرة.", "HA_LOCAL_STOCK_NOT_FOUND", 404);
                // Lock the regularisations first, then check that the version and Open status
                // still match; checking before the lock could miss a concurrent decision.
                await HaLocalLockRegularizationsAsync(tx, new(null, local), ct);
                HaPosRequire(expected!.Version == request.ExpectedRegularizationVersion && expected.Status == "Open",
                    "Cette régularisation a déjà été traitée. Rechargez la page.", "تمت معالجة هذه التسوية مسبقا. أعد تحميل الصفحة.", "VERSION_CONFLICT", 409);
                string? note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Remarque", 240);
                DateTimeOffset at = cok.GetUtcNow();
                Guid warehouse = local.Ledger.Origin.WarehouseId;
                string decision = request.Decision.ToString();
                // Stock settings and warehouses are locked after the sale and regularisation
                // locks, keeping one lock order with other stock writers.
                await tx.LockAsync("stock-settings", ct);
                await tx.LockAsync("warehouses", ct);
                await RequireWarehousesAsync(tx, ct);
                HaLocalChange change;
                if (request.Decision == HaLocalStockDecision.KeepReception)
                {
                    await ActiveWarehouseAsync(tx, warehouse, "Dépôt d'origine du ticket", ct);
                    Product product = await tx.ProductAsync(expected.ProductId, true, ct) ?? throw HaPosCorrupt();
                    var (movements, _) = await tx.BoMovementsAsync(expected.At, product.Id, 500, ct);
                    // A count recorded after the sale already fixed the stock, so removing the
                    // entry would correct it twice. Only the first 500 movements since the sale
                    // are scanned.
                    if (movements.Any(m => m.At > expected.At && StockOverrideRules.CountKinds.Contains(m.Kind)))
                        throw HaPosError("STOCK_COUNTED_SINCE", "Un inventaire de « " + product.Name + " » a été saisi après cette vente : le stock est déjà juste. Choisissez de garder l'entrée ou de clore sans mouvement.", "أُدخل جرد لـ « " + product.Name + " » بعد هذا البيع: المخزون صحيح مسبقا. اختر الإبقاء على الدخول أو الغلق بدون حركة.", 409);
                    change = await HaLocalRemoveAsync(tx, scope, warehouse, expected, decision, note,
                        " — entrée annulée, réception saisie" + (note is null ? "" : " — " + note), at, ct);
                }
                else
                {
                    StockRegularization current = await tx.StockRegularizationAsync(expected.Id, true, ct);
                    // Re-read under lock and require the row to be still Open and identical to the
                    // ledger copy; otherwise the trace is treated as corrupt.
                    HaPosCheck(current is not null && current.Status == "Open" && HaTransferSame(current, expected));
                    if (await tx.ProductAsync(current.ProductId, true, ct) is null) throw HaPosCorrupt();
                    var (depot, current2) = await HaLocalDepotAsync(tx, warehouse, current.ProductId, ct);
                    // The depot quantity is passed as both before and after, so this decision
                    // changes no on-hand stock.
                    change = await HaLocalUpdateAsync(tx, scope, current, decision, note, at, null,
                        depot.QuantityMilli, depot.QuantityMilli, current2, current2, ct);
                }
                var (stateAfter, git) = await HaLocalAppendAsync(tx, scope, local, commandId, "resolve",
                    null, [change], at, ct);
                await tx.AuditAsync("stock.shortage.local-regularization." + decision.ToLowerInvariant(), expected.Id, ct);
                return (new HabillementLocalStockResolution(request.SaleId, stateAfter.Document.Version, change.After, change.Reversal)
                {
                    At = at,
                    By = scope.UserId,
                    DeviceId = scope.DeviceId,
                    OriginSha256 = HaTransferHash(J(local.Ledger.Origin)),
                    TransitionSha256 = git
                }, expected.Id);
            }, ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):172
    /// <summary>
    /// Shared path for every operation on an existing ticket. It checks rights, locks HaLinksGate
    /// then the sale, and compares the ledger version. It runs the native operation with a context
    /// carrying the prior state, then appends a POS event of kind posAction. The identity delegate
    /// maps the native result to the return id, the POS kind and the source id that is returned.
    /// </summary>
    private async Task<HabillementPosResult<TNative>> HaPosExistingAsync<TRequest, TNative>(
        Scope scope,
        Guid commandId,
        Permission permission,
        string action,
        string posAction,
        TRequest request,
        Guid saleId,
        int version,
        bool collect,
        Func<HaPosContext, Task<TNative>> operation,
        Func<TNative, (Guid? Return, string? PosKind, Guid PosSource)> identity,
        CancellationToken ct)
    {
        HaPosRight(scope, permission, collect);
        return await ExecuteAsync(
            scope,
            permission,
            commandId,
            action,
            request,
            async tx =>
            {
                using var _ = TdBegin(scope);
                HaPosRequire(request is not null && saleId != Guid.Empty && version > 0,
                    "Rechargez le ticket et ses mouvements avant cette opération.", "أعد تحميل التذكرة وحركاتها قبل هذه العملية.");
                await RequireTradeDocsAsync(tx, ct);
                // HaLinksGate is locked before the sale lock, the same order used by the local
                // resolution and the guards, so the two locks are always taken in one sequence.
                await tx.LockAsync(HaLinksGate, ct);
                await tx.LockAsync("sale:" + saleId, ct);
                HaPosState before = await HaPosReadAsync(tx, saleId, ct);
                HaPosRequire(before.Document.Version == version, "Les mouvements du ticket ont changé. Rechargez-le.", "تغيرت حركات التذكرة. أعد تحميلها.", "VERSION_CONFLICT", 409);
                // The ledger is capped at 1000 events. At the cap the operation fails with 409 and
                // no earlier event is dropped to make room.
                HaPosRequire(before.Ledger.Events.Count < 1000, "L'historique du ticket a atteint sa limite. Aucun événement n'est effacé.", "بلغ سجل التذكرة حده. لا يحذف أي حدث.", "HA_POS_HISTORY_LIMIT", 409);
                var ha = new HaPosContext(tx, scope, commandId, null, before);
                TNative native = await operation(ha);
                var (returnId, kind, source) = identity(native);
                return (await HaPosAppendAsync(tx, scope, ha, posAction, native, returnId, kind, ct), source);
            }, ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):160
    internal async Task<HabillementPosResult<Cancellation>> CancelHabillementSaleInternallyAsync(
        Scope scope,
        Guid commandId,
        CancelHabillementSale request,
        CancellationToken ct = default)
        => await HaPosExistingAsync(
            scope, commandId, Permission.SaleCancel, "sale.cancelled", "cancelled", request,
            request?.SaleId ?? Guid.Empty, request?.ExpectedLedgerVersion ?? 0, false,
            async ha => await CancelSaleInTxAsync(ha.Transaction, scope,
                new CancelSale(request!.SaleId, request.Reason), ct, ha),
            value => (value.Id, "Cancellation", value.Id), ct);

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):141
    internal async Task<HabillementPosResult<BoPosReturnResult>> BoHabillementPosReturnInternallyAsync(
        Scope scope,
        Guid commandId,
        BoHabillementPosReturn request,
        CancellationToken ct = default)
    {
        // Copy Lines into a fresh array so the request passed to ExecuteAsync and the native
        // back-office return see the same list.
        var stable = request is null ? null : request with { Lines = request.Lines?.ToArray() };
        return await HaPosExistingAsync(
            scope, commandId, Permission.StockAdjust, "pos.return.bo", "bo-return",
            stable, stable?.SaleId ?? Guid.Empty, stable?.ExpectedLedgerVersion ?? 0, true,
            async ha => await BoPosReturnInTxAsync(ha.Transaction, scope,
                new BoPosReturn(stable!.SaleId, stable.ExpectedCreditedMinor,
                    HaPosNativeReturnLines(ha, stable.Lines),
                    stable.Reason, stable.Mode, stable.Restock, stable.Method), ct, ha),
            value => (value.Return?.Id, value.Return is null ? null : "PosReturn", value.Credit.Id), ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):129
    internal async Task<HabillementPosResult<PosReturnReversal>> ReverseHabillementPosReturnInternallyAsync(
        Scope scope,
        Guid commandId,
        ReverseHabillementPosReturn request,
        CancellationToken ct = default)
        => await HaPosExistingAsync(
            scope, commandId, Permission.StockAdjust, "pos.return.reversed", "return-reversed",
            request, request?.SaleId ?? Guid.Empty, request?.ExpectedLedgerVersion ?? 0, false,
            async ha => await ReversePosReturnInTxAsync(ha.Transaction, scope,
                new ReversePosReturn(request!.SaleId, request.ReturnId, request.Reason), ct, ha),
            value => (value.Id, "PosReturnReversal", value.Id), ct);

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):111
    internal async Task<HabillementPosResult<PosReturn>> ReceiveHabillementPosReturnInternallyAsync(
        Scope scope,
        Guid commandId,
        ReceiveHabillementPosReturn request,
        CancellationToken ct = default)
    {
        // Copy Lines into a fresh array, as in checkout, so the serialised request and the native
        // return read the same lines.
        var stable = request is null ? null : request with { Lines = request.Lines?.ToArray() };
        return await HaPosExistingAsync(
            scope, commandId, Permission.StockAdjust, "pos.return.received", "return", stable,
            stable?.SaleId ?? Guid.Empty, stable?.ExpectedLedgerVersion ?? 0, false,
            async ha => await ReceivePosReturnInTxAsync(ha.Transaction, scope,
                new ReceivePosReturn(stable!.SaleId, stable.Reference, stable.Reason,
                    HaPosNativeReturnLines(ha, stable.Lines)), ct, ha),
            value => (value.Id, "PosReturn", value.Id), ct);
    }
}
