using Npgsql;

namespace Evsaria.Postgres;

/// <summary>
/// Purchase-cancellation ledger: per-tenant, per-site log of supplier-payment reversals.
/// Additive and idempotent; the install runs under a transaction-scoped advisory lock.
/// </summary>
public static class PurchaseCancellationsSchema
{
    /// <summary>Qualified name of the supplier-payment reversals table.</summary>
    internal const string ReversalsTable = "evsaria_l0.supplier_payment_reversals";

    /// <summary>Idempotent install sequence: per-tenant log + by-supplier index + by-time index.</summary>
    public const string Sql = $$"""
        CREATE TABLE IF NOT EXISTS {{ReversalsTable}}(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,payment_id uuid NOT NULL,supplier_id uuid NOT NULL,invoice_id uuid NOT NULL,
         at timestamptz NOT NULL,amount_minor bigint NOT NULL CHECK(amount_minor>0),payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,payment_id));
        CREATE INDEX IF NOT EXISTS supplier_payment_reversals_supplier ON {{ReversalsTable}}(tenant_id,site_id,supplier_id,at);
        CREATE INDEX IF NOT EXISTS supplier_payment_reversals_at ON {{ReversalsTable}}(tenant_id,site_id,at);
        """;

    /// <summary>
    /// Safe to rerun: every statement is IF NOT EXISTS, so a second call changes nothing. The
    /// connection comes from the caller's data source.
    /// </summary>
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The transaction-scoped advisory lock makes concurrent installs wait for each other, so
        // parallel CREATE ... IF NOT EXISTS statements cannot race on the catalog. It is released
        // at commit or rollback, so no explicit unlock is needed.
        await using(var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx)) await gate.ExecuteNonQueryAsync(ct);
        await using(var install = new NpgsqlCommand(Sql, connection, tx)) await install.ExecuteNonQueryAsync(ct);
        // Table and both indexes become visible together; on failure disposal rolls everything
        // back.
        await tx.CommitAsync(ct);
    }
}
