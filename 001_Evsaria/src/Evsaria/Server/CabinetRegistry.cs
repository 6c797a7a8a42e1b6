/*
 * Keeps a small registry database alongside the master database, which records the company
 * dossiers and which accounts each one is entrusted to. When that registry holds the
 * cabinet.dossiers table, the server runs in Cabinet mode and the hub is made strict; otherwise it
 * runs in Lab mode and only counts dossier databases that have no registry. LoadAsync must run
 * first, since Enabled gates almost every other method. EnableAsync creates the registry and
 * records the master as dossier 1. StartCreationAsync reserves a number under the gate, then a
 * background task creates the two databases and runs each init module as a child process before it
 * writes the registry row. Access rows feed the visibility checks and pin filters, where an
 * account with no rows is not confined.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Evsaria.Core;
using Evsaria.Postgres;
using Npgsql;

namespace Evsaria.Server;

/// <summary>
/// Le registre des dossiers — la base <db>_registre, à côté de la L0 : quelle entreprise n° N existe,
/// et « qui voit quoi » (le chef voit tout ; les autres, les entreprises pointées).
/// Base absente = mode Lab.
/// </summary>
public sealed class CabinetRegistry(DossierHub hub)
{
    /// <summary>
    /// Upper bound, after trimming, that Clean applies to every free-text field: name, tax number
    /// and town alike.
    /// </summary>
    public const int MaxNomLength = 120;
    /// <summary>
    /// Serializes EnableAsync and the check-then-reserve step of StartCreationAsync, so two callers
    /// can't both see "not enabled" or "no creation running".
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Idempotent DDL. Dossier numbers are limited to 1..9999, each access row must point to an
    /// existing dossier, and the journal has no key, so every call to Journal appends a row.
    /// </summary>
    private const string Schema = "CREATE SCHEMA IF NOT EXISTS cabinet;\r\nCREATE TABLE IF NOT EXISTS cabinet.dossiers(numero int PRIMARY KEY CHECK (numero BETWEEN 1 AND 9999), nom text NOT NULL, nif text, ville text,\r\n  cree_le timestamptz NOT NULL, cree_par text, archive boolean NOT NULL DEFAULT false, identite uuid NOT NULL UNIQUE, dernier_acces timestamptz);\r\nCREATE TABLE IF NOT EXISTS cabinet.acces(user_id uuid NOT NULL, numero int NOT NULL REFERENCES cabinet.dossiers(numero), PRIMARY KEY(user_id, numero));\r\nCREATE TABLE IF NOT EXISTS cabinet.journal(at timestamptz NOT NULL, compte text NOT NULL, action text NOT NULL, numero int, detail text);";

    /// <summary>
    /// Set by LoadAsync and EnableAsync; it also drives hub.Strict.
    /// </summary>
    public bool Enabled { get; private set; }
    public int Orphans { get; private set; }   // bases dN sans registre : restaurez le registre
    /// <summary>
    /// Shared progress state. StartCreationAsync sets it under the gate, then the background task
    /// updates it with no lock, and the dashboard reads it.
    /// </summary>
    public DossierCreation Creation { get; } = new();

    private string RegistryConnection
    {
        get
        {
            // Derived from the master connection each time it is read: the database becomes
            // "<master>_registre" and the pool is capped at 4, so a default Npgsql pool of 100
            // becomes 4.
            var b = new NpgsqlConnectionStringBuilder(hub.Master.Connection);
            b.Database = b.Database + "_registre";
            b.MaxPoolSize = Math.Min(b.MaxPoolSize, 4);
            return b.ConnectionString;
        }
    }

    /// <summary>Connexion superutilisateur pour créer les bases ; à défaut EVSARIA_ADMIN_CONNECTION, puis la base postgres.</summary>
    public static string? AdminConnection { get; set; }

    /// <summary>
    /// Resolution order: the static AdminConnection, then EVSARIA_ADMIN_CONNECTION, then the
    /// master credentials on the postgres database with pooling off. Empty strings count as absent.
    /// </summary>
    private string Admin() =>
        AdminConnection is { Length: > 0 } launcher ? launcher :
        Environment.GetEnvironmentVariable("EVSARIA_ADMIN_CONNECTION") is { Length: > 0 } external ? external :
        new NpgsqlConnectionStringBuilder(hub.Master.Connection) { Database = "postgres", Pooling = false }.ConnectionString;
    /// <summary>
    /// Falls back to "evsaria_app" only when the master connection string names no user.
    /// </summary>
    private string AppOwner => new NpgsqlConnectionStringBuilder(hub.Master.Connection).Username ?? "evsaria_app";

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Base du registre : absente en mode Lab (tout passe), présente en mode Cabinet (elle fait foi).
        try
        {
            // A registry database that exists but lacks the table counts as Lab mode. to_regclass
            // returns SQL NULL, which reads back as DBNull and is not a string.
            await using var c = new NpgsqlConnection(RegistryConnection);
            await c.OpenAsync(ct);
            await using var q = new NpgsqlCommand("SELECT to_regclass('cabinet.dossiers')::text", c);
            // Only SQLSTATE 3D000 (database does not exist) is turned into Lab mode; any other
            // failure propagates out of LoadAsync.
            Enabled = await q.ExecuteScalarAsync(ct) is string;
        }
        catch (PostgresException p) when (p.SqlState == "3D000") { Enabled = false; }

        // The hub's strictness always mirrors the registry state found at load time.
        hub.Strict = Enabled;

        // Orphelins : en mode Lab, des bases de dossiers sans registre.
        if (Enabled) return;
        // The orphan scan runs only in Lab mode and connects through the admin connection, because
        // it reads pg_database.
        try
        {
            await using var c = new NpgsqlConnection(Admin());
            await c.OpenAsync(ct);
            await using var q = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname ~ @p", c);
            // The pattern matches names such as "<master>_d0002": the escaped master database
            // name, "_d", then exactly four digits.
            q.Parameters.AddWithValue("p", "^" + Regex.Escape(new NpgsqlConnectionStringBuilder(hub.Master.Connection).Database!) + "_d[0-9]{4}$");
            Orphans = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
            if (Orphans > 0)
                Console.Error.WriteLine($"ATTENTION : {Orphans} base(s) de dossiers trouvée(s) sans registre des dossiers : restaurez le registre (sauvegardes\registre) avant toute saisie.");
        }
        catch (Exception e) when (e is NpgsqlException or InvalidOperationException) { /* pas d'orphelins lisibles */ }
    }

    /// <summary>
    /// Mode Cabinet : crée la base du registre (comme le L0, côté superutilisateur), le schéma, et le
    /// dossier n° 1 = le lab lui-même.
    /// </summary>
    public async Task EnableAsync(string? nom, string? nif, string? ville, string compte, CancellationToken ct)
    {
        // The name is validated before the gate is taken, so a bad request never waits on or holds
        // the lock.
        nom = Clean(nom) ?? throw Need();
        await gate.WaitAsync(ct);
        try
        {
            if (Enabled) throw new RuleException("CABINET_ALREADY", "Le mode Cabinet est déjà activé. / وضع المكتب مفعل مسبقا.", 409);
            // Creation is a no-op when the registry database already exists, so a retry after a
            // partial failure continues from here.
            await CreateDatabaseAsync(new NpgsqlConnectionStringBuilder(RegistryConnection).Database!, ct);
            // Claims the master database as dossier 1. This throws if that database already
            // carries an identity for another number, which stops the registry from being attached
            // to the wrong base.
            var identite = await WriteIdentityAsync(hub.Master.Source, 1, ct);
            await using var c = new NpgsqlConnection(RegistryConnection);
            await c.OpenAsync(ct);
            await Exec(c, Schema, ct);
            // ON CONFLICT DO NOTHING keeps a rerun from failing on a row 1 left by an earlier
            // attempt. In that case the stored name and identity are kept.
            await Exec(c, "INSERT INTO cabinet.dossiers(numero,nom,nif,ville,cree_le,cree_par,identite) VALUES(1,@n,@f,@v,now(),@p,@i) ON CONFLICT (numero) DO NOTHING", ct,
                ("n", nom), ("f", (object?)Clean(nif) ?? DBNull.Value), ("v", (object?)Clean(ville) ?? DBNull.Value), ("p", compte), ("i", identite));
            await Journal(c, compte, "cabinet.active", 1, nom, ct);
            // The in-memory flags change only after the schema, row 1 and the journal entry are
            // all written.
            Enabled = true;
            hub.Strict = true;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The boolean primary key with CHECK (singleton) allows at most one row per database, so each
    /// base carries a single identity.
    /// </summary>
    private const string IdentitySql = "CREATE TABLE IF NOT EXISTS evsaria_l0.dossier_identite(singleton boolean PRIMARY KEY DEFAULT true CHECK (singleton), identite uuid NOT NULL, numero int NOT NULL);";

    /// <summary>Lit l'identité d'une base de dossier, ou la crée ; une base d'un autre dossier est refusée.</summary>
    private static async Task<Guid> WriteIdentityAsync(NpgsqlDataSource source, int numero, CancellationToken ct)
    {
        // The same connection is reused for the insert below. The reader block ends first because
        // a connection can't run a second command while a reader is open.
        await using var c = await source.OpenConnectionAsync(ct);
        await Exec(c, IdentitySql, ct);
        await using (var q = new NpgsqlCommand("SELECT identite, numero FROM evsaria_l0.dossier_identite", c))
        await using (var r = await q.ExecuteReaderAsync(ct))
        {
            if (await r.ReadAsync(ct))
            {
                // A row that already exists is returned as is when its number matches. It is never
                // rewritten.
                if (r.GetInt32(1) != numero)
                    throw new RuleException("DOSSIER_IDENTITY", $"Cette base appartient au dossier n° {r.GetInt32(1)}. / هذه القاعدة تابعة للملف رقم {r.GetInt32(1)}.", 409);
                return r.GetGuid(0);
            }
        }
        // Reached only when the table is empty: a new random identity is stored with the requested
        // number.
        var identite = Guid.NewGuid();
        await Exec(c, "INSERT INTO evsaria_l0.dossier_identite(identite,numero) VALUES(@i,@n)", ct, ("i", identite), ("n", numero));
        return identite;
    }

    /// <summary>Lit l'identité d'une base de dossier — null si la table manque ou est vide.</summary>
    public static async Task<(Guid Identite, int Numero)?> ReadIdentityAsync(NpgsqlDataSource source, CancellationToken ct)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        try
        {
            await using var q = new NpgsqlCommand("SELECT identite, numero FROM evsaria_l0.dossier_identite", c);
            await using var r = await q.ExecuteReaderAsync(ct);
            // Returns the first row; the singleton key allows at most one. An empty table gives
            // null.
            return await r.ReadAsync(ct) ? (r.GetGuid(0), r.GetInt32(1)) : null;
        }
        catch (PostgresException p) when (p.SqlState == "42P01") { return null; /* pas de table en ligne */ }
    }

    /// <summary>Écrit l'identité d'une base de dossier si elle manque.</summary>
    public static async Task RepairIdentityAsync(NpgsqlDataSource source, int numero, Guid identite, CancellationToken ct)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await Exec(c, IdentitySql, ct);
        // An existing row wins even if its number or identity differs. This call only fills a gap.
        await Exec(c, "INSERT INTO evsaria_l0.dossier_identite(identite,numero) VALUES(@i,@n) ON CONFLICT (singleton) DO NOTHING", ct, ("i", identite), ("n", numero));
    }

    /// <summary>Crée une base (propriétaire : le compte de l'application), si elle n'existe pas encore.</summary>
    private async Task CreateDatabaseAsync(string name, CancellationToken ct)
    {
        // Checked against the master connection retargeted to the new name, before any admin
        // connection is opened.
        PostgresStore.RequireLabDatabase(new NpgsqlConnectionStringBuilder(hub.Master.Connection) { Database = name }.ConnectionString);
        // PostgreSQL truncates identifiers longer than 63 bytes, so longer names are rejected
        // instead of being created under a shortened name.
        if (name.Length > 63) throw new InvalidOperationException("Nom de base trop long : " + name);
        await using var c = new NpgsqlConnection(Admin());
        await c.OpenAsync(ct);
        await using (var q = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname=@d", c))
        {
            q.Parameters.AddWithValue("d", name);
            // An existing database is left untouched; its owner is not checked or changed.
            if (await q.ExecuteScalarAsync(ct) is not null) return;
        }
        // The name is double-quoted and the owner has its quotes stripped. Using template0 lets
        // UTF8 be set whatever the encoding of template1 is.
        await Exec(c, $"CREATE DATABASE \"{name}\" OWNER \"{AppOwner.Replace("\"", "")}\" TEMPLATE template0 ENCODING 'UTF8'", ct);
    }

    /// <summary>Liste des dossiers du registre (vide hors mode Cabinet).</summary>
    public async Task<IReadOnlyList<DossierInfo>> ListAsync(CancellationToken ct)
    {
        // Lab mode always gives an empty list, so GetAsync returns null for every number there.
        if (!Enabled) return [];
        await using var c = new NpgsqlConnection(RegistryConnection);
        await c.OpenAsync(ct);
        // Active dossiers come before archived ones, each group sorted by lower-cased name and
        // then by number.
        await using var q = new NpgsqlCommand("SELECT numero,nom,nif,ville,cree_le,cree_par,archive,identite,dernier_acces FROM cabinet.dossiers ORDER BY archive, lower(nom), numero", c);
        await using var r = await q.ExecuteReaderAsync(ct);
        var l = new List<DossierInfo>();
        while (await r.ReadAsync(ct))
            l.Add(new DossierInfo(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3), r.GetFieldValue<DateTimeOffset>(4), r.IsDBNull(5) ? null : r.GetString(5),
                r.GetBoolean(6), r.GetGuid(7), r.IsDBNull(8) ? null : r.GetFieldValue<DateTimeOffset>(8)));
        return l;
    }

    /// <summary>
    /// Loads the whole list and filters in memory; there is no per-number query.
    /// </summary>
    public async Task<DossierInfo?> GetAsync(int numero, CancellationToken ct) =>
        (await ListAsync(ct)).FirstOrDefault(d => d.Numero == numero);

    /// <summary>Dossiers confiés à un compte — NULL = pas de confinement.</summary>
    public async Task<IReadOnlySet<int>?> AccessAsync(Guid userId, CancellationToken ct)
    {
        if (!Enabled) return null;
        await using var c = new NpgsqlConnection(RegistryConnection);
        await c.OpenAsync(ct);
        await using var q = new NpgsqlCommand("SELECT numero FROM cabinet.acces WHERE user_id=@u", c);
        q.Parameters.AddWithValue("u", userId);
        await using var r = await q.ExecuteReaderAsync(ct);
        var s = new HashSet<int>();
        while (await r.ReadAsync(ct)) s.Add(r.GetInt32(0));
        // A user whose assignments are all removed becomes unconfined and sees every dossier,
        // exactly like a user who was never assigned any.
        return s.Count == 0 ? null : s;   // aucune affectation = pas de confinement
    }
    /// <summary>Dossiers visibles du scope : NULL = tous (manager du lab ou compte non confiné).</summary>
    public async Task<IReadOnlySet<int>?> AccessOfAsync(Scope s, CancellationToken ct) =>
        s.UserId == LabIds.Manager ? null : await AccessAsync(s.UserId, ct);

    /// <summary>Un admin sans confinement gère tous les dossiers.</summary>
    public async Task<bool> ManagesAllAsync(Scope s, CancellationToken ct) =>
        s.Role == Role.Admin && (!Enabled || await AccessOfAsync(s, ct) is null);   // délégué confiné : jamais chef

    /// <summary>Carte des affectations : compte → dossiers confiés.</summary>
    public async Task<IReadOnlyDictionary<Guid, HashSet<int>>> AccessMapAsync(CancellationToken ct)
    {
        // Only accounts with at least one row appear. The callers read absence from the map as
        // "not confined".
        var map = new Dictionary<Guid, HashSet<int>>();
        if (!Enabled) return map;
        await using var c = new NpgsqlConnection(RegistryConnection);
        await c.OpenAsync(ct);
        await using var q = new NpgsqlCommand("SELECT user_id, numero FROM cabinet.acces", c);
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var id = r.GetGuid(0);
            if (!map.TryGetValue(id, out var set)) map[id] = set = new HashSet<int>();
            set.Add(r.GetInt32(1));
        }
        return map;
    }

    /// <summary>Épingles du stock visibles pour ce dossier : (compte, hash, date) — null hors mode Cabinet ou pour le dossier n° 1.</summary>
    public async Task<IReadOnlyList<(Guid User, string By, DateTimeOffset At)>?> CommonPinsAsync(int numero, CancellationToken ct)
    {
        // Dossier 1 and Lab mode get null, not an empty list, so the caller can tell that no
        // filtering applies.
        if (!Enabled || numero <= 1) return null;
        var l = new List<(Guid, string, DateTimeOffset)>();
        // Pins are read from the master (dossier 1) database for the lab tenant, not from the
        // dossier's own base.
        await using var c = await hub.Master.Source.OpenConnectionAsync(ct);
        try
        {
            await using var q = new NpgsqlCommand("SELECT user_id, hash, set_at FROM evsaria_l0.stock_pins WHERE tenant_id=@t", c);
            q.Parameters.AddWithValue("t", LabIds.Tenant);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) l.Add((r.GetGuid(0), r.GetString(1), r.GetFieldValue<DateTimeOffset>(2)));
        }
        catch (PostgresException p) when (p.SqlState == "42P01") { return l; /* pas de migration L0 ici : rien n'est épinglé */ }
        // An empty pin list returns early and skips the registry query.
        if (l.Count == 0) return l;
        var access = await AccessMapAsync(ct);
        // A pin is kept if its owner is the manager, is unconfined, or was entrusted this dossier.
        // For example, an owner entrusted only {3} is dropped for dossier 4, and an owner with no
        // rows is kept.
        return l.Where(p => p.Item1 == LabIds.Manager || !access.TryGetValue(p.Item1, out var s) || s.Contains(numero)).ToArray();
    }

    /// <summary>Filtre des comptes qui voient ce dossier : le manager, les comptes non confinés et ceux à qui il est confié. NULL hors mode Cabinet.</summary>
    public async Task<Func<Guid, bool>?> PinFilterAsync(int numero, CancellationToken ct)
    {
        if (!Enabled) return null;
        var access = await AccessMapAsync(ct);
        // The map is loaded once, here, so later access changes don't affect a filter that already
        // exists.
        return u => u == LabIds.Manager || !access.TryGetValue(u, out var s) || s.Contains(numero);
    }

    public static RuleException NotEntrusted() => new("DOSSIER_FORBIDDEN", "Ce dossier ne vous est pas confié : demandez au responsable du cabinet. / هذا الملف غير مسند إليك: اطلب من مسؤول المكتب.", 403);
    public static RuleException NotHead() => new("FORBIDDEN", "Seul le responsable du cabinet (accès à tous les dossiers) gère les dossiers et les comptes. / وحده مسؤول المكتب (الوصول إلى كل الملفات) يدير الملفات والحسابات.", 403);

    /// <summary>Affecte les dossiers d'un compte non chef (null = tous).</summary>
    public async Task SetAccessAsync(Guid userId, IReadOnlyCollection<int>? numeros, string compte, CancellationToken ct)
    {
        // In Lab mode the call returns silently, so the requested access is not stored anywhere.
        if (!Enabled) return; // mode Lab : pas de registre, chacun voit tout
        await using var c = new NpgsqlConnection(RegistryConnection);
        await c.OpenAsync(ct);
        // Delete and reinsert run in one transaction, so readers never see a partly replaced set.
        // A null or empty list leaves no rows, which means unconfined.
        await using var tx = await c.BeginTransactionAsync(ct);
        await using (var d = new NpgsqlCommand("DELETE FROM cabinet.acces WHERE user_id=@u", c, tx)) { d.Parameters.AddWithValue("u", userId); await d.ExecuteNonQueryAsync(ct); }
        foreach (var n in (numeros ?? []).Distinct())
        {
            // Unknown numbers are skipped instead of failing the foreign key. If none of the
            // numbers exist, the account ends up unconfined.
            await using var i = new NpgsqlCommand("INSERT INTO cabinet.acces(user_id,numero) SELECT @u,@n WHERE EXISTS(SELECT 1 FROM cabinet.dossiers WHERE numero=@n)", c, tx);
            i.Parameters.AddWithValue("u", userId); i.Parameters.AddWithValue("n", n); await i.ExecuteNonQueryAsync(ct);
        }
        await using (var j = new NpgsqlCommand("INSERT INTO cabinet.journal VALUES(now(),@c,'acces.modifie',NULL,@d)", c, tx))
        {
            j.Parameters.AddWithValue("c", compte);
            // The journal records the list as requested, sorted, including any skipped numbers;
            // "tous" stands for null.
            j.Parameters.AddWithValue("d", userId + " : " + (numeros is null ? "tous" : string.Join(",", numeros.Order())));
            await j.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    public async Task UpdateAsync(int numero, string? nom, string? nif, string? ville, bool? archive, string compte, CancellationToken ct)
    {
        // le dossier n° 1 ne s'archive pas
        if (archive == true && numero == 1) throw new RuleException("DOSSIER_MAIN", "Le dossier n° 1 (celui du cabinet) ne s’archive pas. / الملف رقم 1 (ملف المكتب) لا يؤرشف.", 409);
        if (!Enabled) throw Unknown(); // mode Lab : aucun dossier au registre
        await using var c = new NpgsqlConnection(RegistryConnection);
        await c.OpenAsync(ct);
        // A blank name keeps the old one. For nif and town, null keeps the value, while a blank
        // string clears it: "" gives hasf true and Clean gives null.
        await using var q = new NpgsqlCommand("UPDATE cabinet.dossiers SET nom=COALESCE(@n,nom), nif=CASE WHEN @hasf THEN @f ELSE nif END, ville=CASE WHEN @hasv THEN @v ELSE ville END, archive=COALESCE(@a,archive) WHERE numero=@k", c);
        q.Parameters.AddWithValue("n", (object?)Clean(nom) ?? DBNull.Value);
        q.Parameters.AddWithValue("hasf", nif is not null); q.Parameters.AddWithValue("f", (object?)Clean(nif) ?? DBNull.Value);
        q.Parameters.AddWithValue("hasv", ville is not null); q.Parameters.AddWithValue("v", (object?)Clean(ville) ?? DBNull.Value);
        // A null archive keeps the current flag through COALESCE.
        q.Parameters.AddWithValue("a", archive is null ? DBNull.Value : archive.Value);
        q.Parameters.AddWithValue("k", numero);
        // Zero rows updated means there is no such number, which gives 404.
        if (await q.ExecuteNonQueryAsync(ct) == 0) throw Unknown();
        // The action is "dossier.modifie" when archive is null and "dossier.archive" or
        // "dossier.desarchive" otherwise. The detail holds the raw name argument, which may be
        // null.
        await Journal(c, compte, archive is null ? "dossier.modifie" : archive.Value ? "dossier.archive" : "dossier.desarchive", numero, nom, ct);
    }

    /// <summary>Note la date du dernier accès au dossier et la journalise.</summary>
    public async Task TouchAsync(int numero, string compte, CancellationToken ct)
    {
        // There is no Enabled check and no existence check. An unknown number updates nothing but
        // is still journaled.
        await using var c = new NpgsqlConnection(RegistryConnection);
        await c.OpenAsync(ct);
        await Exec(c, "UPDATE cabinet.dossiers SET dernier_acces=now() WHERE numero=@n", ct, ("n", numero));
        await Journal(c, compte, "dossier.ouvert", numero, null, ct);
    }

    /// <summary>
    /// The positional insert relies on the column order of cabinet.journal in Schema: at, compte,
    /// action, numero, detail.
    /// </summary>
    private static async Task Journal(NpgsqlConnection c, string compte, string action, int? numero, string? detail, CancellationToken ct) =>
        await Exec(c, "INSERT INTO cabinet.journal VALUES(now(),@c,@a,@n,@d)", ct, ("c", compte), ("a", action), ("n", (object?)numero ?? DBNull.Value), ("d", (object?)detail ?? DBNull.Value));

    /// <summary>Démarre la création d'une entreprise (base du dossier + moteur + entrée du registre) —
    /// en arrière-plan, la progression se lit sur le tableau de bord.</summary>
    public async Task<int> StartCreationAsync(string? nom, string? nif, string? ville, string compte, int? maxDossiers, CancellationToken ct)
    {
        nom = Clean(nom) ?? throw Need();
        // Validation and the mode check happen before the gate. The duplicate, quota and numbering
        // checks below run under it.
        if (!Enabled) throw new RuleException("CABINET_OFF", "Activez d’abord le mode Cabinet. / فعّل أولا وضع المكتب.", 409);
        int numero;
        await gate.WaitAsync(ct);
        try
        {
            // Only one creation may run at a time, because Creation holds the progress of a single
            // dossier.
            if (Creation.EnCours) throw new RuleException("DOSSIER_CREATING", "Un dossier est déjà en cours de création : patientez. / ملف قيد الإنشاء: انتظر.", 409);
            var all = await ListAsync(ct);
            // Names are compared case-insensitively against active dossiers only, so an archived
            // dossier's name can be reused.
            if (all.Any(d => string.Equals(d.Nom, nom, StringComparison.OrdinalIgnoreCase) && !d.Archive))
                throw new RuleException("DOSSIER_EXISTS", "Un dossier porte déjà ce nom. / يوجد ملف بهذا الاسم.", 409);
            // Le quota de la licence bloque la création, pas l'affectation.
            if (maxDossiers is int max && max > 0 && all.Count(d => !d.Archive) >= max)
                throw new RuleException("LICENCE_DOSSIERS", $"Votre licence couvre {max} dossier(s). Archivez un dossier ou demandez une licence avec plus de dossiers. / رخصتك تغطي {max} ملف(ات). أرشف ملفا أو اطلب رخصة بملفات أكثر.", 402);
            // Numbers are never reused while their row exists, archived or not. Registry {1,2,5}
            // gives 6, and {1} gives 2. A failed creation writes no row, so the next attempt gets
            // the same number again.
            numero = all.Count == 0 ? 2 : Math.Max(2, all.Max(d => d.Numero) + 1);
            if (numero > DossierHub.MaxNumber) throw new RuleException("DOSSIER_FULL", "Nombre maximal de dossiers atteint. / تم بلوغ العدد الأقصى للملفات.", 409);
            // le n° 1 est le dossier du lab : la numérotation reprend à 2
            Creation.EnCours = true; Creation.Numero = numero; Creation.Nom = nom; Creation.Etape = 0;
            // The step total matches CreateAsync: 2 database creations, one per init module, and 1
            // for the registry row.
            Creation.Etapes = Installation.Inits.Length + 3; Creation.Erreur = null; Creation.Fin = null;
        }
        finally { gate.Release(); }

        // The work is started without awaiting it and with CancellationToken.None, so ending the
        // HTTP request doesn't abort a half-built dossier.
        _ = Task.Run(async () =>
        {
            try { await CreateAsync(numero, nom, nif, ville, compte, CancellationToken.None); }
            catch (Exception e)
            {
                // Rule messages are shown as they are; any other error gets a generic prefix and
                // is written to stderr.
                Creation.Erreur = e is RuleException r ? r.Message : "La création du dossier a échoué : " + e.Message + " / فشل إنشاء الملف.";
                Console.Error.WriteLine($"Création du dossier {numero} : {e}");
            }
            finally { Creation.EnCours = false; Creation.Fin = DateTimeOffset.UtcNow; }
        });
        return numero;
    }

    /// <summary>Crée les bases du dossier, initialise leurs schémas, puis l'entrée du registre
    /// en dernier : en cas d'échec, l'entrée n'existe pas et le nom est repris.</summary>
    private async Task CreateAsync(int numero, string nom, string? nif, string? ville, string compte, CancellationToken ct)
    {
        // One connection is built for the core database and one for the documents database; the
        // boolean argument selects which one.
        var core = DossierHub.ConnectionFor(hub.Master.Connection, numero, false);
        var docs = DossierHub.ConnectionFor(hub.Master.Connection, numero, true);
        // Each database creation is skipped if it already exists, which lets a retry under the
        // same number reuse bases left by a failed attempt.
        await CreateDatabaseAsync(new NpgsqlConnectionStringBuilder(core).Database!, ct);
        Creation.Etape++;
        await CreateDatabaseAsync(new NpgsqlConnectionStringBuilder(docs).Database!, ct);
        Creation.Etape++;
        await RunInitsAsync(core, docs, () => Creation.Etape++, ct);
        var d = hub.Get(numero);
        await PrepareAsync(d, ct);
        // The identity is written into the new core base before the registry row, and the row
        // stores the same GUID.
        var identite = await WriteIdentityAsync(d.Source, numero, ct);
        await using var c = new NpgsqlConnection(RegistryConnection);
        await c.OpenAsync(ct);
        // No ON CONFLICT here, so a number that already has a row makes the insert fail, and that
        // error reaches Creation.Erreur.
        await Exec(c, "INSERT INTO cabinet.dossiers(numero,nom,nif,ville,cree_le,cree_par,identite) VALUES(@k,@n,@f,@v,now(),@p,@i)", ct,
            ("k", numero), ("n", nom), ("f", (object?)Clean(nif) ?? DBNull.Value), ("v", (object?)Clean(ville) ?? DBNull.Value), ("p", compte), ("i", identite));
        await Journal(c, compte, "dossier.cree", numero, nom, ct);
        Creation.Etape++;
    }

    /// <summary>Docs + semence + les couches du dossier au niveau lab.</summary>
    public static async Task PrepareAsync(Dossier d, CancellationToken ct)
    {
        // The order is: the documents store is readied, then seeded under the lab manager's Admin
        // scope, then the layouts are migrated.
        await d.Docs.EnsureReadyAsync(ct);
        await d.Docs.SeedAsync(new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Admin), ct);
        await WholesaleSchema.MigrateLayoutsAsync(d.Source);
    }

    /// <summary>Relance ce programme avec chaque drapeau d'initialisation, contre les bases demandées.</summary>
    public static async Task RunInitsAsync(string core, string docs, Action step, CancellationToken ct)
    {
        // Modules run one after another. The first non-zero exit stops the loop and later modules
        // don't run.
        foreach (var flag in Installation.Inits)
        {
            var (code, output) = await SelfAsync(flag, new Dictionary<string, string> { ["EVSARIA_CONNECTION"] = core, ["EVSARIA_DOCUMENTS_CONNECTION"] = docs }, ct);
            // Only the last line of the combined stdout and stderr goes into the exception.
            if (code != 0) throw new InvalidOperationException("module " + flag + " : " + output.Trim().Split('\n').LastOrDefault());
            step?.Invoke();
        }
    }

    private static async Task<(int Code, string Output)> SelfAsync(string flag, Dictionary<string, string> env, CancellationToken ct)
    {
        // The child is this same executable, started with one init flag.
        var exe = Environment.ProcessPath!;
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // When the process host is the dotnet launcher, the assembly path must be the first
        // argument or the child would not run this program.
        if (Path.GetFileNameWithoutExtension(exe).StartsWith("dotnet", StringComparison.OrdinalIgnoreCase))
            psi.ArgumentList.Add(typeof(CabinetRegistry).Assembly.Location);
        psi.ArgumentList.Add(flag);
        // le module n'est pas un serveur : ports, mots de passe et connexion admin du maître ne lui passent pas
        foreach (var k in new[] { "ASPNETCORE_URLS", "EVSARIA_LOCAL_PORT", "EVSARIA_REMOTE_PORT", "EVSARIA_LAN_MODE", "EVSARIA_DISCOVERY", "EVSARIA_MANAGER_PASSWORD", "EVSARIA_SELLER_PASSWORD", "EVSARIA_ADMIN_CONNECTION" })
            psi.Environment.Remove(k);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Both pipes are drained before waiting for exit. Otherwise a child that fills a pipe
        // buffer would block forever.
        var so = p.StandardOutput.ReadToEndAsync(ct);
        var se = p.StandardError.ReadToEndAsync(ct);
        // cinq minutes au plus par module
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token also trips when the caller cancels, and that case is reported the same
        // way, as a timeout.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } throw new InvalidOperationException("module " + flag + " : délai dépassé"); }
        // The output is stdout followed by stderr, not interleaved.
        return (p.ExitCode, await so + await se);
    }

    private static string? Clean(string? s)
    {
        // Null and whitespace-only input both become null, which the SQL callers turn into DBNull
        // or treat as "keep".
        s = (s ?? "").Trim();
        if (s.Length == 0) return null;
        // Any control character is rejected, including a tab or newline inside the text, as is any
        // text over 120 characters after trimming.
        if (s.Length > MaxNomLength || s.Any(char.IsControl)) throw new RuleException("DOSSIER_FIELD", "Texte trop long ou invalide. / نص طويل جدا أو غير صالح.", 422);
        return s;
    }
    private static RuleException Need() => new("DOSSIER_NAME", "Donnez le nom de l’entreprise. / أدخل اسم المؤسسة.", 422);
    private static RuleException Unknown() => new("DOSSIER_UNKNOWN", "Dossier inconnu. / ملف غير معروف.", 404);
    /// <summary>
    /// Opens no connection of its own and runs the command without a transaction, on the connection
    /// passed in.
    /// </summary>
    private static async Task Exec(NpgsqlConnection c, string sql, CancellationToken ct, params (string, object)[] ps)
    {
        await using var q = new NpgsqlCommand(sql, c);
        foreach (var (n, v) in ps) q.Parameters.AddWithValue(n, v);
        await q.ExecuteNonQueryAsync(ct);
    }
}
