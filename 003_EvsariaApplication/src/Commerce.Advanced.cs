/*
 * Carries out the later steps of a transfer that holds stock in a transit warehouse: receiving
 * counted quantities, settling or deferring a receiving gap, reopening a settled gap, and
 * cancelling a sent transfer. Each entry method passes a build delegate to HaTransferMutateAsync.
 * That method checks rights, opens the permission-guarded command, locks, reads the transfer and
 * compares versions, then runs the delegate. The delegate treats the last ledger event's result as
 * current state, derives new lines, and edits a parsed copy of the document JSON.
 * HaTransferProductsAsync then checks every moved product's stock split before
 * HaTransferApplyAsync receives the operation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    internal Task<HabillementTransferResult> ReceiveHabillementTransferInternallyAsync(Scope scope, Guid commandId, ReceiveHabillementTransfer request, CancellationToken ct = default)
    {
        // Copies Lines into a new array so the check and the dictionary below both read this one
        // snapshot, not the caller's list.
        var stable = request is null ? null : request with { Lines = request.Lines?.ToArray() };
        return HaTransferMutateAsync(scope, commandId, "received", stable, stable?.TransferDocumentId ?? Guid.Empty, stable?.ExpectedTransferVersion ?? 0, stable?.ExpectedLedgerVersion ?? 0, (state, at) =>
        {
            var request = stable!;
            HaTransferOpen(state, "envoye", "transit");
            // The latest ledger event holds the current lines; receiving is only allowed while
            // that event's status is envoye or transit.
            var before = state.Ledger.Events[^1].Result.Lines;
            // Every line must appear exactly once, with a quantity from zero to its sent amount.
            // With three lines sent 5, 2 and 4, counts {0:5},{1:1},{2:4} pass, but
            // {0:5},{0:5},{2:4} fail because only two distinct indices remain.
            HaTransferRequire(request.Lines is not null && request.Lines.Count == before.Count && request.Lines.All(x => x is not null && x.LineIndex >= 0 && x.LineIndex < before.Count && x.Quantity >= 0 && x.Quantity <= before[x.LineIndex].Sent) && request.Lines.Select(x => x.LineIndex).Distinct().Count() == before.Count, "Comptez chaque ligne une fois, entre zéro et sa quantité envoyée.", "عد كل سطر مرة واحدة بين الصفر وكميته المرسلة.", "HA_TRANSFER_INVALID", 422);
            var quantities = request.Lines!.ToDictionary(x => x.LineIndex, x => x.Quantity);
            var lines = before.Select(x =>
            {
                // The lookup cannot miss after the check above. With 5 sent and 3 received,
                // Remaining is 2, which leaves a gap open.
                var received = quantities[x.LineIndex];
                return x with { Received = received, Remaining = x.Sent - received };
            }).ToArray();
            var source = HaTransferNode(state);
            var output = source["lines"]!.AsArray();
            // Writes into lines[index] by position, so the document's lines array must match the
            // ledger lines in order and count.
            for (var index = 0; index < output.Count; index++) output[index]!.AsArray().Add(JsonValue.Create(lines[index].Received));
            // The transfer closes only when no line has anything remaining; otherwise it stays
            // open for HaTransferGapOpen.
            source["status"] = "recu"; source["rec"] = CashDayRules.Day(at).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); source["recBy"] = Rules.Text(request.ReceivedBy, "Réceptionné par", 120); source["recNote"] = HaTransferOptional(request.Note, 240) ?? ""; source["closed"] = lines.All(x => x.Remaining == 0);
            // Stock moves out of the transit warehouse into the origin's destination warehouse.
            return new HaTransferOperation("received", source, lines, "transfer", HabillementTransferTransit.WarehouseId, state.Ledger.Origin.ToWarehouseId);
        }, ct);
    }

    internal Task<HabillementTransferResult> ResolveHabillementTransferGapInternallyAsync(Scope scope, Guid commandId, ResolveHabillementTransferGap request, CancellationToken ct = default) =>
        HaTransferMutateAsync(scope, commandId, "gap-resolved", request, request?.TransferDocumentId ?? Guid.Empty, request?.ExpectedTransferVersion ?? 0, request?.ExpectedLedgerVersion ?? 0, (state, at) =>
        {
            var resolution = request!;
            HaTransferGapOpen(state);
            HaTransferRequire(Enum.IsDefined(resolution.Decision) && Enum.IsDefined(resolution.Motif), "Le traitement ou le motif de l'écart est inconnu.", "معالجة الفارق أو سببه غير معروف.", "HA_TRANSFER_INVALID", 422);
            var responsible = Rules.Text(resolution.Responsible, "Responsable", 120);
            var note = HaTransferOptional(resolution.Note, 240) ?? "";
            // Blank notes become "" here, so the Disparu motif fails unless its circumstances are
            // written out.
            HaTransferRequire(resolution.Motif != HaTransferGapReason.Disparu || note.Length >= 10, "Décrivez les circonstances de la disparition (10 caractères minimum).", "صف ظروف الاختفاء (عشرة أحرف على الأقل).", "HA_TRANSFER_INVALID", 422);
            var before = state.Ledger.Events[^1].Result.Lines;
            var pending = resolution.Decision == HaTransferGapDecision.EnAttente;
            var returned = resolution.Decision == HaTransferGapDecision.Retour;
            // EnAttente keeps the lines unchanged. Otherwise each remaining quantity goes wholly
            // to Returned or to Lost, so a line with 2 remaining becomes Returned 2, Lost 0 on
            // return.
            var lines = pending ? before : before.Select(x => x with { Returned = returned ? x.Remaining : 0, Lost = returned ? 0 : x.Remaining, Remaining = 0 }).ToArray();
            var result = HaTransferNode(state); result["closed"] = !pending;
            // Any defined motif not listed explicitly is stored as retrouve.
            result["gap"] = new JsonObject { ["decision"] = pending ? "attente" : returned ? "retour" : "perte", ["motif"] = resolution.Motif switch { HaTransferGapReason.Comptage => "comptage", HaTransferGapReason.Preparation => "prep", HaTransferGapReason.Casse => "casse", HaTransferGapReason.Disparu => "vol", _ => "retrouve" }, ["by"] = responsible, ["note"] = note, ["date"] = CashDayRules.Day(at).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };
            // A pending gap moves no stock. A return sends the remainder from transit back to the
            // source warehouse; a loss writes it off.
            return new HaTransferOperation(pending ? "gap-pending" : returned ? "gap-return" : "gap-loss", result, lines, pending ? "none" : returned ? "transfer" : "loss", HabillementTransferTransit.WarehouseId, state.Ledger.Origin.FromWarehouseId);
        }, ct);

    internal Task<HabillementTransferResult> ReopenHabillementTransferGapInternallyAsync(Scope scope, Guid commandId, ReopenHabillementTransferGap request, CancellationToken ct = default) =>
        HaTransferMutateAsync(scope, commandId, "gap-reopened", request, request?.TransferDocumentId ?? Guid.Empty, request?.ExpectedTransferVersion ?? 0, request?.ExpectedLedgerVersion ?? 0, (state, at) =>
        {
            var reopening = request!;
            var latest = state.Ledger.Events[^1]; var result = latest.Result;
            // Within the pattern, "or" groups the two action names, so only a closed receipt whose
            // last action settled a gap qualifies.
            HaTransferRequire(result.Status == "recu" && result.Closed && result.Action is "gap-return" or "gap-loss", "Seul un écart clos en retour ou perte peut être rouvert.", "لا يعاد فتح إلا فارق أغلق بإرجاع أو خسارة.", "HA_TRANSFER_CLOSED", 409);
            var reason = AnnulationAchatsRules.Reason(reopening.Reason);
            var document = HaTransferNode(state); document["closed"] = false; document["gap"] = null;
            // One of Returned or Lost is always zero after resolution, so their sum restores the
            // original remainder, e.g. Lost 2 becomes Remaining 2.
            var lines = result.Lines.Select(x => x with { Remaining = x.Returned + x.Lost, Returned = 0, Lost = 0 }).ToArray();
            // Reverses the latest event's command and puts the remainder back in transit: restore
            // after a loss, transfer from the source warehouse after a return.
            return new HaTransferOperation("gap-reopened", document, lines, result.Action == "gap-loss" ? "restore" : "transfer", state.Ledger.Origin.FromWarehouseId, HabillementTransferTransit.WarehouseId, latest.CommandId, reason);
        }, ct);

    internal Task<HabillementTransferResult> CancelHabillementTransferInternallyAsync(Scope scope, Guid commandId, CancelHabillementTransfer request, CancellationToken ct = default) =>
        HaTransferMutateAsync(scope, commandId, "cancelled", request, request?.TransferDocumentId ?? Guid.Empty, request?.ExpectedTransferVersion ?? 0, request?.ExpectedLedgerVersion ?? 0, (state, at) =>
        {
            HaTransferOpen(state, "envoye", "transit");
            var reason = AnnulationAchatsRules.Reason(request!.Reason);
            var document = HaTransferNode(state); document["status"] = "annule";
            // Cancelling is only possible before receipt, so every sent quantity comes back as
            // Returned.
            var lines = state.Ledger.Events[^1].Result.Lines.Select(x => x with { Returned = x.Sent, Remaining = 0 }).ToArray();
            // Names the first ledger event, which sent the stock, as the command being reversed.
            return new HaTransferOperation("cancelled", document, lines, "transfer", HabillementTransferTransit.WarehouseId, state.Ledger.Origin.FromWarehouseId, state.Ledger.Events[0].CommandId, reason);
        }, ct);

    private Task<HabillementTransferResult> HaTransferMutateAsync<T>(Scope scope, Guid commandId, string eventKind, T request, Guid id, int version, int ledgerVersion, Func<HaTransferState, DateTimeOffset, HaTransferOperation> build, CancellationToken ct)
    {
        HaTransferRight(scope);
        return ExecuteAsync(scope, Permission.HabillementStock, commandId, "ha.stock.transfer." + eventKind + ".internal", request, async tx =>
        {
            using var context = TdBegin(scope, false);
            // Null requests and zero ids or versions stop here, before build runs, which is what
            // the delegates' null-forgiving access depends on.
            HaTransferRequire(request is not null && id != Guid.Empty && version > 0 && ledgerVersion > 0, "Rechargez le transfert et son historique.", "أعد تحميل التحويل وسجله.", "HA_TRANSFER_INVALID", 422);
            // The transfers lock is taken before reading, so the version check and the write
            // happen under it.
            await RequireTradeDocsAsync(tx, ct); await TdLocksAsync(tx, ["ha.transfers"], ct);
            var state = await HaTransferReadAsync(tx, id, ct);
            // Both versions must equal what the caller loaded; any concurrent change gives a 409
            // and a reload.
            HaTransferRequire(state.Document.Version == version && state.LedgerDocument.Version == ledgerVersion, "Le transfert a changé. Rechargez-le.", "تغير التحويل. أعد تحميله.", "VERSION_CONFLICT", 409);
            // The ledger is capped at 1,000 events, and no old event is dropped to make room.
            HaTransferRequire(state.Ledger.Events.Count < 1_000, "L'historique du transfert a atteint sa limite. Aucun événement n'est effacé.", "بلغ سجل التحويل حده. لا يحذف أي حدث.", "HA_TRANSFER_HISTORY_LIMIT", 409);
            // One timestamp feeds both the day stamps written by build and the apply step.
            var at = _timeProvider.GetUtcNow();
            var operation = build(state, at);
            if (operation.ReversesCommandId is { } source)
            {
                // If the reversed command's result recorded a stock document, that document is
                // locked and loaded; otherwise its warehouse document is locked. Single throws
                // unless exactly one event carries that id.
                if (state.Ledger.Events.Single(x => x.CommandId == source).Result.StockDocument is not null) { await tx.LockAsync("stock-cancel:" + source, ct); await Pcu(tx).StockDocumentAsync(source, true, ct); }
                else await Pcu(tx).WarehouseDocumentLockedAsync(source, ct);
            }
            await tx.LockAsync("stock-settings", ct); await tx.LockAsync("warehouses", ct); await RequireWarehousesAsync(tx, ct);
            // The new command id must not already name a warehouse or stock document.
            await HaTransferDocumentCollisionAsync(tx, commandId, ct);
            var transit = await HaTransitReadAsync(tx, false, at, ct);
            var origin = state.Ledger.Origin;
            var locations = await HaTransferProductsAsync(tx, origin, transit, ct);
            var result = await HaTransferApplyAsync(tx, scope, commandId, origin, state.Ledger.Events, operation, transit, locations, at, ct);
            return (result, result.TransferDocumentId);
        }, ct);
    }

    /// <summary>
    /// Blank input yields null; callers turn that into "".
    /// </summary>
    private static string? HaTransferOptional(string? value, int max) => string.IsNullOrWhiteSpace(value) ? null : Rules.Text(value, "Observation", max);
    private static async Task HaTransferDocumentCollisionAsync(IUnitOfWork tx, Guid commandId, CancellationToken ct)
    {
        HaTransferRequire(await tx.WarehouseDocumentAsync(commandId, ct) is null && await Pcu(tx).StockDocumentAsync(commandId, false, ct) is null,
            "Cet identifiant est déjà utilisé par un document de stock. Recommencez avec une nouvelle commande.", "هذا المعرف مستخدم مسبقا في وثيقة مخزون. أعد المحاولة بأمر جديد.", "DOCUMENT_EXISTS", 409);
    }
    /// <summary>
    /// Parses a fresh copy of the stored JSON so edits never touch state.Document.
    /// </summary>
    private static JsonObject HaTransferNode(HaTransferState state) => JsonNode.Parse(state.Document.Data.GetRawText())!.AsObject();
    private static void HaTransferOpen(HaTransferState state, params string[] statuses)
    {
        HaTransferRequire(statuses.Contains(state.Ledger.Events[^1].Result.Status), "Cette action n'est plus possible dans l'état actuel du transfert.", "لم تعد هذه العملية ممكنة في حالة التحويل الحالية.", "HA_TRANSFER_CLOSED", 409);
    }
    private static void HaTransferGapOpen(HaTransferState state)
    {
        var result = state.Ledger.Events[^1].Result;
        // A gap counts as open only after receipt, while the transfer is not closed and some line
        // still has a remainder.
        HaTransferRequire(result.Status == "recu" && !result.Closed && result.Lines.Any(x => x.Remaining > 0), "Ce transfert n'a pas d'écart ouvert à traiter.", "ليس لهذا التحويل فارق مفتوح للمعالجة.", "HA_TRANSFER_CLOSED", 409);
    }
    private static async Task<IReadOnlyDictionary<Guid, HaTransferProduct>> HaTransferProductsAsync(IUnitOfWork tx, HaTransferOrigin origin, HaTransitState transit, CancellationToken ct)
    {
        var states = new Dictionary<Guid, HaTransferProduct>();
        var lots = await tx.LotsReadyAsync(ct);
        // Products are visited once each and in id order, so reads happen in a stable order.
        foreach (var id in origin.Cells.Select(x => x.ProductId).Distinct().OrderBy(x => x))
        {
            var product = await tx.ProductAsync(id, true, ct);
            HaTransferRequire(product is not null && !product.Archived && product.TrackStock && product.Unit == "pièce" && product.Version > 0, "Un article déplacé est absent, archivé ou incompatible.", "إحدى المواد المنقولة مفقودة أو مؤرشفة أو غير متوافقة.", "HA_TRANSFER_INCOMPATIBLE", 409);
            if (lots && await tx.LotTrackedAsync(id, ct)) throw HaTransferError("LOT_REQUIRED", "Les articles suivis par lots ne sont pas encore pris en charge par ce moteur.", "لا يدعم هذا المحرك بعد المواد المتتبعة بالحصص.", 409);
            // Products tracked by serials or lots are rejected, as are lot-tracked ones above.
            if (await StockTrackingAsync(tx, id, ct) is { Serials: true } or { Lots: true }) throw StockLocationRequired();
            var balance = await tx.StockBalanceAsync(id, ct);
            var secondary = await tx.SecondaryWarehouseQuantityAsync(id, ct);
            // An empty warehouse id stands for main stock, computed as balance minus secondary
            // quantity: 10000 minus 3000 gives 7000.
            var from = origin.FromWarehouseId == Guid.Empty ? balance.QuantityMilli - secondary : await tx.WarehouseQuantityAsync(origin.FromWarehouseId, id, ct);
            var to = origin.ToWarehouseId == Guid.Empty ? balance.QuantityMilli - secondary : await tx.WarehouseQuantityAsync(origin.ToWarehouseId, id, ct);
            var ha = await tx.WarehouseQuantityAsync(HabillementTransferTransit.WarehouseId, id, ct);
            // All quantities must pass HaTransferWhole. Named warehouses plus transit must fit
            // inside the secondary total, and the checked sum throws on overflow instead of
            // wrapping.
            HaTransferRequire(HaTransferWhole(balance.QuantityMilli) && HaTransferWhole(secondary) && HaTransferWhole(from) && HaTransferWhole(to) && HaTransferWhole(ha) && secondary <= balance.QuantityMilli && ha <= secondary && from <= balance.QuantityMilli && to <= balance.QuantityMilli && checked((origin.FromWarehouseId == Guid.Empty ? 0 : from) + (origin.ToWarehouseId == Guid.Empty ? 0 : to) + ha) <= secondary && (origin.FromWarehouseId == Guid.Empty || from <= secondary) && (origin.ToWarehouseId == Guid.Empty || to <= secondary) && balance.Revision is >= 0 and < 9_000_000_000_000_000L, "La répartition ou l'unité du stock doit être vérifiée avant ce transfert.", "يجب التحقق من توزيع المخزون أو وحدته قبل هذا التحويل.", "HA_TRANSFER_INCOMPATIBLE", 409);
            // The transit record's quantity for the product, zero when absent, must equal the
            // transit warehouse's stock.
            HaTransferCheck(transit.Data.Quantities.GetValueOrDefault(id) == ha);
            states.Add(id, new HaTransferProduct(product, balance, secondary, from, to, ha));
        }
        return states;
    }
}
