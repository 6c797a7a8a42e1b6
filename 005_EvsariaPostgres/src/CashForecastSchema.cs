/*
 * Creates the cash_forecast_items table, keyed by tenant, site and id with a JSON payload, inside
 * one transaction that first takes a transaction-scoped advisory lock so that concurrent
 * installers run it one at a time.
 */
using Npgsql;
namespace Evsaria.Postgres;
public static class CashForecastSchema
{
  public const string Sql="""
CREATE TABLE IF NOT EXISTS evsaria_l0.cash_forecast_items(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,created_at timestamptz NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
""";
  public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
  {await using var c=await source.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);
   await using var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062606)",c,tx);await gate.ExecuteNonQueryAsync(ct);
   await using var cmd=new NpgsqlCommand(Sql,c,tx);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}
}
