using System.Data.Common;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Licence : magasin dans le schéma licence, créé à l'installation, lu statut/check/télémétrie. / ترخيص: مخزن في مخطط الترخيص، يُنشأ عند التثبيت، تُقرأ حالة/فحص/قياس.</summary>
public static class LicenceStore
{
    /// <summary>DDL du schéma licence, appliqué par InstallAsync. / تعريف مخطط الترخيص، يطبقه InstallAsync.</summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.licence_state(
 id smallint PRIMARY KEY CHECK(id=1),install_id uuid NOT NULL,trial_started_at timestamptz NOT NULL,
 activation_code text NULL,activated_at timestamptz NULL,online_url text NULL);
ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS online_key text NULL;
ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS max_seen_at timestamptz NULL;
ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS trial_pending boolean NOT NULL DEFAULT false;
ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS reset_at timestamptz NULL;
CREATE TABLE IF NOT EXISTS evsaria_l0.licence_postes(
 id text PRIMARY KEY,label text NOT NULL,first_seen timestamptz NOT NULL,last_seen timestamptz NOT NULL);
""";
    /// <summary>
    /// Set once the ALTERs in EnsureKeyColumnAsync have run in this process.
    /// </summary>
    private static volatile bool keyColumn;

    /// <summary>Installation sous advisory lock 406100900. / التثبيت تحت القفل الاستشاري 406100900.</summary>
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // Serialises concurrent installers so the DDL and the single-row insert never race. The
        // lock is freed at commit or rollback.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100900)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var ddl = new NpgsqlCommand(Sql, connection, tx)) await ddl.ExecuteNonQueryAsync(ct);
        // DO NOTHING keeps an existing install_id and trial on reinstall. trial_pending=true lets
        // StartTrialAfterSetupAsync move the trial start to the end of setup.
        await using (var ins = new NpgsqlCommand("INSERT INTO evsaria_l0.licence_state(id,install_id,trial_started_at,trial_pending) VALUES(1,@id,now(),true) ON CONFLICT(id) DO NOTHING", connection, tx))
        {
            ins.Parameters.AddWithValue("id", Guid.NewGuid());
            await ins.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    public static async Task<bool> ReadyAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var c = source.CreateCommand("SELECT to_regclass('evsaria_l0.licence_state') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    /// <summary>Filet : colonnes online_key / max_seen_at / trial_pending / reset_at, ajoutées une fois par processus. / شبكة: أعمدة online_key / max_seen_at / trial_pending / reset_at، تُضاف مرة واحدة لكل عملية.</summary>
    private static async Task EnsureKeyColumnAsync(NpgsqlDataSource source, CancellationToken ct)
    {
        // Once per process. volatile makes the flag visible across threads, but two callers can
        // still both run the idempotent ALTERs.
        if (keyColumn) return;
        await using var c = source.CreateCommand("ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS online_key text NULL;ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS max_seen_at timestamptz NULL;ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS trial_pending boolean NOT NULL DEFAULT false;ALTER TABLE evsaria_l0.licence_state ADD COLUMN IF NOT EXISTS reset_at timestamptz NULL");
        await c.ExecuteNonQueryAsync(ct);
        keyColumn = true;
    }

    public static async Task<LicenceRow?> ReadAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        // Returns null rather than failing when the schema was never installed.
        if (!await ReadyAsync(source, ct)) return null;
        await EnsureKeyColumnAsync(source, ct);
        // SQLSTATE 42703 is an undefined column. It can happen if keyColumn was set earlier in
        // this process but a column has since gone. The flag is reset, the columns are re-added,
        // and the read is retried once.
        try { return await ReadRowAsync(source, ct); }
        catch (PostgresException e) when (e.SqlState == "42703")
        {
            keyColumn = false; await EnsureKeyColumnAsync(source, ct); return await ReadRowAsync(source, ct);
        }
    }

    private static async Task<LicenceRow?> ReadRowAsync(NpgsqlDataSource source, CancellationToken ct)
    {
        await using var c = source.CreateCommand("SELECT install_id,trial_started_at,activation_code,activated_at,online_url,online_key,max_seen_at,trial_pending,reset_at FROM evsaria_l0.licence_state WHERE id=1");
        await using var r = await c.ExecuteReaderAsync(ct);
        // A missing row, meaning the tables exist but there is no id=1, also gives null.
        if (!await r.ReadAsync(ct)) return null;
        return new LicenceRow(r.GetGuid(0), r.GetFieldValue<DateTimeOffset>(1),
            r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetFieldValue<DateTimeOffset>(3),
            r.IsDBNull(4) ? null : r.GetString(4),
            r.IsDBNull(5) ? null : r.GetString(5),
            r.IsDBNull(6) ? null : r.GetFieldValue<DateTimeOffset>(6),
            !r.IsDBNull(7) && r.GetBoolean(7),
            r.IsDBNull(8) ? null : r.GetFieldValue<DateTimeOffset>(8));
    }

    /// <summary>Temps vu monotone (clamp anti-recul d'horloge). / زمن مرئي رتيب (منع تراجع الساعة).</summary>
    public static async Task SeenAsync(NpgsqlDataSource source, DateTimeOffset at, CancellationToken ct = default)
    {
        // The conditional WHERE keeps max_seen_at monotonic. An earlier time, such as after the
        // clock was set back, leaves it unchanged.
        await using var c = source.CreateCommand("UPDATE evsaria_l0.licence_state SET max_seen_at=@at WHERE id=1 AND (max_seen_at IS NULL OR max_seen_at<@at)");
        c.Parameters.AddWithValue("at", at.UtcDateTime);
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Essai fixé à la première fin réelle de setup. / تجربة ثابتة عند أول نهاية حقيقية للإعداد.</summary>
    public static async Task<bool> StartTrialAfterSetupAsync(NpgsqlDataSource source, DateTimeOffset at, CancellationToken ct = default)
    {
        if (!await ReadyAsync(source, ct)) return false;
        await EnsureKeyColumnAsync(source, ct);
        // Only the first call after install can succeed: it clears trial_pending. An activated
        // licence never has its trial moved. Returns true only when the row changed.
        await using var c = source.CreateCommand("UPDATE evsaria_l0.licence_state SET trial_started_at=@at,trial_pending=false WHERE id=1 AND trial_pending AND activation_code IS NULL");
        c.Parameters.AddWithValue("at", at.UtcDateTime);
        return await c.ExecuteNonQueryAsync(ct) == 1;
    }

    public static async Task MarkResetAsync(NpgsqlDataSource source, DateTimeOffset at, CancellationToken ct = default)
    {
        if (!await ReadyAsync(source, ct)) return;
        await EnsureKeyColumnAsync(source, ct);
        await using var c = source.CreateCommand("UPDATE evsaria_l0.licence_state SET reset_at=@at WHERE id=1");
        c.Parameters.AddWithValue("at", at.UtcDateTime);
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Clé client (null = retrait). / مفتاح العميل (null = إزالة).</summary>
    public static async Task SetOnlineKeyAsync(NpgsqlDataSource source, string? key, CancellationToken ct = default)
    {
        await EnsureKeyColumnAsync(source, ct);
        await using var c = source.CreateCommand("UPDATE evsaria_l0.licence_state SET online_key=@k WHERE id=1");
        // A null key is stored as SQL NULL, which clears it.
        c.Parameters.AddWithValue("k", (object?)key ?? DBNull.Value);
        await c.ExecuteNonQueryAsync(ct);
    }

    public static async Task ActivateAsync(NpgsqlDataSource source, string code, DateTimeOffset at, CancellationToken ct = default)
    {
        await using var c = source.CreateCommand("UPDATE evsaria_l0.licence_state SET activation_code=@c,activated_at=@at WHERE id=1");
        c.Parameters.AddWithValue("c", code);
        c.Parameters.AddWithValue("at", at.UtcDateTime);
        // Zero rows means no licence_state row, so this reports 409 rather than passing silently.
        if (await c.ExecuteNonQueryAsync(ct) != 1) throw new RuleException("LICENCE_NOT_INSTALLED", "Licence non installée sur cette base. / الرخصة غير مثبتة على قاعدة البيانات هذه.", 409);
    }

    /// <summary>URL d'activation publique (null = retrait). / عنوان التفعيل العام (null = إزالة).</summary>
    public static async Task SetOnlineUrlAsync(NpgsqlDataSource source, string? url, CancellationToken ct = default)
    {
        await using var c = source.CreateCommand("UPDATE evsaria_l0.licence_state SET online_url=@u WHERE id=1");
        c.Parameters.AddWithValue("u", (object?)url ?? DBNull.Value);
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Postes : du plus récemment vu au plus ancien, 500 au plus. / المحطات: من الأحدث ظهورًا إلى الأقدم، 500 كحد أقصى.</summary>
    public static async Task<IReadOnlyList<LicensePoste>> PostesAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var c = source.CreateCommand("SELECT id,label,first_seen,last_seen FROM evsaria_l0.licence_postes ORDER BY last_seen DESC LIMIT 500");
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<LicensePoste>();
        while (await r.ReadAsync(ct)) list.Add(new LicensePoste(r.GetString(0), r.GetString(1), r.GetFieldValue<DateTimeOffset>(2), r.GetFieldValue<DateTimeOffset>(3)));
        return list;
    }

    /// <summary>Enregistrement de poste atomique : advisory lock 406100901 ; seuil atteint → nouvelle machine refusée, sauf le serveur qui évince les machines vues le moins récemment. / تسجيل محطة ذري: قفل استشاري 406100901؛ عند بلوغ الحد → يُرفض الجهاز الجديد، إلا الخادم الذي يطرد الأجهزة الأقدم ظهورًا.</summary>
    public static async Task<bool> TouchPosteAsync(NpgsqlDataSource source, string id, string label, int maxPostes, DateTimeOffset at, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The transaction-scoped lock makes count-then-insert atomic across callers. Without it,
        // two new machines could both see a free seat and both get in.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100901)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var up = new NpgsqlCommand("UPDATE evsaria_l0.licence_postes SET last_seen=@at,label=@l WHERE id=@id", connection, tx))
        {
            up.Parameters.AddWithValue("at", at.UtcDateTime);
            up.Parameters.AddWithValue("l", label);
            up.Parameters.AddWithValue("id", id);
            // An id already registered just refreshes its time and label, and is never refused by
            // the limit, even when the limit has shrunk.
            if (await up.ExecuteNonQueryAsync(ct) == 1) { await tx.CommitAsync(ct); return true; }
        }
        // A max of zero or less means no limit, and every new id is accepted.
        if (maxPostes > 0)
        {
            // Clés machine (cap par machine), postes actifs sur 30 j. / مفاتيح الجهاز (حد لكل جهاز)، المحطات النشطة خلال 30 يومًا.
            var rows = new List<(string Id, string Key, DateTime LastSeen)>();
            await using (var cmd = new NpgsqlCommand("SELECT id,label,last_seen FROM evsaria_l0.licence_postes WHERE last_seen>=@since", connection, tx))
            {
                // The 30-day window is relative to the given time, not to the database clock.
                cmd.Parameters.AddWithValue("since", at.AddDays(-30).UtcDateTime);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    rows.Add((reader.GetString(0), LicencePostes.MachineKey(reader.GetString(0), reader.GetString(1)), reader.GetDateTime(2)));
            }
            var machines = rows.Select(r => r.Key).ToHashSet();
            var thisKey = LicencePostes.MachineKey(id, label);
            // The limit counts distinct machine keys, not rows. A machine already holding a seat
            // may add more ids without being refused.
            if (!machines.Contains(thisKey) && machines.Count >= maxPostes)
            {
                // Rolling back releases the advisory lock with the transaction. Only the "serveur"
                // key may push others out.
                if (thisKey != "serveur") { await tx.RollbackAsync(ct); return false; }
                // Evicts whole machines, never single rows, oldest last activity first, skipping
                // "serveur". It drops count - max + 1 of them so the server fits. Example: 5
                // machines with max 4 gives 2 evicted, leaving 3 plus the server. Only rows seen
                // in the last 30 days count here.
                var evict = rows.Where(r => r.Key != "serveur").GroupBy(r => r.Key).OrderBy(g => g.Max(r => r.LastSeen)).Take(machines.Count - maxPostes + 1).SelectMany(g => g.Select(r => r.Id)).ToArray();
                await using (var cmd = new NpgsqlCommand("DELETE FROM evsaria_l0.licence_postes WHERE id = ANY(@ids)", connection, tx))
                {
                    cmd.Parameters.AddWithValue("ids", evict);
                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
        }
        // ON CONFLICT covers an id inserted since the UPDATE above found nothing. In that case
        // only last_seen is refreshed and the label is kept.
        await using (var ins = new NpgsqlCommand("INSERT INTO evsaria_l0.licence_postes VALUES(@id,@l,@at,@at) ON CONFLICT(id) DO UPDATE SET last_seen=@at", connection, tx))
        {
            ins.Parameters.AddWithValue("id", id);
            ins.Parameters.AddWithValue("l", label);
            ins.Parameters.AddWithValue("at", at.UtcDateTime);
            await ins.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>Garde de compteur : un autre poste du même nom et encore actif (30 j), quand l'id demandé n'est pas encore enregistré.
    /// / حارس عداد: محطة أخرى بنفس الاسم وما تزال نشطة (30 يومًا)، حين لا يكون المعرف المطلوب مسجلًا بعد.</summary>
    public static async Task<string?> SamePosteAsync(NpgsqlDataSource source, string id, string label, DateTimeOffset at, CancellationToken ct = default)
    {
        // A blank label never matches, so there is no guard for unnamed stations.
        if (string.IsNullOrWhiteSpace(label)) return null;
        // Returns nothing once the requested id is itself registered. In that case it is a known
        // station, not a duplicate.
        await using var c = source.CreateCommand("SELECT id FROM evsaria_l0.licence_postes WHERE label=@l AND id<>@id AND last_seen>=@since AND NOT EXISTS(SELECT 1 FROM evsaria_l0.licence_postes WHERE id=@id) ORDER BY last_seen DESC LIMIT 1");
        c.Parameters.AddWithValue("l", label);
        c.Parameters.AddWithValue("id", id);
        c.Parameters.AddWithValue("since", at.AddDays(-30).UtcDateTime);
        return await c.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>Libère le poste et tous ceux de la même machine. / يحرر المحطة وكل محطات الجهاز نفسه.</summary>
    public static async Task<bool> ReleasePosteAsync(NpgsqlDataSource source, string id, CancellationToken ct = default)
    {
        // Clé machine : libérer une machine entière. / مفتاح الجهاز: تحرير جهاز كامل.
        var posts = await PostesAsync(source, ct);
        var self = posts.FirstOrDefault(p => p.Id == id);
        if (self is null) return false;
        var key = LicencePostes.MachineKey(self.Id, self.Label);
        var ids = posts.Where(p => LicencePostes.MachineKey(p.Id, p.Label) == key).Select(p => p.Id).ToArray();
        await using var c = source.CreateCommand("DELETE FROM evsaria_l0.licence_postes WHERE id = ANY(@ids)");
        c.Parameters.AddWithValue("ids", ids);
        // Zero rows deleted means a concurrent eviction, and this returns false.
        return await c.ExecuteNonQueryAsync(ct) is >= 1; // entrée disparue (éviction concurrente) ⇒ 404, pas 500 / الإدخال اختفى (طرد متزامن) ⇒ 404، لا 500
    }
}
