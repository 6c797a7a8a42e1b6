/*
 * Keeps a replayable demo data set as one JSON payload row for a fixed tenant and site in
 * PostgreSQL. It also guards a single in-process demo session with a hashed random token, and
 * snapshots, fingerprints and restores a fixed list of settings tables around the demo.
 * InstallAsync creates the table; until then ReadAsync returns null and WriteAsync throws a 409
 * rule error. Open, Matches, Close and Running share the static session under one lock and drive
 * DemoClock.Instance, so a session counts only while that clock is active. SnapshotAsync captures
 * rows, HashesAsync fingerprints them, ChangedSinceEndAsync compares against a stored "fin_hash"
 * object, and RestoreAsync rewrites non-kept tables from a snapshot in one transaction.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using System.Collections.Concurrent;
using Evsaria.Core;

namespace Evsaria.ReceivableServer;

/// <summary>Jeu d'essai rejouable.</summary>
public static class DemoSeeding
{
    /// <summary>
    /// The primary key on (tenant_id, site_id) allows one payload row per pair, which the ON
    /// CONFLICT upsert in WriteAsync relies on. version starts at 1 and grows on each overwrite.
    /// </summary>
    public const string Sql = """
    CREATE TABLE IF NOT EXISTS evsaria_l0.demo_seeding(
     tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,version integer NOT NULL DEFAULT 1,updated_at timestamptz NOT NULL DEFAULT now(),
     PRIMARY KEY(tenant_id,site_id));
    """;

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        // A transaction-scoped advisory lock on a fixed key serializes concurrent installers until
        // commit or rollback, so two servers starting together do not race on CREATE TABLE.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062642)", c, tx)) await gate.ExecuteNonQueryAsync(ct);
        await using (var q = new NpgsqlCommand(Sql, c, tx)) await q.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    public static async Task<bool> ReadyAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        // to_regclass yields NULL instead of raising an error for a missing relation, so this
        // reports whether the table exists without throwing.
        await using var q = source.CreateCommand("SELECT to_regclass('evsaria_l0.demo_seeding') IS NOT NULL");
        return (bool)(await q.ExecuteScalarAsync(ct))!;
    }

    public static async Task<JsonObject?> ReadAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        if (!await ReadyAsync(source, ct)) return null;
        await using var q = source.CreateCommand("SELECT payload::text FROM evsaria_l0.demo_seeding WHERE tenant_id=@t AND site_id=@s");
        q.Parameters.AddWithValue("t", LabIds.Tenant); q.Parameters.AddWithValue("s", LabIds.Site);
        // No row for the lab tenant and site gives null. A stored payload that is valid JSON but
        // not an object, such as an array, also ends as null through the as cast.
        var v = await q.ExecuteScalarAsync(ct) as string;
        return v is null ? null : JsonNode.Parse(v) as JsonObject;
    }

    public static async Task WriteAsync(NpgsqlDataSource source, JsonObject payload, CancellationToken ct = default)
    {
        if (!await ReadyAsync(source, ct))
            throw new RuleException("MODULE_NOT_INSTALLED", "Données d’exemple non installées sur cette base : lancer le serveur une fois avec --init-demo-seeding. / غير مثبت.", 409);
        // The first write inserts version 1. Each later write replaces the whole payload,
        // increments version and refreshes updated_at.
        await using var q = source.CreateCommand("INSERT INTO evsaria_l0.demo_seeding(tenant_id,site_id,payload) VALUES(@t,@s,@p::jsonb) ON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=EXCLUDED.payload,version=demo_seeding.version+1,updated_at=now()");
        q.Parameters.AddWithValue("t", LabIds.Tenant); q.Parameters.AddWithValue("s", LabIds.Site);
        q.Parameters.AddWithValue("p", payload.ToJsonString());
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Lecture → modification → écriture.</summary>
    public static async Task PatchAsync(NpgsqlDataSource source, Action<JsonObject> change, CancellationToken ct = default)
    {
        // A missing table or row starts from an empty object. The callback mutates it in place and
        // the whole object is written back, so WriteAsync still throws if the table is not
        // installed.
        var state = await ReadAsync(source, ct) ?? new JsonObject();
        change(state);
        await WriteAsync(source, state, ct);
    }

    /// <summary>
    /// Produces lowercase hex SHA-256 of the UTF-8 bytes, always 64 ASCII characters. This keeps
    /// both sides of each FixedTimeEquals call in Matches the same length.
    /// </summary>
    public static string Hash(string s) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    // ---- Session non devinable : le serveur génère un JETON que SEUL le poste qui a ouvert connaît.
    // Seul son hachage est conservé. Sans ce jeton, aucune opération « démo » n'est admise.
    static DateTimeOffset lastNoted = DateTimeOffset.UnixEpoch;

    /// <summary>Jeu en cours (un seul)</summary>
    static Session? current;
    /// <summary>
    /// Guards current and lastNoted; every read or write of them, and the DemoClock calls made
    /// alongside, happen under this lock.
    /// </summary>
    static readonly object gate = new();
    /// <summary>
    /// Only hashes are held, never the raw session key or token.
    /// </summary>
    sealed record Session(string SessionHash, string TokenHash);

    /// <summary>
    /// Both a session and an active clock are required, so a leftover session after the clock has
    /// ended reads as not running.
    /// </summary>
    public static bool Running { get { lock (gate) return current is not null && DemoClock.Instance.Active; } }

    public static string Open(string sessionKey, DateTimeOffset? lastFiscal)
    {
        lock (gate)
        {
            // A session whose clock is no longer active is silently replaced; only a live one
            // blocks with 409.
            if (current is not null && DemoClock.Instance.Active)
                throw new RuleException("DEMO_SEEDING", "Une création des données d’exemple est déjà en cours. / إنشاء بيانات المثال جار بالفعل.", 409);
            DemoClock.Instance.Begin(lastFiscal);
            // 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming it and
            // swapping '+' and '/' yields a 43-character URL-safe token.
            var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            current = new Session(Hash(sessionKey), Hash(token));
            // The raw token leaves here once and is not stored, so the opening workstation must
            // keep it to pass Matches later.
            return token;
        }
    }

    /// <summary>Le jeton détenu par ce poste : preuve qu'il a ouvert la session (hachages comparés à temps constant)</summary>
    public static bool Matches(string sessionKey, string token)
    {
        // Rejects without locking or hashing when either input is empty or the token exceeds 128
        // characters; a real token is 43.
        if (string.IsNullOrEmpty(sessionKey) || string.IsNullOrEmpty(token) || token.Length > 128) return false;
        lock (gate)
        {
            if (current is null || !DemoClock.Instance.Active) return false;
            // Both comparisons work on 64-character hex strings and both must pass, which ties the
            // token to the session key that opened it.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                       System.Text.Encoding.ASCII.GetBytes(current.SessionHash), System.Text.Encoding.ASCII.GetBytes(Hash(sessionKey)))
                && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                       System.Text.Encoding.ASCII.GetBytes(current.TokenHash), System.Text.Encoding.ASCII.GetBytes(Hash(token)));
        }
    }

    public static void Close()
    {
        // Unconditional: clears any session and ends the clock even when nothing is open.
        lock (gate) { current = null; DemoClock.Instance.End(); }
    }

    /// <summary>Activité du poste (au plus une écriture par seconde) : son silence prouve qu'il a disparu.</summary>
    public static async Task NoteActivityAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        // The check and the update of lastNoted share one lock, so at most one caller per second
        // goes on to write. For example, calls at 0.0 s and 0.4 s write once, and a call at 1.2 s
        // writes again. The slot is taken before the database write runs.
        var now = DateTimeOffset.UtcNow;
        lock (gate) { if (now - lastNoted < TimeSpan.FromSeconds(1)) return; lastNoted = now; }
        // The ISO-8601 "activite" timestamp is merged into the payload only while status is
        // "en_cours". Otherwise no row matches and nothing changes.
        await using var q = source.CreateCommand("UPDATE evsaria_l0.demo_seeding SET payload=payload||jsonb_build_object('activite',@a) WHERE tenant_id=@t AND site_id=@s AND payload->>'status'='en_cours'");
        q.Parameters.AddWithValue("a", now.ToString("o"));
        q.Parameters.AddWithValue("t", LabIds.Tenant); q.Parameters.AddWithValue("s", LabIds.Site);
        await q.ExecuteNonQueryAsync(ct);
    }

    // ============================================================
    // Snapshot / restauration paramétrage (conservation d'un jeu existant)
    // ============================================================
    // Une table absente (bootstrap partiel) n'est pas une erreur : elle est simplement exclue du snapshot.

    public static readonly string[] Tables = [
        "company_profile","pos_pricing","superette_settings","stock_settings","stock_override_settings","catalogue_settings",
        "payroll_settings","document_numbering","treasury_accounts","treasury_mappings","warehouses","doc_settings","fiscal_regimes","fiscal_params","fiscal_settings"
    ];
    /// <summary>
    /// Adds two entries that both live in trade_docs: "trade_docs" for the kept settings rows and
    /// "timbre_prevu" for the stamp rows.
    /// </summary>
    static readonly string[] All = [.. Tables, "trade_docs", "timbre_prevu"];
    /// <summary>
    /// Maps both trade_docs entries to the physical table name, which is used for existence checks
    /// and inserts.
    /// </summary>
    static string Tab(string t) => t == "timbre_prevu" ? "trade_docs" : t;
    /// <summary>Une table « document commun » : le filtre de lignes, ou rien pour la table elle-même.</summary>
    static string From(string t) => t == "trade_docs" ? $"evsaria_l0.trade_docs t WHERE {TdKept}"
        : t == "timbre_prevu" ? $"evsaria_l0.trade_docs t WHERE {TpKind}" : $"evsaria_l0.{t} t";
    /// <summary>
    /// TpKind selects stamp rows. TdKept keeps kinds ending in ".settings" or "._order" (the
    /// underscore is escaped so LIKE treats it literally), plus al.scales, prod.postes and sv.tpl.
    /// Its NOT IN drops setup.state, users.profiles and fiscal.timbre-prevu, so the two slices
    /// never overlap.
    /// </summary>
    const string TpKind = "kind='fiscal.timbre-prevu'";
    /// <summary>Sous-ensemble gardé du document commun.</summary>
    const string TdKept = "(kind LIKE '%.settings' OR kind LIKE '%.\\_order' ESCAPE '\\' OR kind IN ('setup.state','users.profiles','al.scales','prod.postes','sv.tpl','fiscal.timbre-prevu')) AND kind NOT IN ('setup.state','users.profiles','fiscal.timbre-prevu')";

    public static async Task<JsonObject> SnapshotAsync(NpgsqlDataSource source, CancellationToken ct)
    {
        var o = new JsonObject();
        await using var c = await source.OpenConnectionAsync(ct);
        foreach (var t in All)
        {
            // A missing table is left out of the snapshot rather than stored as an empty array.
            if (!await HasAsync(c, null, t, ct)) continue;
            // jsonb_agg over zero rows gives NULL, which coalesce turns into "[]". Each row
            // becomes an object keyed by column name, the shape jsonb_populate_recordset maps back
            // in RestoreAsync.
            await using var q = new NpgsqlCommand("SELECT coalesce(jsonb_agg(to_jsonb(t)),'[]'::jsonb)::text FROM " + From(t), c);
            o[t] = JsonNode.Parse((string)(await q.ExecuteScalarAsync(ct))!)!;
        }
        return o;
    }

    /// <summary>Empreinte des tables de paramétrage, pour repérer celles dont le contenu a changé.</summary>
    public static async Task<JsonObject> HashesAsync(NpgsqlDataSource source, CancellationToken ct)
    {
        var o = new JsonObject();
        await using var c = await source.OpenConnectionAsync(ct);
        foreach (var t in All)
        {
            if (!await HasAsync(c, null, t, ct)) continue;
            // company_profile : les champs de suivi (trialMode, version, updatedAt, updatedBy) ne sont pas un
            // changement de paramétrage. On les exclut comme updated_at.
            var hashCol = t == "company_profile" ? "(to_jsonb(t)-'updated_at') || jsonb_build_object('payload', t.payload-'trialMode'-'version'-'updatedAt'-'updatedBy')" : "to_jsonb(t)-'updated_at'";
            // Each row is serialized without updated_at, sorted as text and joined with '|' before
            // md5, so row order does not affect the hash. An empty table hashes the empty string.
            // For company_profile the payload is rebuilt without its tracking fields.
            await using var q = new NpgsqlCommand($"SELECT md5(coalesce(string_agg(x,'|' ORDER BY x),'')) FROM (SELECT ({hashCol})::text x FROM {From(t)}) z", c);
            o[t] = (string)(await q.ExecuteScalarAsync(ct))!;
        }
        return o;
    }

    /// <summary>Tables paramétrage dont le CONTENU a changé depuis le point de restauration (fin_hash).</summary>
    public static async Task<List<string>> ChangedSinceEndAsync(NpgsqlDataSource source, JsonObject state, CancellationToken ct)
    {
        var changed = new List<string>();
        if (state["fin_hash"] is not JsonObject finHash) return changed; // pas de point de restauration (valeur invalide) : on ne change rien
        var h = await HashesAsync(source, ct);
        // Only tables listed in fin_hash and present now are compared. A table that has
        // disappeared gives null and is skipped, and a table absent from fin_hash is never
        // reported.
        foreach (var (t, v) in finHash)
            if (h[t]?.ToString() is { } x && x != v?.ToString()) changed.Add(t);
        return changed;
    }

    public static async Task RestoreAsync(NpgsqlDataSource source, JsonObject avant, ISet<string> keep, CancellationToken ct)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        // on déclare la maintenance fiscale pour la durée de la transaction
        await using (var g = new NpgsqlCommand("SELECT set_config('evsaria.fiscal_maintenance','on',true)", c, tx)) await g.ExecuteNonQueryAsync(ct);
        if (keep.Contains("fiscal_regimes") || keep.Contains("timbre_prevu"))
        {
            // le régime et le timbre prévu vont ensemble : garder l'un garde l'autre
            var k = new HashSet<string>(keep); k.Add("fiscal_regimes"); k.Add("timbre_prevu"); keep = k;
        }
        var items = new List<(string Table, JsonArray Rows)>();
        foreach (var t in All)
        {
            if (keep.Contains(t)) continue;
            var a = avant[t] as JsonArray ?? (t == "timbre_prevu" ? new JsonArray() : null); // « jamais déclaré » = 0 tous les jours
            // A table missing from the snapshot is left untouched. The exception is timbre_prevu,
            // whose stamp rows are deleted and none reinserted.
            if (a is null) continue;
            // The existence check runs inside the transaction on the same connection.
            if (!await HasAsync(c, tx, t, ct)) continue;
            items.Add((t, a));
        }

        // Deletes run in reverse list order, then inserts run in forward order, all in one
        // transaction. The trade_docs and timbre_prevu deletes hit disjoint slices of the same
        // table, so neither removes the other's rows.
        foreach (var (t, _) in items.AsEnumerable().Reverse())
        {
            // document commun : seul le sous-ensemble gardé est retiré puis rechargé, les autres lignes restent
            var del = t == "trade_docs" ? $"DELETE FROM evsaria_l0.trade_docs WHERE {TdKept}"
                : t == "timbre_prevu" ? $"DELETE FROM evsaria_l0.trade_docs WHERE {TpKind}" : $"DELETE FROM evsaria_l0.{t}";
            await using var q = new NpgsqlCommand(del, c, tx);
            await q.ExecuteNonQueryAsync(ct);
        }
        foreach (var (t, rows) in items)
        {
            // Rows are rebuilt against the table's own row type, so column order matches SELECT *.
            // JSON keys with no matching column are ignored, and absent keys become NULL.
            await using var q = new NpgsqlCommand($"INSERT INTO evsaria_l0.{Tab(t)} SELECT * FROM jsonb_populate_recordset(NULL::evsaria_l0.{Tab(t)}, @j::jsonb)", c, tx);
            q.Parameters.AddWithValue("j", rows.ToJsonString());
            await q.ExecuteNonQueryAsync(ct);
        }
        // If anything fails before this point, the transaction is disposed uncommitted and every
        // delete and insert is rolled back together.
        await tx.CommitAsync(ct);
    }

    /// <summary>Aligne le mode de prix de la caisse sur le régime fiscal en vigueur : exonéré sans TVA, sinon prix final.</summary>
    public static async Task AlignPricingAsync(NpgsqlDataSource source, CancellationToken ct)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        // If either table is missing, there is nothing to align.
        if (!await HasAsync(c, null, "pos_pricing", ct) || !await HasAsync(c, null, "fiscal_regimes", ct)) return;
        var regime = (string?)null;
        // Picks the most recent confirmed or to-confirm regime effective on today's Algiers local
        // date, ordered by effective_from and then at.
        await using (var x = new NpgsqlCommand("SELECT payload->>'regime' FROM evsaria_l0.fiscal_regimes WHERE payload->>'status' IN ('confirme','a_confirmer') AND effective_from<=(now() AT TIME ZONE 'Africa/Algiers')::date ORDER BY effective_from DESC, at DESC LIMIT 1", c)) regime = await x.ExecuteScalarAsync(ct) as string;

        // A no-VAT regime sets mode to "exempt" wherever it is not already, and a missing mode
        // counts as not exempt. Any other regime moves only exempt rows to "final" and leaves
        // other modes alone. When no regime is found, nothing is updated.
        var sql = regime is not null && Core.FiscalRules.NoVat(regime) ? "UPDATE evsaria_l0.pos_pricing SET payload=jsonb_set(payload,'{mode}','\"exempt\"') WHERE coalesce(payload->>'mode','')<>'exempt'"
            : regime is not null ? "UPDATE evsaria_l0.pos_pricing SET payload=jsonb_set(payload,'{mode}','\"final\"') WHERE payload->>'mode'='exempt'"
            : null;
        if (sql is not null) { await using var u = new NpgsqlCommand(sql, c); await u.ExecuteNonQueryAsync(ct); }
    }

    /// <summary>
    /// Returns a French and Arabic label pair for a table key. Unknown keys fall back to the
    /// generic other-settings pair.
    /// </summary>
    public static (string, string) Label(string t) => t switch
    {
        "company_profile" => ("Fiche entreprise","بطاقة المؤسسة"),"pos_pricing" => ("Prix et TVA de la caisse","الأسعار والرسم في الصندوق"),
        "fiscal_regimes" => ("Régime fiscal","النظام الجبائي"),"warehouses" => ("Dépôts","المستودعات"),
        "treasury_accounts" => ("Comptes de trésorerie","حسابات الخزينة"),"superette_settings" => ("Réglages de la supérette (balance, fidélité)","إعدادات السوبيرات"),
        "document_numbering" => ("Numérotation des documents","ترقيم الوثائق"),"trade_docs" => ("Réglages des écrans « Mon métier »","إعدادات شاشات « نشاطي »"),
        "timbre_prevu" => ("Droit de timbre prévu des tickets","حق الطابع المبرمج على التذاكر"),"stock_settings" => ("Réglages du stock","إعدادات المخزون"),
        "stock_override_settings" => ("Vente sans stock","البيع بدون مخزون"),"catalogue_settings" => ("Réglages du catalogue","إعدادات الكتالوج"),
        "payroll_settings" => ("Réglages de la paie","إعدادات الأجور"),"treasury_mappings" => ("Comptes des modes de paiement","حسابات طرق الدفع"),
        "doc_settings" => ("Style des documents imprimés","نمط الوثائق المطبوعة"),"fiscal_params" => ("Valeurs fiscales","القيم الجبائية"),
        "fiscal_settings" => ("Réglages fiscaux","الإعدادات الجبائية"),_ => ("Autres réglages","إعدادات أخرى"),
    };

    // ---- internes
    static async Task<bool> HasAsync(NpgsqlConnection c, NpgsqlTransaction? tx, string t, CancellationToken ct)
    {
        // Uses the caller's connection and, when given, its transaction. Tab makes both trade_docs
        // entries check the same physical table.
        await using var q = new NpgsqlCommand("SELECT to_regclass(@n) IS NOT NULL", c, tx);
        q.Parameters.AddWithValue("n", "evsaria_l0." + Tab(t));
        return (bool)(await q.ExecuteScalarAsync(ct))!;
    }

    /// <summary>Mot de passe temporaire des comptes d'exemple : « Ex- », douze caractères sans ambiguïté,
    /// puis un chiffre et une minuscule.</summary>
    public static string Password()
    {
        // The result is "Ex-" plus 12 characters drawn from a 54-character alphabet (23 lowercase,
        // 23 uppercase, 8 digits), then one digit and one lowercase letter, for 17 characters in
        // all.
        var b = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        const string al = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var s = new System.Text.StringBuilder("Ex-"); foreach (var x in b) s.Append(al[x % al.Length]);
        // The appended digit and lowercase letter guarantee one of each class whatever the random
        // part holds. GetInt32 bounds of 8 and 23 match the two string lengths.
        s.Append("23456789"[System.Security.Cryptography.RandomNumberGenerator.GetInt32(8)]).Append("abcdefghjkmnpqrstuvwxyz"[System.Security.Cryptography.RandomNumberGenerator.GetInt32(23)]);
        return s.ToString();
    }
}
