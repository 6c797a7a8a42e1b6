using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Appareils déjà autorisés à la saisie (« reconnaître cet
/// appareil »), isolés par tenant. Le JETON ne reste jamais que chez le
/// client ; la base ne conserve que son empreinte — peu importe les
/// permissions de son fichier, un vol ne livre rien de reconnu.
///
/// <para><b>Durée de vie</b> : on ne reconnaît pas un poste sans l'avoir
/// vu depuis peu. Un usage proche de l'échéance la prolonge de
/// <see cref="Lifetime" /> (le jeton glisse donc avec l'usage), sans pour
/// autant dépasser <see cref="MaxAge" />, plafond à partir de la
/// CRÉATION : un poste abandonné expire de lui-même et ne revit pas.
/// L'échéance ne glisse qu'en deçà de <see cref="SlideBelow" /> avant
/// elle.</para>
///
/// <para>On conserve la création (<c>created_at</c>), une durée de vie
/// courte (<c>expires_at</c>, ~30 j), l'identité du détenteur et un libellé
/// de poste ; toute lecture est fenêtrée par tenant. La révocation est un
/// delete ciblé (un appareil, un compte, ou tout le tenant).</para>
/// </summary>
public static class TrustedDevices
{
    /// <summary>Durée de vie glissante d'un poste : une validation proche de
    /// l'échéance la repousse de 30 jours — on ne « oubliera » pas un poste
    /// qu'on utilise chaque semaine.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

    /// <summary>Plafond à partir de la <i>création</i>, jamais repoussé :
    /// un poste abandonné expire quoi qu'il arrive et n'est plus reconnu,
    /// même laissé longtemps sans reconnexion.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);

    /// <summary>En deçà de ce temps avant l'échéance, l'échéance glisse
    /// (bornée par <see cref="MaxAge" />) ; au-delà elle reste
    /// inchangée.</summary>
    public static readonly TimeSpan SlideBelow = TimeSpan.FromDays(29);

    /// <summary>Appareil autorisé. Un record donne l'Equals structurel :
    /// deux lectures du même appareil sont égales, sans être la même
    /// référence d'objet.</summary>
    public sealed record Device(
        Guid Id,
        Guid UserId,
        string Username,
        string Label,
        DateTimeOffset CreatedAt,
        DateTimeOffset LastUsed,
        DateTimeOffset ExpiresAt,
        string Poste = "");

    /// <summary>
    /// The poste column is added by a separate ALTER with a default of empty string. Tables created
    /// without it gain the column, and their existing rows read back as empty. Re-running the whole
    /// script is harmless because every statement uses IF NOT EXISTS.
    /// </summary>
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.trusted_devices(
         tenant_id uuid NOT NULL,id uuid NOT NULL,token_hash text NOT NULL,user_id uuid NOT NULL,username text NOT NULL,
         label text NOT NULL,created_at timestamptz NOT NULL,last_used timestamptz NOT NULL,expires_at timestamptz NOT NULL,
         PRIMARY KEY(tenant_id,id),UNIQUE(token_hash));
        CREATE INDEX IF NOT EXISTS trusted_devices_user ON evsaria_l0.trusted_devices(tenant_id,user_id);
        ALTER TABLE evsaria_l0.trusted_devices ADD COLUMN IF NOT EXISTS poste text NOT NULL DEFAULT '';
        """;

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        // Serialize idempotent schema installation across migrator and API instances.
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The lock is scoped to the transaction and is released by the commit or rollback below.
        // The DDL therefore runs one instance at a time even when several processes start
        // together. Every installer has to use the same key for this to work.
        await using (var gate = new NpgsqlCommand(
            "SELECT pg_advisory_xact_lock(406062631)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using var command = new NpgsqlCommand(Sql, connection, tx);
        await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Callers use this probe to fall back to null, an empty list or zero instead of failing when
    /// InstallAsync has not yet run.
    /// </summary>
    private static async Task<bool> ReadyAsync(NpgsqlConnection c, CancellationToken ct)
    {
        await using var probe = new NpgsqlCommand(
            "SELECT to_regclass('evsaria_l0.trusted_devices') IS NOT NULL", c);
        return (bool)(await probe.ExecuteScalarAsync(ct))!;
    }

    /// <summary>Pas de salage ici : le jeton est déjà un secret aléatoire
    /// à très haute entropie (256 bits), il n'y a rien à forcer — un salage
    /// ne ferait que lui donner une deuxième place où vivre.</summary>
    public static string Hash(string token) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("trusted:" + token)));

    /// <summary>Enregistre un appareil. L'identifiant est GÉNÉRÉ ici et
    /// retourné : c'est lui, jamais le jeton, que l'UI reçoit pour la
    /// révocation — garder le jeton hors de tout retour d'appel est
    /// précisément ce qui le rend inutile à voler.</summary>
    public static async Task<Guid?> AddAsync(
        NpgsqlDataSource source, Guid tenant, string tokenHash, Guid userId,
        string username, string label, DateTimeOffset now, string poste,
        CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        // A null result means the table does not exist yet, so nothing was stored. It is not the
        // same as a failed insert.
        if (!await ReadyAsync(c, ct)) return null;
        var id = Guid.NewGuid();
        await using var cmd = new NpgsqlCommand(
            "INSERT INTO evsaria_l0.trusted_devices" +
            "(tenant_id,id,token_hash,user_id,username,label,created_at,last_used,expires_at,poste) " +
            "VALUES(@t,@id,@h,@u,@n,@l,@now,@now,@exp,@p)", c);
        cmd.Parameters.AddWithValue("t", tenant);
        cmd.Parameters.AddWithValue("id", id);
        cmd.Parameters.AddWithValue("h", tokenHash);
        cmd.Parameters.AddWithValue("u", userId);
        cmd.Parameters.AddWithValue("n", username);
        // The label is cut to its first 120 characters before it is stored. Shorter labels pass
        // through unchanged.
        cmd.Parameters.AddWithValue("l", label.Length > 120 ? label[..120] : label);
        // created_at and last_used both start at the same instant. The first expiry is now +
        // Lifetime, which is well inside the MaxAge cap from creation.
        cmd.Parameters.AddWithValue("now", now.UtcDateTime);
        cmd.Parameters.AddWithValue("exp", (now + Lifetime).UtcDateTime);
        cmd.Parameters.AddWithValue("p", poste ?? "");
        // token_hash is UNIQUE across the whole table, not per tenant. Inserting a hash that
        // already exists throws here instead of returning an id.
        await cmd.ExecuteNonQueryAsync(ct);
        return id;
    }

    /// <summary>L'appareil seulement s'il n'a pas expiré. Un appareil
    /// périmé est supprimé <i>à la rencontre</i> : le déclin est réel dans
    /// la base, pas seulement décoratif à l'écran.</summary>
    public static async Task<Device?> FindAsync(
        NpgsqlDataSource source, Guid tenant, string tokenHash,
        DateTimeOffset now, CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        if (!await ReadyAsync(c, ct)) return null;
        // Purge à la rencontre des appareils expirés du tenant.
        await using (var purge = new NpgsqlCommand(
            "DELETE FROM evsaria_l0.trusted_devices " +
            "WHERE tenant_id=@t AND expires_at<=@now", c))
        {
            purge.Parameters.AddWithValue("t", tenant);
            purge.Parameters.AddWithValue("now", now.UtcDateTime);
            await purge.ExecuteNonQueryAsync(ct);
        }
        // The lookup runs after the purge on the same connection and the same now. Because of
        // that, an expired token is never returned, even though this SELECT has no expiry filter.
        await using var cmd = new NpgsqlCommand(
            "SELECT id,user_id,username,label,created_at,last_used,expires_at,poste " +
            "FROM evsaria_l0.trusted_devices " +
            "WHERE tenant_id=@t AND token_hash=@h", c);
        cmd.Parameters.AddWithValue("t", tenant);
        cmd.Parameters.AddWithValue("h", tokenHash);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Row(r) : null;
    }

    private static Device Row(NpgsqlDataReader r) => new(
        r.GetGuid(0), r.GetGuid(1), r.GetString(2), r.GetString(3),
        r.GetFieldValue<DateTimeOffset>(4), r.GetFieldValue<DateTimeOffset>(5),
        r.GetFieldValue<DateTimeOffset>(6),
        r.FieldCount > 7 ? r.GetString(7) : "");

    /// <summary>Prolonge l'échéance, sans jamais outrepasser le plafond
    /// créé-à + <see cref="MaxAge" />. Retourne la nouvelle échéance —
    /// l'appelant la renvoie au client pour qu'il garde sa date locale à
    /// peu près juste (mais plus jamais la source de vérité, qui est ici).</summary>
    public static async Task<DateTimeOffset> TouchAsync(
        NpgsqlDataSource source, Guid tenant, Device d, DateTimeOffset now,
        CancellationToken ct = default)
    {
        // The expiry slides only once fewer than SlideBelow (29 days) remain, so with a 30-day
        // Lifetime it moves at most about once a day. The new expiry is the earlier of now +
        // Lifetime and CreatedAt + MaxAge. Example: a device created on day 0 and used on day 70
        // gets min(day 100, day 90), which is day 90. If the remaining time is 29 days or more,
        // the stored expiry is kept as it is.
        var exp = d.ExpiresAt - now < SlideBelow
            ? (now + Lifetime < d.CreatedAt + MaxAge ? now + Lifetime : d.CreatedAt + MaxAge)
            : d.ExpiresAt;
        // Unlike the other methods, this does not probe for the table. It is reached with a Device
        // that was already read, so the table exists.
        await using var c = await source.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "UPDATE evsaria_l0.trusted_devices SET last_used=@now,expires_at=@exp " +
            "WHERE tenant_id=@t AND id=@id", c);
        cmd.Parameters.AddWithValue("t", tenant);
        cmd.Parameters.AddWithValue("id", d.Id);
        cmd.Parameters.AddWithValue("now", now.UtcDateTime);
        cmd.Parameters.AddWithValue("exp", exp.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct);
        // The value returned is the one that was written, even if the UPDATE matched no row
        // because the device was revoked in the meantime.
        return exp;
    }

    /// <summary>Appareils encore valides, plus récent d'abord.</summary>
    public static async Task<IReadOnlyList<Device>> ListAsync(
        NpgsqlDataSource source, Guid tenant, DateTimeOffset now,
        CancellationToken ct = default)
    {
        var list = new List<Device>();
        await using var c = await source.OpenConnectionAsync(ct);
        if (!await ReadyAsync(c, ct)) return list;
        await using var cmd = new NpgsqlCommand(
            "SELECT id,user_id,username,label,created_at,last_used,expires_at,poste " +
            "FROM evsaria_l0.trusted_devices WHERE tenant_id=@t AND expires_at>@now " +
            "ORDER BY last_used DESC", c);
        cmd.Parameters.AddWithValue("t", tenant);
        cmd.Parameters.AddWithValue("now", now.UtcDateTime);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(Row(r));
        return list;
    }

    // ---- Révocations : toutes passent par un seul chemin de suppression.
    /// <summary>La table peut ne pas exister encore : on retourne zéro
    /// ligne supprimée plutôt que de saborder la requête.</summary>
    private static async Task<int> DeleteAsync(
        NpgsqlDataSource source, string where,
        Action<NpgsqlParameterCollection> set, CancellationToken ct)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        if (!await ReadyAsync(c, ct)) return 0;
        // The where fragment is concatenated directly into the SQL. Only the fixed strings from
        // the Revoke methods below supply it, and every value goes through parameters.
        await using var cmd = new NpgsqlCommand(
            "DELETE FROM evsaria_l0.trusted_devices WHERE " + where, c);
        set(cmd.Parameters);
        // The result is the number of rows deleted. Zero means nothing matched, or the table does
        // not exist yet.
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public static Task<int> RevokeAsync(
        NpgsqlDataSource source, Guid tenant, Guid id, CancellationToken ct = default) =>
        DeleteAsync(source, "tenant_id=@t AND id=@id", p =>
        {
            p.AddWithValue("t", tenant);
            p.AddWithValue("id", id);
        }, ct);

    /// <summary>Par empreinte du jeton : le seul moyen de désautoriser le poste
    /// qu'on tient EN MAIN sans connaître son propre jeton (on ne le garde plus
    /// nulle part côté UI, et c'est le principe).</summary>
    public static Task<int> RevokeHashAsync(
        NpgsqlDataSource source, Guid tenant, string tokenHash,
        CancellationToken ct = default) =>
        DeleteAsync(source, "tenant_id=@t AND token_hash=@h", p =>
        {
            p.AddWithValue("t", tenant);
            p.AddWithValue("h", tokenHash);
        }, ct);

    /// <summary>Tous les appareils d'un compte.</summary>
    public static Task<int> RevokeUserAsync(
        NpgsqlDataSource source, Guid tenant, Guid userId,
        CancellationToken ct = default) =>
        DeleteAsync(source, "tenant_id=@t AND user_id=@u", p =>
        {
            p.AddWithValue("t", tenant);
            p.AddWithValue("u", userId);
        }, ct);

    /// <summary>Tous les appareils du tenant.</summary>
    public static Task<int> RevokeAllAsync(
        NpgsqlDataSource source, Guid tenant, CancellationToken ct = default) =>
        DeleteAsync(source, "tenant_id=@t", p =>
        {
            p.AddWithValue("t", tenant);
        }, ct);

    /// <summary>Utilisateurs actifs du tenant, Managers d'abord puis par nom
    /// affiché. Liste vide si la table des utilisateurs n'existe pas encore.</summary>
    public static async Task<IReadOnlyList<AppUser>> ActiveUsersAsync(
        NpgsqlDataSource source, Guid tenant, CancellationToken ct = default)
    {
        var payloads = new List<AppUser>();
        await using var c = await source.OpenConnectionAsync(ct);
        await using (var probe = new NpgsqlCommand(
            "SELECT to_regclass('evsaria_l0.app_users') IS NOT NULL", c))
        {
            // This probes app_users rather than trusted_devices, because this query reads that
            // other table.
            if (!(bool)(await probe.ExecuteScalarAsync(ct))!) return payloads;
        }
        await using var cmd = new NpgsqlCommand(
            "SELECT payload::text FROM evsaria_l0.app_users WHERE tenant_id=@t", c);
        cmd.Parameters.AddWithValue("t", tenant);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var u = System.Text.Json.JsonSerializer.Deserialize<AppUser>(
                r.GetString(0), Wire.Json);
            // Inactive users are filtered out in memory after deserialisation, so every row of the
            // tenant is read and parsed.
            if (u.Active) payloads.Add(u);
        }

        // Role "Manager" (exact, case-sensitive match) sorts first. Everyone else follows, sorted
        // by display name using the current culture, ignoring case.
        return payloads
            .OrderBy(u => u.Role == "Manager" ? 0 : 1)
            .ThenBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
