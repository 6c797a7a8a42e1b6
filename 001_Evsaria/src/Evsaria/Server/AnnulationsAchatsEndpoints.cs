/*
 * Maps a POST route that cancels a validated purchase stock document. A missing command or request
 * is rejected with a 400 rule error. Otherwise it resolves the caller's scope and, if it can,
 * their name, then passes both to the commerce service, whose result is returned.
 */
using Evsaria.Application;
using Evsaria.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Evsaria.Server;

/// <summary>
/// Annulation d'un document d'achat validé depuis l'écran d'achats.
/// </summary>
internal static class AnnulationsAchatsEndpoints
{
        public static void MapAnnulationsAchats(this RouteGroupBuilder api, Func<HttpContext, Scope> current, Func<HttpContext, Task<string>> who)
        {
        api.MapPost("/annulations-achats", async (Command<CancelPurchaseStockDocument> command, HttpContext c,
        Commerce svc, CancellationToken ct) =>
        {
        if (command is null || command.Request is null)
            throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);
        var scope = current(c);
        string? name = null;
        // Any failure to resolve the name is swallowed, so the cancellation still runs with a null
        // name.
        try { name = await who(c); } catch { }
        return await svc.CancelPurchaseStockAsync(scope, command.CommandId, command.Request, name, ct);
        });
        }
}
