using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Server;

internal static class QuoteEndpoints
{
    /// <summary>
    /// When wasSent is null the sent-number check on POST /quotes is skipped entirely and creation
    /// goes straight to the service.
    /// </summary>
    public static void MapQuoteEndpoints(this RouteGroupBuilder api, Func<string, bool>? wasSent = null)
    {
        // Devis / عروض الأسعار
        api.MapGet("/quotes",
            async (HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.QuotesAsync(ScopeOf(c), ct));

        api.MapGet("/quotes/{id:guid}",
            async (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
                await svc.QuoteAsync(ScopeOf(c), id, ct));

        api.MapPost("/quotes", async (Command<NewQuote> command, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            var scope = ScopeOf(c);

            // Numéro conservé (avenant) : un devis déjà envoyé porte un numéro confié au
            // client — on le conserve tel quel, à condition que le devis remplacé n'ait PAS
            // été envoyé : sinon l'on réédite sous un nouveau numéro.
            // الإبقاء على الرقم (ملحق): عرض سعر أُرسل يحمل رقماً عُهِد به للزبون — يُعاد كما هو
            // بشرط ألا يكون العرض المستبدَل قد أُرسل: وإلا يُعاد الإصدار برقم جديد.
            if (cmd.Request.KeepNumber == true && cmd.Request.ReplacesQuoteId is { } replacedId
                && wasSent is not null)
            {
                // A failed lookup of the replaced quote is swallowed, leaving old null, so an
                // unknown or out-of-scope id does not block creation here.
                Quote? old = null;
                try { old = await svc.QuoteAsync(scope, replacedId, ct); } catch (RuleException) { }
                // Refuses with 409 NUMBER_RELEASE_SENT only when all of these hold: KeepNumber is
                // true, ReplacesQuoteId is set, the replaced quote is found and has status
                // "Issued", and wasSent reports its number.
                if (old is not null && old.Status == "Issued" && wasSent(old.Number))
                    throw new RuleException("NUMBER_RELEASE_SENT",
                        $"Le devis {old.Number} a été envoyé par e-mail : il garde son numéro. Émettez cette version avec un nouveau numéro. / أُرسل عرض السعر {old.Number} بالبريد الإلكتروني: يحتفظ برقمه. أصدر هذه النسخة برقم جديد.",
                        409);
            }

            // The check runs before creation and is not atomic with it.
            return await svc.CreateQuoteAsync(scope, cmd.CommandId, cmd.Request, ct);
        });

        // Acceptation / إقرار
        api.MapPost("/quotes/accept", async (Command<AcceptQuote> command, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            return await svc.AcceptQuoteAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });

        // Résiliation d'un devis / فسخ عرض سعر
        api.MapPost("/quotes/cancel", async (Command<CancelQuote> command, HttpContext c, Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            return await svc.CancelQuoteAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });
    }

    /// <summary>
    /// Same rule as the order endpoints: a null command or null Request becomes a 400
    /// INVALID_REQUEST.
    /// </summary>
    private static Command<T> Require<T>(Command<T>? command) where T : class =>
        command is { Request: not null } ? command
            : throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);

    private static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
}
