/*
 * Reads the stored point-of-sale ledger for one sale and cross-checks it against the sale, its
 * returns and reversals, the recorded command results and, for the v2 protocol, the local stock
 * document. The state is returned only if every check holds. HaPosReadAsync replays the ledger
 * events in order: HaPosValidateEffects validates each event's effects, and HaPosAdvanceLines
 * recomputes its line states from the previous event's lines. HaPosCorroborateNativeAsync then
 * collects the return and reversal ids that the event's native payload accounts for. JSON, format,
 * argument, invalid-operation and overflow exceptions raised during the read become the
 * HaPosCorrupt error.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;
namespace Evsaria.Application;
public sealed partial class Commerce {
    /// <summary>
    /// Returns the stored item, ledger and sale, plus the local document for v2. The check that
    /// item.Version equals the event count ties the document version to one event per version.
    /// </summary>
    static async Task<HaPosState> HaPosReadAsync(IUnitOfWork tx, Guid saleId, CancellationToken ct) {
        try {
        // The trade-document store must be ready and a row for this sale must exist. The item's id
        // and version must match that row before its payload is examined.
        HaPosCheck(await tx.TradeDocsReadyAsync(ct)); var row = await tx.TradeDocAsync(HaPosKind, saleId, false, ct); HaPosCheck(row.HasValue);
        // formatVersion is probed on the raw JSON first, so a payload of any other format is
        // refused before it is bound to the HaPosLedger shape.
        var item = JsonSerializer.Deserialize<TdItem>(row.Value.Json, Wire.Json); HaPosCheck(item is not null && item.Id == saleId && item.Version == row.Value.Version && item.Version > 0); HaPosCheck(item.Data.ValueKind == JsonValueKind.Object && item.Data.TryGetProperty("formatVersion", out var format) && format.TryGetInt32(out var formatVersion) && formatVersion == 1);
        // HaTransferSame(ledger, item.Data) compares the bound ledger with its source JSON. Origin
        // lines need distinct line and product ids and at most 100 lines of 1 to 1,000,000 pieces.
        // The sale's stock projection must equal the ledger snapshot, carry no customer order or
        // delivery, and list one tracked "pièce" product per line in thousandths, e.g. 3 pieces as
        // 3000.
        var ledger = JsonSerializer.Deserialize<HaPosLedger>(item.Data, Wire.Json); HaPosCheck(ledger is not null && ledger.FormatVersion == 1 && ledger.Origin is not null && ledger.SaleStock is not null && ledger.Events is not null); var count = ledger.Events.Count; HaPosCheck(count > 0 && count <= 1000 && ledger.Events.All(x => x is not null && x.Result.ValueKind == JsonValueKind.Object && x.Lines is not null && x.Movements is not null && x.Effects is not null) && item.Version == ledger.Events.Count && HaTransferSame(ledger, item.Data)); var origin = ledger.Origin; HaPosCheck(origin.SaleId == saleId && origin.DraftId != Guid.Empty && origin.DraftVersion > 0 && origin.ShopDocumentId != Guid.Empty && !string.IsNullOrWhiteSpace(origin.ShopKey) && !HaTransferReserved(origin.WarehouseId) && !string.IsNullOrWhiteSpace(origin.WarehouseCode) && origin.ConfigurationVersion > 0 && origin.Links is not null && (count = origin.Links.Count) > 0 && count <= HaLinksMax && origin.Links.All(x => x is not null && x.Selection is not null) && origin.Models is not null && origin.Models.Count > 0 && origin.Models.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0) && origin.Lines is not null && (count = origin.Lines.Count) > 0 && count <= 100 && origin.Lines.All(x => x is not null && x.LineId != Guid.Empty && x.ModelDocumentId != Guid.Empty && !string.IsNullOrWhiteSpace(x.ModelKey) && x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size) && x.ProductId != Guid.Empty && x.Quantity > 0 && x.Quantity <= 1000000) && origin.Lines.Select(x => x.LineId).Distinct().Count() == origin.Lines.Count && origin.Lines.Select(x => x.ProductId).Distinct().Count() == origin.Lines.Count); var sale = await tx.SaleAsync(saleId, false, ct); HaPosCheck(sale is not null && sale.Lines is not null && sale.Lines.All(x => x is not null) && HaTransferSame(HaPosProject(sale), ledger.SaleStock) && ledger.SaleStock.SaleId == saleId && ledger.SaleStock.DraftId == origin.DraftId && ledger.SaleStock.PostedAt != default && !string.IsNullOrWhiteSpace(ledger.SaleStock.Number) && !(ledger.SaleStock.CustomerDeliveryId ?? ledger.SaleStock.CustomerOrderId).HasValue && ledger.SaleStock.Products is not null && ledger.SaleStock.Products.Count == origin.Lines.Count && ledger.SaleStock.Products.All(x => x is not null && x.TrackStock && x.Unit == "pièce" && origin.Lines.Any(l => l.ProductId == x.ProductId && checked(l.Quantity * 1000L) == x.QuantityMilli)));
        // These returns and reversals are only checked for shape and ownership. The id sets are
        // filled during replay and must later match the stored records exactly.
        var commands = new HashSet<Guid>(); var returnedIds = new HashSet<Guid>(); var reversalIds = new HashSet<Guid>(); var currentReturns = await tx.PosReturnsAsync(saleId, ct); var currentReversals = await tx.PosReturnReversalsAsync(saleId, ct); HaPosCheck(currentReturns.All(x => x is not null && x.Id != Guid.Empty && x.SaleId == saleId && x.Lines is not null && x.Lines.All(l => l is not null)) && currentReversals.All(x => x is not null && x.Id != Guid.Empty && x.SaleId == saleId && x.Lines is not null && x.Lines.All(l => l is not null)));
        // The first event fixes the protocol. It must be a checkout whose kind is ha.pos.v2 with a
        // local stock proof, or ha.pos.v1 without one. Its native sale hash is the one every
        // non-cancel event must repeat.
        var native = JsonSerializer.Deserialize<HabillementPosResult<Sale>>(ledger.Events[0].Result, Wire.Json); HaPosCheck(native is not null && native.Native is not null && native.Action == "checkout"); var postedSaleHash = HaTransferHash(J(native.Native)); var protocol2 = native.Kind == "ha.pos.v2"; HaPosCheck(protocol2 ? native.LocalStockProof is not null : native.Kind == "ha.pos.v1" && native.LocalStockProof is null); string? lastSaleHash = null; IReadOnlyList<HaPosLineState>? previous = null;
        // For the first event previous is null, so the expected ledger version is 1. Afterwards it
        // is the event's position plus one, so versions run 1, 2, 3 with no gaps. Command ids must
        // be unique, and no event may predate the posting.
        foreach (var e in ledger.Events) { HaPosCheck(e.CommandId != Guid.Empty && commands.Add(e.CommandId) && e.LedgerVersion == (previous is null ? 1 : ledger.Events.TakeWhile(x => x != e).Count() + 1) && e.At >= ledger.SaleStock.PostedAt && e.By != Guid.Empty && e.DeviceId != Guid.Empty && e.Result.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() == (protocol2 ? "ha.pos.v2" : "ha.pos.v1")); var saved = JsonSerializer.Deserialize<HabillementPosResult<JsonElement>>(e.Result, Wire.Json);
            // The saved result must repeat the event's own fields and hash its origin and stock
            // movements. Only a cancel may change the sale hash, and it must be the last event, so
            // lastSaleHash ends as either the posted hash or the cancellation's.
            HaPosCheck(saved is not null && saved.Kind == (protocol2 ? "ha.pos.v2" : "ha.pos.v1") && saved.SaleId == saleId && saved.WarehouseId == origin.WarehouseId && saved.LedgerVersion == e.LedgerVersion && saved.Action == e.Action && saved.At == e.At && saved.By == e.By && saved.DeviceId == e.DeviceId && saved.OriginSha256 == HaTransferHash(J(origin)) && saved.StockSha256 == HaPosStockHash(e.MovementSourceId, e.MovementKind, e.Movements, e.Effects) && HaTransferSame(saved.Lines, e.Lines) && HaTransferSame(saved, e.Result)); HaPosCheck(e.Action == "cancelled" ? e == ledger.Events.Last() : saved.SaleSha256 == postedSaleHash); lastSaleHash = saved.SaleSha256;
            // The ledger's copy of the result must equal the stored command record. The line
            // states recomputed from the previous event plus this event's effects must equal the
            // saved ones, so after the loop previous holds the last event's lines.
            var record = await tx.CommandAsync(e.CommandId, ct); HaPosCheck(record is not null); using (var result = JsonDocument.Parse(record.ResultJson)) HaPosCheck(HaTransferSame(result.RootElement, e.Result)); HaPosValidateEffects(origin, e); await HaPosCorroborateNativeAsync(tx, ledger, e, saved.Native, returnedIds, reversalIds, ct); HaPosCheck(HaTransferSame(HaPosAdvanceLines(origin, previous, e.Action, e.Effects), e.Lines)); previous = e.Lines; }
        // Returns and reversals are read again after replay and must match the collected ids one
        // for one. The current sale must hash to the last event's sale hash.
        var returns = await tx.PosReturnsAsync(saleId, ct); var reversals = await tx.PosReturnReversalsAsync(saleId, ct); HaPosCheck(lastSaleHash == HaTransferHash(J(sale)) && returns.Count == returnedIds.Count && returns.All(x => returnedIds.Contains(x.Id)) && reversals.Count == reversalIds.Count && reversals.All(x => reversalIds.Contains(x.Id)));
        // A rule violation while selecting active returns is reported as corruption, not as a
        // business rule error.
        IReadOnlyList<PosReturn> active; try { active = PosReturnReversalRules.Active(sale, returns, reversals); } catch (RuleException) { throw HaPosCorrupt(); }
        // Per product, the thousandths returned by active returns must equal the final Returned
        // times 1000; a product with no active return counts as 0. A ledger ending in a cancel
        // needs a Cancelled sale; otherwise the sale must be Posted with no cancellation id.
        var actualReturned = active.SelectMany(x => x.Lines).GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.Sum(l => l.QuantityMilli)); HaPosCheck(previous is not null && previous.All(x => checked(x.Returned * 1000L) == actualReturned.GetValueOrDefault(x.ProductId))); HaPosCheck(ledger.Events.Last().Action == "cancelled" ? sale.Status == "Cancelled" : sale.Status == "Posted" && !sale.CancellationId.HasValue);
        // Only v2 ledgers have a local stock document; a v1 sale must have none, and Local stays
        // null.
        var local = protocol2 ? await HaLocalReadAsync(tx, ledger, ct) : null; if (!protocol2) HaPosCheck(await tx.TradeDocAsync(HaLocalKind, saleId, false, ct) is null);
        return new(item, ledger, sale) { Local = local };
        } catch (Exception x) when (x is JsonException or InvalidOperationException or FormatException or ArgumentException or OverflowException) { throw HaPosCorrupt(); }
    }
    /// <summary>
    /// Computes each origin line's state after one action from the state before it and the event's
    /// stock effects. Effects are in thousandths and are divided down to whole pieces.
    /// </summary>
    static IReadOnlyList<HaPosLineState> HaPosAdvanceLines(HaPosOrigin origin, IReadOnlyList<HaPosLineState>? before, string action, IReadOnlyList<HaPosEffect> effects) {
        // Only checkout may start from no state, and once any line has a cancelled count no
        // further action is accepted. A product appearing twice in effects makes ToDictionary
        // throw, which the read turns into corruption.
        HaPosCheck(action is "checkout" or "return" or "return-reversed" or "bo-return" or "cancelled"); HaPosCheck(action == "checkout" ? before is null : before is not null && before.All(x => x.Cancelled == 0)); var byProduct = effects.ToDictionary(x => x.ProductId, x => x.DeltaMilli / 1000L); var result = new List<HaPosLineState>();
        // A line with no effect gets a delta of 0. Single requires exactly one prior state per
        // line id.
        foreach (var line in origin.Lines) { var state = before?.Single(x => x.LineId == line.LineId); var delta = byProduct.GetValueOrDefault(line.ProductId); var returned = state?.Returned ?? 0; var cancelled = state?.Cancelled ?? 0;
            // Checkout must remove the full quantity. A cancel must restore what was not returned:
            // 3 sold with 1 returned needs +2, giving Cancelled 2. Other actions shift Returned by
            // the delta, so a one-piece return adds 1 and its reversal subtracts 1.
            if (action == "checkout") HaPosCheck(delta == -line.Quantity); else if (action == "cancelled") { HaPosCheck(delta == line.Quantity - returned); cancelled = checked((int)delta); } else returned = checked(returned + (int)delta);
            // Returned plus cancelled may never exceed the quantity sold.
            HaPosCheck(returned >= 0 && cancelled >= 0 && (long)returned + cancelled <= line.Quantity); result.Add(new(line.LineId, line.ModelDocumentId, line.ModelKey, line.ColorIndex, line.Size, line.ProductId, line.Quantity, returned, cancelled)); }
        return result; }
    /// <summary>
    /// Each effect must target an origin product once and move a nonzero multiple of 1000 within
    /// ±1e9 thousandths. After must equal before plus delta, warehouse may not exceed total, and
    /// the revision rises by one. Every movement pairs with exactly one effect of equal product and
    /// quantity. The checked context makes an overflowing sum throw. An event without a movement
    /// source carries no kind or movements.
    /// </summary>
    static void HaPosValidateEffects(HaPosOrigin origin, HaPosEvent e) { HaPosCheck(e.Effects.Count <= origin.Lines.Count && e.Effects.All(x => checked(x is not null && origin.Lines.Any(l => l.ProductId == x.ProductId) && x.DeltaMilli != 0 && x.DeltaMilli % 1000 == 0 && x.DeltaMilli >= -1000000000L && x.DeltaMilli <= 1000000000L && HaTransferWhole(x.TotalBefore) && HaTransferWhole(x.TotalAfter) && HaTransferWhole(x.WarehouseBefore) && HaTransferWhole(x.WarehouseAfter) && x.TotalAfter == x.TotalBefore + x.DeltaMilli && x.WarehouseAfter == x.WarehouseBefore + x.DeltaMilli && x.WarehouseBefore <= x.TotalBefore && x.WarehouseAfter <= x.TotalAfter && x.RevisionBefore >= 0 && x.RevisionBefore < 9000000000000000L && x.RevisionAfter == x.RevisionBefore + 1)) && e.Effects.Select(x => x.ProductId).Distinct().Count() == e.Effects.Count && e.Movements.Count == e.Effects.Count && e.Movements.All(x => x is not null && x.Id != Guid.Empty && x.SourceId == e.MovementSourceId && x.Kind == e.MovementKind && x.TraceId is null && x.At >= default(DateTimeOffset) && x.At <= e.At && e.Effects.Count(l => l.ProductId == x.ProductId && l.DeltaMilli == x.QuantityMilli) == 1) && e.Movements.Select(x => x.Id).Distinct().Count() == e.Movements.Count); HaPosCheck(e.MovementSourceId is null ? e.MovementKind is null && e.Movements.Count == 0 : e.MovementSourceId != Guid.Empty && e.MovementKind is "Sale" or "PosReturn" or "PosReturnReversal" or "Cancellation"); }
    /// <summary>
    /// Binds a native payload to T and requires the bound value to match its source JSON under
    /// HaTransferSame before returning it.
    /// </summary>
    static T HaPosNative<T>(JsonElement data) where T : class { var value = JsonSerializer.Deserialize<T>(data, Wire.Json); HaPosCheck(value is not null && HaTransferSame(value, data)); return value; }
}
