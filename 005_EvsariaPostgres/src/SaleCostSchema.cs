/*
 * Creates the table that stores the unit cost fixed for each product of each sale. The installer
 * takes the shared advisory lock key before applying the script.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Historisation des coûts figés de chaque vente.</summary>
public static class SaleCostSchema
{
    /// <summary>
    /// The key holds one cost per product per sale, so two lines of the same product share a single
    /// row. Costs cannot be negative. captured_at defaults to the transaction's start time. The
    /// sale must already exist in sales.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.sale_costs(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,sale_id uuid NOT NULL,product_id uuid NOT NULL,
 unit_cost_minor bigint NOT NULL CHECK(unit_cost_minor>=0),captured_at timestamptz NOT NULL DEFAULT now(),
 PRIMARY KEY(tenant_id,site_id,sale_id,product_id),
 FOREIGN KEY(tenant_id,site_id,sale_id) REFERENCES evsaria_l0.sales(tenant_id,site_id,id));
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
