/*
 * Checks a stored receipt ledger for an order before any stock movement is applied, and checks
 * point-of-sale ledger events against the records they claim to come from.
 * HaReceiptLedgerReadAsync loads the trace document and accepts two shapes: a legacy document at
 * version 1 with no ledgerFormatVersion, or format 2 with a cycles list. It then walks the cycles,
 * requiring rising order versions, unique ids and ledger versions that step by one up to the
 * document version. HaPosCorroborateNativeAsync branches on the event action, rebuilds the native
 * payload, compares it with stored sales, returns, reversals, credits, refunds or cancellations,
 * and then compares stored movements.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Builds the error raised for every rejected receipt ledger: one code, French and Arabic
    /// messages, and status 409.
    /// </summary>
    private static RuleException HaReceiptTraceInvalid() => HaReceiptError(
        "HA_RECEIPT_TRACE_INVALID",
        "L'origine ou l'historique de cette réception ne peut pas être vérifié. Aucun mouvement n'est appliqué.",
        "لا يمكن التحقق من أصل هذا الاستلام أو سجله. لم تطبق أي حركة.", 409);

    /// <summary>
    /// DoesNotReturnIf(false) lets nullability analysis treat the condition as true after this
    /// call, so null tests inside the condition narrow later uses such as document and root.
    /// </summary>
    private static void HaReceiptTraceCheck([DoesNotReturnIf(false)] bool valid)
    {
        if (!valid) throw HaReceiptTraceInvalid();
    }

    /// <summary>
    /// Two values count as equal only if both serialize with Wire.Json to the same TdCanon form, so
    /// the test compares JSON content rather than references or record equality.
    /// </summary>
    private static bool HaReceiptSame<T>(T a, T b) =>
        TdCanon(System.Text.Json.JsonSerializer.SerializeToElement(a, Wire.Json))
        == TdCanon(System.Text.Json.JsonSerializer.SerializeToElement(b, Wire.Json));

    /// <summary>
    /// Database-generated receipt identity is excluded.
    /// </summary>
    private static string HaReceiptOrderHash(JsonElement data) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8
            .GetBytes(HaStrip(data, new[] { "id" }))));

    private static HaReceiptTrace HaReceiptSnapshot(HaReceiptTrace trace) =>
        trace with { LedgerFormatVersion = 0, Cycles = null };

    /// <summary>
    /// Accepts exactly 64 hex characters in either case, the length of a SHA-256 hex string.
    /// </summary>
    private static bool HaReceiptHash(string? value) => value is { Length: 64 } &&
        value.All(Uri.IsHexDigit);

    private static JsonElement HaReceiptLegacyProjection(HaReceiptTrace trace)
    {
        var fields = System.Text.Json.Nodes.JsonNode.Parse(
            System.Text.Json.JsonSerializer.Serialize(trace, Wire.Json))!.AsObject();
        foreach (string property in new[] { "ledgerFormatVersion", "receiptLedgerVersion",
            "receivedOrderSha256", "cycles" }) fields.Remove(property);
        return System.Text.Json.JsonSerializer.SerializeToElement(fields, Wire.Json);
    }

    /// <summary>
    /// Returns the document, the parsed root and its cycles, or an empty state when no trace
    /// exists.
    /// </summary>
    private static async Task<HaReceiptLedgerState> HaReceiptLedgerReadAsync(
        IUnitOfWork tx, Guid orderId, CancellationToken ct)
    {
        // JSON, format, overflow, argument and invalid-operation failures raised inside are all
        // turned into the same trace-invalid error, so a malformed document never surfaces as a
        // different fault.
        try
        {
            (int Version, string Data)? row = await tx.TradeDocAsync(
                HaReceiptTraceKind, orderId, false, ct);
            // A missing row is not an error: the state has no document, no root and zero cycles.
            if (row is null)
                return new HaReceiptLedgerState(null,
                    null, Array.Empty<HaReceiptCycle>());
            TdItem document = JsonSerializer.Deserialize<TdItem>(row.Value.Data, Wire.Json)!;
            // The row's version must equal the version embedded in the document and be positive.
            HaReceiptTraceCheck(document is not null && document.Id == orderId
                && document.Version == row.Value.Version && document.Version > 0);
            HaReceiptTrace root = JsonSerializer.Deserialize<HaReceiptTrace>(document.Data, Wire.Json)!;
            HaReceiptTraceCheck(root is not null && root.OrderDocumentId == orderId);
            IReadOnlyList<HaReceiptCycle> cycles;
            // A missing ledgerFormatVersion selects the legacy path.
            if (!document.Data.TryGetProperty("ledgerFormatVersion", out JsonElement format))
            {
                // A legacy document must have none of the newer fields and must still be at
                // version 1; it becomes one synthetic cycle with no cancellation.
                HaReceiptTraceCheck(!document.Data.TryGetProperty("cycles", out _)
                    && !document.Data.TryGetProperty("receiptLedgerVersion", out _)
                    && !document.Data.TryGetProperty("receivedOrderSha256", out _)
                    && root.Cycles is null && root.ReceiptLedgerVersion == 0
                    && root.ReceivedOrderSha256 is null && document.Version == 1);
                HaReceiptTraceCheck(TdCanon(document.Data) == TdCanon(
                    HaReceiptLegacyProjection(root)));
                cycles = new[] { new HaReceiptCycle(HaReceiptSnapshot(root), null) };
            }
            else
            {
                // Format 2 needs the number 2 in both the raw JSON and the parsed root, 1 to 1000
                // cycles, and a last cycle that has a receipt.
                HaReceiptTraceCheck(format.ValueKind == JsonValueKind.Number
                    && format.TryGetInt32(out int formatVersion) && formatVersion == 2
                    && root.LedgerFormatVersion == 2 && root.Cycles is { Count: > 0 and <= 1_000 }
                    && root.Cycles[^1] is not null && root.Cycles[^1].Receipt is not null);
                cycles = root.Cycles!;
                // The stored JSON must equal a re-serialization of root, and root without its
                // ledger fields must equal the last receipt, so the top level mirrors the latest
                // cycle.
                HaReceiptTraceCheck(TdCanon(document.Data) == TdCanon(J(root))
                    && HaReceiptSame(HaReceiptSnapshot(root), cycles[^1].Receipt));
            }
            // Stock document ids and cancellation command ids share this one set, so a Guid
            // repeated anywhere in either role rejects the ledger.
            HashSet<Guid> ids = new();
            int previousOrderVersion = 0, previousLedgerVersion = 0;
            for (int index = 0; index < cycles.Count; index++)
            {
                HaReceiptCycle cycle = cycles[index];
                HaReceiptTraceCheck(cycle is not null && cycle.Receipt is not null);
                HaReceiptTrace receipt = cycle.Receipt;
                HaReceiptTraceCheck(receipt.OrderDocumentId == orderId && receipt.LedgerFormatVersion == 0
                    && receipt.Cycles is null && receipt.OrderVersion > previousOrderVersion
                    && ids.Add(receipt.StockDocumentId));
                // Every cycle except the last must be cancelled; the last may be open or
                // cancelled.
                if (index < cycles.Count - 1)
                    HaReceiptTraceCheck(cycle.Cancellation is not null);
                await HaReceiptValidateCycleAsync(tx, cycle, index + 1, ct);
                // A receipt ledger version of 0 counts as 1. Example: receipt 1, cancellation 2,
                // then receipt 3 with no cancellation, so the document version must be 3.
                int ledgerVersion = receipt.ReceiptLedgerVersion == 0 ? 1 : receipt.ReceiptLedgerVersion;
                HaReceiptTraceCheck(ledgerVersion == previousLedgerVersion + 1);
                previousOrderVersion = receipt.OrderVersion;
                previousLedgerVersion = ledgerVersion;
                if (cycle.Cancellation is { } cancellation)
                {
                    HaReceiptTraceCheck(ids.Add(cancellation.CommandId)
                        && cancellation.OrderVersion > receipt.OrderVersion
                        && cancellation.LedgerVersion == ledgerVersion + 1);
                    previousOrderVersion = cancellation.OrderVersion;
                    previousLedgerVersion = cancellation.LedgerVersion;
                }
            }
            // The last ledger step, whether a receipt or a cancellation, must equal the document
            // version.
            HaReceiptTraceCheck(previousLedgerVersion == document.Version);
            return new HaReceiptLedgerState(document, root, cycles);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or FormatException or OverflowException or ArgumentException)
        { throw HaReceiptTraceInvalid(); }
    }


    private static async Task HaPosCorroborateNativeAsync(IUnitOfWork tx, HaPosLedger ledger,
        HaPosEvent e, JsonElement native, HashSet<Guid> returnIds, HashSet<Guid> reversalIds,
        CancellationToken ct)
    {
        // Every branch ties the native payload back to this ledger's sale id.
        Guid saleId = ledger.Origin.SaleId;
        switch (e.Action)
        {
            case "checkout":
                Sale sale = HaPosNative<Sale>(native);
                // A checkout must be ledger version 1, use the sale id as its command id, and
                // describe a posted, uncancelled sale whose stock projection matches the ledger.
                HaPosCheck(e.LedgerVersion == 1 && e.CommandId == saleId
                    && sale.Id == saleId && sale.Status == "Posted" && sale.CancellationId is null
                    && sale.Lines?.All(x => x is not null) == true
                    && HaTransferSame(HaPosProject(sale), ledger.SaleStock)
                    && e.MovementSourceId == saleId && e.MovementKind == "Sale");
                break;
            case "return":
                await HaPosReturnEvidence(tx, e, saleId, returnIds,
                    HaPosNative<PosReturn>(native), ct);
                break;
            case "return-reversed":
                PosReturnReversal reversal = HaPosNative<PosReturnReversal>(native);
                // A reversal must point at a return already in returnIds, and adding its own id
                // must succeed, so a second reversal with the same id is rejected.
                HaPosCheck(reversal.SaleId == saleId
                    && e.MovementSourceId == reversal.Id
                    && e.MovementKind == "PosReturnReversal"
                    && reversalIds.Add(reversal.Id) && returnIds.Contains(reversal.ReturnId));
                PosReturnReversal? storedReversal = (await tx.PosReturnReversalsAsync(saleId, ct))
                    .SingleOrDefault(x => x.Id == reversal.Id);
                // Reversal lines are negated and sorted by product before comparison with the
                // effects. Example: a line of product P with 2000 must pair with an effect of
                // -2000.
                HaPosCheck(storedReversal is not null && HaTransferSame(storedReversal, reversal)
                    && reversal.Lines?.All(x => x is not null) == true
                    && reversal.Lines.OrderBy(x => x.ProductId)
                        .Select(x => (x.ProductId, -x.QuantityMilli))
                        .SequenceEqual(e.Effects.OrderBy(x => x.ProductId)
                            .Select(x => (x.ProductId, x.DeltaMilli))));
                break;
            case "bo-return":
                BoPosReturnResult result = HaPosNative<BoPosReturnResult>(native);
                // The credit must exist in storage and match the payload exactly.
                HaPosCheck(result.Credit is not null && result.Credit.SaleId == saleId);
                IReadOnlyList<CustomerCredit> credits = await tx.CustomerCreditsAsync(saleId, ct);
                HaPosCheck(credits.All(x => x is not null) && credits
                        .SingleOrDefault(x => x.Id == result.Credit.Id) is { } storedCredit
                    && HaTransferSame(storedCredit, result.Credit));
                // When the back-office result has no return, the event may not name a movement
                // source.
                if (result.Return is not null)
                    await HaPosReturnEvidence(tx, e, saleId, returnIds, result.Return, ct);
                else HaPosCheck(e.MovementSourceId is null);
                // A refund, when present, must belong to this sale and match its stored copy.
                if (result.Refund is not null)
                {
                    IReadOnlyList<CustomerRefund> refunds =
                        await tx.CustomerRefundsAsync(saleId, ct);
                    HaPosCheck(refunds.All(x => x is not null));
                    CustomerRefund? storedRefund = refunds
                        .SingleOrDefault(x => x.Id == result.Refund.Id);
                    HaPosCheck(result.Refund.SaleId == saleId
                        && storedRefund is not null
                        && HaTransferSame(storedRefund, result.Refund));
                }
                break;
            case "cancelled":
                Cancellation cancellation = HaPosNative<Cancellation>(native);
                Sale? cancelledSale = await tx.SaleAsync(saleId, false, ct);
                // The stored sale must be cancelled by this cancellation, with the same reason.
                HaPosCheck(cancellation.SaleId == saleId
                    && e.MovementSourceId == cancellation.Id
                    && e.MovementKind == "Cancellation"
                    && cancelledSale is not null
                    && cancelledSale.Status == "Cancelled"
                    && cancelledSale.CancellationId == cancellation.Id
                    && cancelledSale.CancellationReason == cancellation.Reason);
                break;
            default:
                // An unknown action is treated as a corrupt ledger.
                throw HaPosCorrupt();
        }
        // Stored and claimed movements are both sorted by Id, so their order does not matter;
        // events with no source skip this check.
        if (e.MovementSourceId is { } sourceId)
        {
            Movement[] stored = (await tx.MovementsAsync(sourceId, ct))
                .OrderBy(x => x.Id).ToArray();
            HaPosCheck(HaTransferSame(stored,
                e.Movements.OrderBy(x => x.Id).ToArray()));
        }
    }
}
