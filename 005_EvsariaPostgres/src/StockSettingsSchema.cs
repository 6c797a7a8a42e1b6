/*
 * Creates the versioned settings table, one payload per tenant and site, that feeds purchase
 * threshold alerts from physical stock. The installer applies it in one transaction under the
 * shared advisory lock key.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Alertes de seuil d'achat depuis le stock physique.</summary>
public static class StockSettingsSchema
{
    /// <summary>
    /// version must be at least 1. The primary key allows a single settings row per site.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.stock_settings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id));
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // This key is shared with the lab initializer and several other installers, so their DDL
        // runs one at a time.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
