// ================================================================
//  Endpoints de CORRECTION de facture client : correction, aperçu et
//  historique des corrections d’une vente.
// ================================================================

using Evsaria.Application;
using Evsaria.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Evsaria.Server;

/// <summary>
/// Routes for correcting a customer invoice. Each handler sets no-store and passes the
/// claims-derived Scope to Commerce.
/// </summary>
static class VentesCorrectionEndpoints
{
    public static void MapVentesCorrectionEndpoints(this RouteGroupBuilder api)
    {
        // Require throws a 400 INVALID_REQUEST if the wrapper or its Request is null; otherwise
        // CommandId travels with the correction.
        api.MapPost("/sales-corrections", (Command<CorrectInvoice> command, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            c.Response.Headers.CacheControl = "no-store";
            return svc.CorrectInvoiceAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });

        // Preview binds a bare CorrectInvoice without a command wrapper or CommandId, so the null
        // check is written inline here.
        api.MapPost("/sales-corrections/preview", (CorrectInvoice request, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            if (request is null)
                throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);
            c.Response.Headers.CacheControl = "no-store";
            return svc.PreviewInvoiceCorrectionAsync(ScopeOf(c), request, ct);
        });

        api.MapGet("/sales/{id:guid}/corrections", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            return svc.InvoiceCorrectionInfoAsync(ScopeOf(c), id, ct);
        });
    }

    /// <summary>
    /// Throws the same 400 rule error for a missing wrapper or a missing Request.
    /// </summary>
    static Command<T> Require<T>(Command<T>? command) where T : class =>
        command is { Request: { } } ? command : throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);

    static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
}
