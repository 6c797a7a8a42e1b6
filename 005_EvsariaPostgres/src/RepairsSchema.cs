/*
 * Creates the repair order table and its lookup indexes. The script runs in one transaction under
 * an advisory lock key that only this installer uses.
 */
using Npgsql;

namespace Evsaria.Postgres;

public static class RepairsSchema
{
    /// <summary>
    /// status accepts only the eight listed values. customer_id may be null. number is unique per
    /// tenant and site. The status index, which ends with received_at, serves lists filtered by
    /// status and ordered by reception date. version must be at least 1.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.repair_orders(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,
 status text NOT NULL CHECK(status IN ('Received','Diagnosed','Approved','InRepair','Ready','Refused','Delivered','Abandoned')),
 received_at timestamptz NOT NULL,customer_id uuid NULL,search text NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS repair_orders_number ON evsaria_l0.repair_orders(tenant_id,site_id,number);
CREATE INDEX IF NOT EXISTS repair_orders_status ON evsaria_l0.repair_orders(tenant_id,site_id,status,received_at);
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100600)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
