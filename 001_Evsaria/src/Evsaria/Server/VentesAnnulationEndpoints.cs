// ================================================================
//  Endpoints d’ANNULATION de vente : livraisons et commandes client,
//  fiche de livraison et liste des annulations.
// ================================================================

using Evsaria.Application;
using Evsaria.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Evsaria.Server;

/// <summary>
/// Every handler here sets Cache-Control to no-store and builds the caller's Scope from the
/// request's claims before calling Commerce.
/// </summary>
static class VentesAnnulationEndpoints
{
    public static void MapVentesAnnulationEndpoints(this RouteGroupBuilder api)
    {
        // Both POST routes pass the client's CommandId along with the request. A missing body or a
        // null Request becomes a 400 INVALID_REQUEST through Require, which runs before the header
        // is set.
        api.MapPost("/customer-deliveries/cancel", (Command<CancelCustomerDelivery> command, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            c.Response.Headers.CacheControl = "no-store";
            return svc.CancelCustomerDeliveryAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });

        api.MapPost("/customer-orders/cancel", (Command<CancelCustomerOrder> command, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            c.Response.Headers.CacheControl = "no-store";
            return svc.CancelCustomerOrderAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });

        // The guid constraint means ids that are not GUIDs do not match this route.
        api.MapGet("/customer-deliveries/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            return svc.CustomerDeliveryViewAsync(id, ScopeOf(c), ct);
        });

        api.MapGet("/sales-cancellations", (DateTimeOffset? from, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            // When from is omitted, the list starts 400 days before the current UTC time.
            return svc.SalesCancellationListAsync(ScopeOf(c), from ?? DateTimeOffset.UtcNow.AddDays(-400), ct);
        });
    }

    /// <summary>
    /// The property pattern rejects both a null wrapper and a wrapper whose Request is null.
    /// </summary>
    static Command<T> Require<T>(Command<T>? command) where T : class =>
        command is { Request: { } } ? command : throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);

    static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
}
