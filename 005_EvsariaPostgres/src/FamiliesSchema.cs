using Npgsql;
namespace Evsaria.Postgres;

/// <summary>Les familles deviennent un référentiel explicite.
/// Le backfill conserve les familles déjà saisies sur les fiches ; ON CONFLICT rend la procédure idempotente.
/// Le label garde la plus petite graphie en collation C pendant que la clé normalisée (NFKC, majuscules) reste l'identité.</summary>
public static class FamiliesSchema{public const string Sql="""
CREATE TABLE IF NOT EXISTS evsaria_l0.product_families(
 tenant_id uuid NOT NULL,key text NOT NULL,label text NOT NULL,created_at timestamptz NOT NULL DEFAULT now(),
 PRIMARY KEY(tenant_id,key));
INSERT INTO evsaria_l0.product_families(tenant_id,key,label)
 SELECT tenant_id,upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE "pg_c_utf8"),min(btrim(payload->'classification'->>'family') COLLATE "C")
 FROM evsaria_l0.products WHERE COALESCE(btrim(normalize(payload->'classification'->>'family',NFKC)),'')<>''
 GROUP BY tenant_id,upper(btrim(normalize(payload->'classification'->>'family',NFKC)) COLLATE "pg_c_utf8")
 ON CONFLICT DO NOTHING;
""";
 /// <summary>
 /// The backfill reads evsaria_l0.products, so that table must already exist. The key is the
 /// trimmed family, NFKC-normalized and uppercased, so " bois " and "Bois" both give "BOIS". The
 /// label is the smallest trimmed spelling in C byte order, so "Bois" wins over "bois". Empty or
 /// missing families are skipped. ON CONFLICT keeps rows that already exist, including their
 /// labels.
 /// </summary>
 public static async Task InstallAsync(NpgsqlDataSource source,CancellationToken ct=default)
{ await using var connection=await source.OpenConnectionAsync(ct);await using var tx=await connection.BeginTransactionAsync(ct);
  // The transaction-scoped advisory lock keeps two installs from running this backfill at the same
  // time.
  await using(var gate=new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062621)",connection,tx))await gate.ExecuteNonQueryAsync(ct);
  await using(var cmd=new NpgsqlCommand(Sql,connection,tx))await cmd.ExecuteNonQueryAsync(ct);
  await tx.CommitAsync(ct);}
}
