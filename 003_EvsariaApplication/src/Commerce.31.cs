using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    static async Task HaLocalLockRegularizationsAsync(IUnitOfWork tx, HaLocalContext local, CancellationToken ct)
    {
        HaPosCheck(local.Origin is not null);
        // Locking in ascending id order keeps the same lock order on every pass through this
        // method.
        foreach (var id in local.Origin!.Receipts.Select(x => x.Regularization.Id).OrderBy(x => x)) HaPosCheck(await tx.StockRegularizationAsync(id, true, ct) is not null);
    }
    async Task<(HaLocalState State, string Transition)> HaLocalAppendAsync(IUnitOfWork tx, Scope scope, HaLocalState state, Guid commandId, string action, int? posLedgerVersion, IReadOnlyList<HaLocalChange> changes, DateTimeOffset at, CancellationToken ct)
    {
        // This cap matches the one checked when reading, so the ledger is never grown past what
        // can be read back.
        HaPosRequire(state.Ledger.Events.Count < 1000, "L'historique local du ticket a atteint sa limite. Aucun événement n'est effacé.", "بلغ السجل المحلي للتذكرة حده. لا يحذف أي حدث.", "HA_POS_HISTORY_LIMIT", 409);
        var origin = state.Ledger.Origin!;
        // The save expects version - 1 as the stored version, so a concurrent append fails instead
        // of being overwritten.
        var version = checked(state.Document.Version + 1);
        var originSha = HaTransferHash(J(origin));
        // Chains onto the last stored transition so the read-side replay reproduces this hash.
        var transition = HaLocalTransition(originSha, state.Ledger.Events[^1].TransitionSha256, commandId, version, action, at, scope.UserId, scope.DeviceId, posLedgerVersion, changes);
        var ledger = state.Ledger with { Events = [.. state.Ledger.Events, new HaLocalEvent(commandId, version, action, at, scope.UserId, scope.DeviceId, posLedgerVersion, changes, transition)] };
        var data = J(ledger);
        await HaLocalSaveDocAsync(tx, HaLocalKind, origin.SaleId, version, data, version - 1, ct);
        _faults.Hit("after-ha-local-ledger");
        return (new(new TdItem(origin.SaleId, version, data), ledger), transition);
    }
    static async Task<HaLocalChange> HaLocalUpdateAsync(IUnitOfWork tx, Scope scope, StockRegularization r, string decision, string note, DateTimeOffset at, StockDocument? reversal, long totalBefore, long totalAfter, long warehouseBefore, long warehouseAfter, CancellationToken ct)
    {
        var next = r with { Version = r.Version + 1, Status = HaLocalStatus(decision), Note = note, ResolvedAt = at, ResolvedBy = scope.UserId, ReversalDocumentId = reversal?.Id };
        // The update is conditioned on the old version, and the reread confirms that the new
        // version and status actually landed.
        await tx.UpdateStockRegularizationAsync(next, r.Version, ct);
        var live = await tx.StockRegularizationAsync(r.Id, false, ct); HaPosCheck(live is not null && live.Version == next.Version && live.Status == next.Status);
        return new(r.Id, decision, r.Version, live!.Version, live, reversal, totalBefore, totalAfter, warehouseBefore, warehouseAfter);
    }
    static async Task<(StockBalance Balance, long Warehouse)> HaLocalDepotAsync(IUnitOfWork tx, Guid warehouse, Guid productId, CancellationToken ct)
    {
        var balance = await tx.StockBalanceAsync(productId, ct);
        var secondary = await tx.SecondaryWarehouseQuantityAsync(productId, ct);
        // An empty warehouse id means the main depot. Its quantity is the balance minus what
        // secondary depots hold. For example, 10000 - 4000 = 6000.
        var own = warehouse == Guid.Empty ? balance.QuantityMilli - secondary : await tx.WarehouseQuantityAsync(warehouse, productId, ct);
        HaPosRequire(HaTransferWhole(balance.QuantityMilli) && HaTransferWhole(secondary) && HaTransferWhole(own) && secondary <= balance.QuantityMilli && (warehouse == Guid.Empty || own <= secondary) && balance.Revision >= 0 && balance.Revision < 9_000_000_000_000_000, "Le stock du dépôt contient une fraction ou une répartition incompatible.", "يحتوي مخزون المستودع على جزء من قطعة أو توزيع غير متوافق.", "HA_POS_INCOMPATIBLE", 409);
        return (balance, own);
    }
    async Task<HaLocalChange> HaLocalRemoveAsync(IUnitOfWork tx, Scope scope, Guid warehouse, StockRegularization expected, string decision, string note, string reasonSuffix, DateTimeOffset at, CancellationToken ct)
    {
        // The regularization is reread under lock and must still be open and unchanged since the
        // caller saw it.
        var r = await tx.StockRegularizationAsync(expected.Id, true, ct); HaPosCheck(r is not null && r.Status == "Open" && HaTransferSame(r, expected));
        var product = await tx.ProductAsync(r!.ProductId, true, ct) ?? throw HaPosCorrupt();
        HaPosRequire(product.TrackStock && product.Unit == "pièce", "La nature ou l'unité de l'article est incompatible avec ce retrait.", "طبيعة المادة أو وحدتها غير متوافقة مع هذا السحب.", "HA_POS_INCOMPATIBLE", 409);
        var (balance, own) = await HaLocalDepotAsync(tx, warehouse, product.Id, ct);
        // Both the depot and the overall balance must cover the quantity being removed, so neither
        // goes negative.
        HaPosRequire(own >= r.MissingMilli && balance.QuantityMilli >= r.MissingMilli, $"Le dépôt d'origine ne contient plus les {StockOverrideRules.Qty(r.MissingMilli, product.Unit)} de « {product.Name} » à retirer. Saisissez d'abord la réception réelle dans ce dépôt, ou gardez l'entrée.", $"لم يعد المستودع الأصلي يحتوي على {StockOverrideRules.Qty(r.MissingMilli, product.Unit)} من « {product.Name} » المطلوب سحبها. أدخل أولا الاستلام الفعلي في هذا المستودع، أو أبق على الدخول.", "HA_LOCAL_STOCK_REVERSAL_UNAVAILABLE", 409);
        // Only a named depot has its own quantity written here.
        if (warehouse != Guid.Empty) await tx.SetWarehouseQuantityAsync(warehouse, product.Id, own - r.MissingMilli, ct);
        var document = new StockDocument(Guid.NewGuid(), "Issue", at, scope.UserId, scope.DeviceId, HaLocalReservedReason + r.SaleNumber + reasonSuffix, [StockRules.Line(product, balance, balance.QuantityMilli - r.MissingMilli)]);
        await WriteStockDocumentAsync(tx, document, ct);
        _faults.Hit("after-ha-local-stock-reversal");
        var after = await HaLocalDepotAsync(tx, warehouse, product.Id, ct);
        // Both the balance and the depot must have dropped by exactly the missing quantity.
        HaPosCheck(after.Balance.QuantityMilli == balance.QuantityMilli - r.MissingMilli && after.Warehouse == own - r.MissingMilli);
        return await HaLocalUpdateAsync(tx, scope, r, decision, note, at, document, balance.QuantityMilli, after.Balance.QuantityMilli, own, after.Warehouse, ct);
    }
}
