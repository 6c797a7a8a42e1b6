/*
 * Maps two service jobs onto the API group: a data reset and the automatic set-up of remote access
 * through an outside service. The reset has a read-only GET and a POST. Both run the same guard:
 * the manager role, then a request made on the server PC itself. The POST then goes through a
 * fixed order of backup, snapshot, erase, restore and cache clearing, bracketed by
 * DemoSeeding.Open and a finally that calls Close. The remote job runs a series of checks, posts
 * the installation's codes and pairing key to s.remoteService, and activates the token and address
 * that come back. OnServerPc and RequireEraseConfirmation are internal, so other handlers can use
 * them.
 */
using System.Net;
using System.Text.Json.Nodes;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;

// Routes of the service jobs that no lab handler maps: the automatic remote access (Program.6's
// /api/securite/acces-distant/auto, on the lab's /acces-distant paths), through EVSARIA_REMOTE_SERVICE;
// the data reset (/api/reinitialisation, the path RemoteAccess keeps off the tunnel).
public partial class Program
{
    /// <summary>A request made on the server PC itself (LocalRecovery.OnServerPc: loopback, the local port, no relay).</summary>
    internal static bool OnServerPc(HttpContext c) => LocalRecovery.OnServerPc(c.Items.ContainsKey("distant"), c.Connection.RemoteIpAddress,
        c.Connection.LocalIpAddress, c.Connection.LocalPort, c.Request.Host.Host, c.Request.Host.Port, server.labPort, c.Request.Headers.Keys);

    /// <summary>An erase is confirmed by typing EFFACER, as the backups' SUPPRIMER and RESTAURER.</summary>
    internal static void RequireEraseConfirmation(string? word)
    {
        // A null word becomes "" and fails; the word is trimmed and upper-cased with the invariant
        // culture, so " effacer " passes. Any other text is refused with status 422.
        if ((word ?? "").Trim().ToUpperInvariant() != "EFFACER")
            throw new RuleException("CONFIRM_ERASE", "Tapez EFFACER pour confirmer : les données seront effacées, après une copie de sécurité. / اكتب EFFACER للتأكيد: ستحذف البيانات بعد نسخة احتياطية.", 422);
    }

    /// <summary>
    /// The routes are added to the api group, so their paths are relative to that group's prefix.
    /// </summary>
    static partial void MapServiceRoutes(WebApplication app, RouteGroupBuilder api, ServerContext s)
    {
        // Data reset: the manager, on the server PC; GET counts what would go, POST takes the "avant-reinitialisation"
        // copy first, then erases keeping the configuration, put back as it was (DemoSeeding.Snapshot/Restore), while
        // no sample data can be written (DemoSeeding.Open/Close).
        void ResetAllowed(HttpContext c)
        {
            // The role check runs before the PC check, so the SERVER_PC_ONLY refusal (403) is
            // reached only after that check.
            RequireAdmin(ApiScope(c), "La réinitialisation des données se fait par le responsable. / إعادة ضبط البيانات يقوم بها المسؤول.");
            if (!OnServerPc(c))
                throw new RuleException("SERVER_PC_ONLY", "La réinitialisation des données se fait sur le PC du serveur lui-même. / إعادة ضبط البيانات تتم على حاسوب الخادم نفسه.", 403);
        }
        // The GET runs the same guard but changes nothing: it only returns DataReset.CountsAsync
        // for the hub's current source, so a client can show what a reset would remove.
        api.MapGet("/reinitialisation", async (HttpContext c, CancellationToken ct) => { ResetAllowed(c); return Results.Ok(await DataReset.CountsAsync(s.hub.Current.Source, ct)); });
        api.MapPost("/reinitialisation", async (ResetRequest r, HttpContext c, CancellationToken ct) =>
        {
            ResetAllowed(c);
            // The caller's password is checked before the EFFACER word, and both come before
            // anything is opened, copied or erased.
            await s.RequirePasswordAsync(r?.MotDePasse, c, ct);
            RequireEraseConfirmation(r!.Confirmation);
            // The caller's public session key is passed, or "" when the user has none; the finally
            // below calls Close even when the backup, erase or restore throws.
            DemoSeeding.Open(s.sessions.PublicOf(c.User) ?? "", null);
            try
            {
                // hub.Current is read once, so the backup, snapshot, erase, restore and final
                // counts all work on the same set of connections.
                var d = s.hub.Current;
                // The install root comes from EVSARIA_INSTALL_ROOT, or Installation.DefaultRoot
                // when that variable is unset. Because the backup comes first, a failure here
                // throws before any table is touched.
                var copies = await DataReset.BackupAsync(Environment.GetEnvironmentVariable("EVSARIA_INSTALL_ROOT") ?? Installation.DefaultRoot, d.Connection, d.DocumentConnection, ct);
                // The configuration is read before the erase and written back after it, with an
                // empty set as RestoreAsync's third argument.
                var configuration = await DemoSeeding.SnapshotAsync(d.Source, ct);
                var tables = await DataReset.EraseAsync(d.Source, d.DocumentConnection, ct, keepConfig: true);
                await DemoSeeding.RestoreAsync(d.Source, configuration, new HashSet<string>(), ct);
                // Commerce's caches are cleared after the restore, so later requests read the new
                // state and not data from before the reset.
                Commerce.ForgetCaches();
                // "restes" holds counts taken after the restore, so the caller sees what is left
                // next to the copies made and the tables erased.
                return Results.Ok(new { ok = true, copies, tables, restes = await DataReset.CountsAsync(d.Source, ct) });
            }
            finally { DemoSeeding.Close(); }
        });
        // The checks run in this order: role, licence (402), service configured (409), starting
        // password changed (409), licence installed (409). Only then does any network call happen.
        api.MapPost("/acces-distant/auto", async (RemoteAuto r, HttpContext c, CancellationToken ct) =>
        {
            RequireAdmin(ApiScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
            if (!await s.RemoteAllowedAsync()) throw new RuleException("REMOTE_NOT_LICENSED", "Votre licence ne comprend pas l’accès à distance. / رخصتك لا تشمل الوصول عن بعد.", 402);
            // Both the remote object and the service URL must be present. The message is
            // s.remoteIssue when set, otherwise a general one.
            if (s.remote is null || string.IsNullOrEmpty(s.remoteService)) throw new RuleException("REMOTE_UNAVAILABLE", s.remoteIssue ?? "L’accès à distance n’est pas disponible sur cette installation. / الوصول عن بعد غير متاح في هذا التثبيت.", 409);
            if (s.accounts.StillDefault("responsable"))
                throw new RuleException("REMOTE_DEFAULT_PASSWORD", "Changez d’abord le mot de passe de départ du responsable (1234) : sinon n’importe qui pourrait entrer depuis Internet. / غيّر أولا كلمة السر الأولية للمسؤول (1234): وإلا يمكن لأي شخص الدخول من الإنترنت.", 409);
            // A missing licence record fails here because its InstallId and ActivationCode are
            // needed in the request body.
            var lic = await LicenceStore.ReadAsync(s.source, ct)
                ?? throw new RuleException("REMOTE_LICENCE", "Licence non installée sur ce serveur : l’accès automatique n’est pas possible. / الرخصة غير مثبتة على هذا الخادم: الوصول التلقائي غير ممكن.", 409);
            // A null name becomes ""; anything longer than 80 characters after trimming is cut to
            // its first 80.
            var nom = (r?.Nom ?? "").Trim();
            if (nom.Length > 80) nom = nom[..80];
            // The 45-second timeout bounds the call; the client is disposed at the end of the
            // handler.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            HttpResponseMessage res;
            // The body carries the installation code derived from InstallId, the activation code,
            // the remote pairing key and the name. An HttpRequestException or
            // TaskCanceledException (timeout or cancelled token) becomes a 503 asking the user to
            // check the Internet connection.
            try { res = await http.PostAsJsonAsync(s.remoteService, new { installCode = LicenceCodes.InstallationCode(lic.InstallId), licenceCode = lic.ActivationCode, cleAppariement = s.remote.PairingKey(), nom }, ct); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { throw new RuleException("REMOTE_SERVICE", "Impossible de joindre le service d’accès à distance : vérifiez que ce PC a bien Internet, puis réessayez. / تعذر الاتصال بخدمة الوصول عن بعد: تحقق من أن هذا الحاسوب متصل بالإنترنت ثم أعد المحاولة.", 503); }
            using (res)
            {
                JsonNode? body = null;
                // A body that is not valid JSON is ignored, and body stays null; the lookups below
                // then fall back to their default texts.
                try { body = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)); } catch (System.Text.Json.JsonException) { }
                // A service error code X becomes "REMOTE_X"; with no code it is "REMOTE_SERVICE".
                // The service's message is used when present. The status is 429 only when the
                // service answered TooManyRequests; every other failure gives 409.
                if (!res.IsSuccessStatusCode)
                    throw new RuleException(body?["code"]?.GetValue<string>() is { Length: > 0 } code ? "REMOTE_" + code : "REMOTE_SERVICE",
                        body?["message"]?.GetValue<string>() ?? "Le service d’accès à distance n’a pas pu créer votre adresse. Réessayez plus tard. / لم تتمكن خدمة الوصول عن بعد من إنشاء عنوانك. أعد المحاولة لاحقا.",
                        res.StatusCode == HttpStatusCode.TooManyRequests ? 429 : 409);
                // A success status is not enough: both "jeton" and "adresse" must be non-empty
                // strings, otherwise the reply counts as incomplete (502).
                string? token = body?["jeton"]?.GetValue<string>(), address = body?["adresse"]?.GetValue<string>();
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(address))
                    throw new RuleException("REMOTE_SERVICE", "Réponse incomplète du service d’accès à distance. / رد ناقص من خدمة الوصول عن بعد.", 502);
                // The caller's identity name is recorded, or "" when there is none.
                s.remote.ActivateAutomatic(token, address, c.User.Identity?.Name ?? "");
            }
            // View gets false here, while the GET route passes whether the request came through
            // the relay.
            return Results.Ok(s.remote.View(false));
        });
    }
}
