/*
 * Declares the private record shapes Commerce uses for its point-of-sale ledger: events, the
 * ledger that holds them, a state that pairs document, ledger and sale, and a receipt cancellation
 * event.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;
public sealed partial class Commerce
{
    /// <summary>
    /// Result is kept as a raw JsonElement, and MovementSourceId is nullable.
    /// </summary>
    private sealed record HaPosEvent(
        Guid CommandId,
        int LedgerVersion,
        string Action,
        DateTimeOffset At,
        Guid By,
        Guid DeviceId,
        JsonElement Result,
        Guid? MovementSourceId,
        string MovementKind,
        IReadOnlyList<Movement> Movements,
        IReadOnlyList<HaPosEffect> Effects,
        IReadOnlyList<HaPosLineState> Lines);

    private sealed partial record HaPosEffect;

    private sealed record HaPosLedger(
        int FormatVersion,
        HaPosOrigin Origin,
        HaPosProjection SaleStock,
        IReadOnlyList<HaPosEvent> Events);

    private sealed record HaPosState(
        TdItem Document,
        HaPosLedger Ledger,
        Sale Sale)
    {
        /// <summary>
        /// Local sits outside the positional parameters, so it is not in the constructor or
        /// deconstruction and stays null unless set with an initializer.
        /// </summary>
        public HaLocalState? Local { get; init; }
    }

    /// <summary>
    /// Carries both an order version and a ledger version.
    /// </summary>
    private sealed record HaReceiptCancellationEvent(
        Guid CommandId,
        int OrderVersion,
        int LedgerVersion,
        DocCancel Cancel,
        string SentOrderSha256);
}
