/*
 * Registers the HTTP routes for moving the shop's data to another PC, and the trash routes. The
 * PC-change routes are guarded in layers. Manager requires the responsible role and a request not
 * flagged "distant". ManagerOfCabinet adds pc.ManagesAllAsync. Cabinet adds a loopback connection
 * and a fresh install. Preparing, copying and downloading the package happen on the old PC through
 * ManagerOfCabinet, while finding, receiving and restoring happen on the new PC through Cabinet.
 * The status route is mapped on the app itself rather than the API group, and it answers only
 * loopback callers. The trash routes forward the claims scope and the command to
 * Application.Commerce.
 */
using System.Net;
using Evsaria.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;

namespace Evsaria.Server;

/// <summary>
/// Routes du changement de PC (/changement-pc/*). Elles sont réservées au responsable, qui doit être
/// connecté depuis un poste du magasin et non à distance.
/// </summary>
internal static class PcChangeEndpoints
{
    /// <summary>Vrai seulement pour une connexion locale (boucle) qui n’est pas marquée « distant ».</summary>
    private static bool OnServerPc(HttpContext c) => !c.Items.ContainsKey("distant") && c.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip);

    /// <summary>
    /// The role is checked before the "distant" flag, so a remote non-manager gets FORBIDDEN rather
    /// than REMOTE_FORBIDDEN. The returned scope is what later guards and PcChange calls receive.
    /// </summary>
    private static Scope Manager(HttpContext c)
    {
        var s = ScopeClaims.From(c.User);
        if (s.Role != Role.Gerant) throw new RuleException("FORBIDDEN", "Réservé au responsable. / مخصص للمسؤول.", StatusCodes.Status403Forbidden);
        if (c.Items.ContainsKey("distant"))
            throw new RuleException("REMOTE_FORBIDDEN", "Le changement de PC se fait depuis un poste du magasin, pas à distance. / تغيير الحاسوب يتم من جهاز في المحل، لا عن بعد.", StatusCodes.Status403Forbidden);
        return s;
    }

    public static void MapPcChangeEndpoints(this WebApplication app, RouteGroupBuilder api, PcChange pc, Func<CancellationToken, Task<bool>> fresh)
    {
        // The checks run in a fixed order: Manager, then loopback, then the fresh callback. The
        // callback is awaited only for local managers. If it reports existing data, the result is
        // a 409 Conflict rather than a 403.
        async Task<Scope> Cabinet(HttpContext c, CancellationToken ct)
        {
            var s = Manager(c);
            if (!OnServerPc(c))
                throw new RuleException("SETUP_LOCAL_ONLY", "Le changement de PC se fait sur le nouveau PC du serveur lui-même. / تغيير الحاسوب يتم على حاسوب الخادم الجديد نفسه.", StatusCodes.Status403Forbidden);
            if (!await fresh(ct))
                throw new RuleException("PCCHANGE_NOT_FRESH", "Ce PC a déjà ses propres données : la remise en place d’un autre PC se fait seulement sur une installation neuve (assistant du premier lancement). Pour revenir à une copie, utilisez Réglages › Sauvegardes. / هذا الحاسوب يحتوي على بياناته: الإرجاع من حاسوب آخر يتم فقط في تثبيت جديد (معالج التشغيل الأول). للرجوع إلى نسخة استعمل الإعدادات › النسخ الاحتياطي.", StatusCodes.Status409Conflict);
            return s;
        }
        api.MapGet("/changement-pc", async (HttpContext c, CancellationToken ct) =>
        {
            Manager(c);
            return Results.Ok(await pc.StateAsync(c.Items.ContainsKey("distant"), ct));
        });
        // Unlike Cabinet, this does not require loopback, so any non-remote shop workstation can
        // reach these routes. The manager must also pass pc.ManagesAllAsync, otherwise
        // CabinetRegistry.NotHead() is thrown.
        async Task<Scope> ManagerOfCabinet(HttpContext c, CancellationToken ct)
        {
            var s = Manager(c);
            if (!await pc.ManagesAllAsync(s, ct)) throw CabinetRegistry.NotHead();
            return s;
        }
        api.MapPost("/changement-pc/preparer", async (HttpContext c, CancellationToken ct) =>
        {
            var s = await ManagerOfCabinet(c, ct);
            // A user without an identity name is recorded as "?".
            return Results.Ok(PcChange.View(pc.Prepare(s, c.User.Identity?.Name ?? "?")));
        });
        api.MapPost("/changement-pc/copier", async (PcChangeDrive? r, HttpContext c, CancellationToken ct) =>
        {
            await ManagerOfCabinet(c, ct);
            // A missing or empty body yields r as null, so CopyToDrive receives a null drive.
            return Results.Ok(PcChange.View(pc.CopyToDrive(r?.Lecteur)));
        });
        api.MapGet("/changement-pc/fichier", async (HttpContext c, CancellationToken ct) =>
        {
            await ManagerOfCabinet(c, ct);
            // PreparedFile returns null until a package exists, which becomes a 409.
            var file = pc.PreparedFile()
                       ?? throw new RuleException("PCCHANGE_NO_FILE", "Préparez d’abord le fichier du changement de PC. / حضّر أولا ملف تغيير الحاسوب.", 409);
            // Range processing lets a large package download resume or be fetched in parts. The
            // download name is the file's own name.
            return Results.File(file, "application/octet-stream", Path.GetFileName(file), enableRangeProcessing: true);
        });
        // These two routes need only Manager, with no cabinet or freshness check.
        api.MapPost("/changement-pc/garder-ce-pc", (HttpContext c) =>
        {
            Manager(c);
            pc.KeepThisPc();
            return Results.Ok(new { ok = true });
        });
        api.MapPost("/changement-pc/vu", async (HttpContext c, CancellationToken ct) =>
        {
            Manager(c);
            await pc.SeenAsync(ct);
            return Results.Ok(new { ok = true });
        });
        api.MapGet("/changement-pc/trouver", async (HttpContext c, CancellationToken ct) =>
        {
            await Cabinet(c, ct);
            return Results.Ok(new { sources = await pc.FindAsync(ct) });
        });
        api.MapPost("/changement-pc/envoyer", async (HttpContext c, CancellationToken ct) =>
        {
            await Cabinet(c, ct);
            // The feature can be absent (null) or read-only once the body has started being read.
            // In either case the server's default size limit stays in force.
            var bigmax = c.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // 64L << 30 is 68,719,476,736 bytes, which is 64 GiB.
            if (bigmax is { IsReadOnly: false }) bigmax.MaxRequestBodySize = 64L << 30;
            // The file name comes percent-encoded in X-Nom, so "a%20b" becomes "a b", and a
            // missing header gives an empty string. ContentLength is null for chunked uploads.
            return Results.Ok(await pc.ReceiveAsync(c.Request.Body, Uri.UnescapeDataString(c.Request.Headers["X-Nom"].ToString()), ct, c.Request.ContentLength));
        });
        api.MapPost("/changement-pc/restaurer", async (PcChangeRestore? r, HttpContext c, CancellationToken ct) =>
        {
            var s = await Cabinet(c, ct);
            return Results.Ok(PcChange.View(pc.Restore(s, r?.Id)));
        });
        app.MapGet("/changement-pc/etat", (HttpContext c) =>
        {
            // L’accueil interroge cet endpoint (un fetch sans cache) : sans cet en-tête, un service
            // intermédiaire peut réutiliser une vieille réponse et afficher un état périmé.
            c.Response.Headers.CacheControl = "no-store";
            // Non-local callers get a bare 403 status instead of a RuleException body.
            if (!OnServerPc(c)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.Ok(PcChange.View(pc.Current));
        });
    }
}

internal static class CorbeilleEndpoints
{
    public static void MapCorbeilleEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/corbeille", async (HttpContext c, Application.Commerce svc, CancellationToken ct) =>
        {
            // no-store keeps each listing fresh, as with the PC-change status route.
            c.Response.Headers.CacheControl = "no-store";
            return await svc.CorbeilleAsync(ScopeOf(c), ct);
        });
        api.MapPost("/corbeille", (Command<CorbeillePut> command, HttpContext c, Application.Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            return svc.PutCorbeilleAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });
        api.MapPost("/corbeille/restaurer", (Command<CorbeilleAction> command, HttpContext c, Application.Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            return svc.RestoreCorbeilleAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });
        api.MapPost("/corbeille/supprimer", (Command<CorbeilleAction> command, HttpContext c, Application.Commerce svc, CancellationToken ct) =>
        {
            var cmd = Require(command);
            return svc.DeleteCorbeilleAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });
    }

    /// <summary>
    /// Rejects both a missing command and a command whose Request is null with a 400 before the
    /// service is called.
    /// </summary>
    private static Command<T> Require<T>(Command<T>? command) where T : class
        => command?.Request is not null
            ? command
            : throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", StatusCodes.Status400BadRequest);

    /// <summary>
    /// These routes do no role check of their own. They pass on whatever scope the claims produce.
    /// </summary>
    private static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
}
