/*
 * Loads and verifies the point-of-sale stock ledger recorded locally for a sale, and provides the
 * steps that extend it. HaLocalReadAsync rebuilds the sale's regularizations from the ledger's
 * origin receipts and replays every event through a chain of transition hashes. It then
 * cross-checks the result against stored regularizations, stock movements, command results and the
 * POS ledger's proofs, and any mismatch fails through HaPosCheck. HaLocalRemoveAsync takes stock
 * back out with an Issue document and passes it to HaLocalUpdateAsync, whose HaLocalChange carries
 * the fields the read later checks. HaLocalAppendAsync then chains a new event onto the ledger and
 * saves it against the previous document version.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// The document and its parsed ledger are returned only after every check below has passed.
    /// </summary>
    static async Task<HaLocalState> HaLocalReadAsync(IUnitOfWork tx, HaPosLedger pos, CancellationToken ct)
    {
        var saleId = pos.Origin.SaleId;
        HaPosCheck(await tx.StockOverrideReadyAsync(ct));
        var row = await tx.TradeDocAsync(HaLocalKind, saleId, false, ct); HaPosCheck(row is not null);
        var item = JsonSerializer.Deserialize<TdItem>(row!.Value.Json, Wire.Json);
        // The stored item must repeat the row's id and version, and the version must be at least
        // 1.
        HaPosCheck(item is not null && item.Id == saleId && item.Version == row.Value.Version && item.Version > 0 && item.Data.ValueKind == JsonValueKind.Object);
        var ledger = JsonSerializer.Deserialize<HaLocalLedger>(item!.Data, Wire.Json);
        HaPosCheck(ledger is not null && ledger.FormatVersion == 1 && ledger.Origin is not null && ledger.Events is not null);
        var n = ledger!.Events!.Count;
        // Between 1 and 1000 events are allowed, and the document version equals the event count.
        // So version 4 means exactly 4 events. The limit matches the one HaLocalAppendAsync
        // enforces.
        HaPosCheck(n is > 0 and <= 1000 && ledger.Events.All(x => x is not null) && item.Version == ledger.Events.Count && HaTransferSame(ledger, item.Data));
        var origin = ledger.Origin!;
        // The review must hash to the stored material and describe the sale's lines exactly. For
        // each line, missing = need - have, never below zero. For example, need 3000 with have 1000
        // gives missing 2000.
        HaPosCheck(origin.ProtocolVersion == 2 && origin.SaleId == saleId && origin.WarehouseId == pos.Origin.WarehouseId && origin.Review is not null && origin.Review.Lines is not null && origin.Review.Lines.All(l => l is not null) && origin.Receipts is not null && origin.Receipts.All(r => r is not null) && origin.Material.ValueKind == JsonValueKind.Object && origin.Review.Sha256 == HaTransferHash(origin.Material) && origin.Review.TargetCommandId == saleId && origin.Review.WarehouseId == origin.WarehouseId && origin.Review.DraftId == pos.Origin.DraftId && origin.Review.DraftVersion == pos.Origin.DraftVersion && origin.Review.ShopDocumentId == pos.Origin.ShopDocumentId && origin.Review.ConfigurationVersion == pos.Origin.ConfigurationVersion && StockOverrideRules.SaleModes.Contains(origin.Review.OverrideMode) && origin.Review.Lines.Count == pos.Origin.Lines.Count && origin.Review.Lines.All(x => pos.Origin.Lines.SingleOrDefault(l => l.LineId == x.LineId) is { } line && x.ProductId == line.ProductId && x.NeedMilli == checked(line.Quantity * 1000L) && x.HaveMilli <= x.TotalMilli && x.MissingMilli == Math.Max(0, checked(x.NeedMilli - x.HaveMilli))));
        // Only lines short of stock get a stock receipt and a regularization (a free line too,
        // recorded as Free).
        var missing = origin.Review.Lines.Where(X => X.MissingMilli > 0).ToArray();
        // There is one receipt per short line, and no sale line or product appears twice.
        HaPosCheck(origin.Receipts.Count == missing.Length && origin.Receipts.Select(X => X.Regularization.SaleLineId).Distinct().Count() == origin.Receipts.Count && origin.Receipts.Select(X => X.Regularization.ProductId).Distinct().Count() == origin.Receipts.Count);
        // Approval is needed only in Approval mode and only when at least one short line requires
        // it. For example, a single short line with ApprovalRequired false needs no grant.
        var approval = origin.Review.OverrideMode == "Approval" && missing.Any(x => x.ApprovalRequired);
        HaPosCheck(origin.Review.OverrideMode != "Forbid" || missing.All(x => !x.ApprovalRequired));
        // A grant must be present exactly when approval is needed. It may not be missing, and it
        // may not be extra.
        HaPosCheck(approval == (origin.Grant is not null));
        if (origin.Grant is { } grant)
        {
            // The grant document must exist and read back as the same grant. It must be consumed
            // by this sale and bound to the same review hash and cashier.
            HaPosCheck(grant.Id != Guid.Empty && await tx.TradeDocAsync(HaLocalGrantKind, grant.Id, false, ct) is not null);
            var g = await HaLocalReadGrantAsync(tx, grant.Id, false, ct);
            HaPosCheck(g.Item2 == 2 && HaTransferSame(g.Item1, grant) && grant.ConsumedBy == saleId && grant.Review.Sha256 == origin.Review.Sha256 && grant.Review.CashierId == origin.Review.CashierId);
        }
        // The hash of the serialized origin seeds every transition hash and must appear in every
        // POS proof.
        var originSha = HaTransferHash(J(origin));
        // Holds the latest known version of each regularization, keyed by id. It starts from the
        // receipts and is replaced by each change during the replay.
        var current = new Dictionary<Guid, StockRegularization>();
        foreach (var receipt in origin.Receipts)
        {
            var line = missing.SingleOrDefault(x => x.LineId == receipt.Regularization.SaleLineId); var r = receipt.Regularization; var doc = receipt.Document;
            // Mode is Free for a free line. Otherwise it is Auto under Allow, and otherwise it is
            // the grant's mode. For example, a non-free line under Approval with a Pin grant gives
            // Pin.
            string? mode = line is null ? null : line.Free ? "Free" : origin.Review.OverrideMode == "Allow" ? "Auto" : origin.Grant?.Mode;
            // An approver id is expected only for the Manager and Pin modes and must be null
            // otherwise.
            var ok = line is not null && r.Id != Guid.Empty && r.Version == 1 && r.Status == "Open" && r.SaleId == saleId && r.SaleNumber == pos.SaleStock.Number && r.MissingMilli == line.MissingMilli && r.StockBeforeMilli == line.HaveMilli && r.DocumentKind == "Sale" && r.Mode == mode && r.ApproverId ==
                (mode is "Manager" or "Pin" ? (Guid?)origin.Grant!.ApproverId : null);
            // With need 3000, have 1000 and total 4000, the receipt line adds 2000 on top of 4000,
            // and the warehouse moves from 1000 to 3000, which equals the need.
            HaPosCheck(ok && r.CashierId == origin.Review.CashierId && r.StockDocumentId == doc.Id && doc.Id != Guid.Empty && doc.Kind == "Receipt" && doc.Cancel is null && doc.ReversalOf is null && doc.Reason == HaLocalReservedReason + r.SaleNumber && doc.Lines.Count == 1 && doc.Lines[0] is not null && doc.Lines[0].ProductId == line!.ProductId && doc.Lines[0].DeltaMilli == line.MissingMilli && doc.Lines[0].BeforeMilli == line.TotalMilli && receipt.WarehouseBefore == line.HaveMilli && receipt.WarehouseAfter == line.NeedMilli);
            var movements = await tx.MovementsAsync(doc.Id, ct);
            // The receipt must have produced exactly one Receipt movement for the missing
            // quantity.
            HaPosCheck(movements.Count == 1 && movements[0].ProductId == line!.ProductId && movements[0].Kind == "Receipt" && movements[0].QuantityMilli == line.MissingMilli);
            // Dictionary.Add throws on a repeated regularization id.
            current.Add(r.Id, r);
        }
        // The first event chains from null. Each later event chains from the previous event's
        // transition hash.
        string? prev = null;
        for (int i = 0; i < ledger.Events.Count; i++)
        {
            var e = ledger.Events[i];
            // Versions must run 1, 2, 3 with no gaps. Only the first event may be checkout, and
            // each recomputed transition hash must match, so any edited or reordered event breaks
            // the chain.
            HaPosCheck(e.CommandId != Guid.Empty && e.LocalLedgerVersion == i + 1 && e.By != Guid.Empty && e.DeviceId != Guid.Empty && e.At >= pos.SaleStock.PostedAt && e.Action is "checkout" or "resolve" or "cancelled" && (i == 0) == (e.Action == "checkout") && e.TransitionSha256 == HaLocalTransition(originSha, prev, e.CommandId, e.LocalLedgerVersion, e.Action, e.At, e.By, e.DeviceId, e.PosLedgerVersion, e.Changes));
            // Checkout is the sale itself at POS version 1 with no changes. A cancelled event must
            // be the last one, map to a POS version above 1, and keep every change it lists.
            if (e.Action == "checkout")
                HaPosCheck(e.CommandId == saleId && e.PosLedgerVersion == 1 && e.Changes.Count == 0);
            else if (e.Action == "resolve")
            {
                // A resolve event changes exactly one regularization and is not tied to a POS
                // version.
                HaPosCheck(e.PosLedgerVersion is null && e.Changes.Count == 1 && e.Changes[0].Decision is "Keep" or "Reverse" or "Close");
                // The stored command result must describe the same resolution: same times, actor,
                // device, hashes, resulting regularization and reversal document.
                var command = await tx.CommandAsync(e.CommandId, ct); HaPosCheck(command is not null);
                var result = JsonSerializer.Deserialize<HabillementLocalStockResolution>(command!.ResultJson, Wire.Json);
                HaPosCheck(result is not null && result.Kind == "ha.pos.local.resolve.v1" && result.SaleId == saleId && result.LocalLedgerVersion == e.LocalLedgerVersion && result.At == e.At && result.By == e.By && result.DeviceId == e.DeviceId && result.OriginSha256 == originSha && result.TransitionSha256 == e.TransitionSha256 && HaTransferSame(result.Native, e.Changes[0].After) && HaTransferSame(result.ReversalDocument, e.Changes[0].Reversal));
            }
            else
                HaPosCheck(e.PosLedgerVersion is > 1 && i == ledger.Events.Count - 1 && e.Changes.Count > 0 && e.Changes.All(c => c.Decision == HaLocalDecisionKeep));
            foreach (var c in e.Changes)
            {
                // Only an Open regularization can change. The version must rise by exactly one,
                // and ResolvedAt must fall within one second of the event. Only the resolution
                // fields may differ from the current copy. Stock figures must pass
                // HaTransferWhole, with the warehouse never above the total.
                HaPosCheck(current.TryGetValue(c.RegularizationId, out var r) && r.Status == "Open" && c.VersionBefore == r.Version && c.VersionAfter == r.Version + 1 && c.After.Status == HaLocalStatus(c.Decision) && c.After.ResolvedAt is { } at && (at - e.At).Duration() < TimeSpan.FromSeconds(1) && c.After.ResolvedBy == e.By && HaTransferSame(r with { Version = c.VersionAfter, Status = c.After.Status, Note = c.After.Note, ResolvedAt = c.After.ResolvedAt, ResolvedBy = c.After.ResolvedBy, ReversalDocumentId = c.After.ReversalDocumentId }, c.After) && HaTransferWhole(c.TotalBefore) && HaTransferWhole(c.TotalAfter) && HaTransferWhole(c.WarehouseBefore) && HaTransferWhole(c.WarehouseAfter) && c.WarehouseBefore <= c.TotalBefore && c.WarehouseAfter <= c.TotalAfter);
                if (c.Decision is "Reverse" or "Cancel")
                {
                    // A reversal is an Issue dated at the event that removes the missing quantity.
                    // For example, total 4000 with missing 2000 must end at total 2000, and the
                    // warehouse drops by the same 2000. The reason may carry a suffix after the
                    // sale number.
                    HaPosCheck(c.Reversal is { } d && d.Id != Guid.Empty && d.Id == c.After.ReversalDocumentId && d.Kind == "Issue" && d.At == e.At && d.Cancel is null && d.ReversalOf is null && d.Lines is not null && d.Lines.Count == 1 && d.Lines[0] is not null && d.Reason.StartsWith(HaLocalReservedReason + r.SaleNumber, StringComparison.Ordinal) && d.Lines[0].ProductId == r.ProductId && d.Lines[0].DeltaMilli == -r.MissingMilli && d.Lines[0].BeforeMilli == c.TotalBefore && c.TotalAfter == c.TotalBefore - r.MissingMilli && c.WarehouseAfter == c.WarehouseBefore - r.MissingMilli);
                    var movements = await tx.MovementsAsync(c.Reversal!.Id, ct);
                    // The reversal must have produced exactly one Issue movement of minus the
                    // missing quantity.
                    HaPosCheck(movements.Count == 1 && movements[0].ProductId == r.ProductId && movements[0].Kind == "Issue" && movements[0].QuantityMilli == -r.MissingMilli);
                }
                else HaPosCheck(c.Reversal is null && c.After.ReversalDocumentId is null && c.TotalAfter == c.TotalBefore && c.WarehouseAfter == c.WarehouseBefore);
                // The stored copy now has a resolved status, so a second change to the same
                // regularization fails the Open check.
                current[c.RegularizationId] = c.After;
            }
            prev = e.TransitionSha256;
        }
        // After the replay, every regularization in the database must match its replayed state.
        foreach (var r in current.Values) { var live = await tx.StockRegularizationAsync(r.Id, false, ct); HaPosCheck(live is not null && HaTransferSame(live, r)); }
        // ToDictionary throws if two events claim the same POS version.
        var ledgerEvents = ledger.Events.Where(e => e.PosLedgerVersion is not null).ToDictionary(e => e.PosLedgerVersion!.Value);
        // Each referenced POS version must point at an existing POS event.
        HaPosCheck(ledgerEvents.Keys.All(v => v > 0 && v <= pos.Events.Count));
        foreach (var posEvent in pos.Events)
        {
            // Every POS event must carry a proof for this origin.
            var proof = JsonSerializer.Deserialize<HabillementPosResult<JsonElement>>(posEvent.Result, Wire.Json)?.LocalStockProof;
            HaPosCheck(proof is not null && proof.ProtocolVersion == 2 && proof.OriginSha256 == originSha);
            // A POS event that matches a local event must share its transition hash and command.
            // The local event may not be later, and the two must agree on whether the event is a
            // cancellation. A POS event with no matching local event must have a null transition
            // hash.
            if (ledgerEvents.TryGetValue(posEvent.LedgerVersion, out var local))
                HaPosCheck(proof!.TransitionSha256 == local.TransitionSha256 && local.CommandId == posEvent.CommandId && local.At <= posEvent.At && (local.Action == "cancelled") == (posEvent.Action == "cancelled"));
            else
                HaPosCheck(proof!.TransitionSha256 is null);
        }
        // A sale cancelled on the POS side must leave every regularization cancelled.
        if (pos.Events[^1].Action == "cancelled")
            HaPosCheck(current.Values.All(r => r.Status == HaLocalStatusCancelled));
        return new(item, ledger);
    }
    static async Task HaLocalLockRegularizationsAsync(IUnitOfWork tx, HaLocalContext local, CancellationToken ct)
    {
        HaPosCheck(local.Origin is not null);
        // Regularizations are requested with the flag set in ascending id order, so concurrent
        // callers ask for them in the same sequence.
        foreach (var id in local.Origin!.Receipts.Select(x => x.Regularization.Id).OrderBy(x => x)) HaPosCheck(await tx.StockRegularizationAsync(id, true, ct) is not null);
    }
    async Task<(HaLocalState State, string Transition)> HaLocalAppendAsync(IUnitOfWork tx, Scope scope, HaLocalState state, Guid commandId, string action, int? posLedgerVersion, IReadOnlyList<HaLocalChange> changes, DateTimeOffset at, CancellationToken ct)
    {
        // The 1000-event cap matches the limit HaLocalReadAsync accepts, and events are never
        // trimmed to make room.
        HaPosRequire(state.Ledger.Events.Count < 1000, "L'historique local du ticket a atteint sa limite. Aucun événement n'est effacé.", "بلغ السجل المحلي للتذكرة حده. لا يحذف أي حدث.", "HA_POS_HISTORY_LIMIT", 409);
        var origin = state.Ledger.Origin!;
        // The new event's local version is the next document version, which keeps version equal to
        // event count. checked throws on overflow.
        var version = checked(state.Document.Version + 1);
        var originSha = HaTransferHash(J(origin));
        // The new event chains from the last event's transition hash, using the same inputs
        // HaLocalReadAsync recomputes.
        var transition = HaLocalTransition(originSha, state.Ledger.Events[^1].TransitionSha256, commandId, version, action, at, scope.UserId, scope.DeviceId, posLedgerVersion, changes);
        var ledger = state.Ledger with { Events = [.. state.Ledger.Events, new HaLocalEvent(commandId, version, action, at, scope.UserId, scope.DeviceId, posLedgerVersion, changes, transition)] };
        var data = J(ledger);
        // The document is saved against the previous version. For example, appending the fifth
        // event writes version 5 expecting version 4.
        await HaLocalSaveDocAsync(tx, HaLocalKind, origin.SaleId, version, data, version - 1, ct);
        _faults.Hit("after-ha-local-ledger");
        return (new(new TdItem(origin.SaleId, version, data), ledger), transition);
    }
    static async Task<HaLocalChange> HaLocalUpdateAsync(IUnitOfWork tx, Scope scope, StockRegularization r, string decision, string note, DateTimeOffset at, StockDocument? reversal, long totalBefore, long totalAfter, long warehouseBefore, long warehouseAfter, CancellationToken ct)
    {
        // Only the resolution fields and the version change, which are the same fields
        // HaLocalReadAsync allows to differ.
        var next = r with { Version = r.Version + 1, Status = HaLocalStatus(decision), Note = note, ResolvedAt = at, ResolvedBy = scope.UserId, ReversalDocumentId = reversal?.Id };
        // The update expects the old version. The row is then re-read, and its version and status
        // must show this update.
        await tx.UpdateStockRegularizationAsync(next, r.Version, ct);
        var live = await tx.StockRegularizationAsync(r.Id, false, ct); HaPosCheck(live is not null && live.Version == next.Version && live.Status == next.Status);
        // The re-read row, not the built copy, becomes the change's After value.
        return new(r.Id, decision, r.Version, live!.Version, live, reversal, totalBefore, totalAfter, warehouseBefore, warehouseAfter);
    }
    static async Task<(StockBalance Balance, long Warehouse)> HaLocalDepotAsync(IUnitOfWork tx, Guid warehouse, Guid productId, CancellationToken ct)
    {
        var balance = await tx.StockBalanceAsync(productId, ct);
        var secondary = await tx.SecondaryWarehouseQuantityAsync(productId, ct);
        // An empty warehouse id means the main stock, computed as total minus secondary. For
        // example, total 5000 with secondary 2000 gives 3000. A named warehouse is read directly
        // and may not exceed the secondary quantity.
        var own = warehouse == Guid.Empty ? balance.QuantityMilli - secondary : await tx.WarehouseQuantityAsync(warehouse, productId, ct);
        // All quantities must pass HaTransferWhole, and the revision must stay within a fixed
        // range.
        HaPosRequire(HaTransferWhole(balance.QuantityMilli) && HaTransferWhole(secondary) && HaTransferWhole(own) && secondary <= balance.QuantityMilli && (warehouse == Guid.Empty || own <= secondary) && balance.Revision >= 0 && balance.Revision < 9_000_000_000_000_000, "Le stock du dépôt contient une fraction ou une répartition incompatible.", "يحتوي مخزون المستودع على جزء من قطعة أو توزيع غير متوافق.", "HA_POS_INCOMPATIBLE", 409);
        return (balance, own);
    }
    async Task<HaLocalChange> HaLocalRemoveAsync(IUnitOfWork tx, Scope scope, Guid warehouse, StockRegularization expected, string decision, string note, string reasonSuffix, DateTimeOffset at, CancellationToken ct)
    {
        // The regularization must still be Open and identical to the copy the caller resolved.
        var r = await tx.StockRegularizationAsync(expected.Id, true, ct); HaPosCheck(r is not null && r.Status == "Open" && HaTransferSame(r, expected));
        var product = await tx.ProductAsync(r!.ProductId, true, ct) ?? throw HaPosCorrupt();
        // Only stock-tracked items counted in "pièce" can be taken back.
        HaPosRequire(product.TrackStock && product.Unit == "pièce", "La nature ou l'unité de l'article est incompatible avec ce retrait.", "طبيعة المادة أو وحدتها غير متوافقة مع هذا السحب.", "HA_POS_INCOMPATIBLE", 409);
        var (balance, own) = await HaLocalDepotAsync(tx, warehouse, product.Id, ct);
        // The depot and the overall total must both still hold the missing quantity.
        HaPosRequire(own >= r.MissingMilli && balance.QuantityMilli >= r.MissingMilli, $"Le dépôt d'origine ne contient plus les {StockOverrideRules.Qty(r.MissingMilli, product.Unit)} de « {product.Name} » à retirer. Saisissez d'abord la réception réelle dans ce dépôt, ou gardez l'entrée.", $"لم يعد المستودع الأصلي يحتوي على {StockOverrideRules.Qty(r.MissingMilli, product.Unit)} من « {product.Name} » المطلوب سحبها. أدخل أولا الاستلام الفعلي في هذا المستودع، أو أبق على الدخول.", "HA_LOCAL_STOCK_REVERSAL_UNAVAILABLE", 409);
        // Only a named warehouse is written directly. The main stock follows from the total, which
        // the Issue document lowers.
        if (warehouse != Guid.Empty) await tx.SetWarehouseQuantityAsync(warehouse, product.Id, own - r.MissingMilli, ct);
        // The reason begins with the prefix and sale number that HaLocalReadAsync checks, followed
        // by the caller's suffix.
        var document = new StockDocument(Guid.NewGuid(), "Issue", at, scope.UserId, scope.DeviceId, HaLocalReservedReason + r.SaleNumber + reasonSuffix, [StockRules.Line(product, balance, balance.QuantityMilli - r.MissingMilli)]);
        await WriteStockDocumentAsync(tx, document, ct);
        _faults.Hit("after-ha-local-stock-reversal");
        var after = await HaLocalDepotAsync(tx, warehouse, product.Id, ct);
        // With total 5000, own 3000 and missing 2000, the depot must re-read as total 3000 and own
        // 1000.
        HaPosCheck(after.Balance.QuantityMilli == balance.QuantityMilli - r.MissingMilli && after.Warehouse == own - r.MissingMilli);
        // The change records the total and warehouse before and after, for the replay checks in
        // HaLocalReadAsync.
        return await HaLocalUpdateAsync(tx, scope, r, decision, note, at, document, balance.QuantityMilli, after.Balance.QuantityMilli, own, after.Warehouse, ct);
    }
}
