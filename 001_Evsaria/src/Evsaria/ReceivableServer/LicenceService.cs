using System.Net.Http.Json;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Microsoft.AspNetCore.Http;
using Npgsql;

namespace Evsaria.ReceivableServer;

/// <summary>Licence même base que DCaisse : 7 jours d’essai, clé par téléphone, et conseil en ligne optionnel (mode Limite) — voir DOC/HOTSPOT.md « Contrôle à distance des licences ». Le serveur ne loue jamais de licence : il dit juste, chaque jour, si la vôtre a toujours lieu d’être ; sans réponse, rien ne change.</summary>
public sealed class LicenceService
{
    /// <summary>Client réutilisé pour le conseil en ligne (au plus un appel par jour).</summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private NpgsqlDataSource bgm;
    private string bgn;
    private LicenceStatus? cached;
    private DateTime cachedAt;
    private readonly SemaphoreSlim gate;
    private DateTimeOffset? checkedAt;
    private string? checkNote;
    public LicenceService(NpgsqlDataSource source, string defaultUrl) { bgm = source; bgn = defaultUrl; gate = new(1, 1); }

    /// <summary>Secret de récupération (option Paramètres ix.0047) : envoyé dans l’appel au conseil, pour que
    /// DCaisse puisse relancer la récupération d’une clé oubliée. Réglé au démarrage du serveur (Program.cs) ;
    /// null sur une version sans récupération = rien d’envoyé, réponse inchangée.</summary>
    public Func<string?>? RecoverySecret { get; set; }

    /// <summary>Adresse du conseil pour un poste : la sienne, à défaut celle du serveur.</summary>
    public string? UrlOf(LicenceRow row) =>
        !string.IsNullOrWhiteSpace(row.OnlineUrl) ? row.OnlineUrl : bgn;

    public async Task<LicenceStatus> StatusAsync(bool fresh = false, CancellationToken ct = default)
    {
        // Cache 30 s : la barrière d’écriture et chaque chargement de page passent ici.
        if (!fresh && cached is not null && DateTime.UtcNow - cachedAt < TimeSpan.FromSeconds(30)) return cached;
        // Une seule évaluation à la fois : le cache 30 s ne servait qu'aux rafales (le remboursement
        // re-validait une facture juste lue), pas aux appels concurrents — d'où plusieurs relectures
        // et réécritures de la même ligne trial_last_seen By-9.13.
        await gate.WaitAsync(ct);
        // The cache time is set only after a successful evaluation. If ComputeAsync throws, the
        // old cached value stays and the gate is still released.
        try { cached = await ComputeAsync(ct); cachedAt = DateTime.UtcNow; return cached; }
        finally { gate.Release(); }
    }

    private async Task<LicenceStatus> ComputeAsync(CancellationToken ct)
    {
        var row = await LicenceStore.ReadAsync(bgm, ct);
        if (row is null)
        {
            // Installation antérieure à la licence sur PostgreSQL : null = pas de passerelle, tout permis (ini-9.120).
            LicencePolicy.LicensedModules = () => null;
            // Base sans licence : rien n’est accordé (cas anormal — le serveur l’initialise au démarrage).
            LicencePolicy.Licensed = () => false;
            // With no licence row, every module is left open but Licensed is false. The status
            // carries no installation code and no trial dates.
            return new(false, "Lab", "Laboratoire : licence non installée", "", null, 0, null, null, [], 0, false, false, null, false, null, null, null);
        }
        var code = LicenceCodes.InstallationCode(row.InstallId);
        var now = DateTimeOffset.UtcNow;
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        LicenceGrant? grant = null;
        if (row.ActivationCode is not null)
        {
            // An unreadable stored code is treated as absent, so the installation falls back to
            // trial rules instead of failing.
            try { grant = LicenceCodes.Read(code, row.ActivationCode); }
            catch (RuleException) { grant = null; }   // code invalide → mode essai
        }
        var postes = await LicenceStore.PostesAsync(bgm, ct);
        // By-9.48 : base centrale installée sur plusieurs PC — le compte suit les machines, pas les lignes de
        // poste_installation (plusieurs Windows peuvent voir sous le même nom de poste) ; intégré côté serveur (By-9.17).
        // Fenêtre de 30 jours : le PC de la réception relevé ce mois-ci compte bien plus loin qu’aujourd’hui (cf. poste_control.cs).
        var active = LicencePostes.CountMachines(postes.Where(p => p.LastSeen >= now.AddDays(-30)));
        // Unlike UrlOf, this treats an empty OnlineUrl as set, so a blank OnlineUrl overrides the
        // server default here.
        var online = !string.IsNullOrWhiteSpace(row.OnlineUrl ?? bgn);
        var trialEnd = row.TrialStartedAt.AddDays(7);
        // Days left round up: 6.2 days before trialEnd gives 7, and any fraction of a day left
        // counts as a full day. The value stays at zero once trialEnd has passed.
        var left = Math.Max(0, (int)Math.Ceiling((trialEnd - now).TotalDays));
        if (grant is not null)
        {
            var licensed = LicenceCodes.Licensed(grant);
            // Par instruction : fermer un module payant le verrouille côté serveur (les routes sans garde
            // le refusent), pas seulement dans l’interface.
            LicencePolicy.LicensedModules = () => licensed;
            // Licensed and LicensedModules are global delegates reset on every evaluation. Each
            // branch of ComputeAsync sets both, so the last status computed decides what the gate
            // allows.
            LicencePolicy.Licensed = () => true;
            // A licence with no EndsOn never expires. Otherwise the desk warning starts 30 days
            // before the end, e.g. EndsOn minus today = 12 shows "12 jour(s)".
            var expired = grant.EndsOn is { } ends0 && today > ends0;
            string? desk = expired
                ? $"Licence terminée le {grant.EndsOn:dd/MM/yyyy} : le logiciel est en lecture seule. Renouvelez-la dans Réglages › Licence. / انتهت الرخصة في {grant.EndsOn:dd/MM/yyyy}: البرنامج للقراءة فقط. جدّدها في الإعدادات › الرخصة."
                : grant.EndsOn is { } ends && ends.DayNumber - today.DayNumber <= 30
                    ? $"Licence valable jusqu’au {ends:dd/MM/yyyy} ({ends.DayNumber - today.DayNumber} jour(s)) : pensez à la renouveler. / الرخصة صالحة إلى غاية {ends:dd/MM/yyyy} ({ends.DayNumber - today.DayNumber} يوم): فكر في تجديدها."
                    : null;
            string warehouse = expired ? "Expired" : "Active";
            string warehouseWarn = grant.Developer ? "Licence développeur" : expired ? "Licence terminée" : "Licence active";
            return new(true, warehouse, warehouseWarn, code, row.TrialStartedAt, 0, grant, row.ActivatedAt, postes, active,
                expired, false, desk, online, row.OnlineKey, checkedAt, checkNote);
        }
        // Base neuve encore hors licence (avant l'écran de démarrage garanti côté serveur) : rien de
        // verrouillé — seul le compte regarde si l'essai a expiré.
        LicencePolicy.LicensedModules = () => null;
        LicencePolicy.Licensed = () => false;
        // Horloge du PC remontée en arrière (une seule fois, miment d'un essai infini) :
        // l'essai ne repart pas, tant que l'heure revenue n'a pas rattrapé celle déjà vue.
        var seenAt = row.MaxSeenAt is { } m && m > row.TrialStartedAt ? m : row.TrialStartedAt;
        // Rolled-back clock check: seenAt is the later of MaxSeenAt and TrialStartedAt, so the
        // trial can never be reset by moving the clock before its start. The one-day margin
        // tolerates small clock drift; e.g. seen on the 10th at noon, a clock reading the 9th at
        // 13:00 still passes, one reading the 9th at 11:00 stops the trial.
        if (now < seenAt.AddDays(-1))
            return new(true, "TrialExpired", "Horloge du PC en retard", code, row.TrialStartedAt, 0, null, null, postes, active, true, false,
                $"L’horloge de ce PC est en retard (Evsaria a déjà vu le {seenAt.ToOffset(TimeSpan.FromHours(1)):dd/MM/yyyy}) : l’essai est arrêté. Remettez la bonne date et la bonne heure dans Windows, puis rechargez la page. Si cette date était fausse (PC réglé en avance par erreur), demandez une clé de licence à votre fournisseur. / ساعة هذا الجهاز متأخرة (رأى البرنامج تاريخ {seenAt.ToOffset(TimeSpan.FromHours(1)):dd/MM/yyyy}): توقفت التجربة. أعد ضبط التاريخ والساعة الصحيحين في ويندوز ثم أعد تحميل الصفحة. إذا كان ذلك التاريخ خاطئا (جهاز مضبوط مسبقا عن خطأ)، اطلب مفتاح رخصة من مزودك.", online, row.OnlineKey, checkedAt, checkNote);
        // MaxSeenAt is written at most once a minute, since every status evaluation not served
        // from the cache passes here. This only runs in trial mode, after the rollback check, so a
        // clock set back never lowers the stored value.
        if (row.MaxSeenAt is not { } seen || now > seen.AddMinutes(1))
        {
            // A failed write is ignored; the previous MaxSeenAt stays in place and the trial end
            // still comes from TrialStartedAt, so the days left are not increased.
            try { await LicenceStore.SeenAsync(bgm, now, ct); }
            catch (PostgresException) { /* écriture impossible : l’essai ne compte pas moins que prévu */ }
        }
        if (now < trialEnd)
            return new(true, "Trial", $"Version d’essai : {left} jour(s) restant(s)", code, row.TrialStartedAt, left, null, null, postes, active, false, false,
                left <= 3 ? $"Version d’essai : il reste {left} jour(s). Activez la licence dans Réglages › Licence. / نسخة التجربة: بقي {left} يوم. فعّل الرخصة في الإعدادات › الرخصة." : null, online, row.OnlineKey, checkedAt, checkNote);
        return new(true, "TrialExpired", "Période d’essai terminée", code, row.TrialStartedAt, 0, null, null, postes, active, true, false,
            "Période d’essai terminée : vos données restent consultables, mais vous ne pouvez plus vendre ni enregistrer. Activez la licence (Réglages › Licence) pour continuer à travailler. / انتهت فترة التجربة: تبقى بياناتكم قابلة للاطلاع، لكن لا يمكنكم البيع ولا التسجيل. فعّلوا الرخصة (الإعدادات › الرخصة) لمواصلة العمل.", online, row.OnlineKey, checkedAt, checkNote);
    }

    /// <summary>Licence par téléphone (sans Internet sur le serveur) : coller le code de l’édition, comme DCaisse.</summary>
    public async Task<LicenceStatus> ActivateAsync(string activation, CancellationToken ct = default)
    {
        var row = await LicenceStore.ReadAsync(bgm, ct) ?? throw new RuleException("LICENCE_NOT_INSTALLED", "Licence non installée sur cette base : lancer le serveur une fois avec --init-licence. / الرخصة غير مثبتة على قاعدة البيانات هذه: شغّل الخادم مرة واحدة مع --init-licence.", 409);
        // Vérifie le format/empreinte immédiatement ET la fin de licence datée, pour répondre
        // sans attendre le premier passage d’une tâche de fond ; TOUT reste en base (§282dd).
        var grant = LicenceCodes.Read(LicenceCodes.InstallationCode(row.InstallId), activation);
        // By-9.61 : une licence datée dont la date est passée, recopiée telle quelle, n’active rien
        // désormais : on oblige à demander le code de RENOUVELLEMENT (même numéro d’installation,
        // nouvelle date, base intacte) au lieu d’un code périmé.
        if (grant.EndsOn is { } ends && ends < DateOnly.FromDateTime(DateTime.UtcNow))
            throw new RuleException("LICENCE_ENDED", $"Ce code a pris fin le {ends:dd/MM/yyyy} : demandez un code de renouvellement. / انتهى هذا الرمز في {ends:dd/MM/yyyy}: اطلب رمز تجديد.", 422);
        // The code is stored in its cleaned form. RefreshOnlineAsync compares against this form to
        // detect an unchanged code.
        await LicenceStore.ActivateAsync(bgm, LicenceCodes.Clean(activation), DateTimeOffset.UtcNow, ct);
        // Fin du mode Limite (By-9.43) : le filigrane est retiré de tous les PDF dès l'activation, au lieu
        // d'attendre le prochain demarrage du serveur.
        await CompanySchema.ClearTrialModeAsync(bgm, ct);
        // ForgetCaches runs before the fresh status, so no stale licence state survives the
        // activation.
        Commerce.ForgetCaches();
        return await StatusAsync(true, ct);
    }

    /// <summary>Licence par conseil en ligne (mode Limite, optionnel) : l’activation est honorée automatiquement
    /// à chaque conseil réussi. Message honnête en français si le service ne répond pas.</summary>
    public async Task<LicenceStatus> ActivateOnlineAsync(string key, CancellationToken ct = default)
    {
        var row = await LicenceStore.ReadAsync(bgm, ct) ?? throw new RuleException("LICENCE_NOT_INSTALLED", "Licence non installée sur cette base. / الرخصة غير مثبتة على قاعدة البيانات هذه.", 409);
        // An empty key falls back to the stored one, so the same key can be checked again without
        // pasting it.
        var k = string.IsNullOrWhiteSpace(key) ? row.OnlineKey : key;
        if (string.IsNullOrWhiteSpace(k)) throw new RuleException("LICENCE_KEY", "Collez la clé de licence reçue de votre fournisseur (elle ressemble à DLS-XXXX-XXXX). / الصق مفتاح الرخصة الذي استلمته من مزودك (يشبه DLS-XXXX-XXXX).", 422);
        k = Rules.Text(k, "Clé de licence", 60).Trim().ToUpperInvariant();
        var activation = await AskAsync(row, k, false, ct);   // RuleException en français si ça échoue
        await ActivateAsync(activation, ct);                  // même code contrôlé puis installé (By-9.6)
        // The key is saved only after ActivateAsync succeeds, so a refused or expired code never
        // stores the key.
        await LicenceStore.SetOnlineKeyAsync(bgm, k, ct);     // puis seulement : une clé refusée n’est pas mémorisée (By-9.2)
        checkedAt = DateTimeOffset.UtcNow; checkNote = null;
        return await StatusAsync(true, ct);
    }

    /// <summary>Conseil quotidien : ne change RIEN si le service ne répond pas ; la réponse refusée est seulement notée.</summary>
    public async Task<bool> RefreshOnlineAsync(CancellationToken ct = default)
    {
        var row = await LicenceStore.ReadAsync(bgm, ct);
        var key = row?.OnlineKey;
        // With no online key saved, no call is made and checkedAt is not updated.
        if (key is null) return false;
        try
        {
            var activation = await AskAsync(row!, key, true, ct);
            checkedAt = DateTimeOffset.UtcNow; checkNote = null;
            // If the service returns the code already stored, nothing is written and the status is
            // only recomputed. Any other code goes through the same checks as a code typed in by
            // hand.
            if (LicenceCodes.Clean(activation) == row!.ActivationCode) { await StatusAsync(true, ct); return false; }
            await ActivateAsync(activation, ct);
            return true;
        }
        catch (RuleException e)
        {
            checkedAt = DateTimeOffset.UtcNow; checkNote = e.Message;
            await StatusAsync(true, ct);
            return false;
        }
    }

    private async Task<string> AskAsync(LicenceRow row, string key, bool auto, CancellationToken ct)
    {
        // A blank OnlineUrl is not replaced by the server default here either, so it ends in
        // LICENCE_NO_URL.
        var url = row.OnlineUrl ?? bgn;
        if (string.IsNullOrWhiteSpace(url))
            throw new RuleException("LICENCE_NO_URL", "Adresse du serveur de licences non renseignée : utilisez l’activation par téléphone. / عنوان خادم الرخص غير مدخل: استعمل التفعيل عبر الهاتف.", 409);
        OnlineAnswer? body = null;
        HttpResponseMessage resp;
        try
        {
            resp = await http.PostAsJsonAsync($"{url.TrimEnd('/')}/activation",
                new { installation = LicenceCodes.InstallationCode(row.InstallId), licence_key = key, auto,
                      recovery_secret = RecoverySecret?.Invoke() }, ct);
            // A body that is not JSON or has an unexpected content type is treated as no answer.
            // The status code then decides the message.
            try { body = await resp.Content.ReadFromJsonAsync<OnlineAnswer>(ct); }
            catch (JsonException) { body = null; }
            catch (NotSupportedException) { body = null; }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new RuleException("LICENCE_OFFLINE", "Service de licences injoignable : vérifiez la connexion Internet du serveur, ou activez par téléphone avec le code d’installation. / تعذر الاتصال بخدمة الرخص: تحقق من اتصال الخادم بالإنترنت، أو فعّل عبر الهاتف برمز التثبيت.", 502);
        }
        // A success status without an activation code still counts as a refusal. The service's own
        // message is preferred over the generic text with the status code.
        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body?.Activation))
            throw new RuleException("LICENCE_REFUSED", body?.Message ?? $"Le service de licences a répondu « {(int)resp.StatusCode} » : réessayez plus tard, ou activez par téléphone. / أجابت خدمة الرخص « {(int)resp.StatusCode} »: أعد المحاولة لاحقا، أو فعّل عبر الهاتف.", 409);
        return body.Activation;
    }

    public async Task SetUrlAsync(string? url, CancellationToken ct = default)
    {
        var u = string.IsNullOrWhiteSpace(url) ? null : url.Trim();
        // Only https is accepted, except plain http to a loopback address. An empty or blank value
        // clears the URL, and the server default is used again by UrlOf.
        if (u is not null && (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))))
            throw new RuleException("LICENCE_URL", "Adresse invalide : elle commence par https:// / عنوان غير صالح: يجب أن يبدأ بـ https://", 422);
        await LicenceStore.SetOnlineUrlAsync(bgm, u, ct);
        await StatusAsync(true, ct);
    }

    /// <summary>Passe TOUJOURS la barrière licence : page d’erreur, activation, changement d’état, mises à jour,
    /// diagnostic, horodatage et coordonnées du poste, sauvegardes. Le compte admin lui-même est créé/modifié par
    /// les chemins de démarrage (Program.cs --user-*/--password), jamais via Commerce.UserCreate/UserResetAsync —
    /// comparé par chemin seul ici aussi (By-9.58).</summary>
    public static bool AlwaysAllowed(PathString p, string method) =>
        p.StartsWithSegments("/api/licence") || p == "/api/login" || p == "/api/logout" || p == "/api/csrf" || p == "/api/me" || p == "/api/lab-status" ||
        (p == "/api/modules" && HttpMethods.IsGet(method)) || p == "/api/me/password" || p == "/api/pair" ||
        // assistant fiscal (By-9.40, après activation + redémarrage) et alerte de sauvegarde hors ligne
        // (By-9.15) : deux postes passifs, jamais de vente ni d’enregistrement — la fermeture (By-9.52) pose le
        // même marqueur côté serveur, donc doit passer elle aussi
        p.StartsWithSegments("/api/premier-lancement") || p == "/api/backups/fermeture" ||
        p.StartsWithSegments("/api/mises-a-jour") ||   // vérifier / télécharger / appliquer, y compris en mode essai (By-9.21)
        p.StartsWithSegments("/api/incidents") ||      // diagnostic + copie du rapport : mode essai, fermeture, changement de licence, ville volé : s’expliquer et partager d’abord (By-9.23, By-9.56)
        p.StartsWithSegments("/api/changement-pc") ||  // changement de licence : remontée du nouveau code en mode essai ou verrouillé (By-9.56, By-9.71)
        (p == "/api/backups/run" && HttpMethods.IsPost(method)) ||  // sauvegarde juste avant de pousser une mise à jour (By-9.44)
        p == "/api/recuperation" || p == "/api/recovery/reset" ||                    // secret de récupération : en mode essai comme fermé, c’est l’info la plus utile (By-9.60 ; réglé depuis l’intranet, By-9.66)
        (p == "/api/users/password" && HttpMethods.IsPost(method));  // compte administrateur oublié, côté serveur, passage vérifié réservé aux admins plus bas dans le middleware (lockout réception, By-9.12)

    /// <summary>Configuration initiale passant avant la licence (dans l’ordre de Startup.tsx) : poste, adresse et
    /// réglages de l’entreprise, puis régime fiscal à choisir, puis horaire des sauvegardes.</summary>
    public static bool SetupPath(PathString p, string method) =>
        (p == "/api/modules" || p == "/api/pos-layout" || p == "/api/company" || p == "/api/fiscal/regime" ||
         p == "/api/backups/schedule" || p == "/api/bo/td") &&
            // GET : lire les valeurs pour le pré-remplissage (incl. BO ibt au chargement du POS, ih.0036).
            (HttpMethods.IsGet(method) || HttpMethods.IsPost(method)) ||
        p == "/api/backups/actions" && HttpMethods.IsGet(method);

    /// <summary>Réponse du service de licences : code d’activation, ou message de refus.</summary>
    private sealed record OnlineAnswer(string? Activation, string? Message);
}
