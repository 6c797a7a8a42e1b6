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
    /// Checks that one receipt cycle, and its cancellation if there is one, matches the stored
    /// command results and stock documents. Any mismatch fails through HaReceiptTraceCheck.
    /// </summary>
    static async Task HaReceiptValidateCycleAsync(IUnitOfWork tx, HaReceiptCycle cycle, int cycleNumber, CancellationToken ct)
    {
        var receipt = cycle.Receipt;
        // A warehouse id of Guid.Empty is accepted only for the "PRINCIPAL" warehouse code.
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
        var original = await tx.CommandAsync(receipt.StockDocumentId, ct);
        HaReceiptTraceCheck(original is not null);
        using var json = JsonDocument.Parse(original.ResultJson);
        HaReceiptTraceCheck(json.RootElement.ValueKind == JsonValueKind.Object);
        var hasKind = json.RootElement.TryGetProperty("kind", out var originalKind);
        var kind = hasKind && originalKind.ValueKind == JsonValueKind.String ? originalKind.GetString() : null;
        var saved = JsonSerializer.Deserialize<HabillementReceiptResult>(json.RootElement, Wire.Json);
        HaReceiptTraceCheck(saved is not null);
        // A stored result matches exactly one of two formats. The first format has no "kind" and
        // no ledger fields, and the ledger records version 0 and no hash. The second format is
        // "ha.receipt.v2", and its ledger version, cycle number and received-order hash must match
        // the ledger entry.
        HaReceiptTraceCheck(
            (!hasKind && !json.RootElement.TryGetProperty("ledgerVersion", out _) &&
             !json.RootElement.TryGetProperty("cycleNumber", out _) &&
             !json.RootElement.TryGetProperty("receivedOrderSha256", out _) &&
             receipt.ReceiptLedgerVersion == 0 && receipt.ReceivedOrderSha256 is null) ||
            (kind == "ha.receipt.v2" && receipt.ReceiptLedgerVersion > 0 &&
             saved!.LedgerVersion == receipt.ReceiptLedgerVersion && saved.CycleNumber == cycleNumber &&
             HaReceiptHash(receipt.ReceivedOrderSha256) && saved.ReceivedOrderSha256 == receipt.ReceivedOrderSha256));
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
        var reloaded = await Pcu(tx).StockDocumentAsync(receipt.StockDocumentId, false, ct);
        // The reloaded document is compared with its Cancel cleared, because a later cancellation
        // sets Cancel on the stored row but not in the saved result.
        HaReceiptTraceCheck(reloaded is not null && HaReceiptSame(reloaded with { Cancel = null }, saved.StockDocument));
        var cancelled = cycle.Cancellation;
        if (cancelled is null)
        {
            HaReceiptTraceCheck(reloaded.Cancel is null);
            return;
        }
        HaReceiptTraceCheck(
            cancelled.CommandId != Guid.Empty && cancelled.Cancel is not null &&
            cancelled.Cancel.ReversalId == cancelled.CommandId && cancelled.Cancel.By != Guid.Empty &&
            cancelled.Cancel.At != default && !string.IsNullOrWhiteSpace(cancelled.Cancel.Reason) &&
            cancelled.Cancel.Reason.Length <= 240 && !cancelled.Cancel.Reason.Any(char.IsControl) &&
            HaReceiptHash(cancelled.SentOrderSha256) && reloaded.Cancel is not null &&
            HaReceiptSame(reloaded.Cancel, cancelled.Cancel));
        var reversal = await Pcu(tx).StockDocumentAsync(cancelled.CommandId, false, ct);
        // The reversal must be an "Issue" that points to the original receipt, carries the time
        // and user of the cancel, and is not itself cancelled.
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
    /// Each message joins the French and Arabic text with " / ".
    /// </summary>
    static RuleException HaReceiptError(string code, string fr, string ar, int status = 409) =>
        new($"{code}", $"{fr} / {ar}", status);
    static void HaReceiptRequire([DoesNotReturnIf(false)] bool ok, string fr, string ar,
        string code = "HA_RECEIPT_INVALID", int status = 422)
    { if (!ok) throw HaReceiptError(code, fr, ar, status); }
    /// <summary>
    /// Requires trade, stock and admin permissions, and also requires the Owner role. Any other
    /// role gets a 403.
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
    internal Task<HabillementReceiptResult> ReceiveHabillementStockInternallyAsync(
        Scope scope, Guid commandId, ReceiveHabillementStock request, CancellationToken ct = default)
    {
        HaReceiptRight(scope);
        // Models is copied into an array before the request is passed to ExecuteAsync, so a later
        // change to the caller's collection does not change the recorded command.
        var stable = request is null ? null : request with { Models = request.Models?.ToArray() };
        return ExecuteAsync(scope, Permission.TradeMutation, commandId, "ha.stock.received.internal", stable, async tx =>
        {
            using var context = TdBegin(scope, false);
            var locked = await HaReceiptReadLockedAsync(tx, scope, commandId, stable, ct);
            var result = await HaReceiptApplyAsync(tx, scope, commandId, locked, ct);
            return (result, result.OrderDocumentId);
        }, ct);
    }
}
