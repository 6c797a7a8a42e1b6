/*
 * Creates the per-product, per-site min/max reorder rules table. The installer runs the script in
 * one transaction under the shared advisory lock key.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Seuils de réapprovisionnement (min/max) par produit et site.</summary>
public static class ReorderSchema
{
    /// <summary>
    /// The foreign key requires the product to exist in evsaria_l0.products for the same tenant, so
    /// that table must already exist. A product still referenced here cannot be deleted. version
    /// must be at least 1.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.reorder_rules(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,product_id),FOREIGN KEY(tenant_id,product_id) REFERENCES evsaria_l0.products(tenant_id,id));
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
