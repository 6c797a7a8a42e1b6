/*
 * Validates a stored ledger of clothing transfers between shops by checking each event's recorded
 * result against the transfer origin, the event before it and the stock or warehouse document the
 * event claims to have written. HaTransferValidateTransition checks one event against its
 * predecessor, allowing only a fixed set of actions whose line quantities must follow from the
 * previous state. HaTransferCorroborateDocumentAsync rebuilds the per-product quantities an event
 * should have moved and compares them with the embedded document and with the document read back
 * through the unit of work. HaTransferDocumentAsync loads one trade document as JSON and reports
 * unreadable content as corruption.
 */
using System.Globalization;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce {
    /// <summary>
    /// Every stock or warehouse document written for a transfer must have a reason starting with
    /// this prefix, compared ordinally.
    /// </summary>
    private const string HaTransferReason = "Transfert prêt-à-porter / تحويل الملابس · ";

    /// <summary>
    /// Checks that event e is a legal step after previous for origin o, where previous is null for
    /// the first event. The echoed data must repeat the origin's code, shops, date and status; the
    /// action then decides which previous status is allowed and how each line's Sent, Received,
    /// Returned, Lost and Remaining must relate.
    /// </summary>
    private static void HaTransferValidateTransition(HaTransferOrigin o, HaTransferEvent? previous, HaTransferEvent e) {
        var r = e.Result;
        var q = previous?.Result;

        // typed public data cannot displace a verified internal result
        HaTransferCheck(HaS(e.Data, "id") == o.Code && HaS(e.Data, "from") == o.FromShopKey &&
            HaS(e.Data, "to") == o.ToShopKey &&
            HaS(e.Data, "date") == o.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) &&
            HaS(e.Data, "status") == r.Status);
        List<HaLine> data;
        try {
            // A RuleException raised while parsing stored lines is rethrown as corruption, because
            // the payload was already accepted once.
            data = HaLines(e.Data, true);
        } catch (RuleException) {
            throw HaTransferCorrupt();
        }
        HaTransferCheck(data.Count == o.Cells.Count);
        // Origin cells, data lines and result lines are matched by position, so all three must
        // keep the same order.
        for (var i = 0; i < data.Count; i++) {
            var c = o.Cells[i];
            var d = data[i];
            var l = r.Lines[i];
            // The received quantity appears in the data only once the status is "recu"; before
            // that it must be absent.
            HaTransferCheck(d.Model == c.ModelKey && d.Ci == c.ColorIndex && d.Size == c.Size &&
                d.Q == c.Sent && (r.Status == "recu" ? d.Recv == l.Received : d.Recv is null));
        }

        switch (r.Action) {
            case "sent":
                // "sent" must be the first event, with nothing received, returned or lost and
                // Remaining equal to Sent.
                HaTransferCheck(q is null && r.Status == "envoye" && !r.Closed &&
                    r.Lines.All(x => x.Received == 0 && x.Returned == 0 && x.Lost == 0 &&
                        x.Remaining == x.Sent) && e.ReversesCommandId is null);
                break;
            case "in-transit":
                HaTransferCheck(q is { Status: "envoye" } && r.Status == "transit" && !r.Closed &&
                    HaTransferSame(q.Lines, r.Lines) && e.ReversesCommandId is null);
                break;
            case "received":
                // Example: Sent 5 and Received 3 gives Remaining 2; the transfer closes only when
                // every line's Remaining is 0.
                HaTransferCheck(q is { Status: "envoye" or "transit" } && r.Status == "recu" &&
                    r.Lines.All(x => x.Returned == 0 && x.Lost == 0 && x.Received <= x.Sent &&
                        x.Remaining == x.Sent - x.Received) &&
                    r.Closed == r.Lines.All(x => x.Remaining == 0) && e.ReversesCommandId is null);
                break;
            case "gap-return" or "gap-loss": {
                // A gap decision applies only to an open received transfer that still has a
                // remainder, and it must close it.
                HaTransferCheck(q is { Status: "recu", Closed: false } &&
                    q.Lines.Any(x => x.Remaining > 0) && r.Status == "recu" && r.Closed &&
                    e.ReversesCommandId is null);
                for (int i = 0; i < r.Lines.Count; i++) {
                    var p = q!.Lines[i];
                    var x = r.Lines[i];
                    // Example: a previous Remaining of 2 becomes Returned 2 and Lost 0 for
                    // "gap-return", or Lost 2 and Returned 0 for "gap-loss"; Remaining ends at 0.
                    HaTransferCheck(p.Received == x.Received && x.Remaining == 0 &&
                        (r.Action == "gap-return"
                            ? x.Returned == p.Remaining && x.Lost == 0
                            : x.Lost == p.Remaining && x.Returned == 0));
                }
                break;
            }
            case "gap-pending":
                HaTransferCheck(q is { Status: "recu", Closed: false } &&
                    q.Lines.Any(x => x.Remaining > 0) && r.Status == "recu" && !r.Closed &&
                    HaTransferSame(q.Lines, r.Lines) && e.ReversesCommandId is null);
                // A pending gap leaves the lines unchanged and must record the decision "attente"
                // in the data.
                HaTransferCheck(Jr.Get(e.Data, "gap") is { ValueKind: JsonValueKind.Object } g && HaS(g, "decision") == "attente");
                break;
            case "gap-reopened":
                // Reopening must reverse exactly the previous event, which has to be a closed gap
                // decision.
                HaTransferCheck(q is { Status: "recu", Closed: true, Action: "gap-return" or "gap-loss" } &&
                    r.Status == "recu" && !r.Closed && e.ReversesCommandId is { } prior && prior == previous?.CommandId);
                for (int i = 0; i < r.Lines.Count; i++) {
                    var p = q!.Lines[i];
                    var x = r.Lines[i];
                    // Example: a previous Returned 2 and Lost 1 reopen as Remaining 3, with
                    // Returned and Lost reset to 0.
                    HaTransferCheck(p.Received == x.Received && x.Returned == 0 && x.Lost == 0 &&
                        x.Remaining == p.Returned + p.Lost);
                }
                break;
            case "cancelled":
                // Cancellation is allowed only before receipt, needs a reversal id, and books
                // every sent piece as returned.
                HaTransferCheck(q is { Status: "envoye" or "transit" } && r.Status == "annule" && r.Closed &&
                    e.ReversesCommandId is { } && r.Lines.All(x => x.Received == 0 && x.Returned == x.Sent && x.Lost == 0 && x.Remaining == 0));
                break;
            default:
                // Any unknown action marks the ledger as corrupt.
                throw HaTransferCorrupt();
        }

        // Reversal metadata must be present exactly when the event reverses a command.
        if (e.ReversesCommandId is null) {
            HaTransferCheck(e.ReversalCancel is null);
        } else {
            // The metadata must name this event as the reversal, repeat its author and time, and
            // give a non-blank reason of at most 240 characters with no control characters.
            HaTransferCheck(e.ReversalCancel is { ReversalId: { } cancel, By: var by, At: var at, Reason: var reason } &&
                cancel == e.CommandId && by == e.By && at == e.At &&
                !string.IsNullOrWhiteSpace(reason) && reason.Length <= 240 &&
                !reason.Any(char.IsControl));
        }
        // For received states the data's "closed" must be a JSON boolean equal to the result's
        // Closed flag.
        if (r.Status == "recu") {
            var closed = Jr.Get(e.Data, "closed");
            HaTransferCheck(closed?.ValueKind == (r.Closed ? JsonValueKind.True : JsonValueKind.False));
            if (r.Action is "gap-return" or "gap-loss") {
                var gap = Jr.Get(e.Data, "gap");
                HaTransferCheck(gap is { ValueKind: JsonValueKind.Object } p &&
                    HaS(p, "decision") == (r.Action == "gap-return" ? "retour" : "perte"));
            }
        }
    }

    /// <summary>
    /// Checks that the document an event claims to have written matches its result lines, the
    /// stored copy and any later reversal.
    /// </summary>
    private static async Task HaTransferCorroborateDocumentAsync(IUnitOfWork tx, HaTransferLedger ledger,
        HaTransferEvent e, CancellationToken ct) {
        var r = e.Result;
        // The predecessor is the last of the first LedgerVersion − 1 events, which reopening and
        // reversal checks depend on.
        var prior = ledger.Events.Take(r.LedgerVersion - 1).LastOrDefault();
        // Expected quantities per product depend on the action; reopening moves back what the
        // prior gap decision returned or lost. Other actions yield none. Zero entries are dropped
        // and keys sorted so they line up with document lines sorted by product.
        var expected = (r.Action switch {
            "sent" or "cancelled" => HaTransferQuantities(r.Lines, x => x.Sent),
            "received" => HaTransferQuantities(r.Lines, x => x.Received),
            "gap-return" => HaTransferQuantities(r.Lines, x => x.Returned),
            "gap-loss" => HaTransferQuantities(r.Lines, x => x.Lost),
            "gap-reopened" => HaTransferQuantities(prior!.Result.Lines, x => x.Returned + x.Lost),
            _ => new Dictionary<Guid, long>()
        }).Where(x => x.Value > 0).OrderBy(x => x.Key).ToArray();
        // A loss, or the reopening of a loss, adjusts stock with a stock document instead of a
        // warehouse move.
        var stock = r.Action == "gap-loss"
            || (r.Action == "gap-reopened" && prior?.Result.Action == "gap-loss");
        HaTransferCheck(r.WarehouseDocument is null || r.StockDocument is null);

        // At most one later event may reverse this one, and its cancellation must appear on this
        // event's stored document.
        var later = ledger.Events.Where(x => x.ReversesCommandId == e.CommandId).ToArray();
        HaTransferCheck(later.Length <= 1);
        var cancelled = later.Length == 0 ? null : later[0].ReversalCancel;
        // Actions that move nothing must have written no document and may not have been cancelled.
        if (expected.Length == 0) {
            HaTransferCheck(r.WarehouseDocument is null && r.StockDocument is null && cancelled is null);
            return;
        }

        if (stock) {
            var document = r.StockDocument!;
            // A loss issues stock and a reopened loss receives it back; an expected quantity of 2
            // must appear as DeltaMilli −2 on an Issue document.
            var sign = r.Action == "gap-loss" ? -1L : 1L;
            HaTransferCheck(document is {
                Kind: var stockKind, At: var at, UserId: var user, DeviceId: var device,
                Reason: { } reason, Cancel: null, Lines: { } lines
            } &&
                r.WarehouseDocument is null &&
                document.Id == e.CommandId &&
                stockKind == (sign < 0 ? "Issue" : "Receipt") &&
                at == e.At && user == e.By && device == e.DeviceId &&
                document.ReversalOf == e.ReversesCommandId && reason.StartsWith(HaTransferReason, StringComparison.Ordinal) &&
                lines.Count == expected.Length &&
                lines.All(x => x is not null && x.ProductId != Guid.Empty && x.Unit == "pièce" && x.ProductVersion > 0 &&
                    x.RevisionBefore >= 0 && x.RevisionBefore < 9_000_000_000_000_000L &&
                    HaTransferWhole(x.BeforeMilli) && HaTransferWhole(x.AfterMilli) &&
                    x.AfterMilli == checked(x.BeforeMilli + x.DeltaMilli)) &&
                lines.OrderBy(x => x.ProductId).Select(x => (x.ProductId, x.DeltaMilli)).SequenceEqual(
                    expected.Select(x => (x.Key, sign * x.Value))));
            // The stored document, with Cancel cleared, must equal the embedded one, while its
            // Cancel must equal the reversing event's cancellation.
            var d = await Pcu(tx).StockDocumentAsync(e.CommandId, false, ct);
            HaTransferCheck(d is not null && HaTransferSame(d with { Cancel = null }, document) &&
                HaTransferSame(d.Cancel, cancelled));
        } else {
            var document = r.WarehouseDocument!;
            // "sent" and reopening move goods from the source warehouse into transit; "received"
            // moves from transit to the destination; returns and cancellations move from transit
            // back to the source.
            var from = r.Action is "sent" or "gap-reopened" ? r.FromWarehouseId : r.TransitWarehouseId;
            var to = r.Action is "sent" or "gap-reopened"
                ? r.TransitWarehouseId
                : r.Action == "received" ? r.ToWarehouseId : r.FromWarehouseId;
            HaTransferCheck(document is {
                Kind: "Transfer", At: var at, UserId: var user,
                Reason: { } reason, Cancel: null, Lines: { } lines
            } &&
                r.StockDocument is null &&
                document.Id == e.CommandId && at == e.At && user == e.By &&
                document.ReversalOf == e.ReversesCommandId && document.FromWarehouseId == from &&
                document.ToWarehouseId == to &&
                !string.IsNullOrWhiteSpace(document.Number) && reason.StartsWith(HaTransferReason, StringComparison.Ordinal) &&
                lines.Count == expected.Length &&
                lines.All(x => x is not null && x.ProductId != Guid.Empty && x.Unit == "pièce" &&
                    HaTransferWhole(x.BeforeMilli) && HaTransferWhole(x.AfterMilli) &&
                    x.DeltaMilli > 0 && x.AfterMilli == x.BeforeMilli - x.DeltaMilli &&
                    x.CountedMilli is null) &&
                lines.OrderBy(x => x.ProductId).Select(x => (x.ProductId, x.DeltaMilli))
                    .SequenceEqual(expected.Select(x => (x.Key, x.Value))));
            // The stored copy is compared the same way as for stock documents.
            var d = await tx.WarehouseDocumentAsync(e.CommandId, ct);
            HaTransferCheck(d is not null && HaTransferSame(d with { Cancel = null }, document) &&
                HaTransferSame(d.Cancel, cancelled));
            if (cancelled is not null) {
                // A cancelled transfer document must carry the number of the reversing event's own
                // warehouse document.
                HaTransferCheck(cancelled.ReversalNumber == later[0].Result.WarehouseDocument?.Number);
            }
        }
        if (e.ReversesCommandId is { } reversed) {
            // The reversed command must be an earlier event: "sent" for a cancellation, otherwise
            // the immediate predecessor.
            var p = ledger.Events.Take(r.LedgerVersion - 1).SingleOrDefault(x => x.CommandId == reversed);
            HaTransferCheck(p is not null && (r.Action == "cancelled" ? p.Result.Action == "sent" : p == prior));
        }
    }

    /// <summary>
    /// Returns null when no trade document of this kind and id exists. Item1 of the stored pair is
    /// the version and Item2 the JSON; the decoded id and version must match it, and the version
    /// must be positive.
    /// </summary>
    private static async Task<TdItem?> HaTransferDocumentAsync(IUnitOfWork tx, string kind, Guid id,
        bool locked, CancellationToken ct) {
        var c = await tx.TradeDocAsync(kind, id, locked, ct);
        if (c is null) {
            return null;
        }
        try {
            var d = JsonSerializer.Deserialize<TdItem>(c.Value.Item2, Wire.Json);
            HaTransferCheck(d is not null && d.Id == id && d.Version == c.Value.Item1 &&
                d.Version > 0);
            return d;
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException) {
            throw HaTransferCorrupt();
        }
    }
}
