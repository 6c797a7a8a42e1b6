using Npgsql;

namespace Evsaria.Postgres;

/// <summary>
/// <para>Schéma des imports en masse : un fichier <c>payload</c> (jsonb) par import.
/// <c>state</c> ∈ {draft, computed, received, cancelled} ; <c>version</c> = jeton optimiste (&gt; 0) ;
/// <c>number</c> = numéro unique par tenant et site.</para>
/// <para>L'état <c>received</c> (entré en stock) est ajouté en refaisant la contrainte d'état : la
/// migration est idempotente et rejouable.</para>
/// </summary>
public static class ImportationsSchema
{
    /// <summary>
    /// The CREATE TABLE keeps the three-state check, and the later DROP/ADD replaces it with the
    /// four-state one. This order lets both fresh and existing tables end with 'received' allowed,
    /// and it can be replayed any number of times.
    /// </summary>
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.imp_files(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,day date NOT NULL,
         state text NOT NULL CHECK(state IN ('draft','computed','cancelled')),version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id));
        CREATE UNIQUE INDEX IF NOT EXISTS imp_files_number ON evsaria_l0.imp_files(tenant_id,site_id,number);
        CREATE INDEX IF NOT EXISTS imp_files_day ON evsaria_l0.imp_files(tenant_id,site_id,day);
        -- État « received » (entré en stock). Contrainte refaite, rejouable.
        ALTER TABLE evsaria_l0.imp_files DROP CONSTRAINT IF EXISTS imp_files_state_check;
        ALTER TABLE evsaria_l0.imp_files ADD CONSTRAINT imp_files_state_check CHECK(state IN ('draft','computed','received','cancelled'));
        """;

    // Sous un verrou transactionnel : plusieurs appelants possibles.
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // The transaction-scoped advisory lock makes concurrent installers run the script one
        // after another, and it is released at commit or rollback. Callers must all use the same
        // key.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406105201)", connection, tx)) await gate.ExecuteNonQueryAsync(ct);
        // The whole script shares one transaction, so a failure leaves the constraint neither
        // dropped nor half-replaced.
        await using (var cmd = new NpgsqlCommand(Sql, connection, tx)) await cmd.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
