/*
 * Creates the expenses table inside one transaction, keyed by tenant, site and id, with the whole
 * document stored as jsonb; IF NOT EXISTS lets the install run again without error.
 */
using Npgsql;
namespace Evsaria.Postgres;
/// <summary>--init-expenses : les dépenses (saisie, paiement, historique dans le document).</summary>
public static class ExpensesSchema
{
  public const string Sql="""
CREATE TABLE IF NOT EXISTS evsaria_l0.expenses(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,created_at timestamptz NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id));
""";
  public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
  {await using var c=await source.OpenConnectionAsync(ct);await using var tx=await c.BeginTransactionAsync(ct);
   // The transaction-level advisory lock makes concurrent installs wait for one another and is
   // released at commit or rollback.
   await using var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)",c,tx);await gate.ExecuteNonQueryAsync(ct);
   await using var cmd=new NpgsqlCommand(Sql,c,tx);await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}
}
