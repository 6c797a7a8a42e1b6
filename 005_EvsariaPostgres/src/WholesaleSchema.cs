/*
 * Creates the wholesale and checkout tables, kept apart from stock: customer credit limits,
 * per-station layouts, product wholesale data, catalogue settings, logistics, delivery tours and
 * purchase drafts. It then runs one-time rewrites of stored station layouts. InstallAsync applies
 * Sql under an advisory lock, commits, and only then calls MigrateLayoutsAsync, which takes the
 * same lock in its own transaction. Each migration step is fenced by a per-tenant marker row, so
 * replays leave the data unchanged.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Tables dédiées au gros et aux caisses, séparées du stock. L'installation est idempotente.</summary>
public static class WholesaleSchema
{
    /// <summary>
    /// Every version column must be positive. customer_credit.limit_minor may be NULL or any
    /// non-negative value, and the database rejects a negative limit.
    /// </summary>
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.customer_credit(
         tenant_id uuid NOT NULL,customer_id uuid NOT NULL,limit_minor bigint NULL CHECK(limit_minor IS NULL OR limit_minor>=0),
         version integer NOT NULL CHECK(version>0),updated_at timestamptz NOT NULL,updated_by uuid NOT NULL,
         PRIMARY KEY(tenant_id,customer_id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.pos_layouts(
         tenant_id uuid NOT NULL,poste text NOT NULL,layout text NOT NULL,updated_at timestamptz NOT NULL,
         PRIMARY KEY(tenant_id,poste));
        CREATE TABLE IF NOT EXISTS evsaria_l0.product_wholesale(
         tenant_id uuid NOT NULL,product_id uuid NOT NULL,name_ar_norm text NOT NULL DEFAULT '',payload jsonb NOT NULL,
         version integer NOT NULL CHECK(version>0),PRIMARY KEY(tenant_id,product_id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.catalogue_settings(
         tenant_id uuid NOT NULL PRIMARY KEY,settings jsonb NOT NULL,version integer NOT NULL CHECK(version>0),updated_at timestamptz NOT NULL);
        CREATE TABLE IF NOT EXISTS evsaria_l0.logistics(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,version integer NOT NULL CHECK(version>0),PRIMARY KEY(tenant_id,site_id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.order_logistics(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,order_id uuid NOT NULL,delivery_date date NOT NULL,delivery text NOT NULL,payload jsonb NOT NULL,version integer NOT NULL CHECK(version>0),
         PRIMARY KEY(tenant_id,site_id,order_id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.delivery_tours(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,tour_date date NOT NULL,status text NOT NULL,payload jsonb NOT NULL,version integer NOT NULL CHECK(version>0),
         PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,number));
        CREATE TABLE IF NOT EXISTS evsaria_l0.purchase_drafts(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,payload jsonb NOT NULL,version integer NOT NULL CHECK(version>0),updated_at timestamptz NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id));
        """;

    /// <summary>1.10.15 : l'usage « gros », caisse de gros unifiée, devient un poste de caisse comme les autres.</summary>
    /// <remarks>
    /// Migration unique : le réglage commun « * » resté à « gros » passe à « classique-gros ». Le repère « !1.10.15-caisse-gros »
    /// empêche de la rejouer.
    /// </remarks>
    public const string MigrateLayoutsSql = """
        UPDATE evsaria_l0.pos_layouts p SET layout='classique-gros',updated_at=now()
         WHERE p.poste='*' AND p.layout='gros'
           AND NOT EXISTS(SELECT 1 FROM evsaria_l0.pos_layouts f WHERE f.tenant_id=p.tenant_id AND f.poste='!1.10.15-caisse-gros');
        INSERT INTO evsaria_l0.pos_layouts(tenant_id,poste,layout,updated_at)
         SELECT DISTINCT tenant_id,'!1.10.15-caisse-gros','fait',now() FROM evsaria_l0.pos_layouts
        ON CONFLICT(tenant_id,poste) DO NOTHING;
        -- 1.10.19, migration unique : la caisse supérette et l'ancien comptoir de gros ne sont plus proposés. Les postes (et le réglage
        -- commun « * ») qui les avaient passent à la caisse habituelle (« classique ») ou à la caisse de gros (« classique-gros »).
        -- Repère « !1.10.19-caisses » (sauvegardé avec la table) : une seule fois.
        UPDATE evsaria_l0.pos_layouts p SET layout=CASE WHEN p.layout='superette' THEN 'classique' ELSE 'classique-gros' END,updated_at=now()
         WHERE p.poste NOT LIKE '!%' AND p.layout IN ('superette','gros','gros-ancien')
           AND NOT EXISTS(SELECT 1 FROM evsaria_l0.pos_layouts f WHERE f.tenant_id=p.tenant_id AND f.poste='!1.10.19-caisses');
        INSERT INTO evsaria_l0.pos_layouts(tenant_id,poste,layout,updated_at)
         SELECT DISTINCT tenant_id,'!1.10.19-caisses','fait',now() FROM evsaria_l0.pos_layouts
        ON CONFLICT(tenant_id,poste) DO NOTHING;
        """;

    /// <summary>
    /// Returns 0 without touching anything when pos_layouts does not exist yet. Otherwise it
    /// returns the row count ExecuteNonQueryAsync reports for the whole script, which also counts
    /// newly inserted marker rows.
    /// </summary>
    public static async Task<int> MigrateLayoutsAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        // to_regclass yields NULL rather than an error for a missing table, so the query returns
        // false and the method stops before opening a transaction.
        await using (var exists = new NpgsqlCommand("SELECT to_regclass('evsaria_l0.pos_layouts') IS NOT NULL", connection))
            if ((bool?)await exists.ExecuteScalarAsync(ct) != true) return 0;
        await using var tx = await connection.BeginTransactionAsync(ct);
        // Uses the same key as InstallAsync. When called from InstallAsync, that transaction has
        // already committed and released the lock, so the call does not wait on itself.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406101000)", connection, tx)) await gate.ExecuteNonQueryAsync(ct);
        // Worked case for one tenant with rows ('*','gros') and ('P1','superette') and no markers:
        // the first UPDATE sets '*' to 'classique-gros', and the second sets P1 to 'classique' but
        // skips '*', which is no longer in its list. Both markers are then inserted for every
        // tenant having any row, changed or not. On a rerun each UPDATE finds its marker and does
        // nothing, while ON CONFLICT keeps the marker inserts from failing. Marker postes start
        // with '!', which the second UPDATE excludes.
        await using (var command = new NpgsqlCommand(MigrateLayoutsSql, connection, tx)) { var n = await command.ExecuteNonQueryAsync(ct); await tx.CommitAsync(ct); return n; }
    }

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406101000)", connection, tx)) await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
        // Runs after the commit and on a second pooled connection, so a failure in the layout
        // migration cannot undo the tables already created.
        await MigrateLayoutsAsync(source, ct);
    }
}
