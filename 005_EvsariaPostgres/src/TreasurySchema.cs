/*
 * Creates the treasury tables if absent: accounts, per-method account mappings, entries,
 * reconciliations, cleared-entry markers and yearly counters. All of it is installed in one
 * transaction, serialized by an advisory lock.
 */
using Npgsql;
using Evsaria.Core;
using System.Threading;
using System.Threading.Tasks;

namespace Evsaria.Postgres;
public static class TreasurySchema
{
    /// <summary>
    /// Account codes and reconciliation numbers are unique per tenant and site. A payment method
    /// can map to different accounts over time, with one row per effective_from date. Because
    /// entry_key is the primary key of treasury_cleared, an entry key can be recorded as cleared in
    /// only one reconciliation. Counters hold one row per year, and last_number must be positive.
    /// </summary>
    public const string Sql=@"CREATE TABLE IF NOT EXISTS evsaria_l0.treasury_accounts(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,code text NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,code));
CREATE TABLE IF NOT EXISTS evsaria_l0.treasury_mappings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,method text NOT NULL CHECK(method IN ('Cash','Transfer','Cheque')),effective_from date NOT NULL,
 account_id uuid NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,method,effective_from),
 FOREIGN KEY(tenant_id,site_id,account_id) REFERENCES evsaria_l0.treasury_accounts(tenant_id,site_id,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.treasury_entries(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,account_id uuid NOT NULL,entry_date date NOT NULL,group_id uuid NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),FOREIGN KEY(tenant_id,site_id,account_id) REFERENCES evsaria_l0.treasury_accounts(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS treasury_entry_account ON evsaria_l0.treasury_entries(tenant_id,site_id,account_id,entry_date);
CREATE TABLE IF NOT EXISTS evsaria_l0.treasury_reconciliations(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,account_id uuid NOT NULL,number text NOT NULL,statement_date date NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,number),
 FOREIGN KEY(tenant_id,site_id,account_id) REFERENCES evsaria_l0.treasury_accounts(tenant_id,site_id,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.treasury_cleared(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,entry_key text NOT NULL,account_id uuid NOT NULL,reconciliation_id uuid NOT NULL,
 PRIMARY KEY(tenant_id,site_id,entry_key),
 FOREIGN KEY(tenant_id,site_id,reconciliation_id) REFERENCES evsaria_l0.treasury_reconciliations(tenant_id,site_id,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.treasury_counters(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,year integer NOT NULL,last_number bigint NOT NULL CHECK(last_number>0),PRIMARY KEY(tenant_id,site_id,year));";
    /// <summary>
    /// This follows the same pattern as the other installers: open a connection, take the
    /// transaction advisory lock, run the whole script, then commit. A failure before commit
    /// discards every statement.
    /// </summary>
    public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
    {
        await using var connection=await source.OpenConnectionAsync(ct);await using var tx=await connection.BeginTransactionAsync(ct);
        // The lock serializes concurrent installs of this schema until commit or rollback.
        await using(var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)",connection,tx))await gate.ExecuteNonQueryAsync(ct);
        await using(var command=new NpgsqlCommand(Sql,connection,tx))await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
/// <summary>
/// Holds a count and an amount total for one pair of source and method.
/// </summary>
public sealed record TreasuryFlow(string Source,string Method,long Count,long AmountMinor);
