/*
 * Reads and writes the purchase reversal, reorder, repair, restaurant-order and sale-cost rows of
 * the evsaria_l0 schema. Each record is stored as a jsonb payload, is read back as payload::text
 * and is (de)serialized with Wire.Json. Every statement filters on @t and @s, which no method here
 * binds, so the Cmd, One, Many and Exec helpers must supply them. Several methods first check that
 * an optional table or constraint exists. RepairsReadyAsync, CaptureSaleCostsAsync and
 * SalesDocumentsReadyAsync cache that answer in a nullable bool field, so each check runs once per
 * unit.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit, IUnitOfWork, IAsyncDisposable
{
    public async Task<PurchaseReceiptReversal?> ReceiptReversalAsync(Guid receiptId, CancellationToken ct)
    {
        await using var c = Cmd("SELECT payload::text FROM evsaria_l0.purchase_receipt_reversals WHERE tenant_id=@t AND site_id=@s AND receipt_id=@r", ("r", receiptId));
        // ExecuteScalarAsync yields null when no row matches, so the type pattern fails and the
        // method returns null rather than throwing.
        return await c.ExecuteScalarAsync(ct) is string s ? JsonSerializer.Deserialize<PurchaseReceiptReversal>(s, Wire.Json) : null;
    }

    public async Task<IReadOnlyList<PurchaseReceiptReversal>> ReceiptReversalsAsync(DateTimeOffset from, int limit, CancellationToken ct)
    {
        // Rows come newest first, and id breaks ties between equal timestamps so the order is
        // stable. limit caps how many rows are returned.
        await using var c = Cmd(
            "SELECT payload::text FROM evsaria_l0.purchase_receipt_reversals WHERE tenant_id=@t AND site_id=@s AND at>=@f ORDER BY at DESC,id LIMIT @n",
            ("f", from.UtcDateTime), ("n", limit));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<PurchaseReceiptReversal>();
        while (await r.ReadAsync(ct))
            list.Add(JsonSerializer.Deserialize<PurchaseReceiptReversal>(r.GetString(0), Wire.Json)!);
        return list;
    }

    public async Task<long?> LastReceiptCostAsync(Guid productId, Guid excludeReceiptId, CancellationToken ct)
    {
        // Returns the unit cost of this product from the most recently received other receipt.
        // Lines with a zero or negative cost are skipped. Example: receipt A (older, cost 500) and
        // receipt B (newer, cost 0), excluding C, give 500.
        await using var c = Cmd("""
SELECT (l->>'unitCostMinor')::bigint FROM evsaria_l0.purchase_receipts r CROSS JOIN LATERAL jsonb_array_elements(r.payload->'lines') l
WHERE r.tenant_id=@t AND r.site_id=@s AND r.id<>@x AND (l->>'productId')::uuid=@p AND (l->>'unitCostMinor')::bigint>0 ORDER BY r.received_at DESC,r.id LIMIT 1
""", ("p", productId), ("x", excludeReceiptId));
        return await c.ExecuteScalarAsync(ct) is long cost ? cost : null;
    }

    public async Task<bool> ReorderReadyAsync(CancellationToken ct)
    {
        // to_regclass returns NULL for a missing table, so this yields false instead of an error.
        // Unlike the repairs check, the result is not cached.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.reorder_rules') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    public Task<IReadOnlyList<ReorderRule>> ReorderRulesAsync(CancellationToken ct) => Many<ReorderRule>("SELECT payload::text FROM evsaria_l0.reorder_rules WHERE tenant_id=@t AND site_id=@s", ct);

    /// <summary>
    /// FOR UPDATE locks the rule row until the surrounding transaction ends, so a read-then-save on
    /// the same product is serialized.
    /// </summary>
    public Task<ReorderRule?> ReorderRuleAsync(Guid productId, CancellationToken ct) => One<ReorderRule>("SELECT payload::text FROM evsaria_l0.reorder_rules WHERE tenant_id=@t AND site_id=@s AND product_id=@p FOR UPDATE", ct, ("p", productId));

    /// <summary>
    /// Upserts on (tenant, site, product). The version is written as the rule carries it and is not
    /// checked against the stored one.
    /// </summary>
    public async Task SaveReorderRuleAsync(ReorderRule r, CancellationToken ct) =>
        await Exec("""
INSERT INTO evsaria_l0.reorder_rules(tenant_id,site_id,product_id,version,payload) VALUES(@t,@s,@p,@v,CAST(@json AS jsonb))
ON CONFLICT(tenant_id,site_id,product_id) DO UPDATE SET version=excluded.version,payload=excluded.payload
""", ct, ("p", r.ProductId), ("v", r.Version), ("json", JsonSerializer.Serialize(r, Wire.Json)));

    public async Task DeleteReorderRuleAsync(Guid productId, CancellationToken ct) =>
        await Exec("DELETE FROM evsaria_l0.reorder_rules WHERE tenant_id=@t AND site_id=@s AND product_id=@p", ct, ("p", productId));

    public async Task<IReadOnlyList<ReorderFacts>> ReorderFactsAsync(DateTimeOffset since, CancellationToken ct)
    {
        // Drafts participate only where the module exists.
        var draftSql = await PurchaseDraftsReadyAsync(ct)
            ? "UNION ALL SELECT (l->>'productId')::uuid,(l->>'quantityMilli')::bigint FROM evsaria_l0.purchase_drafts d CROSS JOIN LATERAL jsonb_array_elements(d.payload->'lines') l WHERE d.tenant_id=@t AND d.site_id=@s"
            : "";
        // ordered holds the lines of open or partly received orders, and received sums the
        // receipts per order and product. pending clamps each order line at zero, so ordering
        // 10000 milli and receiving 12000 adds 0, not -2000. outs negates the summed movement
        // quantities of the outgoing kinds since @since. last_supplier takes the supplier of the
        // latest order per product, using orderedAt and then id. Only active, stock-tracked
        // products are returned, and a missing stock, pending or outs value becomes 0.
        const string sql = """
WITH ordered AS (
  SELECT o.id oid,o.supplier_id,(l->>'productId')::uuid pid,(l->>'orderedMilli')::bigint q
    FROM evsaria_l0.purchase_orders o CROSS JOIN LATERAL jsonb_array_elements(o.payload->'lines') l
   WHERE o.tenant_id=@t AND o.site_id=@s AND o.payload->>'status' IN ('Ordered','PartiallyReceived')),
received AS (
  SELECT r.order_id oid,(l->>'productId')::uuid pid,sum((l->>'receivedMilli')::bigint) q
    FROM evsaria_l0.purchase_receipts r CROSS JOIN LATERAL jsonb_array_elements(r.payload->'lines') l
   WHERE r.tenant_id=@t AND r.site_id=@s AND r.order_id IN (SELECT oid FROM ordered) GROUP BY 1,2),
pending AS (
  SELECT pid,sum(q) q FROM (
    SELECT o.pid,greatest(o.q-coalesce(r.q,0),0) q FROM ordered o LEFT JOIN received r ON r.oid=o.oid AND r.pid=o.pid
    /*DRAFTS*/) x GROUP BY pid),
outs AS (
  SELECT product_id pid,-sum(quantity_milli) q FROM evsaria_l0.movements
   WHERE tenant_id=@t AND site_id=@s AND at>=@since AND kind=ANY(@kinds) GROUP BY product_id),
last_supplier AS (
  SELECT DISTINCT ON ((l->>'productId')::uuid) (l->>'productId')::uuid pid,o.supplier_id
    FROM evsaria_l0.purchase_orders o CROSS JOIN LATERAL jsonb_array_elements(o.payload->'lines') l
   WHERE o.tenant_id=@t AND o.site_id=@s
   ORDER BY (l->>'productId')::uuid,(o.payload->>'orderedAt')::timestamptz DESC,o.id DESC)
SELECT p.id,p.payload->>'reference',p.payload->>'name',p.payload->>'unit',coalesce((p.payload->>'costMinor')::bigint,0),coalesce((p.payload->>'taxBps')::int,0),
       coalesce(st.quantity_milli,0),coalesce(pe.q,0),coalesce(ou.q,0),ls.supplier_id
  FROM evsaria_l0.products p
  LEFT JOIN evsaria_l0.stocks st ON st.tenant_id=p.tenant_id AND st.site_id=@s AND st.product_id=p.id
  LEFT JOIN pending pe ON pe.pid=p.id LEFT JOIN outs ou ON ou.pid=p.id LEFT JOIN last_supplier ls ON ls.pid=p.id
 WHERE p.tenant_id=@t AND coalesce((p.payload->>'trackStock')::boolean,false)
   AND coalesce((p.payload->>'active')::boolean,true)
""";
        await using var c = Cmd(sql.Replace("/*DRAFTS*/", draftSql),
            ("since", since.UtcDateTime), ("kinds", ReorderRules.OutKinds));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<ReorderFacts>();
        while (await r.ReadAsync(ct))
            list.Add(new(r.GetGuid(0), r.GetString(1)!, r.GetString(2)!, r.GetString(3)!, r.GetInt64(4), r.GetInt32(5),
                r.GetInt64(6), r.GetInt64(7), r.GetInt64(8), r.IsDBNull(9) ? null : r.GetGuid(9)));
        return list;
    }

    public async Task<bool> RepairsReadyAsync(CancellationToken ct)
    {
        // After the first lookup the cached answer is returned without a query.
        if (_repairs is bool known) return known;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.repair_orders') IS NOT NULL");
        _repairs = (bool)(await c.ExecuteScalarAsync(ct))!;
        return _repairs.Value;
    }

    /// <summary>
    /// Joins the non-blank identifying fields with spaces and normalizes the result. RepairsAsync
    /// normalizes the query the same way, so its LIKE compares like with like.
    /// </summary>
    static string RepairSearch(RepairOrder o) => Rules.Normalize(string.Join(' ', new[] { o.Number, o.CustomerName, o.Phone, o.Device, o.Brand, o.Model, o.Serial }.Where(x => !string.IsNullOrWhiteSpace(x))));

    /// <summary>
    /// With locked set, the row stays locked until the transaction ends.
    /// </summary>
    public Task<RepairOrder?> RepairAsync(Guid id, bool locked, CancellationToken ct) => One<RepairOrder>("SELECT payload::text FROM evsaria_l0.repair_orders WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));

    public async Task AddRepairAsync(RepairOrder o, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.repair_orders(tenant_id,site_id,id,number,status,received_at,customer_id,search,version,payload) VALUES(@t,@s,@id,@n,@st,@at,@c,@q,@v,CAST(@json AS jsonb))", ct,
            ("id", o.Id), ("n", o.Number), ("st", o.Status), ("at", o.ReceivedAt.UtcDateTime), ("c", (object?)o.CustomerId ?? DBNull.Value), ("q", RepairSearch(o)), ("v", o.Version), ("json", JsonSerializer.Serialize(o, Wire.Json)));

    public async Task UpdateRepairAsync(RepairOrder o, int expectedVersion, CancellationToken ct)
    {
        // The update applies only while the stored version still equals expectedVersion. If the
        // caller loaded version 3 but another writer already saved 4, zero rows change and the
        // method throws a 409 VERSION_CONFLICT. A missing row raises the same error.
        if (await Exec("UPDATE evsaria_l0.repair_orders SET status=@st,search=@q,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
            ("id", o.Id), ("st", o.Status), ("q", RepairSearch(o)), ("v", o.Version), ("old", expectedVersion), ("json", JsonSerializer.Serialize(o, Wire.Json))) != 1)
            throw new RuleException("VERSION_CONFLICT", "Le dossier a changé entre-temps. Rechargez-le. / تغير الملف في الأثناء. أعد تحميله.", 409);
    }

    // Open dossiers are always listed; closed ones only when received or last touched since `closedSince`.
    public Task<IReadOnlyList<RepairOrder>> RepairsAsync(string? query, DateTimeOffset closedSince, CancellationToken ct) => Many<RepairOrder>("SELECT payload::text FROM evsaria_l0.repair_orders WHERE tenant_id=@t AND site_id=@s AND (status NOT IN ('Delivered','Abandoned') OR received_at>=@since OR (payload->'events'->-1->>'at')::timestamptz>=@since) AND (@q='' OR search LIKE '%'||@q||'%') ORDER BY received_at DESC,id LIMIT 500", ct, ("q", Rules.Normalize(query)), ("since", closedSince.UtcDateTime));

    public async Task<long> RepairCountAsync(int year, CancellationToken ct)
    {
        // The year is taken in Africa/Algiers local time. A repair received at 23:30 UTC on the
        // last evening of a year is 00:30 local time, so it counts toward the next year.
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.repair_orders WHERE tenant_id=@t AND site_id=@s AND EXTRACT(YEAR FROM received_at AT TIME ZONE 'Africa/Algiers')=@y", ("y", year));
        // count(*) is a bigint, so the scalar unboxes directly to long.
        return (long)(await c.ExecuteScalarAsync(ct)!)!;
    }

    public async Task<IReadOnlyList<RestaurantOrder>> RestaurantOrdersPageAsync(DateOnly day, int offset, int limit, bool open, CancellationToken ct)
    {
        // Open orders are listed in full. Closed ones are limited to those last updated within the
        // requested day and are paged.
        var scope = open
            ? "payload->>'status'='Open'"
            : "payload->>'status'<>'Open' AND (payload->>'updatedAt')::timestamptz>=@from AND (payload->>'updatedAt')::timestamptz<@to";
        await using var c = Cmd(
            "SELECT payload::text FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind='restaurant.common-order' AND " + scope
            + " ORDER BY updated_at DESC,id" + (open ? "" : " OFFSET @off LIMIT @lim"));
        // The extra parameters are added only for the closed case, because only that SQL
        // references them.
        if (!open)
        {
            // The day's edges are taken at UTC+1.
            var zone = TimeSpan.FromHours(1);
            // Midnight at +01:00 becomes 23:00 UTC on the previous day, and the range runs a fixed
            // 24 hours from there, half-open. The offset never changes for daylight saving.
            var from = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), zone).ToUniversalTime();
            c.Parameters.AddWithValue("from", from);
            c.Parameters.AddWithValue("to", from.AddDays(1));
            c.Parameters.AddWithValue("off", offset);
            c.Parameters.AddWithValue("lim", limit);
        }
        var rows = new List<RestaurantOrder>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(JsonSerializer.Deserialize<RestaurantOrder>(r.GetString(0), Wire.Json)!);
        return rows;
    }

    public async Task<bool> RestaurantTableBusyAsync(string tableId, Guid excluding, CancellationToken ct)
    {
        // Returns true when another open order holds the table. The excluding id lets an order
        // being edited ignore itself.
        await using var c = Cmd("""
SELECT EXISTS(SELECT 1 FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind='restaurant.common-order' AND payload->>'status'='Open' AND payload->>'tableId'=@table AND id<>@id)
""");
        c.Parameters.AddWithValue("table", tableId);
        c.Parameters.AddWithValue("id", excluding);
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    public async Task<bool> RestaurantUsedAsync(CancellationToken ct)
    {
        // Returns true as soon as any restaurant order exists for this site, whatever its status.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind='restaurant.common-order')");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    private async Task CaptureSaleCostsAsync(Guid saleId, CancellationToken ct)
    {
        if (_saleCosts is null)
        {
            await using var q = Cmd("SELECT to_regclass('evsaria_l0.sale_costs') IS NOT NULL");
            _saleCosts = (bool)(await q.ExecuteScalarAsync(ct))!;
        }
        if (!_saleCosts.GetValueOrDefault()) return;
        // Copies each sold product's current catalogue cost into sale_costs. Missing or negative
        // costs become 0, and lines whose product is not found are dropped by the inner join.
        // DISTINCT ON keeps one row per product even when the sale repeats it; all such rows carry
        // the same cost. ON CONFLICT DO NOTHING keeps any cost already captured on a repeat call.
        await Exec("""
INSERT INTO evsaria_l0.sale_costs(tenant_id,site_id,sale_id,product_id,unit_cost_minor)
SELECT DISTINCT ON ((l->>'productId')::uuid) s.tenant_id,s.site_id,s.id,(l->>'productId')::uuid,greatest(coalesce((p.payload->>'costMinor')::bigint,0),0)
FROM evsaria_l0.sales s CROSS JOIN LATERAL jsonb_array_elements(s.payload->'lines') l
JOIN evsaria_l0.products p ON p.tenant_id=s.tenant_id AND p.id=(l->>'productId')::uuid
WHERE s.tenant_id=@t AND s.site_id=@s AND s.id=@id
ON CONFLICT DO NOTHING
""", ct, ("id", saleId));
    }

    public async Task<bool> SalesDocumentsReadyAsync(CancellationToken ct)
    {
        if (_salesDocuments is bool known) return known;
        // Readiness is detected from the presence of the sales_order_links constraint on sales,
        // not from the existence of a table.
        await using var c = Cmd(
            "SELECT EXISTS(SELECT 1 FROM pg_constraint con JOIN pg_class t ON t.oid=con.conrelid JOIN pg_namespace n ON n.oid=t.relnamespace WHERE n.nspname='evsaria_l0' AND t.relname='sales' AND con.conname='sales_order_links')");
        _salesDocuments = (bool)(await c.ExecuteScalarAsync(ct))!;
        return _salesDocuments.Value;
    }
}
