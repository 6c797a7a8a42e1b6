using Npgsql;
namespace Evsaria.Postgres;
public static class SuperetteBoSchema
{
  /// <summary>
  /// Every statement uses IF NOT EXISTS, so reruns skip objects already present but never alter an
  /// existing table whose columns differ. The evsaria_l0 schema must already exist. Because kind
  /// is part of the sup_flags and trade_docs keys, one id may appear once per kind.
  /// </summary>
  public const string Sql="""
CREATE TABLE IF NOT EXISTS evsaria_l0.sup_flags(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,kind text NOT NULL,id uuid NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,kind,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.price_changes(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,effective_date date NOT NULL,status text NOT NULL,
 version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,number));
CREATE TABLE IF NOT EXISTS evsaria_l0.shelf_labels(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,product_id));
CREATE TABLE IF NOT EXISTS evsaria_l0.fresh_waste(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,day date NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS fresh_waste_day ON evsaria_l0.fresh_waste(tenant_id,site_id,day);
CREATE TABLE IF NOT EXISTS evsaria_l0.trade_docs(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,kind text NOT NULL,id uuid NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,updated_at timestamptz NOT NULL DEFAULT now(),
 PRIMARY KEY(tenant_id,site_id,kind,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.fresh_returns(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,version integer NOT NULL CHECK(version>0),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,number));
""";
  public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
  {await using var c=await source.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);
   // The advisory lock is held until commit or rollback, so concurrent installers run one after
   // another. If any statement fails, disposing the uncommitted transaction rolls everything back.
   await using var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100401)",c,tx);await gate.ExecuteNonQueryAsync(ct);await using var cmd=new NpgsqlCommand(Sql,c,tx);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}
}
