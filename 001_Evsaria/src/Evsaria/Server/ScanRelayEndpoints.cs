/// <summary>
/// Scanner → phone code relay endpoints.
///
/// Verbs (path → function):
///   - listen  → (phone)   owners currently waiting for a code on their channel
///   - targets → (phone)   scanner channels that would reach this phone
///   - send    → (scanner) post a code to a chosen phone
///   - ack     → (phone)   acknowledge a code (scanner polls for it)
///   - close   → (scanner) close the channel when done
/// </summary>
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;

namespace Evsaria.Server;

/// <summary>
/// Body DTOs declared at namespace scope so the JSON minimal-API binder
/// resolves them.
/// </summary>
internal sealed record RelaySend(string Id, string Code, string? ReadId = null);
internal sealed record RelayAck(string Id, long Seq, bool Ok, string? Label, long? PriceMinor, string? Message);
internal sealed record RelayClose(string Id);

internal static class ScanRelayEndpoints
{
    /// <summary>
    /// phoneBase is a delegate, so the phone API base is read on each listen request rather than
    /// fixed when the routes are mapped.
    /// </summary>
    public static void MapScanRelayEndpoints(
        this RouteGroupBuilder api, ScanRelay relay, Func<string> phoneBase)
    {
        // Phone (owner) side — long-polled so the phone learns its waiting
        // scanner channels.
        api.MapGet("/scan-relay/listen", async (
            HttpContext c, string? id, string? label, long? after, string? kind,
            CancellationToken ct) =>
            Results.Ok(new
            {
                channels = await relay.ListenAsync(
                    c, id, label, after ?? 0, ct, kind),
                phoneApi = phoneBase()
            }));

        // Scanner side — which ready phones would reach this channel.
        api.MapGet("/scan-relay/targets", (HttpContext c) => Results.Ok(relay.Targets(c)));

        // The send handler returns whatever SendAsync produces without wrapping it in Ok, so the
        // relay chooses the status. The request's cancellation token flows through, so a dropped
        // scanner connection cancels the send.
        api.MapPost("/scan-relay/send", async (RelaySend r, HttpContext c, CancellationToken ct) =>
            await relay.SendAsync(c, r, ct));

        // Ack always answers 200; whether the code was accepted shows only in the body AckCode
        // returns.
        api.MapPost("/scan-relay/ack", (RelayAck r, HttpContext c) =>
            Results.Ok(relay.AckCode(c, r)));

        // Close likewise always answers 200, with the outcome in the body.
        api.MapPost("/scan-relay/close", (RelayClose r, HttpContext c) =>
            Results.Ok(relay.CloseChan(c, r)));
    }
}
