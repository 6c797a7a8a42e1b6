/*
 * Creates the serial-number tables. serial_products holds a settings payload per product.
 * serial_numbers holds each unit with its status and optional sale. serial_sale_links records
 * which units each sale used. The script then adds the optional second serial with its partial
 * unique index. Everything is applied in one transaction under an advisory lock key that only this
 * installer uses.
 */
using Npgsql;

namespace Evsaria.Postgres;

public static class SerialSchema
{
    /// <summary>
    /// A serial is unique only per product, so the same text can exist under two products. The
    /// serial_numbers_serial index serves searches by serial across products, and
    /// serial_numbers_sale finds the units of one sale. status accepts InStock, Sold or Out. A link
    /// row can appear once per sale and unit.
    /// </summary>
    public const string Sql = """
CREATE TABLE IF NOT EXISTS evsaria_l0.serial_products(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,product_id uuid NOT NULL,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,product_id));
CREATE TABLE IF NOT EXISTS evsaria_l0.serial_numbers(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,product_id uuid NOT NULL,serial text NOT NULL,
 status text NOT NULL CHECK(status IN ('InStock','Sold','Out')),sale_id uuid,payload jsonb NOT NULL,
 PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,product_id,serial));
CREATE INDEX IF NOT EXISTS serial_numbers_serial ON evsaria_l0.serial_numbers(tenant_id,site_id,serial);
CREATE INDEX IF NOT EXISTS serial_numbers_sale ON evsaria_l0.serial_numbers(tenant_id,site_id,sale_id);
CREATE TABLE IF NOT EXISTS evsaria_l0.serial_sale_links(
 tenant_id uuid NOT NULL,site_id uuid NOT NULL,sale_id uuid NOT NULL,serial_id uuid NOT NULL,product_id uuid NOT NULL,at timestamptz NOT NULL,
 PRIMARY KEY(tenant_id,site_id,sale_id,serial_id));
-- IMEI 2 des téléphones double SIM (colonne facultative, recopiée du document ; vide pour les numéros existants).
-- Un IMEI 2 n'appartient qu'à un seul appareil (index unique) ; le croisement IMEI 1 / IMEI 2 est contrôlé par l'application.
ALTER TABLE evsaria_l0.serial_numbers ADD COLUMN IF NOT EXISTS serial2 text;
CREATE UNIQUE INDEX IF NOT EXISTS serial_numbers_serial2 ON evsaria_l0.serial_numbers(tenant_id,site_id,serial2) WHERE serial2 IS NOT NULL;
""";

    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406062607)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        await using (var command = new NpgsqlCommand(Sql, connection, tx)) await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
