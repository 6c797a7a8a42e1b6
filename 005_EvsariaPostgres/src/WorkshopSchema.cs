/*
 * Creates the workshop routing and manufacturing-order tables when missing, in one transaction
 * under the shared advisory lock.
 */
using Npgsql;
namespace Evsaria.Postgres;
/// <summary>--init-workshop : gammes (une par recette) et ordres de fabrication de l’atelier.</summary>
public static class WorkshopSchema
{
  /// <summary>
  /// Routings use recipe_id as the key beside tenant and site, so a site holds at most one routing
  /// per recipe.
  /// </summary>
  public const string Sql="""
CREATE TABLE IF NOT EXISTS evsaria_l0.workshop_routings(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,recipe_id uuid NOT NULL,version integer NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,recipe_id));
CREATE TABLE IF NOT EXISTS evsaria_l0.workshop_orders(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,status text NOT NULL,created_at timestamptz NOT NULL,
 product_id uuid NOT NULL,version integer NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
""";
  public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
  {await using var c=await source.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);
   // Same lock key as the other installers, so they serialize; the lock is released at commit.
   await using var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)",c,tx);await gate.ExecuteNonQueryAsync(ct);
   await using var cmd=new NpgsqlCommand(Sql,c,tx);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}
}
