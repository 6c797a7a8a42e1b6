/*
 * Creates the tables for workers, their rates, counted jobs and payments in one transaction under
 * the shared advisory lock, leaving any table that already exists untouched.
 */
using Npgsql;
namespace Evsaria.Postgres;
/// <summary>--init-workers : ouvrières, tarifs, travaux comptés et règlements (une annulation ou contre-passation au plus par mouvement).</summary>
public static class WorkersSchema
{
  /// <summary>
  /// The reversal constraint lets a payment be reversed at most once: PostgreSQL treats NULLs as
  /// distinct in a unique constraint by default, so ordinary payments with a null reversal_of
  /// coexist, while a second row pointing at the same payment fails.
  /// </summary>
  public const string Sql="""
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_workers(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,name text NOT NULL,active boolean NOT NULL,version integer NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_worker_rates(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,kind text NOT NULL,key text NOT NULL,active boolean NOT NULL,version integer NOT NULL,
 payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_worker_jobs(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,worker_id uuid NOT NULL,day date NOT NULL,at timestamptz NOT NULL,kind text NOT NULL,
 source text NOT NULL,quantity integer NOT NULL,amount_minor bigint NOT NULL,order_id uuid,step_key text,cancelled boolean NOT NULL,
 version integer NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.fab_worker_payments(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,worker_id uuid NOT NULL,number text NOT NULL,at timestamptz NOT NULL,day date NOT NULL,
 kind text NOT NULL,amount_minor bigint NOT NULL,method text NOT NULL,account_id uuid,reversal_of uuid,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),CONSTRAINT fab_worker_payments_reversal UNIQUE(tenant_id,site_id,reversal_of));
""";
  /// <summary>
  /// All four CREATE statements run in the same transaction, so a failure leaves none of them
  /// applied.
  /// </summary>
  public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
  {await using var c=await source.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);
   // Held until the commit, so two installers running at once do not interleave their CREATE
   // statements.
   await using var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)",c,tx);await gate.ExecuteNonQueryAsync(ct);
   await using var cmd=new NpgsqlCommand(Sql,c,tx);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}
}
