/*
 * Creates the lot tables (per-site enabled products, lots with their remaining quantity, and lot
 * movements) and widens the check on evsaria_l0.movements.kind so that it accepts LotWriteOff.
 * InstallAsync runs the whole script in one transaction, holding an advisory lock. Reruns are
 * harmless: every CREATE uses IF NOT EXISTS, and the DO block changes the check only when it lacks
 * LotWriteOff.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Schéma DLC/péremption : lots et mouvements de lots.</summary>
public static class LotSchema
{
    /// <summary>
    /// Lot numbers are unique per tenant, site and product. remaining_milli must stay between 0 and
    /// 1000000000, and a movement's quantity_milli can never be zero.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.lot_products(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,enabled boolean NOT NULL,
 PRIMARY KEY(tenant_id,site_id,product_id),FOREIGN KEY(tenant_id,product_id) REFERENCES evsaria_l0.products(tenant_id,id));
CREATE TABLE IF NOT EXISTS evsaria_l0.lots(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,product_id uuid NOT NULL,number text NOT NULL,expiry_date date NULL,
 remaining_milli bigint NOT NULL CHECK(remaining_milli BETWEEN 0 AND 1000000000),payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,product_id,number),
 FOREIGN KEY(tenant_id,product_id) REFERENCES evsaria_l0.products(tenant_id,id));
CREATE INDEX IF NOT EXISTS lots_by_product ON evsaria_l0.lots(tenant_id,site_id,product_id,expiry_date);
CREATE TABLE IF NOT EXISTS evsaria_l0.lot_movements(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,lot_id uuid NOT NULL,product_id uuid NOT NULL,source_id uuid NOT NULL,
 kind text NOT NULL,quantity_milli bigint NOT NULL CHECK(quantity_milli<>0),at timestamptz NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),FOREIGN KEY(tenant_id,site_id,lot_id) REFERENCES evsaria_l0.lots(tenant_id,site_id,id));
CREATE INDEX IF NOT EXISTS lot_movements_by_lot ON evsaria_l0.lot_movements(tenant_id,site_id,lot_id,at);
DO $$BEGIN
  IF NOT EXISTS(SELECT 1 FROM pg_constraint WHERE conname='movements_kind_check' AND conrelid='evsaria_l0.movements'::regclass
                AND pg_get_constraintdef(oid) LIKE '%LotWriteOff%') THEN
    ALTER TABLE evsaria_l0.movements DROP CONSTRAINT IF EXISTS movements_kind_check;
    ALTER TABLE evsaria_l0.movements ADD CONSTRAINT movements_kind_check CHECK(kind IN ('Opening','Sale','Cancellation','Receipt','Issue','Inventory','PurchaseReceipt','SupplierReturn','CustomerDelivery','CustomerReturn','PosReturn','PosReturnReversal','CustomerReturnReversal','ProductionConsumption','ProductionOutput','ProductionReversalConsumption','ProductionReversalOutput','WarehouseCount','LotWriteOff'));
  END IF;
END$$;
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);

        // pg_advisory_xact_lock makes concurrent installers wait for each other until this
        // transaction ends. Without it, two of them could drop and re-add the same constraint at
        // once.
        await using var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx);
        await gate.ExecuteNonQueryAsync(ct);
        await using var command = new NpgsqlCommand(Sql, connection, tx);
        await command.ExecuteNonQueryAsync(ct);
        // Committing releases the advisory lock. If a statement throws, the transaction is
        // disposed uncommitted and rolls back.
        await tx.CommitAsync(ct);
    }
}
