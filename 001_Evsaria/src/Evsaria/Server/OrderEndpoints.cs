/*
 * Exposes customer-order, sales-document and purchase-document operations as HTTP routes, each a
 * thin handler over the injected Commerce service. Every handler first derives a Scope from the
 * caller's claims through ScopeOf and passes it as the first argument, with the request's
 * cancellation token last. GET handlers forward a route id or optional from/to query dates. POST
 * handlers receive a Command<T> body, pass it through Require, and only then hand its CommandId
 * and Request to the service. The service's return value becomes the response.
 */
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>
/// MapOrderEndpoints is an extension on a route group, so each path below is relative to whatever
/// prefix that group carries.
/// </summary>
internal static class OrderEndpoints
{
    // ---------- Commandes clients / طلبات الزبون ----------

    public static void MapOrderEndpoints(this RouteGroupBuilder api)
    {
        // Commandes clients (lecture) / طلبات الزبون (عرض)
        api.MapGet("/customer-orders",
            async (HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.CustomerOrdersAsync(ScopeOf(c), ct));

        // The :guid constraint keeps a non-GUID id from matching this route, so the handler only
        // ever receives a parsed Guid.
        api.MapGet("/customer-orders/{id:guid}",
            async (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.CustomerOrderProgressAsync(ScopeOf(c), id, ct));

        api.MapGet("/customer-orders/{id:guid}/deliveries",
            async (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.CustomerDeliveriesAsync(ScopeOf(c), id, ct));

        api.MapGet("/customer-orders/{id:guid}/invoices",
            async (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.CustomerOrderInvoicesAsync(ScopeOf(c), id, ct));

        // Commandes clients (action) / طلبات الزبون (إجراء)
        api.MapPost("/customer-orders",
            async (Command<NewCustomerOrder> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                // After Require, cmd.Request is known to be non-null, which the service call below
                // relies on.
                var cmd = Require(command);
                // CommandId is handed over separately from the request payload; any use of it is
                // left to the service.
                return await svc.CreateCustomerOrderAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        // Creates an order from an existing quote rather than from lines supplied in the body,
        // using a separate OrderFromQuote payload.
        api.MapPost("/customer-orders/from-quote",
            async (Command<OrderFromQuote> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.CreateCustomerOrderFromQuoteAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        api.MapPost("/customer-orders/deliver",
            async (Command<DeliverCustomerOrder> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.DeliverCustomerOrderAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        api.MapPost("/customer-orders/close",
            async (Command<CloseCustomerOrder> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.CloseCustomerOrderAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        api.MapPost("/customer-orders/invoice",
            async (Command<InvoiceCustomerOrder> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.InvoiceCustomerOrderAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        // Same order flow as deliver above, but with a DeliverRemaining payload sent to its own
        // service method.
        api.MapPost("/customer-orders/deliver-remaining",
            async (Command<DeliverRemaining> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.DeliverRemainingAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        // Documents de vente (devis + bons de livraison + factures)
        // مستندات البيع (عروض أسعار + إشعارات تسليم + فواتير)
        api.MapGet("/sales-documents",
            async (DateTimeOffset? from, DateTimeOffset? to, HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.SalesDocumentListAsync(ScopeOf(c), from, to, ct));

        // from and to are optional query values; when either is missing the service receives null
        // for it.
        api.MapGet("/purchase-documents",
            async (DateTimeOffset? from, DateTimeOffset? to, HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.PurchaseDocumentListAsync(ScopeOf(c), from, to, ct));

        // The only write route for purchase documents; it follows the same Require-then-delegate
        // sequence as the sales routes.
        api.MapPost("/purchase-documents",
            async (Command<NewPurchaseDocument> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.CreatePurchaseDocumentAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        // Reads the corrections recorded against one sales document, identified by its GUID in the
        // path.
        api.MapGet("/sales-documents/{id:guid}/corrections",
            async (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.DocumentCorrectionsAsync(ScopeOf(c), id, ct));

        // The literal path segment "correct" sits beside the GUID-constrained routes without
        // overlap, since this route is POST-only.
        api.MapPost("/sales-documents/correct",
            async (Command<CorrectSalesDocument> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.CorrectSalesDocumentAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        api.MapPost("/sales-documents",
            async (Command<NewSalesDocument> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.CreateSalesDocumentAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        api.MapPost("/sales-documents/from-quote",
            async (Command<SalesDocumentFromQuote> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.CreateSalesDocumentFromQuoteAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });

        // Invoices at the delivery level, unlike /customer-orders/invoice, which takes an
        // InvoiceCustomerOrder payload.
        api.MapPost("/customer-deliveries/invoice",
            async (Command<InvoiceCustomerDelivery> command, HttpContext c, Commerce svc, CancellationToken ct) =>
            {
                var cmd = Require(command);
                return await svc.InvoiceCustomerDeliveryAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
            });
    }

    /// <summary>
    /// The pattern matches only a non-null command whose Request is also non-null; a null command
    /// or a null Request throws INVALID_REQUEST with status 400 and a bilingual message.
    /// </summary>
    private static Command<T> Require<T>(Command<T>? command) where T : class =>
        command is { Request: not null } ? command
            : throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);

    /// <summary>
    /// Recomputed on every request from c.User, so no scope is cached between calls.
    /// </summary>
    private static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
}
