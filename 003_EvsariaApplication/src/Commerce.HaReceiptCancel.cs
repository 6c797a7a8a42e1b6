/*
 * Receives stock for a clothing order and cancels that receipt, both through an owner-only engine,
 * and re-checks one recorded receipt cycle against everything stored for it. Both entry points
 * first pass HaReceiptRight, then run their body through ExecuteAsync under the caller's command
 * id. Cancellation takes the locks first. It checks the order, the ledger and each warehouse
 * balance, then writes warehouse quantities, a reversing Issue document, the cancel mark on the
 * original, the order reverted to "envoye" and a ledger with the last cycle closed.
 * HaReceiptValidateCycleAsync reads these records back and checks that they agree with each other.
 */
using Evsaria.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using static System.Math;

namespace Evsaria.Application;

public sealed partial class Commerce {
    /// <summary>
    /// Checks one ledger cycle against the stored receipt command result, the reloaded stock
    /// document and, when the cycle was cancelled, the reversal document and the stored
    /// cancellation result. Every condition is handed to HaReceiptTraceCheck, and the cycle number
    /// must match the one saved in a v2 result.
    /// </summary>
    static async Task HaReceiptValidateCycleAsync(IUnitOfWork tx, HaReceiptCycle cycle, int cycleNumber, CancellationToken ct)
    {
        var receipt = cycle.Receipt;
        // An empty WarehouseId is accepted only together with the code "PRINCIPAL". Link ids and
        // model document ids must be non-empty and free of duplicates.
        HaReceiptTraceCheck(
            receipt.StockDocumentId != Guid.Empty &&
            receipt.OrderDocumentId != Guid.Empty && receipt.OrderVersion > 1 &&
            !string.IsNullOrWhiteSpace(receipt.OrderKey) &&
            !string.IsNullOrWhiteSpace(receipt.WarehouseCode) &&
            receipt.ConfigurationVersion > 0 &&
            receipt.At != default && receipt.By != Guid.Empty &&
            receipt.LinkIds is not null && receipt.LinkIds.Count > 0 &&
            receipt.LinkIds.All(x => x != Guid.Empty) && receipt.LinkIds.Distinct().Count() == receipt.LinkIds.Count &&
            receipt.Models is not null && receipt.Models.Count > 0 &&
            receipt.Models.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0) &&
            receipt.Models.Select(x => x.DocumentId).Distinct().Count() == receipt.Models.Count &&
            (receipt.WarehouseId != Guid.Empty || receipt.WarehouseCode == "PRINCIPAL"));
        // The receipt's command result is looked up under its stock document id, so the receipt
        // command id and the stock document id are the same value.
        var original = await tx.CommandAsync(receipt.StockDocumentId, ct);
        HaReceiptTraceCheck(original is not null);
        using var json = JsonDocument.Parse(original.ResultJson);
        HaReceiptTraceCheck(json.RootElement.ValueKind == JsonValueKind.Object);
        // Kind stays null when the property is missing or is not a string, and then the v2 branch
        // below cannot match.
        var hasKind = json.RootElement.TryGetProperty("kind", out var originalKind);
        var kind = hasKind && originalKind.ValueKind == JsonValueKind.String ? originalKind.GetString() : null;
        var saved = JsonSerializer.Deserialize<HabillementReceiptResult>(json.RootElement, Wire.Json);
        HaReceiptTraceCheck(saved is not null);
        // Two shapes are accepted. A legacy result has none of the four v2 properties, with ledger
        // version 0 and no hash on the receipt. A "ha.receipt.v2" result must carry the receipt's
        // ledger version, this cycle number and the same received-order hash.
        HaReceiptTraceCheck(
            (!hasKind && !json.RootElement.TryGetProperty("ledgerVersion", out _) &&
             !json.RootElement.TryGetProperty("cycleNumber", out _) &&
             !json.RootElement.TryGetProperty("receivedOrderSha256", out _) &&
             receipt.ReceiptLedgerVersion == 0 && receipt.ReceivedOrderSha256 is null) ||
            (kind == "ha.receipt.v2" && receipt.ReceiptLedgerVersion > 0 &&
             saved!.LedgerVersion == receipt.ReceiptLedgerVersion && saved.CycleNumber == cycleNumber &&
             HaReceiptHash(receipt.ReceivedOrderSha256) && saved.ReceivedOrderSha256 == receipt.ReceivedOrderSha256));
        // Every line must be whole pieces within 1 to 1,000,000 pieces, and the after-value must
        // be the before-value plus the delta. For example, before 2000 and delta 3000 give after
        // 5000. Each product may appear only once.
        HaReceiptTraceCheck(
            saved!.OrderDocumentId == receipt.OrderDocumentId && saved.OrderVersion == receipt.OrderVersion &&
            saved.WarehouseId == receipt.WarehouseId && saved.WarehouseCode == receipt.WarehouseCode &&
            saved.ConfigurationVersion == receipt.ConfigurationVersion &&
            HaReceiptSame(saved.LinkIds, receipt.LinkIds) && HaReceiptSame(saved.Models, receipt.Models) &&
            saved.StockDocument is not null && saved.StockDocument.Id == receipt.StockDocumentId &&
            saved.StockDocument.Kind == "Receipt" && saved.StockDocument.ReversalOf is null &&
            saved.StockDocument.Cancel is null && saved.StockDocument.At == receipt.At && saved.StockDocument.UserId == receipt.By &&
            saved.StockDocument.Lines is not null && saved.StockDocument.Lines.Count > 0 &&
            saved.StockDocument.Lines.Count <= KioskMax &&
            saved.StockDocument.Lines.All(x => x is not null && x.ProductId != Guid.Empty && x.Unit == "pièce" &&
                                                x.DeltaMilli is > 0 and <= 1_000_000_000 && x.DeltaMilli % 1000 == 0 &&
                                                x.ProductVersion > 0 && x.RevisionBefore >= 0 &&
                                                x.BeforeMilli >= 0 && x.BeforeMilli % 1000 == 0 &&
                                                x.AfterMilli == checked(x.BeforeMilli + x.DeltaMilli) &&
                                                x.AfterMilli <= 1_000_000_000) &&
            saved.StockDocument.Lines.Select(x => x.ProductId).Distinct().Count() == saved.StockDocument.Lines.Count);
        // Cancel is cleared before the comparison because a later cancellation sets it on the
        // stored document but never on the saved receipt result.
        var reloaded = await Pcu(tx).StockDocumentAsync(receipt.StockDocumentId, false, ct);
        HaReceiptTraceCheck(reloaded is not null && HaReceiptSame(reloaded with { Cancel = null }, saved.StockDocument));
        var cancelled = cycle.Cancellation;
        if (cancelled is null)
        {
            HaReceiptTraceCheck(reloaded.Cancel is null);
            return;
        }
        // The cancel record's ReversalId must equal the cancellation command id. The reason must
        // be non-blank, at most 240 characters long and free of control characters.
        HaReceiptTraceCheck(
            cancelled.CommandId != Guid.Empty && cancelled.Cancel is not null &&
            cancelled.Cancel.ReversalId == cancelled.CommandId && cancelled.Cancel.By != Guid.Empty &&
            cancelled.Cancel.At != default && !string.IsNullOrWhiteSpace(cancelled.Cancel.Reason) &&
            cancelled.Cancel.Reason.Length <= 240 && !cancelled.Cancel.Reason.Any(char.IsControl) &&
            HaReceiptHash(cancelled.SentOrderSha256) && reloaded.Cancel is not null &&
            HaReceiptSame(reloaded.Cancel, cancelled.Cancel));
        // The reversal is an Issue pointing back at the receipt. After both are sorted by product
        // id, each reversal delta must be the negated receipt delta, so +3000 received for a
        // product needs -3000 issued.
        var reversal = await Pcu(tx).StockDocumentAsync(cancelled.CommandId, false, ct);
        HaReceiptTraceCheck(
            reversal is not null && reversal.Id == cancelled.CommandId && reversal.Kind == "Issue" &&
            reversal.ReversalOf == receipt.StockDocumentId && reversal.Cancel is null &&
            reversal.At == cancelled.Cancel.At && reversal.UserId == cancelled.Cancel.By &&
            reversal.Lines is not null && reversal.Lines.Count == saved.StockDocument.Lines!.Count &&
            reversal.Lines.All(x => x is not null && x.ProductId != Guid.Empty && x.Unit == "pièce" &&
                                     x.ProductVersion > 0 && x.RevisionBefore >= 0 && x.DeltaMilli < 0 &&
                                     x.DeltaMilli >= -1_000_000_000 && x.DeltaMilli % 1000 == 0 &&
                                     x.BeforeMilli >= 0 && x.BeforeMilli <= 1_000_000_000 &&
                                     x.BeforeMilli % 1000 == 0 && x.AfterMilli >= 0 &&
                                     x.AfterMilli == checked(x.BeforeMilli + x.DeltaMilli)) &&
            reversal.Lines.OrderBy(x => x.ProductId).Select(x => (x.ProductId, x.DeltaMilli)).SequenceEqual(
                saved.StockDocument.Lines.OrderBy(x => x.ProductId).Select(x => (x.ProductId, -x.DeltaMilli))));
        // The stored cancellation result must have kind "ha.receipt.cancel.v1" and agree with both
        // the ledger event and the reversal document.
        var secondStored = await tx.CommandAsync(cancelled.CommandId, ct);
        HaReceiptTraceCheck(secondStored is not null);
        using var secondJson = JsonDocument.Parse(secondStored.ResultJson);
        HaReceiptTraceCheck(
            secondJson.RootElement.TryGetProperty("kind", out var cancelKind) &&
            cancelKind.GetString() == "ha.receipt.cancel.v1");
        var savedCancel = JsonSerializer.Deserialize<HabillementReceiptCancellationResult>(
            secondJson.RootElement, Wire.Json);
        HaReceiptTraceCheck(
            savedCancel is not null && savedCancel.OrderDocumentId == receipt.OrderDocumentId &&
            savedCancel.OrderVersion == cancelled.OrderVersion && savedCancel.LedgerVersion == cancelled.LedgerVersion &&
            savedCancel.WarehouseId == receipt.WarehouseId && savedCancel.OriginalStockDocumentId == receipt.StockDocumentId &&
            savedCancel.SentOrderSha256 == cancelled.SentOrderSha256 && HaReceiptSame(savedCancel.Cancel, cancelled.Cancel) &&
            HaReceiptSame(savedCancel.ReversalStockDocument, reversal));
    }
    /// <summary>
    /// The French and Arabic messages are joined with " / ". The status defaults to 409.
    /// </summary>
    static RuleException HaReceiptError(string code, string fr, string ar, int status = 409) =>
        new($"{code}", $"{fr} / {ar}", status);
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat ok as true after the call, which is why later
    /// null-forgiving uses compile. The defaults are HA_RECEIPT_INVALID with status 422.
    /// </summary>
    static void HaReceiptRequire([DoesNotReturnIf(false)] bool ok, string fr, string ar,
        string code = "HA_RECEIPT_INVALID", int status = 422)
    { if (!ok) throw HaReceiptError(code, fr, ar, status); }
    /// <summary>
    /// The caller must hold all three permissions and the Owner role. Any other role gets FORBIDDEN
    /// with status 403.
    /// </summary>
    static void HaReceiptRight(Scope scope)
    {
        scope.Demand(Permission.TradeMutation);
        scope.Demand(Permission.Stock);
        scope.Demand(Permission.Admin);
        if (scope.Role != Role.Owner)
            throw HaReceiptError("FORBIDDEN",
                "Seul le responsable peut réceptionner avec ce moteur préparatoire.",
                "المسؤول وحده يمكنه الاستلام بهذا المحرك التحضيري.", 403);
    }
    /// <summary>
    /// The request is copied with Models turned into an array, so the same materialised snapshot is
    /// passed to ExecuteAsync and to the locked read. The lambda returns the result paired with the
    /// order document id.
    /// </summary>
    internal Task<HabillementReceiptResult> ReceiveHabillementStockInternallyAsync(
        Scope scope, Guid commandId, ReceiveHabillementStock request, CancellationToken ct = default)
    {
        HaReceiptRight(scope);
        var stable = request is null ? null : request with { Models = request.Models?.ToArray() };
        return ExecuteAsync(scope, Permission.TradeMutation, commandId, "ha.stock.received.internal", stable, async tx =>
        {
            // The context opened here is disposed when the lambda finishes, after the apply step.
            using var context = TdBegin(scope, false);
            var locked = await HaReceiptReadLockedAsync(tx, scope, commandId, stable, ct);
            var result = await HaReceiptApplyAsync(tx, scope, commandId, locked, ct);
            return (result, result.OrderDocumentId);
        }, ct);
    }

    /// <summary>
    /// Reverses the active receipt of an order inside one ExecuteAsync run. Any failed check throws
    /// a RuleException before the first write.
    /// </summary>
    internal Task<HabillementReceiptCancellationResult> CancelHabillementReceiptInternallyAsync(
        Scope scope, Guid commandId, CancelHabillementReceipt request, CancellationToken ct = default)
    {
        HaReceiptRight(scope);
        return ExecuteAsync(scope, Permission.TradeMutation, commandId, "ha.stock.receipt-cancelled.internal", request, async tx =>
        {
            using var context = TdBegin(scope, false);
            // Both ids must be set and both expected versions positive. These versions drive the
            // VERSION_CONFLICT checks further down.
            HaReceiptRequire(request is not null && request.OrderDocumentId != Guid.Empty &&
                             request.ReceiptStockDocumentId != Guid.Empty && request.ExpectedOrderVersion > 0 &&
                             request.ExpectedLedgerVersion > 0,
                "Rechargez le bon et sa réception avant annulation.",
                "أعد تحميل الوصل واستلامه قبل الإلغاء.", "HA_RECEIPT_INVALID", 422);
            var reason = AnnulationAchatsRules.Reason(request!.Reason);
            await RequireTradeDocsAsync(tx, ct);
            // The "ha.orders" lock is taken before the ledger and the order are read, so they are
            // read and rewritten without interleaving with other code that takes this lock.
            await TdLocksAsync(tx, "ha.orders", ct);
            var ledger = await HaReceiptLedgerReadAsync(tx, request.OrderDocumentId, ct);
            HaReceiptTraceCheck(ledger.Document is not null && ledger.Cycles.Count > 0);
            HaReceiptRequire(ledger.Document.Version == request.ExpectedLedgerVersion,
                "L'historique a changé. Rechargez la réception.", "تغير السجل. أعد تحميل الاستلام.", "VERSION_CONFLICT", 409);
            // Only the last cycle can be cancelled, and only when it is still open and names the
            // requested stock document. Otherwise HA_RECEIPT_CLOSED is raised.
            var cycle = ledger.Cycles[^1];
            var receipt = cycle.Receipt;
            HaReceiptRequire(cycle.Cancellation is null && receipt.StockDocumentId == request.ReceiptStockDocumentId,
                "Cette réception n'est plus la réception active du bon.",
                "لم يعد هذا الاستلام هو الاستلام النشط للوصل.", "HA_RECEIPT_CLOSED", 409);
            var order = await DocAsync<TdItem>(tx, "ha.orders", request.OrderDocumentId, true, ct)
                        ?? throw HaReceiptError(
                            "HA_RECEIPT_CLOSED", "Le bon de réception n'existe plus.", "وصل الاستلام لم يعد موجودا.", 409);
            HaReceiptRequire(order.Version == request.ExpectedOrderVersion,
                "Le bon a changé. Rechargez-le.", "تغير الوصل. أعد تحميله.", "VERSION_CONFLICT", 409);
            // The order may have moved past the version it had at receipt, but it must still be in
            // status "recu".
            HaReceiptRequire(order.Version >= receipt.OrderVersion && HaS(order.Data, "status") == "recu",
                "Le bon n'est plus dans l'état de cette réception.",
                "الطلبية لم تعد في حالة هذا الاستلام.", "HA_RECEIPT_CLOSED", 409);
            // The order's "rec" date must equal the receipt's cash day as yyyy-MM-dd. The order
            // hash is compared only for receipts that recorded one, so legacy receipts skip it.
            var recorded = HaS(order.Data, "rec");
            var day = CashDayRules.Day(receipt.At).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            HaReceiptTraceCheck(recorded == day &&
                                (receipt.ReceivedOrderSha256 is null ||
                                 receipt.ReceivedOrderSha256 == HaReceiptOrderHash(order.Data)));
            // The per-document lock is taken before the original is reloaded and checked as an
            // uncancelled, non-reversal Receipt.
            await tx.LockAsync($"stock-cancel:{receipt.StockDocumentId}", ct);
            var original = await Pcu(tx).StockDocumentAsync(receipt.StockDocumentId, true, ct);
            HaReceiptTraceCheck(original is not null && original.Cancel is null && original.ReversalOf is null &&
                                original.Kind == "Receipt");
            // "stock-settings" is locked before "warehouses", and both are held before any
            // quantity is read.
            await tx.LockAsync("stock-settings", ct);
            await tx.LockAsync("warehouses", ct);
            HaReceiptRequire(await tx.WarehousesReadyAsync(ct),
                "La gestion des dépôts n'est pas disponible.", "إدارة المستودعات غير متاحة.", "HA_RECEIPT_INCOMPATIBLE", 409);
            // An empty WarehouseId stands for the principal warehouse, so only a named warehouse
            // is checked for existence and active status.
            if (receipt.WarehouseId != Guid.Empty)
            {
                var original_warehouse = await tx.WarehouseAsync(receipt.WarehouseId, ct);
                HaReceiptRequire(original_warehouse is not null && original_warehouse.Active,
                    "Le dépôt d'origine est absent ou archivé.", "المستودع الأصلي مفقود أو مؤرشف.", "HA_RECEIPT_INCOMPATIBLE", 409);
            }
            var lines = new List<StockDocumentLine>();
            var secondaryAfter = new Dictionary<Guid, long>();
            // The lot flag is read once, and per-product lot tracking is queried only when it is
            // set.
            var lots = await tx.LotsReadyAsync(ct);
            // Products are visited in product id order, so the reversal lines come out sorted the
            // same way.
            foreach (var received in original.Lines.OrderBy(x => x.ProductId))
            {
                var product = await tx.ProductAsync(received.ProductId, true, ct);
                HaReceiptRequire(product is not null && !product.Archived && product.TrackStock &&
                                 product.Unit == "pièce",
                    "Un article reçu est absent, archivé ou incompatible.",
                    "إحدى المواد المستلمة مفقودة أو مؤرشفة أو غير متوافقة.", "HA_RECEIPT_INCOMPATIBLE", 409);
                // Products tracked by lot are refused with LOT_REQUIRED, since this path writes no
                // lot movements.
                if (lots && await tx.LotTrackedAsync(received.ProductId, ct))
                    throw HaReceiptError("LOT_REQUIRED",
                        "Cette réception nécessite une annulation par lots, non prise en charge par ce moteur préparatoire.",
                        "يتطلب هذا الاستلام إلغاء حسب الحصص، وهو غير مدعوم في هذا المحرك التحضيري.", 409);
                var balance = await tx.StockBalanceAsync(received.ProductId, ct);
                var secondary = await tx.SecondaryWarehouseQuantityAsync(received.ProductId, ct);
                // For the principal warehouse the quantity is the total minus the sum of the
                // secondary warehouses. For example, balance 10000 and secondary 4000 give 6000
                // here.
                var received_here = receipt.WarehouseId == Guid.Empty
                    ? balance.QuantityMilli - secondary
                    : await tx.WarehouseQuantityAsync(receipt.WarehouseId, received.ProductId, ct);
                // All quantities must be whole pieces and no part may exceed the total balance. A
                // named warehouse may not hold more than the secondary sum, and the revision must
                // be below StockRules.MaxRevision.
                HaReceiptRequire(IsWholePieces(balance.QuantityMilli) &&
                                 IsWholePieces(secondary) &&
                                 IsWholePieces(received_here) &&
                                 secondary <= balance.QuantityMilli &&
                                 received_here <= balance.QuantityMilli &&
                                 (receipt.WarehouseId == Guid.Empty || received_here <= secondary) &&
                                 balance.Revision is >= 0 and < StockRules.MaxRevision,
                                 "Les soldes contrôlés contiennent une fraction ou une valeur incompatible.",
                                 "الأرصدة المراقبة تحتوي على جزء أو قيمة غير متوافقة.", "HA_RECEIPT_INCOMPATIBLE", 409);
                // The receiving warehouse must still hold every piece that was received. With 3000
                // received and 2000 left, this fails with HA_RECEIPT_CONSUMED.
                HaReceiptRequire(received_here >= received.DeltaMilli,
                    "Les pièces reçues ne sont plus toutes disponibles dans le dépôt d'origine.",
                    "القطع المستلمة لم تعد متاحة كلها في المستودع الأصلي.",
                    "HA_RECEIPT_CONSUMED", 409);
                // The new total is the balance minus the received delta, for example 10000 - 3000
                // = 7000. For a named warehouse its own new quantity is kept as well, for example
                // 4000 - 3000 = 1000.
                lines.Add(StockRules.Line(product, balance, checked(balance.QuantityMilli - received.DeltaMilli)));
                if (receipt.WarehouseId != Guid.Empty)
                    secondaryAfter.Add(received.ProductId, checked(received_here - received.DeltaMilli));
            }
            // One timestamp is shared by the cancel record and the reversal, which the cycle
            // validator requires to be equal.
            var at = _timeProvider.GetUtcNow();
            var cancellation = new DocCancel(at, scope.UserId, null, reason, commandId, null);
            // The reversal takes the command id as its own id and points at the original through
            // its ReversalOf argument, which is the link the validator checks.
            var reversal = new StockDocument(commandId, "Issue", at, scope.UserId, scope.DeviceId,
                "Annulation réception prêt-à-porter / إلغاء استلام الملابس · " + receipt.OrderKey,
                lines, null, original.Id, null);
            // Secondary quantities are written in product id order, before the stock document is
            // written.
            foreach (var (productId, quantity) in secondaryAfter.OrderBy(x => x.Key))
                await tx.SetWarehouseQuantityAsync(receipt.WarehouseId, productId, quantity, ct);
            // Each fault checkpoint marks a point between writes, after the warehouse quantities,
            // after the reversal document and after the document saves.
            _faults.Hit("after-ha-receipt-cancel-secondary");
            await WriteStockDocumentAsync(tx, reversal, ct);
            _faults.Hit("after-ha-receipt-cancel-stock");
            await Pcu(tx).MarkCancelledAsync("stock_documents", original.Id, cancellation, ct);
            // The order goes back to "envoye" without its "rec" date. It is saved at version + 1,
            // with the version read under the lock as the expected previous version.
            var object_data = JsonNode.Parse(order.Data.GetRawText())!.AsObject();
            object_data["status"] = "envoye";
            object_data.Remove("rec");
            var next_order = new TdItem(order.Id, checked(order.Version + 1), JsonSerializer.SerializeToElement(object_data, Wire.Json));
            await tx.SaveTradeDocAsync("ha.orders", next_order.Id, next_order.Version,
                JsonSerializer.Serialize(next_order, Wire.Json), order.Version, ct);
            // The ledger version is bumped and the new order data is hashed. That hash is recorded
            // in the event and returned as SentOrderSha256.
            var next_version = checked(ledger.Document.Version + 1);
            var hash = HaReceiptOrderHash(next_order.Data);
            var additional = new HaReceiptCancellationEvent(commandId, next_order.Version, next_version, cancellation, hash);
            // Only the last cycle is replaced, now carrying the cancellation event, and the ledger
            // is saved in format version 2 against its old version.
            var cycles = ledger.Cycles.Take(ledger.Cycles.Count - 1).Append(cycle with { Cancellation = additional }).ToArray();
            var next_trace = ledger.Root with { LedgerFormatVersion = 2, Cycles = cycles };
            await tx.SaveTradeDocAsync(HaReceiptTraceKind, order.Id, next_version,
                JsonSerializer.Serialize(new TdItem(order.Id, next_version, J(next_trace)), Wire.Json),
                ledger.Document.Version, ct);
            _faults.Hit("after-ha-receipt-cancel-documents");
            // The result carries the new order and ledger versions, the reversal and the cancel
            // record. The order id is returned as the second tuple element.
            return (new HabillementReceiptCancellationResult(order.Id, next_order.Version, next_version,
                receipt.WarehouseId, original.Id, reversal, cancellation) { SentOrderSha256 = hash },
                order.Id);
        }, ct);
    }
}
