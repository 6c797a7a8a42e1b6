using Npgsql;

namespace Evsaria.Postgres;

/// <summary>
/// Écart à l'enregistrement, contrôlé, tracé, réglable.
/// Les réglages par site sont versionnés ; les régularisations forment un registre immuable pour les
/// refus et une preuve qui ne change pas de sens ; le code confidentiel est toujours haché.
/// </summary>
public static class StockOverrideSchema
{
    /// <summary>
    /// Settings and regularizations carry a positive version; PINs are keyed per user across all
    /// sites of a tenant.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.stock_override_settings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id));
CREATE TABLE IF NOT EXISTS evsaria_l0.stock_pins(
 tenant_id uuid NOT NULL,user_id uuid NOT NULL,hash text NOT NULL,set_at timestamptz NOT NULL,
 PRIMARY KEY(tenant_id,user_id));
CREATE TABLE IF NOT EXISTS evsaria_l0.stock_regularizations(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,at timestamptz NOT NULL,status text NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS stock_regularizations_open ON evsaria_l0.stock_regularizations(tenant_id,site_id,status,at);
""";
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // Shared lock key with other installers, serializing their scripts.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
