using Npgsql;
namespace Evsaria.Postgres;

/// <summary>Pièces jointes des dépenses : schéma idempotent, installé au démarrage sous un verrou dédié.</summary>
public static class ExpenseFilesSchema
{
    /// <summary>Le DDL : table `(tenant_id,site_id,id)` ; le contenu est dans la colonne `data` ; index des pièces d'une
    /// dépense.</summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.expense_files(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,expense_id uuid NOT NULL,name text NOT NULL,content_type text NOT NULL,size integer NOT NULL,
 created_at timestamptz NOT NULL,created_by uuid NOT NULL,data bytea NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS expense_files_expense ON evsaria_l0.expense_files(tenant_id,site_id,expense_id);
""";

    /// <summary>DDL idempotent sous le verrou dédié (406062602).</summary>
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The transaction-scoped advisory lock makes concurrent installs of this DDL run one at a
        // time. It is released at commit or rollback, so no unlock call is needed.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        // IF NOT EXISTS makes a rerun do nothing. Without the lock, two installs running at once
        // could still collide while creating the same objects.
        await using (var cmd = new NpgsqlCommand(Sql, connection, tx))
            await cmd.ExecuteNonQueryAsync(ct);
        // Nothing is kept unless the commit succeeds. On failure the transaction is rolled back
        // when it is disposed.
        await tx.CommitAsync(ct);
    }
}
