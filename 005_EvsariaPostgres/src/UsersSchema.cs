using System.Data.Common;
using System.Text.Json;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Identifiants applicatifs d'un tenant.
/// <c>secret</c> = hash de mot de passe NON chiffré, volontairement hors <c>payload</c> pour ne jamais
/// traverser le chiffrement métier ni le journal d'historique — même périmètre que le séquenceur.</summary>
public static class UsersSchema
{
    /// <summary>
    /// Keyed by (tenant_id,id) with username_norm unique per tenant, so two users of one tenant can
    /// never share a normalised name. The secret column stays outside payload.
    /// </summary>
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.app_users(
         tenant_id uuid NOT NULL,id uuid NOT NULL,username_norm text NOT NULL,payload jsonb NOT NULL,secret text NOT NULL,
         PRIMARY KEY(tenant_id,id),UNIQUE(tenant_id,username_norm));
        """;

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        // Forme canonique (tenant,id)+UNIQUE(tenant,username_norm) ; réinstallation bénigne.
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The transaction-scoped advisory lock serialises concurrent installers and is released at
        // commit or rollback. The key is only used by this installer here.
        await using var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062604)", connection, tx);
        await gate.ExecuteNonQueryAsync(ct);
        await using var cmd = new NpgsqlCommand(Sql, connection, tx);
        await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>Recherche de connexion : <e>seul endroit</e> qui lit <c>secret</c>, jamais retourné hors
    /// de l'appelant. <c>&lt;null&gt;</c> = identifiant inconnu.</summary>
    public static async Task<(AppUser User, string SecretB64)?> FindForLoginAsync(
        NpgsqlDataSource source, Guid tenant, string username, CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await using var chk = new NpgsqlCommand("SELECT to_regclass('evsaria_l0.app_users') IS NOT NULL", c);
        // When the table does not exist yet, the lookup returns null, the same as an unknown
        // username, instead of failing on a missing relation.
        if (!(bool)(await chk.ExecuteScalarAsync(ct))!) return null;
        await using var q = new NpgsqlCommand(
            "SELECT payload::text,secret FROM evsaria_l0.app_users WHERE tenant_id=@t AND username_norm=@u", c);
        q.Parameters.AddWithValue("t", tenant);
        // This must match how username_norm is stored. A null username becomes an empty string,
        // and "  Alice " is looked up as "alice".
        q.Parameters.AddWithValue("u", (username ?? "").Trim().ToLowerInvariant());
        await using var r = await q.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        // This is the only query here that returns secret. The payload is deserialised with the
        // shared wire options.
        return (JsonSerializer.Deserialize<AppUser>(r.GetString(0), Wire.Json)!, r.GetString(1));
    }

    /// <summary>Copie vers le pool réservé du miroir RO (sinon la recherche de login reste
    /// verrouillée sur le primaire). <c>secret</c> n'y est jamais copié : il y est remplacé par <c>'!'</c>.</summary>
    public static async Task MirrorAsync(NpgsqlDataSource master, NpgsqlDataSource target, Guid tenant, Guid id,
        CancellationToken ct = default)
    {
        string? payload = null, norm = null;
        await using (var c = await master.OpenConnectionAsync(ct))
        {
            await using var q = new NpgsqlCommand(
                "SELECT payload::text,username_norm FROM evsaria_l0.app_users WHERE tenant_id=@t AND id=@id", c);
            q.Parameters.AddWithValue("t", tenant); q.Parameters.AddWithValue("id", id);
            await using var r = await q.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct)) { payload = r.GetString(0); norm = r.GetString(1); }
        }
        // Nothing is deleted from the mirror when the id is absent on the primary.
        // SyncMirrorsAsync handles that case.
        if (payload is null) return;     // identifiant absent du primaire → rien à copier
        // On ne fusionne plus la ligne (sinon un rôle peut traîner), on EFFACE tout
        // identifiant résiduel du miroir sous le même nom avant d'installer — l'état RO = copie ou absent.
        await using var t = await target.OpenConnectionAsync(ct);
        await using var tx = await t.BeginTransactionAsync(ct);
        // This removes any other id on the mirror holding the same name. Otherwise the
        // UNIQUE(tenant_id,username_norm) constraint would reject the insert when a name moved to
        // a new id.
        await using (var d = new NpgsqlCommand(
            "DELETE FROM evsaria_l0.app_users WHERE tenant_id=@t AND username_norm=@u AND id<>@id", t, tx))
        { d.Parameters.AddWithValue("t", tenant); d.Parameters.AddWithValue("u", norm!); d.Parameters.AddWithValue("id", id); await d.ExecuteNonQueryAsync(ct); }
        // The upsert replaces the whole row instead of merging it. secret is forced to '!' on both
        // the insert and update paths, so a real hash never reaches the mirror.
        await using (var q = new NpgsqlCommand(
            """
            INSERT INTO evsaria_l0.app_users(tenant_id,id,username_norm,payload,secret) VALUES(@t,@id,@u,@p::jsonb,'!') ON CONFLICT (tenant_id,id) DO UPDATE SET username_norm=EXCLUDED.username_norm,payload=EXCLUDED.payload,secret='!'
            """, t, tx))
        { q.Parameters.AddWithValue("t", tenant); q.Parameters.AddWithValue("id", id); q.Parameters.AddWithValue("u", norm!);
          q.Parameters.AddWithValue("p", payload); await q.ExecuteNonQueryAsync(ct); }
        // The delete and the upsert commit together, so readers never see the name missing between
        // the two steps.
        await tx.CommitAsync(ct);
    }

    /// <summary>Rejoue l'état des identifiants du miroir depuis le primaire :
    /// présent→copie, absent du primaire→désactivé. Le secret du miroir est toujours remplacé par <c>'!'</c>.</summary>
    public static async Task SyncMirrorsAsync(NpgsqlDataSource master, NpgsqlDataSource target, Guid tenant,
        CancellationToken ct = default)
    {
        var rows = new Dictionary<Guid, (string Normalised, string Payload)>();
        await using (var c = await master.OpenConnectionAsync(ct))
        {
            await using var q = new NpgsqlCommand(
                "SELECT id,username_norm,payload::text FROM evsaria_l0.app_users WHERE tenant_id=@t", c);
            q.Parameters.AddWithValue("t", tenant);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) rows[r.GetGuid(0)] = (r.GetString(1), r.GetString(2)); // état COMPLET
        }
        await using var t = await target.OpenConnectionAsync(ct);
        var ids = new List<Guid>();
        // Only ids already on the mirror are visited. Users found only on the primary are not
        // inserted by this method.
        await using (var q = new NpgsqlCommand("SELECT id FROM evsaria_l0.app_users WHERE tenant_id=@t", t))
        { q.Parameters.AddWithValue("t", tenant); await using var r = await q.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) ids.Add(r.GetGuid(0)); }
        foreach (var id in ids)
        {
            // A mirror row whose id is gone from the primary is kept but gets active=false. Its
            // payload is not copied.
            await using var q = rows.TryGetValue(id, out var v)
                ? new NpgsqlCommand("UPDATE evsaria_l0.app_users SET username_norm=@u,payload=@p::jsonb,secret='!' WHERE tenant_id=@t AND id=@id", t)
                : new NpgsqlCommand("UPDATE evsaria_l0.app_users SET payload=jsonb_set(payload,'{active}','false'),secret='!' WHERE tenant_id=@t AND id=@id", t);
            q.Parameters.AddWithValue("t", tenant); q.Parameters.AddWithValue("id", id);
            if (rows.ContainsKey(id)) { q.Parameters.AddWithValue("p", v.Payload); q.Parameters.AddWithValue("u", v.Normalised); }
            // Each update runs on its own, with no transaction, so a failure partway leaves
            // earlier rows already synced.
            await q.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>Persiste <c>LastLoginAt</c> sur la copie <c>payload</c> déjà stockée,
    /// sans retoucher <c>secret</c> — le secret ne quitte jamais la requête de recherche de login.</summary>
    public static async Task TouchLoginAsync(NpgsqlDataSource source, Guid tenant, Guid id, DateTimeOffset at,
        CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "UPDATE evsaria_l0.app_users SET payload=jsonb_set(payload,'{lastLoginAt}',to_jsonb(@at::timestamptz)) WHERE tenant_id=@t AND id=@id", c);
        cmd.Parameters.AddWithValue("t", tenant);
        cmd.Parameters.AddWithValue("id", id);
        cmd.Parameters.AddWithValue("at", at);
        await cmd.ExecuteNonQueryAsync(ct);
    }

}
