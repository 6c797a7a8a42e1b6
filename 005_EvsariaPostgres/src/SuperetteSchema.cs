/*
 * Creates the tables and indexes for site settings, cash sessions and their moves, promotions, and
 * loyalty point moves. It also adds a unique index on scale identifiers. Everything is installed
 * in one transaction under an advisory lock, and only objects that do not yet exist are created.
 */
using Npgsql;
using System.Threading;
using System.Threading.Tasks;

namespace Evsaria.Postgres;

public static class SuperetteSchema
{
    /// <summary>
    /// Session numbers are unique per tenant and site, and a user can hold only one Open session
    /// there at a time. Moves must reference an existing session. The unique_scale index is built
    /// on evsaria_l0.identifiers, which this script does not create; that table must already exist,
    /// otherwise the whole script fails.
    /// </summary>
    public const string Sql=@"CREATE TABLE IF NOT EXISTS evsaria_l0.superette_settings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id));
CREATE TABLE IF NOT EXISTS evsaria_l0.cash_sessions(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,user_id uuid NOT NULL,status text NOT NULL CHECK(status IN ('Open','Closed')),
 opened_at timestamptz NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS cash_sessions_number ON evsaria_l0.cash_sessions(tenant_id,site_id,number);
CREATE UNIQUE INDEX IF NOT EXISTS cash_sessions_one_open ON evsaria_l0.cash_sessions(tenant_id,site_id,user_id) WHERE status='Open';
CREATE INDEX IF NOT EXISTS cash_sessions_opened ON evsaria_l0.cash_sessions(tenant_id,site_id,opened_at);
CREATE TABLE IF NOT EXISTS evsaria_l0.cash_session_moves(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,session_id uuid NOT NULL,kind text NOT NULL CHECK(kind IN ('Sale','Payment','Stamp','Deposit','Withdrawal')),
 ref_id uuid NULL,method text NOT NULL,amount_minor bigint NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id),
 FOREIGN KEY(tenant_id,site_id,session_id) REFERENCES evsaria_l0.cash_sessions(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS cash_session_moves_session ON evsaria_l0.cash_session_moves(tenant_id,site_id,session_id,at);
CREATE TABLE IF NOT EXISTS evsaria_l0.promotions(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS unique_scale ON evsaria_l0.identifiers(tenant_id,value_norm) WHERE kind='scale';
CREATE TABLE IF NOT EXISTS evsaria_l0.loyalty_moves(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,customer_id uuid NOT NULL,sale_id uuid NULL,kind text NOT NULL CHECK(kind IN ('Earn','Redeem','Cancel','Adjust')),
 points bigint NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS loyalty_moves_customer ON evsaria_l0.loyalty_moves(tenant_id,site_id,customer_id,at);";

    /// <summary>
    /// Repeated calls leave existing objects untouched, because every statement uses IF NOT EXISTS.
    /// A failure in any statement drops the whole batch, since the transaction is never committed.
    /// </summary>
    public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
    {
        await using var connection=await source.OpenConnectionAsync(ct);
        await using var tx=await connection.BeginTransactionAsync(ct);
        // The advisory key is distinct from the one used by the other installers in this document.
        // This schema therefore serializes only against its own concurrent runs.
        await using(var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100400)",connection,tx))await gate.ExecuteNonQueryAsync(ct);
        await using(var command=new NpgsqlCommand(Sql,connection,tx))await command.ExecuteNonQueryAsync(ct);
        // Committing also releases the transaction-level advisory lock.
        await tx.CommitAsync(ct);
    }
}
