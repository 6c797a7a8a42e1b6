using Evsaria.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    internal Task<HabillementTransferResult> MarkHabillementTransferInTransitInternallyAsync(Scope scope, Guid commandId, MarkHabillementTransferInTransit request, CancellationToken ct = default)
    {
        return HaTransferMutateAsync(scope, commandId, "transit", request, request?.TransferDocumentId ?? Guid.Empty, request?.ExpectedTransferVersion ?? 0, request?.ExpectedLedgerVersion ?? 0, (state, at) =>
        {
            // Only a transfer whose stored status is still "envoye" can be marked in transit.
            var q = request!; HaTransferOpen(state, "envoye"); var data = HaTransferNode(state);
            // On this step the carrier is required, whereas it was optional when the transfer was
            // sent; the value replaces any earlier "by".
            data["status"] = "transit"; data["by"] = Rules.Text(q.Carrier, "Transporteur", 120);
            // When no departure time is given, "dep" is stored as an empty string rather than
            // being left out.
            data["dep"] = q.DepartureTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            data["seal"] = HaTransferOptional(q.Seal, 80) ?? string.Empty;
            // No stock moves on this step. The lines are copied from the last ledger event, and
            // the empty warehouse ids go with the "none" movement.
            return new("in-transit", data, state.Ledger.Events[^1].Result.Lines, "none", Guid.Empty, Guid.Empty, null, null);
        }, ct);
    }
}
