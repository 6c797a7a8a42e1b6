/*
 * Creates the warehouse persistence tables in the evsaria_l0 schema: depots, exact per-product
 * levels, lot and serial placements, numbered transfer and count documents with yearly counters,
 * identity reconciliations, and containers with their movements. It also widens the kinds allowed
 * on the existing movements table. InstallAsync runs the whole Sql script in one transaction
 * behind an advisory lock, so it can be run at every start. Each statement is guarded by IF NOT
 * EXISTS or by a constraint check, so a second run changes nothing.
 */
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Persistence L0 des entrepôts : dépôts, niveaux exacts, refs et historique de mouvements.</summary>
public static class WarehouseSchema
{
    /// <summary>
    /// Every table is keyed by tenant_id and site_id first. Foreign keys point to
    /// evsaria_l0.products and evsaria_l0.movements, which this script does not create, so both
    /// must exist beforehand or the transaction fails and nothing is kept. CREATE TABLE IF NOT
    /// EXISTS leaves an existing table as it is, so a column or CHECK added here does not reach
    /// databases already installed. Stock and lot quantities are held by CHECK to 0..1000000000, so
    /// the database itself rejects any write that would drop below zero.
    /// </summary>
    public const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouses(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,code text NOT NULL,payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,code));
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouse_stocks(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,warehouse_id uuid NOT NULL,product_id uuid NOT NULL,
         quantity_milli bigint NOT NULL CHECK(quantity_milli BETWEEN 0 AND 1000000000),
         PRIMARY KEY(tenant_id,site_id,warehouse_id,product_id),
         FOREIGN KEY(tenant_id,site_id,warehouse_id) REFERENCES evsaria_l0.warehouses(tenant_id,site_id,id),
         FOREIGN KEY(tenant_id,product_id) REFERENCES evsaria_l0.products(tenant_id,id));
        CREATE INDEX IF NOT EXISTS warehouse_stock_product ON evsaria_l0.warehouse_stocks(tenant_id,site_id,product_id);
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouse_documents(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,
         kind text NOT NULL CHECK(kind IN ('Transfer','Count')),at timestamptz NOT NULL,payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,number));
        CREATE INDEX IF NOT EXISTS warehouse_document_history ON evsaria_l0.warehouse_documents(tenant_id,site_id,at DESC,id);
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouse_counters(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,prefix text NOT NULL CHECK(prefix IN ('TR','INV')),year integer NOT NULL,
         last_number bigint NOT NULL CHECK(last_number>0),PRIMARY KEY(tenant_id,site_id,prefix,year));
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouse_identity_products(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,
         PRIMARY KEY(tenant_id,site_id,product_id),FOREIGN KEY(tenant_id,product_id) REFERENCES evsaria_l0.products(tenant_id,id));
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouse_lots(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,lot_id uuid NOT NULL,warehouse_id uuid NOT NULL,
         quantity_milli bigint NOT NULL CHECK(quantity_milli BETWEEN 0 AND 1000000000),
         PRIMARY KEY(tenant_id,site_id,lot_id,warehouse_id),
         FOREIGN KEY(tenant_id,site_id,warehouse_id) REFERENCES evsaria_l0.warehouses(tenant_id,site_id,id));
        CREATE INDEX IF NOT EXISTS warehouse_lots_product ON evsaria_l0.warehouse_lots(tenant_id,site_id,product_id);
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouse_serials(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,serial_id uuid NOT NULL,warehouse_id uuid NOT NULL,
         PRIMARY KEY(tenant_id,site_id,serial_id),FOREIGN KEY(tenant_id,site_id,warehouse_id) REFERENCES evsaria_l0.warehouses(tenant_id,site_id,id));
        CREATE INDEX IF NOT EXISTS warehouse_serials_product ON evsaria_l0.warehouse_serials(tenant_id,site_id,product_id);
        CREATE TABLE IF NOT EXISTS evsaria_l0.warehouse_identity_reconciliations(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,product_id uuid NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id),FOREIGN KEY(tenant_id,product_id) REFERENCES evsaria_l0.products(tenant_id,id));
        CREATE INDEX IF NOT EXISTS warehouse_identity_reconciliation_product ON evsaria_l0.warehouse_identity_reconciliations(tenant_id,site_id,product_id,at DESC,id);
        CREATE TABLE IF NOT EXISTS evsaria_l0.stock_containers(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,product_id uuid NOT NULL,label_norm text NOT NULL,payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,product_id,label_norm),FOREIGN KEY(tenant_id,product_id) REFERENCES evsaria_l0.products(tenant_id,id));
        CREATE INDEX IF NOT EXISTS stock_containers_product ON evsaria_l0.stock_containers(tenant_id,site_id,product_id);
        CREATE TABLE IF NOT EXISTS evsaria_l0.container_movements(
         tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,product_id uuid NOT NULL,container_id uuid NOT NULL,movement_id uuid NOT NULL,source_id uuid NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,
         PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,movement_id,container_id),FOREIGN KEY(tenant_id,site_id,container_id) REFERENCES evsaria_l0.stock_containers(tenant_id,site_id,id));
        CREATE INDEX IF NOT EXISTS container_movement_product ON evsaria_l0.container_movements(tenant_id,site_id,product_id,at DESC,id);
        CREATE INDEX IF NOT EXISTS container_movement_source ON evsaria_l0.container_movements(tenant_id,site_id,source_id,product_id);
        DO $$BEGIN
          IF NOT EXISTS(SELECT 1 FROM pg_constraint WHERE conname='movements_kind_check' AND conrelid='evsaria_l0.movements'::regclass
                        AND pg_get_constraintdef(oid) LIKE '%WarehouseCount%' AND pg_get_constraintdef(oid) LIKE '%LotWriteOff%') THEN
            ALTER TABLE evsaria_l0.movements DROP CONSTRAINT IF EXISTS movements_kind_check;
            ALTER TABLE evsaria_l0.movements ADD CONSTRAINT movements_kind_check CHECK(kind IN ('Opening','Sale','Cancellation','Receipt','Issue','Inventory','PurchaseReceipt','SupplierReturn','CustomerDelivery','CustomerReturn','PosReturn','PosReturnReversal','CustomerReturnReversal','ProductionConsumption','ProductionOutput','ProductionReversalConsumption','ProductionReversalOutput','WarehouseCount','LotWriteOff'));
          END IF;
        END$$;
        """;

    /// <summary>
    /// Installation explicite en une seule transaction, qui peut être rejouée.
    /// </summary>
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        // The connection is returned to the pool when the method ends, after the transaction has
        // been disposed. Disposing an uncommitted transaction rolls it back, and PostgreSQL DDL is
        // transactional, so a failure anywhere leaves no partial schema.
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // pg_advisory_xact_lock makes concurrent installers wait for each other on this fixed key.
        // The lock is held until commit or rollback, so two processes starting together never
        // interleave their CREATE statements.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062602)", connection, tx)) await gate.ExecuteNonQueryAsync(ct);
        // The DO block at the end of Sql rebuilds movements_kind_check only when its current
        // definition lacks 'WarehouseCount' or 'LotWriteOff'. Once both appear, a rerun skips the
        // drop-and-add, so the constraint is not rebuilt on each install.
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        // Committing releases the advisory lock. If ct is cancelled before this point, the
        // transaction is rolled back on disposal.
        await tx.CommitAsync(ct);
    }
}
