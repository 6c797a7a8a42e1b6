/*
 * Creates the stocktake header and line tables and their indexes if they are absent. The work runs
 * in one transaction that is serialized by an advisory lock.
 */
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Evsaria.Postgres;
public static class StocktakeSchema
{
 /// <summary>
 /// The partial unique index allows at most one Open stocktake per warehouse within a tenant and
 /// site. The line key allows each product only once per stocktake. Lines must point at an existing
 /// stocktake of the same tenant and site.
 /// </summary>
 public const string Sql=@"CREATE TABLE IF NOT EXISTS evsaria_l0.stocktakes(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,warehouse_id uuid NOT NULL,
 status text NOT NULL CHECK(status IN ('Open','Validated','Cancelled')),created_at timestamptz NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
CREATE UNIQUE INDEX IF NOT EXISTS stocktakes_one_open ON evsaria_l0.stocktakes(tenant_id,site_id,warehouse_id) WHERE status='Open';
CREATE INDEX IF NOT EXISTS stocktakes_recent ON evsaria_l0.stocktakes(tenant_id,site_id,created_at DESC);
CREATE TABLE IF NOT EXISTS evsaria_l0.stocktake_lines(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,stocktake_id uuid NOT NULL,product_id uuid NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,stocktake_id,product_id),
 FOREIGN KEY(tenant_id,site_id,stocktake_id) REFERENCES evsaria_l0.stocktakes(tenant_id,site_id,id));";
 /// <summary>
 /// Safe to call repeatedly, because every statement uses IF NOT EXISTS. If any statement fails,
 /// the transaction is disposed without commit and nothing is kept.
 /// </summary>
 public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
 {
  await using var connection=await source.OpenConnectionAsync(ct);await using var tx=await connection.BeginTransactionAsync(ct);
  // The transaction-level advisory lock is held until commit or rollback. Concurrent installers
  // therefore wait for each other rather than racing on the same CREATE statements.
  await using(var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062605)",connection,tx))await gate.ExecuteNonQueryAsync(ct);
  await using(var command=new NpgsqlCommand(Sql,connection,tx))await command.ExecuteNonQueryAsync(ct);
  await tx.CommitAsync(ct);
 }
}
