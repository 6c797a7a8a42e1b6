/*
 * Installs the stamp-duty and cash-closing tables with their indexes. InstallAsync opens a
 * connection, starts a transaction, takes an advisory lock, runs the whole Sql script and commits.
 * Because every statement uses IF NOT EXISTS, reruns skip objects that are already present.
 */
using Npgsql;
namespace Evsaria.Postgres;

/// <summary>
/// Superette payment read models: stamp-duty lines, cash closing snapshots and active-day uniqueness.
/// </summary>
public static class CashRegisterSchema
{
    internal const int LockSpace = 406100001;
    /// <summary>
    /// The partial index covers only rows whose status is 'Closed', so a site holds at most one
    /// closed closing per day, while rows in other statuses for that day are not limited; number
    /// stays unique across all statuses.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.stamp_duties(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,sale_id uuid NOT NULL,payment_id uuid NULL,at timestamptz NOT NULL,
 amount_minor bigint NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS stamp_duties_sale ON evsaria_l0.stamp_duties(tenant_id,site_id,sale_id);
CREATE INDEX IF NOT EXISTS stamp_duties_at ON evsaria_l0.stamp_duties(tenant_id,site_id,at);
CREATE TABLE IF NOT EXISTS evsaria_l0.cash_closings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,day date NOT NULL,status text NOT NULL,
 closed_at timestamptz NOT NULL,version integer NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS cash_closings_number ON evsaria_l0.cash_closings(tenant_id,site_id,number);
CREATE UNIQUE INDEX IF NOT EXISTS cash_closings_active_day ON evsaria_l0.cash_closings(tenant_id,site_id,day) WHERE status='Closed';
""";
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var c = await source.OpenConnectionAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        await using var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100000)", c, tx);
        await gate.ExecuteNonQueryAsync(ct);
        await using var cmd = new NpgsqlCommand(Sql, c, tx);
        await cmd.ExecuteNonQueryAsync(ct);
        // If a statement throws before this point, the uncommitted transaction is rolled back on
        // disposal, so no tables are left half created.
        await tx.CommitAsync(ct);
    }
}
