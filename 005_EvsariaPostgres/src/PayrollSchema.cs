/*
 * Creates the payroll tables: one row per pay run and one settings payload per tenant and site.
 * InstallAsync applies the script under a transaction-scoped advisory lock, and IF NOT EXISTS lets
 * it run again without error.
 */
using Npgsql;

namespace Evsaria.Postgres;

public static class PayrollSchema
{
    /// <summary>
    /// The partial unique index allows at most one non-cancelled run per tenant, site, year and
    /// month. Cancelled runs are left out of it, so a month can be run again after a cancellation.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.payroll_runs(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,year int NOT NULL,month int NOT NULL,
 status text NOT NULL CHECK(status IN ('Draft','Validated','Cancelled')),created_at timestamptz NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS payroll_runs_month ON evsaria_l0.payroll_runs(tenant_id,site_id,year,month) WHERE status<>'Cancelled';
CREATE TABLE IF NOT EXISTS evsaria_l0.payroll_settings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id));
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The advisory lock is held until commit or rollback, so concurrent installers that use
        // the same key run one at a time. This key is used only here, so it does not serialize
        // with the other schema installers.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062608)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
