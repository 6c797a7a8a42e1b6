/*
 * Creates the fiscal-document tables in the evsaria_l0 schema, then seeds per-site data for one
 * tenant and site, all inside a single transaction held under an advisory lock. After the DDL
 * runs, three independent backfills follow: default document settings if the site has none, a
 * price ceiling on regulated product flags that lack one, and a two-character code for each known
 * poste that has none. Each backfill first checks with to_regclass that its source table exists,
 * so older databases skip that step instead of failing. The notes gathered along the way become
 * the returned summary string.
 */
using Npgsql;

using Evsaria.Core;

namespace Evsaria.Postgres;

/// <summary>Migration l2 → l3 : les comptes fiscaux des documents.
/// Idempotent, les tables sont neuves. Un site qui a déjà des ventes
/// l'atteste : il a déjà vécu sous la forme actuelle, on ne lui impose
/// pas la classique.</summary>
public static class FiscalDocsSchema
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so rerunning the script leaves existing tables and their
    /// rows untouched. doc_counters rejects a last_number of zero or less. poste_codes accepts only
    /// two uppercase letters or digits, and each code is unique per tenant and site.
    /// </summary>
    public const string Sql =
        "CREATE TABLE IF NOT EXISTS evsaria_l0.doc_settings(tenant_id uuid NOT NULL,site_id uuid NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id));\r\n" +
        "CREATE TABLE IF NOT EXISTS evsaria_l0.doc_counters(tenant_id uuid NOT NULL,site_id uuid NOT NULL,key text NOT NULL,year integer NOT NULL,last_number bigint NOT NULL CHECK(last_number>0),PRIMARY KEY(tenant_id,site_id,key,year));\r\n" +
        "CREATE TABLE IF NOT EXISTS evsaria_l0.proformas(tenant_id uuid NOT NULL,site_id uuid NOT NULL,quote_id uuid NOT NULL,number text NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,quote_id),UNIQUE(tenant_id,site_id,number));\r\n" +
        // Le récapitulatif d'une commande (un par commande complète)
        // et ses livraisons, pour le solde et la remise au client.
        "CREATE TABLE IF NOT EXISTS evsaria_l0.recaps(tenant_id uuid NOT NULL,site_id uuid NOT NULL,sale_id uuid NOT NULL,customer_id uuid NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,sale_id));\r\n" +
        "CREATE TABLE IF NOT EXISTS evsaria_l0.recap_deliveries(tenant_id uuid NOT NULL,site_id uuid NOT NULL,delivery_id uuid NOT NULL,sale_id uuid NOT NULL,order_id uuid NOT NULL,PRIMARY KEY(tenant_id,site_id,delivery_id));\r\n" +
        "CREATE INDEX IF NOT EXISTS recap_deliveries_order ON evsaria_l0.recap_deliveries(tenant_id,site_id,order_id);\r\n" +
        "CREATE TABLE IF NOT EXISTS evsaria_l0.ticket_invoices(tenant_id uuid NOT NULL,site_id uuid NOT NULL,id uuid NOT NULL,number text NOT NULL,customer_id uuid NOT NULL,at timestamptz NOT NULL,payload jsonb NOT NULL,PRIMARY KEY(tenant_id,site_id,id),UNIQUE(tenant_id,site_id,number));\r\n" +
        "CREATE TABLE IF NOT EXISTS evsaria_l0.ticket_invoice_links(tenant_id uuid NOT NULL,site_id uuid NOT NULL,ticket_id uuid NOT NULL,invoice_id uuid NOT NULL,PRIMARY KEY(tenant_id,site_id,ticket_id));\r\n" +
        "CREATE TABLE IF NOT EXISTS evsaria_l0.fiscal_numbers(tenant_id uuid NOT NULL,site_id uuid NOT NULL,number text NOT NULL,kind text NOT NULL,at timestamptz NOT NULL DEFAULT now(),PRIMARY KEY(tenant_id,site_id,number));\r\n" +
        "CREATE TABLE IF NOT EXISTS evsaria_l0.poste_codes(tenant_id uuid NOT NULL,site_id uuid NOT NULL,poste text NOT NULL,code text NOT NULL CHECK(code ~ '^[A-Z0-9]{2}$'),PRIMARY KEY(tenant_id,site_id,poste),UNIQUE(tenant_id,site_id,code));";

    /// <summary>
    /// Returns the notes joined with commas, or "rien à ajouter" when no backfill found anything to
    /// do. Nothing is kept unless the final commit succeeds.
    /// </summary>
    public static async Task<string> InstallAsync(NpgsqlDataSource source, Guid tenant, Guid site, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);
        // verrou de migration : même famille que les autres
        // migrations ponctuelles.
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(406126000)", connection, tx))
            await gate.ExecuteNonQueryAsync(ct);
        // This runs after the lock is held, so concurrent installs apply the DDL and the checks
        // below one at a time. The lock is transaction-scoped and is released at commit or
        // rollback.
        await using (var c = new NpgsqlCommand(Sql, connection, tx)) await c.ExecuteNonQueryAsync(ct);
        var notes = new List<string>();
        bool has;
        // EXISTS always yields a non-null boolean, so the cast never sees DBNull. When settings
        // already exist, the site keeps them and no note is added.
        await using (var c = new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM evsaria_l0.doc_settings WHERE tenant_id=@t AND site_id=@s)", connection, tx)) { P(c, tenant, site); has = (bool)(await c.ExecuteScalarAsync(ct))!; }
        if (!has)
        {
            // un site qui a déjà vendu a déjà sa mise en page : on le fige sur
            // ce qu'il voit écrire, pas sur un style nouveau. La
            // table peut manquer chez un client resté au premier baseline.
            await using (var c = new NpgsqlCommand("SELECT CASE WHEN to_regclass('evsaria_l0.sales') IS NULL THEN false ELSE EXISTS(SELECT 1 FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s) END", connection, tx)) { P(c, tenant, site); var sales = (bool)(await c.ExecuteScalarAsync(ct))!;
                // For example, a site with at least one row in sales gets "actuel". A site with no
                // sales, or without a sales table at all, gets "classique". The remaining
                // arguments are the same fixed defaults either way.
                var prior = new DocSettings(0, sales ? "actuel" : "classique", null, null, "a4", "fr-ar", "fr", null, "auto", null, null, "recapitulative");
                await using var upsert = new NpgsqlCommand("INSERT INTO evsaria_l0.doc_settings VALUES(@t,@s,CAST(@j AS jsonb))", connection, tx);
                P(upsert, tenant, site); upsert.Parameters.AddWithValue("j", System.Text.Json.JsonSerializer.Serialize(prior, Wire.Json));
                await upsert.ExecuteNonQueryAsync(ct);
                notes.Add(sales ? "style des documents : mise en page actuelle gardée" : "style des documents : classique");
            }
        }
        // les plafonds des prix réglementés des fiches progressives
        // existantes : fixés à leur prix en vigueur maintenant
        await using (var c = new NpgsqlCommand("SELECT to_regclass('evsaria_l0.sup_flags') IS NOT NULL", connection, tx)) { P(c, tenant, site);
            if ((bool)(await c.ExecuteScalarAsync(ct))!)
            {
                // Stays null when pos_pricing is missing, has no row for this site, or its payload
                // has no mode. That null is passed unchanged to the price calculation.
                string? mode = null;
                await using (var m = new NpgsqlCommand("SELECT CASE WHEN to_regclass('evsaria_l0.pos_pricing') IS NULL THEN NULL ELSE (SELECT payload->>'mode' FROM evsaria_l0.pos_pricing WHERE tenant_id=@t AND site_id=@s) END", connection, tx)) { P(m, tenant, site); if (await m.ExecuteScalarAsync(ct) is string s) mode = s; }
                // Rows are buffered before any update because a connection cannot run another
                // command while a data reader is still open on it.
                var todo = new List<(Guid id, SupProductFlag f, Product p)>();
                // Only product flags marked regulated and lacking a ceilingMinor key are picked,
                // so a rerun skips flags that already have a ceiling. Products are matched on
                // tenant and on the productId taken from the flag payload, not on site.
                await using (var c2 = new NpgsqlCommand("SELECT f.id,f.payload::text,p.payload::text FROM evsaria_l0.sup_flags f JOIN evsaria_l0.products p ON p.tenant_id=f.tenant_id AND p.id=(f.payload->>'productId')::uuid WHERE f.tenant_id=@t AND f.site_id=@s AND f.kind='product' AND (f.payload->>'regulated')::boolean AND NOT (f.payload ? 'ceilingMinor')", connection, tx)) { P(c2, tenant, site);
                    await using var r = await c2.ExecuteReaderAsync(ct);
                    while (await r.ReadAsync(ct)) todo.Add((r.GetGuid(0), System.Text.Json.JsonSerializer.Deserialize<SupProductFlag>(r.GetString(1), Wire.Json)!, System.Text.Json.JsonSerializer.Deserialize<Product>(r.GetString(2), Wire.Json)!));
                }
                foreach (var (id, f, p) in todo)
                {
                    await using var u = new NpgsqlCommand("UPDATE evsaria_l0.sup_flags SET payload=CAST(@j AS jsonb) WHERE tenant_id=@t AND site_id=@s AND kind='product' AND id=@id", connection, tx);
                    P(u, tenant, site); u.Parameters.AddWithValue("id", id);
                    // The flag is rewritten with only CeilingMinor changed. Its value is the price
                    // RegulatedPriceRules.CatalogueTtc returns for the product and the pricing
                    // mode.
                    u.Parameters.AddWithValue("j", System.Text.Json.JsonSerializer.Serialize(f with { CeilingMinor = RegulatedPriceRules.CatalogueTtc(p, mode) }, Wire.Json));
                    await u.ExecuteNonQueryAsync(ct);
                }
                if (todo.Count > 0) notes.Add($"{todo.Count} plafond(s) de prix réglementé figé(s) au prix actuel");
            }
        }
        // un code par poste de la branche : les postes déjà vus
        // reçoivent le premier code libre, dans l'ordre où ils se sont
        // connus, pour une attribution déterministe.
        await using (var c = new NpgsqlCommand("SELECT to_regclass('evsaria_l0.licence_postes') IS NOT NULL", connection, tx)) { P(c, tenant, site);
            if ((bool)(await c.ExecuteScalarAsync(ct))!)
            {
                var postes = new List<string>();
                // Selects the postes that have no code for this site. Ordering by first_seen and
                // then id keeps the assignment order fixed even when two postes share a timestamp.
                await using (var q = new NpgsqlCommand("SELECT id FROM evsaria_l0.licence_postes p WHERE NOT EXISTS(SELECT 1 FROM evsaria_l0.poste_codes x WHERE x.tenant_id=@t AND x.site_id=@s AND x.poste=p.id) ORDER BY first_seen,id", connection, tx)) { P(q, tenant, site);
                    await using var r = await q.ExecuteReaderAsync(ct);
                    while (await r.ReadAsync(ct)) postes.Add(r.GetString(0));
                }
                // Inserts run one at a time, so each one sees the codes already given to earlier
                // postes in the same transaction.
                foreach (var poste in postes)
                {
                    // Picks the lowest code from 01 to 99 not yet used on this site: with 01 and
                    // 03 taken, the poste gets 02. If all 99 codes are used, the select yields no
                    // row and nothing is inserted. ON CONFLICT DO NOTHING skips a poste that
                    // already has a code or a code that is already taken.
                    await using var ins = new NpgsqlCommand("INSERT INTO evsaria_l0.poste_codes SELECT @t,@s,@p,lpad(n::text,2,'0') FROM generate_series(1,99) n WHERE NOT EXISTS(SELECT 1 FROM evsaria_l0.poste_codes x WHERE x.tenant_id=@t AND x.site_id=@s AND x.code=lpad(n::text,2,'0')) ORDER BY n LIMIT 1 ON CONFLICT DO NOTHING", connection, tx);
                    P(ins, tenant, site); ins.Parameters.AddWithValue("p", poste);
                    await ins.ExecuteNonQueryAsync(ct);
                }
                if (postes.Count > 0) notes.Add($"{postes.Count} code(s) caisse attribué(s)");
            }
        }
        // The DDL, settings, ceilings and codes all become visible together here. An exception
        // before this point disposes the uncommitted transaction, which rolls everything back.
        await tx.CommitAsync(ct);
        return notes.Count == 0 ? "rien à ajouter" : string.Join(", ", notes);
    }

    private static NpgsqlCommand P(NpgsqlCommand c, Guid tenant, Guid site)
    {
        c.Parameters.AddWithValue("t", tenant); c.Parameters.AddWithValue("s", site);
        return c;
    }
}
