/*
 * Reads and writes a site's sales-document timeline and its serial-number tracking in PostgreSQL.
 * The timeline is one SQL template whose placeholders are filled in according to which optional
 * tables exist, then read column by column into rows with a computed due amount. The serial part
 * probes for its tables, keeps per-product tracking settings, stores units in batched JSON
 * upserts, links units to sales and reports on them. Every query is scoped by @t and @s, which no
 * call here binds itself, so those are left to the shared Cmd, Many, One and Exec helpers. Reads
 * ending in FOR UPDATE lock rows for the caller's transaction and serve the write paths, while the
 * other reads take no lock.
 */
namespace Evsaria.Postgres;

using System.Text.Json;
using System.Threading;

using Evsaria.Application;
using Evsaria.Core;

using Npgsql;

internal sealed partial class PgUnit
{
    // Quotes, orders, deliveries and invoices (plus ticket invoices where ready) in one timeline,
    // flowing through the cancellation overlay so a Cancelled stage is visible.
    public async Task<IReadOnlyList<SalesDocumentRow>> SalesDocumentRowsAsync(
        DateTimeOffset from, DateTimeOffset to, int max, CancellationToken ct)
    {
        // Recaps and ticket invoices only join in where the fiscal document tables exist.
        var fd = await FiscalDocsReadyAsync(ct);
        // The pay CTE sums payments per sale, and cred sums credits per sale while skipping any
        // credit that has a reversal. whole collects orders invoiced in one go (a sale carrying
        // the order but no delivery), and billed collects deliveries that have their own sale.
        // Every UNION branch must emit the same 18 columns in the same order, because the reader
        // below takes them by index. The window is half-open (at>=from, at<to) and ties on the
        // date fall back to the number, both descending.
        var sql =
            "WITH pay AS (SELECT sale_id,sum(amount_minor)::bigint paid FROM evsaria_l0.payments WHERE tenant_id=@t AND site_id=@s GROUP BY sale_id),\n" +
            "cred AS (SELECT c.sale_id,sum((c.payload->>'totalMinor')::bigint)::bigint credited FROM evsaria_l0.customer_credits c\n" +
            "         WHERE c.tenant_id=@t AND c.site_id=@s AND NOT EXISTS(SELECT 1 FROM evsaria_l0.customer_credit_reversals r WHERE r.tenant_id=c.tenant_id AND r.site_id=c.site_id AND r.credit_id=c.id)\n" +
            "         GROUP BY c.sale_id),\n" +
            "whole AS (SELECT DISTINCT customer_order_id oid FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND customer_order_id IS NOT NULL AND customer_delivery_id IS NULL),\n" +
            "billed AS (SELECT DISTINCT customer_delivery_id did FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND customer_delivery_id IS NOT NULL{{RECAPBILLED}}),\n" +
            "docs AS (\n" +
            " SELECT 'Quote' kind,q.id,q.number,(q.payload->>'issuedAt')::timestamptz at,q.customer_id,q.payload->>'customerName' cname,(q.payload->'totals'->>'totalMinor')::bigint total,\n" +
            "        q.status,q.order_id oid,NULL::text onum,(q.payload->>'validUntil')::timestamptz valid,0::bigint paid,0::bigint credited,0 toinv,false whole,NULL::uuid did,q.version,q.payload->>'originalNumber' orig\n" +
            " FROM evsaria_l0.quotes q WHERE q.tenant_id=@t AND q.site_id=@s\n" +
            " UNION ALL\n" +
            " SELECT 'Order',o.id,o.number,(o.payload->>'orderedAt')::timestamptz,o.customer_id,o.payload->>'customerName',(o.payload->'totals'->>'totalMinor')::bigint,\n" +
            "        CASE WHEN {{OCANCEL}} THEN 'Cancelled' ELSE o.status END,o.id,o.number,NULL,0,0,\n" +
            "        CASE WHEN EXISTS(SELECT 1 FROM whole w WHERE w.oid=o.id) THEN 0 ELSE (SELECT count(*) FROM evsaria_l0.customer_deliveries d WHERE d.tenant_id=o.tenant_id AND d.site_id=o.site_id AND d.order_id=o.id AND NOT EXISTS(SELECT 1 FROM billed b WHERE b.did=d.id){{DACTIVE}})::int END,\n" +
            "        EXISTS(SELECT 1 FROM whole w WHERE w.oid=o.id),NULL,o.version,o.payload->>'originalNumber'\n" +
            " FROM evsaria_l0.customer_orders o WHERE o.tenant_id=@t AND o.site_id=@s\n" +
            " UNION ALL\n" +
            " SELECT 'Delivery',d.id,d.number,d.delivered_at,o.customer_id,o.payload->>'customerName',NULL,\n" +
            "        CASE WHEN {{DCANCEL}} THEN 'Cancelled' WHEN EXISTS(SELECT 1 FROM billed b WHERE b.did=d.id) THEN 'Invoiced' WHEN EXISTS(SELECT 1 FROM whole w WHERE w.oid=o.id) THEN 'OrderInvoiced' ELSE 'ToInvoice' END,\n" +
            "        o.id,o.number,NULL,0,0,\n" +
            "        CASE WHEN {{DCANCEL}} OR EXISTS(SELECT 1 FROM billed b WHERE b.did=d.id) OR EXISTS(SELECT 1 FROM whole w WHERE w.oid=o.id) THEN 0 ELSE 1 END,\n" +
            "        EXISTS(SELECT 1 FROM whole w WHERE w.oid=o.id),d.id,0,d.payload->>'originalNumber'\n" +
            " FROM evsaria_l0.customer_deliveries d JOIN evsaria_l0.customer_orders o ON (o.tenant_id,o.site_id,o.id)=(d.tenant_id,d.site_id,d.order_id)\n" +
            " WHERE d.tenant_id=@t AND d.site_id=@s\n" +
            " UNION ALL\n" +
            " SELECT 'Invoice',x.id,x.number,x.posted_at,x.customer_id,x.payload->>'customerName',(x.payload->'totals'->>'totalMinor')::bigint,\n" +
            "        coalesce(x.payload->>'status','Posted'),x.customer_order_id,o.number,NULL,coalesce(p.paid,0),coalesce(c.credited,0),0,x.customer_delivery_id IS NULL,x.customer_delivery_id,0,NULL\n" +
            " FROM evsaria_l0.sales x LEFT JOIN evsaria_l0.customer_orders o ON (o.tenant_id,o.site_id,o.id)=(x.tenant_id,x.site_id,x.customer_order_id)\n" +
            " LEFT JOIN pay p ON p.sale_id=x.id LEFT JOIN cred c ON c.sale_id=x.id\n" +
            " WHERE x.tenant_id=@t AND x.site_id=@s AND (x.customer_order_id IS NOT NULL OR x.payload->>'fabOrderNumber' IS NOT NULL{{RECAPSALES}}){{TICKETINV}})\n" +
            "SELECT kind,id,number,at,customer_id,cname,total,status,oid,onum,valid,paid,credited,toinv,whole,did,version,orig FROM docs\n" +
            "WHERE at>=@from AND at<@to ORDER BY at DESC,number DESC LIMIT @max";
        // The cancellations overlay marks Order and Delivery rows Cancelled where its table exists;
        // elsewhere the substitution is a plain false.
        var overlay = await SalesCancellationsReadyAsync(ct);
        // Both cancellation tests are swapped in before the other placeholders; with no overlay
        // table each becomes false, so orders keep their stored status and deliveries go straight
        // to the invoicing checks.
        var sql0 = sql
            .Replace("{{OCANCEL}}",
                overlay ? "EXISTS(SELECT 1 FROM evsaria_l0.sales_cancellations zc WHERE zc.tenant_id=o.tenant_id AND zc.site_id=o.site_id AND zc.kind='Order' AND zc.document_id=o.id)" : "false")
            .Replace("{{DCANCEL}}",
                overlay ? "EXISTS(SELECT 1 FROM evsaria_l0.sales_cancellations zc WHERE zc.tenant_id=d.tenant_id AND zc.site_id=d.site_id AND zc.kind='Delivery' AND zc.document_id=d.id)" : "false");
        // recap.ts `activeDeliverySql`: a delivery withdrawn from its draft recap is ToInvoice again.
        var dactive = await ActiveDeliverySqlAsync("d", ct);
        // The fragment is built for the alias "d", which has to match the deliveries alias inside
        // the order branch's ToInvoice count, where {{DACTIVE}} sits.
        sql = sql0.Replace("{{DACTIVE}}", dactive);
        // With fiscal tables, a delivery also counts as billed when a recap on a non-cancelled
        // sale covers it; without them the empty string leaves billed as a plain SELECT.
        sql = sql.Replace("{{RECAPBILLED}}",
            fd ? " UNION SELECT r.delivery_id FROM evsaria_l0.recap_deliveries r JOIN evsaria_l0.sales x ON x.tenant_id=r.tenant_id AND x.site_id=r.site_id AND x.id=r.sale_id WHERE r.tenant_id=@t AND r.site_id=@s AND x.payload->>'status'<>'Cancelled'" : "");
        // Lets a recap's sale show as an Invoice even with no order link or fab order number. The
        // ticket-invoice branch below pads the order, delivery and money columns with NULL, zero
        // or false so it fits the union's 18 columns.
        sql = sql.Replace("{{RECAPSALES}}",
            fd ? " OR EXISTS(SELECT 1 FROM evsaria_l0.recaps r WHERE r.tenant_id=x.tenant_id AND r.site_id=x.site_id AND r.sale_id=x.id)" : "");
        // Ticket invoices join the timeline as their own kind.
        sql = sql.Replace("{{TICKETINV}}", fd
            ? "\n UNION ALL\n" +
              " SELECT 'TicketInvoice',i.id,i.number,i.at,i.customer_id,i.payload->>'customerName',(i.payload->>'totalMinor')::bigint,coalesce(i.payload->>'status','Posted'),NULL,NULL,NULL,0,0,0,false,NULL,0,NULL FROM evsaria_l0.ticket_invoices i WHERE i.tenant_id=@t AND i.site_id=@s"
            : "");
        // Only the window and the limit are bound here, and the limit goes to SQL as given.
        await using var c = Cmd(sql);
        c.Parameters.AddWithValue("from", from);
        c.Parameters.AddWithValue("to", to);
        c.Parameters.AddWithValue("max", max);
        var rows = new List<SalesDocumentRow>();
        await using var r = await c.ExecuteReaderAsync(ct);
        // Each row maps one-to-one onto a SalesDocumentRow, and nothing is filtered out on the C#
        // side.
        while (await r.ReadAsync(ct))
        {
            // An invoice's due amount nets what was paid and credited against it; a cancelled one
            // owes nothing, and other kinds carry no due amount.
            var total = r.IsDBNull(6) ? (long?)null : r.GetInt64(6);
            var status = r.GetString(7);
            // Only Invoice rows carry real paid and credited sums; every other branch emits 0 for
            // both.
            var paid = r.GetInt64(11);
            var credited = r.GetInt64(12);
            // Example: total 12000, credited 2000, paid 11000 gives max(0, -1000) = 0, so
            // overpayment never shows as a negative due. A NULL total counts as 0 here.
            var due = r.GetString(0) != "Invoice" ? (long?)null
                : status == "Cancelled" ? 0L : Math.Max(0L, total.GetValueOrDefault() - credited - paid);
            // Index 13 is the count of deliveries still to invoice, 14 marks a whole-order
            // invoice, 15 the delivery id and 16 the version, which is 0 for every branch except
            // Quote and Order.
            rows.Add(new SalesDocumentRow(
                r.GetString(0), r.GetGuid(1), r.GetString(2), r.GetFieldValue<DateTimeOffset>(3),
                r.IsDBNull(4) ? null : r.GetGuid(4), r.IsDBNull(5) ? null : r.GetString(5),
                total, status, r.IsDBNull(8) ? null : r.GetGuid(8), r.IsDBNull(9) ? null : r.GetString(9),
                r.IsDBNull(10) ? null : r.GetFieldValue<DateTimeOffset>(10),
                paid, credited, due, r.GetInt32(13), r.GetBoolean(14),
                r.IsDBNull(15) ? null : r.GetGuid(15), r.GetInt32(16),
                r.IsDBNull(17) ? null : r.GetString(17)));
        }
        // An empty window or max of 0 yields an empty list, not null.
        return rows;
    }

    // --------------------------------------- serial numbers (migration 0095) ---
    // parity-history: stub/src/serials.ts

    public async Task<bool> SerialsReadyAsync(CancellationToken ct)
    {
        // True only when all three serial tables exist and serial_numbers already has the serial2
        // column. Each operand is a non-null boolean, so the result is never NULL.
        await using var c = Cmd(
            "SELECT to_regclass('evsaria_l0.serial_products') IS NOT NULL AND to_regclass('evsaria_l0.serial_numbers') IS NOT NULL AND to_regclass('evsaria_l0.serial_sale_links') IS NOT NULL AND EXISTS(SELECT 1 FROM information_schema.columns WHERE table_schema='evsaria_l0' AND table_name='serial_numbers' AND column_name='serial2')");
        // The cast cannot fail on null because the probe always returns a boolean.
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Returns every tracking setting of the site, with no order or limit.
    /// </summary>
    public Task<IReadOnlyList<SerialProduct>> SerialProductsAsync(CancellationToken ct) => Many<SerialProduct>(
        "SELECT payload::text FROM evsaria_l0.serial_products WHERE tenant_id=@t AND site_id=@s",
        ct);

    /// <summary>
    /// At most one setting per product, since the upsert below is keyed on tenant, site and
    /// product.
    /// </summary>
    public Task<SerialProduct?> SerialProductAsync(Guid productId, CancellationToken ct) => One<SerialProduct>(
        "SELECT payload::text FROM evsaria_l0.serial_products WHERE tenant_id=@t AND site_id=@s AND product_id=@p",
        ct, ("p", productId));

    /// <summary>
    /// The product lookup with locked: true comes first, so the container check and the upsert both
    /// follow it.
    /// </summary>
    public async Task SaveSerialProductAsync(SerialProduct value, CancellationToken ct)
    {
        await ProductAsync(value.ProductId, locked: true, ct);
        // Turning tracking on is refused while the product has stock containers; saving a disabled
        // setting skips the check entirely.
        if (value.Enabled && (await StockContainersAsync(value.ProductId, ct)).Count > 0) throw ContainerRules.Incompatible();
        // An existing setting is replaced wholesale by the new payload; no field is merged.
        await Exec(
            "INSERT INTO evsaria_l0.serial_products(tenant_id,site_id,product_id,payload) VALUES(@t,@s,@p,CAST(@json AS jsonb))\n" +
            "ON CONFLICT(tenant_id,site_id,product_id) DO UPDATE SET payload=excluded.payload",
            ct, ("p", value.ProductId), ("json", JsonSerializer.Serialize(value, Wire.Json)));
    }

    /// <summary>
    /// A null product or status is sent as DBNull, which makes the matching "IS NULL" test true and
    /// switches that filter off. Ordering by serial and then id keeps the limited page stable
    /// between calls.
    /// </summary>
    public Task<IReadOnlyList<SerialNumber>> SerialNumbersAsync(Guid? productId, string? status, int limit, CancellationToken ct) => Many<SerialNumber>(
        "SELECT payload::text FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND (@p::uuid IS NULL OR product_id=@p) AND (@st::text IS NULL OR status=@st) ORDER BY serial,id LIMIT @l",
        ct, ("p", productId ?? (object)DBNull.Value), ("st", status ?? (object)DBNull.Value), ("l", limit));

    /// <summary>
    /// Locks the unit row until the surrounding transaction ends; use it before changing a unit,
    /// and ReadSerialNumberAsync for display.
    /// </summary>
    public Task<SerialNumber?> SerialNumberAsync(Guid id, CancellationToken ct) => One<SerialNumber>(
        "SELECT payload::text FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND id=@id FOR UPDATE",
        ct, ("id", id));

    // A plain lookup, not a write, so no lock.
    public Task<SerialNumber?> ReadSerialNumberAsync(Guid id, CancellationToken ct) => One<SerialNumber>(
        "SELECT payload::text FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND id=@id",
        ct, ("id", id));

    /// <summary>
    /// Finds a unit by its product and primary serial only, locked like the read by id; a secondary
    /// IMEI is not matched here.
    /// </summary>
    public Task<SerialNumber?> SerialByNumberAsync(Guid productId, string serial, CancellationToken ct) => One<SerialNumber>(
        "SELECT payload::text FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND product_id=@p AND serial=@n FOR UPDATE",
        ct, ("p", productId), ("n", serial));

    // Every unit, any product, primary OR secondary IMEI (serials.ts serialSearch; NULL never
    // matches "=", so serial2-less units fall out with no guard).
    public Task<IReadOnlyList<SerialNumber>> SerialSearchAsync(string serial, CancellationToken ct) => Many<SerialNumber>(
        "SELECT payload::text FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND (serial=@n OR serial2=@n) ORDER BY id",
        ct, ("n", serial));

    // Every owner of an identifier, primary AND secondary, locked for the write that follows.
    public Task<IReadOnlyList<SerialNumber>> SerialImeiOwnersAsync(string imei, CancellationToken ct) => Many<SerialNumber>(
        "SELECT payload::text FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND (serial=@n OR serial2=@n) ORDER BY id FOR UPDATE",
        ct, ("n", imei));

    /// <summary>
    /// Follows the link table, so it lists every unit ever linked to the sale, including one whose
    /// own sale_id now points at a later sale.
    /// </summary>
    public Task<IReadOnlyList<SerialNumber>> SaleSerialsAsync(Guid saleId, CancellationToken ct) => Many<SerialNumber>(
        "SELECT n.payload::text FROM evsaria_l0.serial_sale_links k JOIN evsaria_l0.serial_numbers n ON n.tenant_id=k.tenant_id AND n.site_id=k.site_id AND n.id=k.serial_id WHERE k.tenant_id=@t AND k.site_id=@s AND k.sale_id=@sale ORDER BY n.serial",
        ct, ("sale", saleId));

    /// <summary>
    /// The product id is copied from the unit onto the link, which is what lets
    /// SalesToCompleteAsync count links per product without joining the units.
    /// </summary>
    public async Task LinkSaleSerialAsync(Guid saleId, SerialNumber serial, DateTimeOffset at, CancellationToken ct) => await Exec(
        "INSERT INTO evsaria_l0.serial_sale_links(tenant_id,site_id,sale_id,serial_id,product_id,at) VALUES(@t,@s,@sale,@id,@p,@at)",
        ct, ("sale", saleId), ("id", serial.Id), ("p", serial.ProductId), ("at", at.UtcDateTime));

    /// <summary>
    /// Deleting a link that does not exist affects no row and raises no error.
    /// </summary>
    public async Task UnlinkSaleSerialAsync(Guid saleId, Guid serialId, CancellationToken ct) => await Exec(
        "DELETE FROM evsaria_l0.serial_sale_links WHERE tenant_id=@t AND site_id=@s AND sale_id=@sale AND serial_id=@id",
        ct, ("sale", saleId), ("id", serialId));

    /// <summary>
    /// Runs its checks in order: container conflicts, then the secondary-serial guard, then the
    /// batched upserts.
    /// </summary>
    public async Task SaveSerialNumbersAsync(IReadOnlyList<SerialNumber> values, CancellationToken ct)
    {
        // Once a product has an open container, no available serial may join its pool.
        foreach (var pid in values.Where(x => x.Status == "InStock").Select(x => x.ProductId).Distinct().Order())
        {
            // Distinct ids are visited in sorted order, so saves that touch the same products take
            // them in the same sequence. Only units saved as InStock trigger the check; Sold or
            // other statuses pass.
            await ProductAsync(pid, locked: true, ct);
            if ((await StockContainersAsync(pid, ct)).Count > 0) throw ContainerRules.Incompatible();
        }
        // Runs before any row is written, so a refusal here leaves the table untouched.
        await GuardSecondarySerialWritesAsync(values, ct);
        try
        {
            // Example: 1,200 units go out as three statements of 500, 500 and 200; a failure in
            // the third comes after the first two have already run.
            foreach (var batch in values.Chunk(500))
            {
                // Columns are pulled from each JSON element, so they always mirror the payload,
                // and an empty serial2 becomes NULL so blank secondaries never collide on the
                // unique constraint. On conflict by id only status, sale_id, payload and serial2
                // change; product_id and serial keep their first values. SQLSTATE 23505 in the
                // catch below is PostgreSQL's unique-violation code.
                await Exec(
                    "INSERT INTO evsaria_l0.serial_numbers(tenant_id,site_id,id,product_id,serial,status,sale_id,payload,serial2)\n" +
                    "SELECT @t,@s,(e->>'id')::uuid,(e->>'productId')::uuid,e->>'serial',e->>'status',(e->>'saleId')::uuid,e,nullif(e->>'serial2','') FROM jsonb_array_elements(CAST(@json AS jsonb)) e\n" +
                    "ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET status=excluded.status,sale_id=excluded.sale_id,payload=excluded.payload,serial2=excluded.serial2",
                    ct, ("json", JsonSerializer.Serialize(batch, Wire.Json)));
            }
        }
        catch (PostgresException pg) when (pg.SqlState == "23505")
        {
            // The secondary IMEI constraint is named; any other unique violation is a duplicate serial.
            throw pg.ConstraintName == "serial_numbers_serial2"
                ? new RuleException("IMEI2_TAKEN", "Cet IMEI 2 est déjà attribué à un autre appareil. / IMEI 2 هذا مسند لجهاز آخر.", 409)
                : new RuleException("DUPLICATE_SERIAL", "Un de ces numéros de série existe déjà pour cet article. / أحد هذه الأرقام التسلسلية موجود من قبل لهذه المادة.", 409);
        }
    }

    // Per-product counts by status (serials.ts serialSummary).
    public async Task<IReadOnlyDictionary<(Guid ProductId, string Status), int>> SerialCountsAsync(CancellationToken ct)
    {
        // One row per product and status that has at least one unit.
        await using var c = Cmd("SELECT product_id,status,count(*)::int FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s GROUP BY 1,2");
        await using var r = await c.ExecuteReaderAsync(ct);
        // A pair with no units gets no entry at all rather than a zero.
        var map = new Dictionary<(Guid, string), int>();
        while (await r.ReadAsync(ct)) map[(r.GetGuid(0), r.GetString(1))] = r.GetInt32(2);
        return map;
    }

    // Sales for the "complete the numbers after the fact" screen: one row per (sale, tracked product)
    // pair, only on lines from the product's start date on. Cancelled/Deleted sales drop
    // out, which is what releases their numbers (serials.ts salesToComplete).
    public async Task<IReadOnlyList<SaleToComplete>> SalesToCompleteAsync(Guid? saleId = null, CancellationToken ct = default)
    {
        // Expands each sale's payload lines and keeps those for products whose tracking is enabled
        // and whose start date is on or before the posting date; a missing sale status counts as
        // Posted. Lines are summed per sale and product, and the integer division turns
        // quantityMilli into whole units, e.g. 2500 becomes 2. The last column counts links
        // already made for that pair, and only the 300 newest pairs come back.
        await using var c = Cmd(
            "WITH lines AS(\n" +
            "  SELECT s.id,s.number,s.posted_at,s.payload->>'customerName' customer,(l->>'productId')::uuid pid,\n" +
            "         max(l->>'reference') ref,max(l->>'name') nm,sum((l->>'quantityMilli')::bigint) q\n" +
            "  FROM evsaria_l0.sales s CROSS JOIN LATERAL jsonb_array_elements(s.payload->'lines') l\n" +
            "  JOIN evsaria_l0.serial_products sp ON sp.tenant_id=s.tenant_id AND sp.site_id=s.site_id AND sp.product_id=(l->>'productId')::uuid\n" +
            "  WHERE s.tenant_id=@t AND s.site_id=@s AND coalesce(s.payload->>'status','Posted')='Posted'\n" +
            "    AND (sp.payload->>'enabled')::boolean AND s.posted_at>=(sp.payload->>'since')::timestamptz\n" +
            "    AND (@sale::uuid IS NULL OR s.id=@sale)\n" +
            "  GROUP BY 1,2,3,4,5)\n" +
            "SELECT l.id,l.number,l.posted_at,l.customer,l.pid,l.ref,l.nm,(l.q/1000)::int,\n" +
            "  (SELECT count(*)::int FROM evsaria_l0.serial_sale_links k WHERE k.tenant_id=@t AND k.site_id=@s AND k.sale_id=l.id AND k.product_id=l.pid)\n" +
            "FROM lines l ORDER BY l.posted_at DESC,l.id LIMIT 300");
        // A null sale id lists every sale; a given id narrows the result to that sale's products.
        c.Parameters.AddWithValue("sale", (object?)saleId ?? DBNull.Value);
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<SaleToComplete>();
        while (await r.ReadAsync(ct))
        {
            // Expected and linked counts are returned side by side, and comparing them is left to
            // the caller.
            list.Add(new SaleToComplete(
                r.GetGuid(0), r.GetString(1), r.GetFieldValue<DateTimeOffset>(2),
                r.IsDBNull(3) ? null : r.GetString(3),
                r.GetGuid(4), r.GetString(5), r.GetString(6), r.GetInt32(7), r.GetInt32(8)));
        }
        return list;
    }

    // A unit still marked sold on a sale no longer Posted: exactly the leak the release closes
    // (serials.ts serialsOnCancelledSales).
    public Task<IReadOnlyList<SerialNumber>> SerialsOnCancelledSalesAsync(CancellationToken ct) => Many<SerialNumber>(
        "SELECT n.payload::text FROM evsaria_l0.serial_numbers n JOIN evsaria_l0.sales s ON s.tenant_id=n.tenant_id AND s.site_id=n.site_id AND s.id=n.sale_id\n" +
        "WHERE n.tenant_id=@t AND n.site_id=@s AND n.status='Sold' AND coalesce(s.payload->>'status','Posted')<>'Posted' ORDER BY n.serial LIMIT 200",
        ct);

    public async Task<IReadOnlyList<LineSerial>> LineSerialsAsync(Guid saleId, CancellationToken ct)
    {
        // Migration 0095 may not have been applied to this database yet: absence reads as empty.
        await using var probe = Cmd("SELECT to_regclass('evsaria_l0.serial_sale_links') IS NOT NULL");
        // A NULL or false scalar both fail the "is true" test, so either one reads as the table
        // being absent.
        if (await probe.ExecuteScalarAsync(ct) is not true)
        {
            // The collection expression gives an empty list, never null, so print code can iterate
            // without a check.
            return [];
        }
        // Only units whose number still points at this sale (or at none): a unit sold again later
        // keeps its link to the first sale, which must not print it.
        await using var c = Cmd(
            "SELECT k.product_id,n.serial,n.payload->>'serial2' FROM evsaria_l0.serial_sale_links k JOIN evsaria_l0.serial_numbers n ON n.tenant_id=k.tenant_id AND n.site_id=k.site_id AND n.id=k.serial_id WHERE k.tenant_id=@t AND k.site_id=@s AND k.sale_id=@sale AND n.status<>'InStock' AND (n.sale_id IS NULL OR n.sale_id=k.sale_id) ORDER BY k.at,n.serial",
            ("sale", saleId));
        // Units back InStock are also left out, and rows come in the order they were linked, then
        // by serial.
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<LineSerial>();
        while (await r.ReadAsync(ct))
        {
            // IMEI2 from the payload; missing or empty reads as null.
            list.Add(new LineSerial(r.GetGuid(0), r.GetString(1),
                r.IsDBNull(2) || r.GetString(2) == "" ? null : r.GetString(2)));
        }
        // The list holds one entry per linked unit, with product id, primary serial and optional
        // IMEI2.
        return list;
    }
}
