/*
 * Maps the clothing stock-link routes onto Commerce, taking the scope from the supplied delegate
 * for each request. The read routes mark their responses no-store. The write routes pass the
 * client's command ID along with the request.
 */
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Server;

internal static class HabillementStockRoutes
{
    public static void Map(RouteGroupBuilder api, Func<HttpContext, Scope> current)
    {
        api.MapGet("/habillement/stock-links", async (HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            // Uncached, so each read shows current links rather than a stored copy.
            c.Response.Headers.CacheControl = "no-store";
            return await svc.HabillementStockLinksAsync(current(c), ct);
        });
        api.MapGet("/habillement/stock-links/{id:guid}/comparison", async (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            return await svc.HabillementStockComparisonAsync(current(c), id, ct);
        });
        api.MapPost("/habillement/stock-links", (Command<SaveHabillementStockLink> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.SaveHabillementStockLinkAsync(current(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/habillement/stock-links/remove", (Command<RemoveHabillementStockLink> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.RemoveHabillementStockLinkAsync(current(c), cmd.CommandId, cmd.Request, ct));
    }
}
