using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>
/// Réglages des modules.
/// Une ligne par site (multi-tenant), avec une version toujours positive.
/// </summary>
public static class ModulesSchema
{
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.module_settings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id));
""";

    /// <summary>
    /// Creates the settings table and runs the one-time move to the unified model in a single
    /// transaction, under its own advisory lock.
    /// </summary>
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        await using var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100500)", connection, tx);
        await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx))
            await command.ExecuteNonQueryAsync(ct);
        // Modèle unifié : les réglages antérieurs sont migrés une seule fois
        // (tous les modules prêts activés, aucun désactivé, niveau 3) et leur
        // version est incrémentée.
        await using var migrate = new NpgsqlCommand("""
ALTER TABLE evsaria_l0.module_settings ADD COLUMN IF NOT EXISTS unified_version integer NOT NULL DEFAULT 0;
UPDATE evsaria_l0.module_settings SET
  payload=payload || jsonb_build_object('version',version+1,'activity','tout',
    'enabled',CAST(@keys AS jsonb),'off','[]'::jsonb,'level',3),
  version=version+1,unified_version=1
WHERE unified_version=0;
ALTER TABLE evsaria_l0.module_settings ALTER COLUMN unified_version SET DEFAULT 1;
""", connection, tx);
        // The ready module keys are sent as one JSON text and cast to jsonb in SQL, so they fill
        // the enabled list.
        migrate.Parameters.AddWithValue("keys",
            System.Text.Json.JsonSerializer.Serialize(Modules.ReadyKeys, Wire.Json));
        await migrate.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
