/*
 * Replaces the check constraint on sales that governs links to customer orders and deliveries. An
 * idempotent DO block drops each older check that mentions both columns and adds sales_order_links
 * if it is absent. It runs in one transaction under its own advisory lock key.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Une vente peut deriver d'une commande client OU d'un bon de livraison.</summary>
public static class SalesDocumentsSchema
{
    /// <summary>
    /// Old checks are matched by the text of their definitions, and sales_order_links is excluded
    /// by name. A second run therefore drops nothing and adds nothing. If existing rows break the
    /// new rule, ADD CONSTRAINT fails and the whole transaction rolls back, including the drops.
    /// </summary>
    public const string Sql = """
DO $$
DECLARE c record;
BEGIN
  FOR c IN SELECT con.conname FROM pg_constraint con JOIN pg_class t ON t.oid=con.conrelid JOIN pg_namespace n ON n.oid=t.relnamespace
           WHERE n.nspname='evsaria_l0' AND t.relname='sales' AND con.contype='c' AND con.conname<>'sales_order_links'
             AND pg_get_constraintdef(con.oid) LIKE '%customer_delivery_id IS NOT NULL%' AND pg_get_constraintdef(con.oid) LIKE '%customer_order_id%'
  LOOP
    EXECUTE format('ALTER TABLE evsaria_l0.sales DROP CONSTRAINT %I',c.conname);
  END LOOP;
  IF NOT EXISTS(SELECT 1 FROM pg_constraint con JOIN pg_class t ON t.oid=con.conrelid JOIN pg_namespace n ON n.oid=t.relnamespace
                WHERE n.nspname='evsaria_l0' AND t.relname='sales' AND con.conname='sales_order_links') THEN
    ALTER TABLE evsaria_l0.sales ADD CONSTRAINT sales_order_links CHECK
      ((customer_order_id IS NULL AND customer_delivery_id IS NULL) OR (customer_order_id IS NOT NULL AND customer_id IS NOT NULL AND quote_id IS NULL));
  END IF;
END $$;
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406100000)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
