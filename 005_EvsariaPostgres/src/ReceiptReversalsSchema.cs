/*
 * Creates the table of purchase receipt reversals and an index on their date. The installer uses
 * the same advisory lock key as the lab initializer, so the two never apply DDL at the same
 * moment.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Tables des annulations de réception.</summary>
public static class ReceiptReversalsSchema
{
    /// <summary>
    /// UNIQUE on receipt_id allows at most one reversal per receipt within a tenant and site. The
    /// index on at serves date-ordered or date-range reads.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.purchase_receipt_reversals(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,receipt_id uuid NOT NULL,order_id uuid NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,receipt_id));
CREATE INDEX IF NOT EXISTS purchase_receipt_reversals_at ON evsaria_l0.purchase_receipt_reversals(tenant_id,site_id,at);
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // IF NOT EXISTS on every statement makes the install harmless to repeat.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
