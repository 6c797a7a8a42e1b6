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
    /// Runs only on a prepared context whose local ledger has no pending changes yet. Every
    /// regularisation still Open is removed, ordered by ProductId so repeated runs produce changes
    /// in the same order, and the result replaces ha.Local.Changes.
    /// </summary>
    private async Task HaLocalCancelOpenAsync(IUnitOfWork tx, Scope scope, HaPosContext ha, CancellationToken ct)
    {
        HaPosBound(tx, scope, ha);
        // Any missing piece, or changes already queued, means the trace cannot be trusted.
        // HaPosCheck then throws the corrupt-trace error and no stock is touched.
        HaPosCheck(ha.Local is not null && ha.Local.State is not null && ha.State is not null && ha.Origin is not null && ha.Prepared && ha.Local.Changes.Count == 0);
        HaLocalState state = ha.Local!.State!;
        DateTimeOffset at = cok.GetUtcNow();
        List<HaLocalChange> changes = [];
        foreach (StockRegularization expected in HaLocalCurrent(state.Ledger).Values.Where(x => x.Status == "Open").OrderBy(x => x.ProductId))
            changes.Add(await HaLocalRemoveAsync(tx, scope, ha.Origin!.WarehouseId, expected, "Cancel", "Vente annulée", " — vente annulée, entrée retirée", at, ct));
        ha.Local.Changes = changes;
    }


    /// <summary>
    /// Refuses the generic resolution path for a regularisation that belongs to a shop sale, which
    /// has its own local trade doc. The check is skipped when the id is empty or either store is
    /// not ready.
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
    /// Stock documents whose reason starts with the reserved prefix belong to a shop stock
    /// agreement and must go through the dedicated path.
    /// </summary>
    private static async Task HaLocalGuardGenericAdjustmentAsync(IUnitOfWork tx, Guid id, CancellationToken ct)
    {
        await tx.LockAsync(HaLinksGate, ct);
        string? reason = (await Pcu(tx).StockDocumentAsync(id, false, ct))?.Reason;
        if (reason is not null && reason.StartsWith(HaLocalReservedReason, StringComparison.Ordinal))
            throw HaPosError("HA_LOCAL_STOCK_INTERNAL_REQUIRED", "Ce mouvement vient d'un accord de stock d'une boutique : il se traite par son parcours dédié.", "هذه الحركة ناتجة عن موافقة مخزون محل: تعالج عبر مسارها المخصص.", 409);
    }

    /// <summary>
    /// The message joins French and Arabic with " / ". The status defaults to 409.
    /// </summary>
    private static RuleException HaPosError(string code, string fr, string ar, int status = 409)
        => new(code, fr + " / " + ar, status);

    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the checked values as non-null after the
    /// call. Failures default to HA_POS_INVALID with 422.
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

    private static RuleException HaPosCorrupt()
        => HaPosError("HA_POS_TRACE_INVALID", "L'origine ou les mouvements de ce ticket ne sont pas vérifiables. Aucun stock n'a été modifié.", "لا يمكن التحقق من أصل هذه التذكرة أو حركاتها. لم يعدل أي مخزون.", 409);

    private static void HaPosCheck([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid)
    {
        if (!valid) throw HaPosCorrupt();
    }

    private static void HaPosRight(Scope scope, Permission native, bool collect = false)
    {
        scope.Demand(native);
        if (collect) scope.Demand(Permission.PosManage);
    }

    /// <summary>
    /// The context must come from this same transaction and from a scope with the same tenant,
    /// site, user and device. A mismatch is a programming error, not a user-facing rule error, so
    /// it throws InvalidOperationException.
    /// </summary>
    private static void HaPosBound(IUnitOfWork tx, Scope scope, HaPosContext context)
    {
        if (!ReferenceEquals(tx, context.Transaction) || scope.TenantId != context.Scope.TenantId ||
            scope.SiteId != context.Scope.SiteId || scope.UserId != context.Scope.UserId ||
            scope.DeviceId != context.Scope.DeviceId)
            throw new InvalidOperationException("POS stock context mismatch");
    }







    internal async Task<HabillementPosResult<Sale>> CheckoutHabillementInternallyAsync(
        Scope scope,
        Guid commandId,
        CheckoutHabillement request,
        CancellationToken ct = default)
    {
        HaPosRight(scope, Permission.SaleCreate);
        // Copy Models and Lines into fresh arrays so that validation and the later checkout read
        // the same snapshot, even if the caller changes its lists during the await.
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
                // Models must hold between 1 and HaLinksMax entries with distinct DocumentIds, and
                // Lines between 1 and 100 with distinct LineIds. Each line quantity must be in
                // 1..1,000,000. Any breach is rejected with 422 before any lock is taken.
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
                // Take the grid, model and shop locks together, before reading, so that the
                // configuration and model versions checked during checkout cannot change
                // underneath it.
                await TdLocksAsync(tx, ["ha.grids", "ha.models", "ha.shops"], ct);
                // A commandId that already maps to a sale, a POS trade doc or any movement is
                // refused outright rather than adopted. A reused id can never attach this basket
                // to an earlier ticket.
                if ((await tx.SaleAsync(commandId, false, ct)) is not null ||
                    (await tx.TradeDocAsync(HaPosKind, commandId, false, ct)).HasValue ||
                    (await tx.MovementsAsync(commandId, ct)).Count != 0)
                    throw HaPosError("HA_POS_STALE", "Ce numéro de demande désigne déjà une vente. Aucun ancien ticket ne peut être adopté.", "يشير رقم الطلب هذا إلى بيع موجود. لا تعتمد تذكرة قديمة.", 409);
                var ha = new HaPosContext(tx, scope, commandId, stable);
                var sale = await CheckoutInTxAsync(tx, scope, stable!.Checkout!, ct, ha);
                return (await HaPosAppendAsync(tx, scope, ha, "checkout", sale, sale.Id, "Sale", ct), sale.Id);
            }, ct);
    }
}
