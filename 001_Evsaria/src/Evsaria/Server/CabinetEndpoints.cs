using Evsaria.Core;
using Evsaria.Postgres;

namespace Evsaria.Server;

/// <summary>
/// Mode Cabinet : plusieurs entreprises derrière un même poste — le responsable crée des dossiers
/// (chacun une base PostgreSQL isolée), on ouvre celui d’un client, puis « fermer » ramène la
/// session à sa base d’accueil. L’activation exige le responsable, hors mode distant.
/// </summary>
internal static class CabinetEndpoints
{
    public static void MapCabinetEndpoints(
        this RouteGroupBuilder api, DossierHub hub, CabinetRegistry cabinet, LabSessions sessions, LicenceService licence)
    {
        // Licence du poste PC actuel (hors grâce, hors essai) : faut-il la couverture Cabinet ?
        async Task<(bool Cabinet, int MaxSites)> PosteCouvert()
        {
            var st = await licence.StatusAsync();
            // When the licence is not enforced or is in trial, every file is covered and MaxSites
            // 0 means no quota; a grant without Cabinet yields (false, 1), so only file 1 stays
            // openable.
            if (!st.Enforced || st.State == "Trial") return (true, 0);
            var g = st.Grant;
            return g is { Cabinet: true } ? (true, g.MaxSites) : (false, 1);
        }

        static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
        static string Actor(HttpContext c) => c.User.Identity?.Name ?? "";

        static void RequireHead(Scope s)
        {
            if (s.Role != Role.Admin)
                throw new RuleException("FORBIDDEN", "Seul le responsable du cabinet gère les dossiers. / وحده مسؤول المكتب يدير الملفات.", 403);
        }

        async Task RequireHeadAsync(Scope s, CancellationToken ct)
        {
            RequireHead(s);
            if (!await cabinet.ManagesAllAsync(s, ct))
                throw CabinetRegistry.NotHead();
        }

        Task<IReadOnlySet<int>?> AccessAsync(Scope s, CancellationToken ct) => cabinet.AccessOfAsync(s, ct);

        // État du mode Cabinet + liste des dossiers (le responsable : tous, archivés compris ;
        // les autres : les seuls dossiers qui leur sont confiés). Côté API : le navigateur ne
        // met pas en cache (en cache, un statut d’une session précédente s’affiche alors que le
        // cabinet est activé).
        api.MapGet("/dossiers", async (HttpContext c, CancellationToken ct) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            var s = ScopeOf(c);
            var (allowed, max) = await PosteCouvert();
            int current = sessions.DossierOf(c.User);
            if (!cabinet.Enabled)
                return Results.Ok(new
                {
                    enabled = false,
                    orphans = cabinet.Orphans > 0 && s.Role == Role.Admin,
                    quota = new { allowed, max }, current = (int?)null, dossiers = Array.Empty<object>(),
                    creation = (DossierCreation?)null, head = s.Role == Role.Admin,
                });
            var access = await AccessAsync(s, ct);
            // A null access set means the account sees every file; an Admin with a restricted list
            // is not the full head and gets no creation progress.
            bool head = s.Role == Role.Admin && access is null; // responsable de plein droit
            var dossiers = (await cabinet.ListAsync(ct))
                .Where(d => access is null || access.Contains(d.Numero))
                .Select(d => new
                {
                    numero = d.Numero, nom = d.Nom, nif = d.Nif, ville = d.Ville,
                    creeLe = d.CreeLe, archive = d.Archive, dernierAcces = d.DernierAcces,
                    // ouvrable : pas archivé ET couvert par la licence (le n°1 l’est toujours)
                    ouvrable = !d.Archive && (allowed || d.Numero == 1),
                }).ToArray();
            return Results.Ok(new
            {
                enabled = true,
                quota = new { allowed, max },
                current = current > 0 ? current : (int?)null,
                dossiers,
                // progression d’une création en cours : pour le responsable de plein droit seulement
                creation = head ? cabinet.Creation : null, head,
                berceau = s.Role == Role.Admin,
            });
        });

        // Activer le mode : première conversion bureau → cabinet (le dossier n°1, voir CabinetRegistry).
        // Seul le responsable, et depuis le poste uniquement (pas à distance).
        api.MapPost("/dossiers/activer", async (DossierFields r, HttpContext c, CancellationToken ct) =>
        {
            var s = ScopeOf(c);
            RequireHead(s);
            // The "distant" item marks a remote request; activation is allowed only from the
            // practice's own machine.
            if (c.Items.ContainsKey("distant"))
                throw new RuleException("REMOTE_FORBIDDEN",
                    "Le mode Cabinet s’active depuis le PC du cabinet, pas à distance. / وضع المكتب يفعل من حاسوب المكتب، وليس عن بعد.", 403);
            if (!(await PosteCouvert()).Cabinet) throw NotLicensed();
            await cabinet.EnableAsync(r.Nom ?? "", r.Nif, r.Ville, Actor(c), ct);
            // Activation converts the current database into file 1, so the caller's session is
            // placed on it straight away.
            sessions.SetDossier(c.User, 1); // la session ouvre le dossier n°1
            return Results.Ok(new { enabled = true, current = 1 });
        });

        // Ouvrir un dossier : confié au compte, non archivé, couvert par la licence, base conforme
        // au registre ; le compte (et ceux à code de caisse communs) est recopié dans sa base.
        api.MapPost("/dossiers/ouvrir", async (DossierOpen r, HttpContext c, CancellationToken ct) =>
        {
            if (!cabinet.Enabled)
                throw new RuleException("CABINET_OFF", "Le mode Cabinet n’est pas activé. / وضع المكتب غير مفعل.", 409);
            var s = ScopeOf(c);
            var d = await cabinet.GetAsync(r.Numero, ct)
                ?? throw new RuleException("DOSSIER_UNKNOWN", "Dossier inconnu. / ملف غير معروف.", 404);
            if (await AccessAsync(s, ct) is { } access && !access.Contains(d.Numero))
                throw CabinetRegistry.NotEntrusted();
            if (d.Archive)
                throw new RuleException("DOSSIER_ARCHIVED",
                    "Ce dossier est archivé : le responsable peut le rouvrir (« Désarchiver »). / هذا الملف مؤرشف: يمكن للمسؤول إعادة فتحه.", 409);
            var (allowed, max) = await PosteCouvert();
            if (d.Numero != 1 && !allowed) throw NotLicensed();
            // seuls les premiers dossiers actifs (par numéro) entrent dans le quota de la licence
            if (max > 0 && d.Numero != 1 && !(await cabinet.ListAsync(ct))
                    .Where(x => !x.Archive)
                    .OrderBy(x => x.Numero)
                    .Take(max)
                    .Any(x => x.Numero == d.Numero))
                throw new RuleException("LICENCE_DOSSIERS",
                    $"Votre licence couvre {max} dossier(s) : archivez les dossiers terminés ou demandez une licence avec plus de dossiers. / رخصتك تغطي {max} ملف(ات): أرشف الملفات المنتهية أو اطلب رخصة بملفات أكثر.", 402);
            // hors comptes de départ, le compte doit exister encore et être actif
            if (s.UserId != LabIds.Manager && s.UserId != LabIds.Seller
                && (await UsersSchema.FindForLoginAsync(hub.Master.Source, LabIds.Tenant, Actor(c), ct) is not { Item1: { Active: true } user }
                    || user.Id != s.UserId))
                throw new RuleException("AUTH_REQUIRED", "Ce compte n’est plus actif : reconnectez-vous. / هذا الحساب لم يعد نشطا: أعد الدخول.", 401);
            var target = hub.Get(d.Numero);
            var identity = await CabinetRegistry.ReadIdentityAsync(target.Source, ct);
            // Only file 1 may have its identity rewritten when absent, since it is the database
            // converted on activation; any other file with no identity is refused below.
            if (identity is null && d.Numero == 1)
            {
                await CabinetRegistry.RepairIdentityAsync(target.Source, 1, d.Identite, ct);
                identity = (d.Identite, 1);
            }
            // Both the identity and the number stored in the file's database must match the
            // registry, so a database attached to the wrong number cannot be opened.
            if (identity is not { } id || id.Item1 != d.Identite || id.Item2 != d.Numero)
                throw new RuleException("DOSSIER_IDENTITY",
                    "La base de ce dossier ne correspond pas au registre : ouverture refusée. Appelez l’assistance. / قاعدة هذا الملف لا تطابق السجل: رفض الفتح. اتصل بالدعم.", 409);
            // The two starting accounts are skipped; for any other account, a failed copy is only
            // logged so the file still opens, and the account may then be missing in that
            // database.
            if (d.Numero != 1 && s.UserId != LabIds.Manager && s.UserId != LabIds.Seller)
            {
                try { await UsersSchema.MirrorAsync(hub.Master.Source, target.Source, LabIds.Tenant, s.UserId, ct); }
                catch (Npgsql.NpgsqlException ex) { Console.Error.WriteLine($"Copie du compte dans le dossier {d.Numero} : {ex.Message}"); }
            }
            // Accounts sharing a till code are copied into the file too, except the starting
            // accounts and the caller, who was already handled above. A database error stops the
            // remaining copies but not the opening.
            if (d.Numero != 1)
            {
                try
                {
                    var pins = await cabinet.CommonPinsAsync(d.Numero, ct);
                    foreach (var pin in pins ?? Array.Empty<(Guid, string, DateTimeOffset)>())
                        if (pin.Item1 != LabIds.Manager && pin.Item1 != LabIds.Seller && pin.Item1 != s.UserId)
                            await UsersSchema.MirrorAsync(hub.Master.Source, target.Source, LabIds.Tenant, pin.Item1, ct);
                }
                catch (Npgsql.NpgsqlException ex) { Console.Error.WriteLine($"Copie des comptes à code de caisse dans le dossier {d.Numero} : {ex.Message}"); }
            }
            sessions.SetDossier(c.User, d.Numero);
            await cabinet.TouchAsync(d.Numero, Actor(c), ct);
            return Results.Ok(new { numero = d.Numero, nom = d.Nom });
        });

        // Fermer le dossier ouvert : la session revient à sa base d’accueil.
        api.MapPost("/dossiers/fermer", (HttpContext c) =>
        {
            // 0 means no file open: the session returns to its home database.
            sessions.SetDossier(c.User, 0);
            return Results.Ok(new { current = (int?)null });
        });

        // Créer un dossier — longue (extension + copie de la base) : tâche de fond + suivi de
        // progression, un seul dossier à la fois. Responsable de plein droit seulement.
        api.MapPost("/dossiers/creer", async (DossierFields r, HttpContext c, CancellationToken ct) =>
        {
            var s = ScopeOf(c);
            await RequireHeadAsync(s, ct);
            var (allowed, max) = await PosteCouvert();
            if (!allowed) throw NotLicensed();
            // max is passed so the registry can enforce the quota at creation; only one creation
            // runs at a time.
            int numero = await cabinet.StartCreationAsync(r.Nom ?? "", r.Nif, r.Ville, Actor(c), max, ct);
            return Results.Ok(new { numero, creation = cabinet.Creation });
        });

        // Progression de la création en cours (responsable de plein droit seulement).
        // Sans cache : l’écran rappelle cet appel à intervalle régulier — un cache du navigateur
        // ferait rester la barre bloquée.
        api.MapGet("/dossiers/creation", async (HttpContext c, CancellationToken ct) =>
        {
            await RequireHeadAsync(ScopeOf(c), ct);
            // The screen polls this endpoint; a cached reply would freeze the progress bar.
            c.Response.Headers.CacheControl = "no-store";
            return Results.Ok(cabinet.Creation);
        });

        // Renommer, changer le NIF ou la ville, archiver / désarchiver. Archiver un dossier ferme
        // les sessions qui l’ont ouvert.
        api.MapPost("/dossiers/{numero:int}/modifier", async (int numero, DossierChange r, HttpContext c, CancellationToken ct) =>
        {
            var s = ScopeOf(c);
            await RequireHeadAsync(s, ct);
            // désarchiver consomme une place : seulement si le quota de la licence (voir
            // PosteCouvert) a encore de la place parmi les dossiers actifs.
            if (r.Archive is false)
            {
                var (_, max) = await PosteCouvert();
                // Unarchiving needs a free slot: with max = 3 and three active files it is
                // refused. This check reads the list before the update, so it is not atomic with
                // it.
                if (max > 0 && (await cabinet.ListAsync(ct)).Count(d => !d.Archive) >= max)
                    throw new RuleException("LICENCE_DOSSIERS",
                        $"Votre licence couvre {max} dossier(s) actif(s). / رخصتك تغطي {max} ملف(ات) نشط(ة).", 402);
            }
            await cabinet.UpdateAsync(numero, r.Nom, r.Nif, r.Ville, r.Archive, Actor(c), ct);
            // Sessions are closed only after the update succeeds, so a rejected archive leaves
            // open sessions untouched.
            if (r.Archive == true)
                sessions.CloseDossier(numero); // les sessions ouvertes sur ce dossier le quittent
            return Results.Ok(await cabinet.GetAsync(numero, ct));
        });

        // Vue consolidée : résumé commercial du mois en cours (ventes TTC, nombre de tickets),
        // régime fiscal et dernière écriture du journal de chaque dossier actif, lus à la demande
        // dans la base de chacun. Responsable seulement, limité aux dossiers qui lui sont confiés.
        api.MapGet("/dossiers/tableau", async (HttpContext c, CancellationToken ct) =>
        {
            var s = ScopeOf(c);
            RequireHead(s);
            c.Response.Headers.CacheControl = "no-store";
            var access = await AccessAsync(s, ct);
            var now = DateTimeOffset.UtcNow;
            // The month starts at UTC midnight on the 1st, and the upper bound is one minute past
            // now, so sales recorded this very minute are still counted.
            var month = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
            // Statistics are read under the starting Manager scope with the Admin role, not the
            // caller's, so the same figures are returned for every file whatever the caller's own
            // rights.
            var sys = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Admin);
            // lecture bornée (4 en parallèle) : pas d’ouverture simultanée de tous les dossiers
            using var gate = new SemaphoreSlim(4);
            var rows = await Task.WhenAll((await cabinet.ListAsync(ct))
                .Where(d => !d.Archive && (access is null || access.Contains(d.Numero)))
                .Select(async d =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    var src = hub.Get(d.Numero).Source;
                    var st = await CommercialStatistics.ReadAsync(src, sys, month, now.AddMinutes(1), ct);
                    string? regime = null, statut = null;
                    await using (var q = src.CreateCommand(
                        "SELECT COALESCE(payload->>'regime',payload->>'Regime'),COALESCE(payload->>'status',payload->>'Status') FROM evsaria_l0.fiscal_regimes WHERE effective_from<=current_date ORDER BY effective_from DESC, at DESC LIMIT 1"))
                    await using (var r = await q.ExecuteReaderAsync(ct))
                        if (await r.ReadAsync(ct)) { regime = r.IsDBNull(0) ? null : r.GetString(0); statut = r.IsDBNull(1) ? null : r.GetString(1); }
                    DateTimeOffset? last = null;
                    await using (var q = src.CreateCommand("SELECT max(at) FROM evsaria_l0.audit"))
                        if (await q.ExecuteScalarAsync(ct) is DateTime t) last = new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc));
                    return (object)new { numero = d.Numero, nom = d.Nom, total = st.Sales.TotalMinor, tickets = st.Sales.Count,
                        regime, aConfirmer = statut == "a_confirmer", dernierJournal = last, probleme = (string?)null };
                }
                catch (Exception ex) when (ex is Npgsql.NpgsqlException or RuleException or InvalidOperationException)
                { return (object)new { numero = d.Numero, nom = d.Nom, total = 0L, tickets = 0L, regime = (string?)null,
                    aConfirmer = false, dernierJournal = (DateTimeOffset?)null, probleme = ex.Message }; }
                finally { gate.Release(); }
            }));
            return Results.Ok(new { mois = month, dossiers = rows });
        });

        // Accès aux dossiers confiés à un compte : tous (par défaut) ou les seuls dossiers cochés.
        // Responsable de plein droit seulement.
        api.MapGet("/dossiers/acces/{userId:guid}", async (Guid userId, HttpContext c, CancellationToken ct) =>
        {
            await RequireHeadAsync(ScopeOf(c), ct);
            var list = await cabinet.AccessAsync(userId, ct); // null = tous les dossiers
            bool all = list is null;
            return Results.Ok(new { all, numeros = list is null ? Array.Empty<int>() : list.Order().ToArray() });
        });
        api.MapPost("/dossiers/acces", async (DossierAccess r, HttpContext c, CancellationToken ct) =>
        {
            var s = ScopeOf(c);
            await RequireHeadAsync(s, ct);
            // le compte de départ garde tous les dossiers, et le responsable ne se réduit pas
            // lui-même l’accès (il ne pourrait plus rien gérer) : refus signalé
            if (r.Numeros is { Length: > 0 } && (r.UserId == s.UserId || r.UserId == LabIds.Manager))
                throw new RuleException("CABINET_SELF",
                    "Ce compte garde tous les dossiers : on ne limite ni son propre compte ni le compte de départ « responsable ». / هذا الحساب يحتفظ بكل الملفات: لا يحدد حسابك الخاص ولا حساب البداية « المسؤول ».", 409);
            if (r.Numeros is { Length: > 0 }) // au moins un dossier de la liste doit exister
            {
                var wanted = r.Numeros;
                // Only one listed number has to exist; unknown numbers in the same list are still
                // saved.
                if (!(await cabinet.ListAsync(ct)).Any(d => wanted.Contains(d.Numero)))
                    throw new RuleException("DOSSIER_UNKNOWN",
                        "Aucun de ces dossiers n’existe. / لا يوجد أي من هذه الملفات.", 404);
            }
            // An empty array is stored as null, which means every file.
            await cabinet.SetAccessAsync(r.UserId, r.Numeros is { Length: > 0 } ? r.Numeros : null, Actor(c), ct);
            // les dossiers retirés de la liste du compte : ses sessions qui y sont encore posées
            // les quittent aussitôt
            if (r.Numeros is { Length: > 0 } keep)
                foreach (var d in await cabinet.ListAsync(ct))
                    if (!keep.Contains(d.Numero))
                        sessions.CloseDossier(d.Numero, r.UserId);
            return Results.Ok(new { saved = true });
        });
    }

    private static RuleException NotLicensed() => new(
        "LICENCE_CABINET",
        "Votre licence ne comprend pas l’offre Cabinet (plusieurs entreprises) : demandez-la à votre revendeur, " +
        "puis cliquez sur « Mettre à jour ma licence » (Réglages › Licence). / " +
        "رخصتك لا تشمل عرض المكتب (عدة مؤسسات): اطلبه من بائعك ثم اضغط « تحديث رخصتي ».",
        StatusCodes.Status402PaymentRequired);

    // Identité d’un dossier (activation, création).
    public sealed record DossierFields
    {
        public string? Nom { get; init; }
        public string? Nif { get; init; }
        public string? Ville { get; init; }
    }

    // Dossier à ouvrir.
    public sealed record DossierOpen(int Numero);

    // Modification d’un dossier : champs laissés vides = inchangés.
    public sealed record DossierChange
    {
        public string? Nom { get; init; }
        public string? Nif { get; init; }
        public string? Ville { get; init; }
        public bool? Archive { get; init; }
    }

    // Dossiers confiés à un compte (vide ou absent = tous).
    public sealed record DossierAccess(Guid UserId, int[]? Numeros);
}
