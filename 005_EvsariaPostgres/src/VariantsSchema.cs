/*
 * Creates the per-tenant product_models table, with its reference uniqueness and product-array
 * index, in one transaction under a transaction-scoped advisory lock; IF NOT EXISTS makes a
 * repeated install harmless.
 */
namespace Evsaria.Postgres;

public static class VariantsSchema
{
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.product_models(
         tenant_id uuid NOT NULL,id uuid NOT NULL,reference text NOT NULL,search text NOT NULL,product_ids uuid[] NOT NULL,
         version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,id));
        CREATE UNIQUE INDEX IF NOT EXISTS product_models_reference ON evsaria_l0.product_models(tenant_id,reference);
        CREATE INDEX IF NOT EXISTS product_models_products ON evsaria_l0.product_models USING gin(product_ids);
        """;

    public static async Task InstallAsync(Npgsql.NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // Serialises concurrent installers so that two processes do not run the DDL at once.
        await using (var gate = new Npgsql.NpgsqlCommand("SELECT pg_advisory_xact_lock(406100800)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using var c = new Npgsql.NpgsqlCommand(Sql, connection, tx);
        await c.ExecuteNonQueryAsync(ct);
        // Committing also releases the advisory lock, since pg_advisory_xact_lock is held only
        // until the transaction ends.
        await tx.CommitAsync(ct);
    }
}
