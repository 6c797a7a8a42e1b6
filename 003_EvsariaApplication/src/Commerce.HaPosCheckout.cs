/*
 * Runs the Habillement point-of-sale commands and resolves the local stock regularizations they
 * leave behind. Each entry point checks permissions and hands the work to ExecuteAsync under a
 * commandId and an action name. Inside the transaction it validates the request, takes locks in a
 * fixed order (HaLinksGate, then "sale:"+id), reads the sale's ledger state and compares the
 * client's expected versions. It then runs the native in-transaction operation with a HaPosContext
 * and appends the outcome to the ledger. Failures are RuleExceptions that carry one French and one
 * Arabic message.
 */
using System.Data.Common;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Frozen;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Removes every open regularization in the local ledger, passing the same timestamp and a
    /// fixed "Cancel" decision and note to each, and stores the resulting changes on the context.
    /// The context must belong to this transaction and scope, be prepared and carry local, sale and
    /// origin state. Its change list must still be empty, so a second call on the same context
    /// fails as corrupt instead of removing the entries twice.
    /// </summary>
    private async Task HaLocalCancelOpenAsync(IUnitOfWork tx, Scope scope, HaPosContext ha, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        HaPosCheck(ha.Local is not null && ha.Local.State is not null && ha.State is not null && ha.Origin is not null && ha.Prepared && ha.Local.Changes.Count == 0);
        HaLocalState state = ha.Local!.State!;
        DateTimeOffset at = _timeProvider.GetUtcNow();
        List<HaLocalChange> changes = [];
        // Sorting by ProductId keeps the change list in the same order for the same ledger
        // content.
        foreach (StockRegularization expected in HaLocalCurrent(state.Ledger).Values.Where(x => x.Status == "Open").OrderBy(x => x.ProductId))
            changes.Add(await HaLocalRemoveAsync(tx, scope, ha.Origin!.WarehouseId, expected, "Cancel", "Vente annulée", " — vente annulée, entrée retirée", at, ct));
        // Replaces the empty list with the collected changes.
        ha.Local.Changes = changes;
    }

    /// <summary>
    /// Applies one decision to one open regularization of a sale's local ledger. KeepReception
    /// removes the ledger entry. Any other decision updates the regularization using the depot's
    /// current quantity. The single resulting change is appended to the local ledger, audited and
    /// returned with the origin and transition hashes.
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
                // Rejects a missing request, empty ids and non-positive versions, and
                // Enum.IsDefined rejects integers cast into HaLocalStockDecision that match no
                // member; all fail with HA_POS_INVALID and status 422.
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
                // Takes the gate before the sale lock, the same order HaPosExistingAsync uses.
                await tx.LockAsync(HaLinksGate, ct);
                await tx.LockAsync("sale:" + request!.SaleId, ct);
                HaPosState state = await HaPosReadAsync(tx, request.SaleId, ct);
                HaPosRequire(state.Local is not null, "Ce ticket n'a pas de régularisation locale.", "ليست لهذه التذكرة تسوية محلية.", "HA_LOCAL_STOCK_NOT_FOUND", 404);
                HaLocalState local = state.Local!;
                // Both the sale ledger version and the local ledger version must match what the
                // client loaded, otherwise the request fails with 409.
                HaPosRequire(state.Document.Version == request.ExpectedLedgerVersion && local.Document.Version == request.ExpectedLocalLedgerVersion, "Les mouvements du ticket ont changé. Rechargez-le.", "تغيرت حركات التذكرة. أعد تحميلها.", "VERSION_CONFLICT", 409);
                // Only regularizations present in this sale's current local ledger can be decided;
                // any other id yields 404.
                HaPosRequire(HaLocalCurrent(local.Ledger).TryGetValue(request.RegularizationId, out StockRegularization? expected),
                    "Cette régularisation n'appartient pas à ce ticket.", "هذه التسوية لا تنتمي إلى هذه التذكرة.", "HA_LOCAL_STOCK_NOT_FOUND", 404);
                // The regularizations are locked before their version and status are checked, so
                // the check below sees values no concurrent resolve can change.
                await HaLocalLockRegularizationsAsync(tx, new(null, local), ct);
                // Once a regularization has left "Open" or its version has moved, a repeated
                // decision gets 409 instead of being applied twice.
                HaPosRequire(expected!.Version == request.ExpectedRegularizationVersion && expected.Status == "Open",
                    "Cette régularisation a déjà été traitée. Rechargez la page.", "تمت معالجة هذه التسوية مسبقا. أعد تحميل الصفحة.", "VERSION_CONFLICT", 409);
                // A blank note becomes null; any other note goes through Rules.Text with a
                // 240-character limit.
                string? note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Remarque", 240);
                DateTimeOffset at = _timeProvider.GetUtcNow();
                Guid warehouse = local.Ledger.Origin.WarehouseId;
                // KeepReception is stored as "Reverse", and every other decision keeps its enum
                // name; the audit key below uses the lowercased value, for example
                // "stock.shortage.local-regularization.reverse".
                string decision = request.Decision == HaLocalStockDecision.KeepReception ? "Reverse" : request.Decision.ToString();
                // Settings and warehouse locks come before the warehouse requirement check.
                await tx.LockAsync("stock-settings", ct);
                await tx.LockAsync("warehouses", ct);
                await RequireWarehousesAsync(tx, ct);
                HaLocalChange change;
                if (request.Decision == HaLocalStockDecision.KeepReception)
                {
                    // Removing the entry touches the origin warehouse, so that warehouse must be
                    // active.
                    await ActiveWarehouseAsync(tx, warehouse, "Dépôt d'origine du ticket", ct);
                    Product product = await tx.ProductAsync(expected.ProductId, true, ct) ?? throw HaPosCorrupt();
                    // At most 500 movements of the product from the sale time onward are scanned.
                    var (movements, _) = await tx.BoMovementsAsync(expected.At, product.Id, 500, ct);
                    // A count-kind movement strictly after the sale means an inventory already set
                    // the stock, so removing the entry is refused with 409.
                    if (movements.Any(m => m.At > expected.At && StockOverrideRules.CountKinds.Contains(m.Kind)))
                        throw HaPosError("STOCK_COUNTED_SINCE", "Un inventaire de « " + product.Name + " » a été saisi après cette vente : le stock est déjà juste. Choisissez de garder l'entrée ou de clore sans mouvement.", "أُدخل جرد لـ « " + product.Name + " » بعد هذا البيع: المخزون صحيح مسبقا. اختر الإبقاء على الدخول أو الغلق بدون حركة.", 409);
                    // The ledger suffix records the cancelled entry and appends the note when
                    // there is one.
                    change = await HaLocalRemoveAsync(tx, scope, warehouse, expected, decision, note,
                        " — entrée annulée, réception saisie" + (note is null ? "" : " — " + note), at, ct);
                }
                else
                {
                    // Re-reads the regularization with a lock; it must still be open and match the
                    // ledger copy through HaTransferSame, otherwise the trace is treated as
                    // corrupt.
                    StockRegularization current = await tx.StockRegularizationAsync(expected.Id, true, ct);
                    HaPosCheck(current is not null && current.Status == "Open" && HaTransferSame(current, expected));
                    if (await tx.ProductAsync(current.ProductId, true, ct) is null) throw HaPosCorrupt();
                    // The depot quantity is passed as both the before and the after value, and
                    // current2 likewise, so this branch records the decision without changing
                    // stock.
                    var (depot, current2) = await HaLocalDepotAsync(tx, warehouse, current.ProductId, ct);
                    change = await HaLocalUpdateAsync(tx, scope, current, decision, note, at, null,
                        depot.QuantityMilli, depot.QuantityMilli, current2, current2, ct);
                }
                // Appends the single change as a "resolve" transition; the returned hash becomes
                // TransitionSha256.
                var (stateAfter, git) = await HaLocalAppendAsync(tx, scope, local, commandId, "resolve",
                    null, [change], at, ct);
                await tx.AuditAsync("stock.shortage.local-regularization." + decision.ToLowerInvariant(), expected.Id, ct);
                // The second element of the returned tuple is the regularization id.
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


    /// <summary>
    /// Blocks the generic resolve path for regularizations whose sale has a HaLocalKind trade
    /// document. It returns without a check when the id is empty or either store reports not ready.
    /// The gate is locked first in every case.
    /// </summary>
    private static async Task HaLocalGuardNativeResolveAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
    {
        await tx.LockAsync(HaLinksGate, ct);
        if (id == Guid.Empty || !await tx.StockOverrideReadyAsync(ct) || !await tx.TradeDocsReadyAsync(ct)) return;
        StockRegularization? regularization = await tx.StockRegularizationAsync(id, false, ct);
        if (regularization is not null && (await tx.TradeDocAsync(HaLocalKind, regularization.SaleId, false, ct)).HasValue)
            throw HaPosError("HA_LOCAL_STOCK_INTERNAL_REQUIRED", "Cette régularisation vient d'une vente de boutique : elle se décide par son parcours dédié, dans le dépôt de la boutique.", "هذه التسوية ناتجة عن بيع محل: يتخذ قرارها عبر مسارها المخصص، في مستودع المحل.", 409);
    }

    /// <summary>
    /// Refuses generic adjustment of stock documents whose Reason starts with
    /// HaLocalReservedReason, using an ordinal, case-sensitive comparison; a missing document or a
    /// null reason passes.
    /// </summary>
    private static async Task HaLocalGuardGenericAdjustmentAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
    {
        await tx.LockAsync(HaLinksGate, ct);
        string? reason = (await Pcu(tx).StockDocumentAsync(id, false, ct))?.Reason;
        if (reason is not null && reason.StartsWith(HaLocalReservedReason, StringComparison.Ordinal))
            throw HaPosError("HA_LOCAL_STOCK_INTERNAL_REQUIRED", "Ce mouvement vient d'un accord de stock d'une boutique : il se traite par son parcours dédié.", "هذه الحركة ناتجة عن موافقة مخزون محل: تعالج عبر مسارها المخصص.", 409);
    }

    /// <summary>
    /// Both language messages travel in one string, joined by " / ", with status 409 unless given.
    /// </summary>
    private static RuleException HaPosError(string code, string fr, string ar, int status = 409)
        => new(code, fr + " / " + ar, status);

    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition held once the call
    /// returns; callers otherwise get HA_POS_INVALID with status 422.
    /// </summary>
    private static void HaPosRequire(
        [System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid,
        string fr,
        string ar,
        string code = "HA_POS_INVALID",
        int status = 422)
    {
        if (!valid) throw HaPosError(code, fr, ar, status);
    }

    /// <summary>
    /// Raised when stored trace data fails a consistency check, as opposed to invalid client input.
    /// </summary>
    private static RuleException HaPosCorrupt()
        => HaPosError("HA_POS_TRACE_INVALID", "L'origine ou les mouvements de ce ticket ne sont pas vérifiables. Aucun stock n'a été modifié.", "لا يمكن التحقق من أصل هذه التذكرة أو حركاتها. لم يعدل أي مخزون.", 409);

    private static void HaPosCheck([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid)
    {
        if (!valid) throw HaPosCorrupt();
    }

    /// <summary>
    /// collect adds a PosManage demand on top of the native permission; only the back-office return
    /// passes true.
    /// </summary>
    private static void HaPosRight(Scope scope, Permission native, bool collect = false)
    {
        scope.Demand(native);
        if (collect) scope.Demand(Permission.PosManage);
    }

    /// <summary>
    /// The context must share this exact transaction object, compared by reference, and the same
    /// tenant, site, user and device.
    /// </summary>
    private static void HaPosBound(IUnitOfWork tx, Scope scope, HaPosContext context)
    {
        if (!ReferenceEquals(tx, context.Transaction) || scope.TenantId != context.Scope.TenantId ||
            scope.SiteId != context.Scope.SiteId || scope.UserId != context.Scope.UserId ||
            scope.DeviceId != context.Scope.DeviceId)
            throw new InvalidOperationException("POS stock context mismatch");
    }







    /// <summary>
    /// Posts a new sale: validates a snapshot of the basket, refuses a commandId already in use,
    /// runs CheckoutInTxAsync with a context built from the full request and appends a "checkout"
    /// event of kind "Sale".
    /// </summary>
    internal async Task<HabillementPosResult<Sale>> CheckoutHabillementInternallyAsync(
        Scope scope,
        Guid commandId,
        CheckoutHabillement request,
        CancellationToken ct = default)
    {
        HaPosRight(scope, Permission.SaleCreate);
        // Copying Models and Lines into arrays fixes the collections, so the validation and the
        // checkout read the same items.
        var stable = request is null ? null : request with
        {
            Models = request.Models?.ToArray(),
            Lines = request.Lines?.ToArray()
        };
        // Les deux preuves HA collectées sappliquent à l'unité native gouvernée
        // par commandId. Elles ne sont jamais sérialisées pour un nouvel essai.
        var nativeRequest = stable is not null && stable.Checkout is not null
            ? stable with { Checkout = stable.Checkout with { StockPin = null, StockConfirm = false,
                StockApproval = null, ApprovalPin = null } }
            : stable;
        return await ExecuteAsync(
            scope,
            Permission.SaleCreate,
            commandId,
            "sale.posted",
            nativeRequest,
            async tx =>
            {
                using var _ = TdBegin(scope);
                // Requires 1 to HaLinksMax models with distinct DocumentIds and positive versions.
                // It also requires 1 to 100 lines with distinct LineIds, a non-blank size, a
                // non-negative ColorIndex and a quantity from 1 to 1,000,000.
                HaPosRequire(stable is { Checkout.ExpectedVersion: > 0, ExpectedConfigurationVersion: > 0, Models.Count: > 0 and <= HaLinksMax } &&
                    stable.Checkout.DraftId != Guid.Empty && stable.ShopDocumentId != Guid.Empty &&
                    stable.Models!.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0) &&
                    stable.Models!.Select(x => x.DocumentId).Distinct().Count() == stable.Models!.Count &&
                    stable.Lines is { Count: > 0 and <= 100 } &&
                    stable.Lines!.All(x => x is not null && x.LineId != Guid.Empty && x.ModelDocumentId != Guid.Empty &&
                        x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size) && x.Quantity is > 0 and <= 1_000_000) &&
                    stable.Lines!.Select(x => x.LineId).Distinct().Count() == stable.Lines!.Count,
                    "Rechargez le panier, ses variantes et la boutique avant encaissement.", "أعد تحميل السلة ومتغيراتها والمحل قبل التحصيل.");
                await RequireTradeDocsAsync(tx, ct);
                await TdLocksAsync(tx, ["ha.grids", "ha.models", "ha.shops"], ct);
                // A commandId that already names a sale, a HaPosKind trade document or any
                // movement is refused, so an earlier ticket is never adopted.
                if ((await tx.SaleAsync(commandId, false, ct)) is not null ||
                    (await tx.TradeDocAsync(HaPosKind, commandId, false, ct)).HasValue ||
                    (await tx.MovementsAsync(commandId, ct)).Count != 0)
                    throw HaPosError("HA_POS_STALE", "Ce numéro de demande désigne déjà une vente. Aucun ancien ticket ne peut être adopté.", "يشير رقم الطلب هذا إلى بيع موجود. لا تعتمد تذكرة قديمة.", 409);
                // The context receives the full snapshot, while ExecuteAsync received the copy
                // with the PIN and approval fields cleared.
                var ha = new HaPosContext(tx, scope, commandId, stable);
                var sale = await CheckoutInTxAsync(tx, scope, stable!.Checkout!, ct, ha);
                return (await HaPosAppendAsync(tx, scope, ha, "checkout", sale, sale.Id, "Sale", ct), sale.Id);
            }, ct);
    }

    /// <summary>
    /// Receives a return on an existing sale under StockAdjust, after its lines are converted
    /// through HaPosNativeReturnLines; the return's id serves as both the return and the source.
    /// </summary>
    internal async Task<HabillementPosResult<PosReturn>> ReceiveHabillementPosReturnInternallyAsync(
        Scope scope,
        Guid commandId,
        ReceiveHabillementPosReturn request,
        CancellationToken ct = default)
    {
        var stable = request is null ? null : request with { Lines = request.Lines?.ToArray() };
        return await HaPosExistingAsync(
            scope, commandId, Permission.StockAdjust, "pos.return.received", "return", stable,
            stable?.SaleId ?? Guid.Empty, stable?.ExpectedLedgerVersion ?? 0, false,
            async ha => await ReceivePosReturnInTxAsync(ha.Transaction, scope,
                new ReceivePosReturn(stable!.SaleId, stable.Reference, stable.Reason,
                    HaPosNativeReturnLines(ha, stable.Lines)), ct, ha),
            value => (value.Id, "PosReturn", value.Id), ct);
    }

    /// <summary>
    /// Reverses a return on an existing sale under StockAdjust, recording a "return-reversed" event
    /// of kind "PosReturnReversal".
    /// </summary>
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

    /// <summary>
    /// Back-office return; collect is true, so PosManage is also required. When no return document
    /// results, the return id and kind are null and the credit id is the source.
    /// </summary>
    internal async Task<HabillementPosResult<BoPosReturnResult>> BoHabillementPosReturnInternallyAsync(
        Scope scope,
        Guid commandId,
        BoHabillementPosReturn request,
        CancellationToken ct = default)
    {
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

    /// <summary>
    /// Cancels a sale under SaleCancel, appending a "cancelled" event of kind "Cancellation".
    /// </summary>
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

    /// <summary>
    /// Shared flow for operations on an existing sale. It checks rights, validates the sale id and
    /// version, locks the gate and then the sale, compares the ledger version and enforces the
    /// history limit. It then runs the operation and appends its identity to the ledger, returning
    /// the source id alongside the result.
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
                await tx.LockAsync(HaLinksGate, ct);
                await tx.LockAsync("sale:" + saleId, ct);
                HaPosState before = await HaPosReadAsync(tx, saleId, ct);
                HaPosRequire(before.Document.Version == version, "Les mouvements du ticket ont changé. Rechargez-le.", "تغيرت حركات التذكرة. أعد تحميلها.", "VERSION_CONFLICT", 409);
                // A ledger holding 1000 events refuses further operations instead of dropping old
                // ones.
                HaPosRequire(before.Ledger.Events.Count < 1000, "L'historique du ticket a atteint sa limite. Aucun événement n'est effacé.", "بلغ سجل التذكرة حده. لا يحذف أي حدث.", "HA_POS_HISTORY_LIMIT", 409);
                // No checkout request here; the context carries the ledger state read before the
                // operation.
                var ha = new HaPosContext(tx, scope, commandId, null, before);
                TNative native = await operation(ha);
                // identity maps the native result to the return id, event kind and source id used
                // below.
                var (returnId, kind, source) = identity(native);
                return (await HaPosAppendAsync(tx, scope, ha, posAction, native, returnId, kind, ct), source);
            }, ct);
    }
}
