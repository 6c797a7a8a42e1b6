/*
 * Reads and writes PostgreSQL rows for wholesale product lists, logistics settings, order
 * logistics, delivery tours, promotions, superette statistics and flags, scheduled price changes,
 * shelf labels, fresh waste, return slips and trade documents, all filtered by tenant and, for
 * most tables, by site. Most records are stored as a jsonb payload that is read back as text and
 * deserialized with Wire.Json. A few fields are also copied into plain columns so queries can
 * filter and sort on them. Versioned saves insert when expectedVersion is 0 and otherwise update
 * only the row still at that version; an affected count other than 1 raises VERSION_CONFLICT with
 * status 409.
 */
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit, IUnitOfWork, IAsyncDisposable
{
    public async Task<IReadOnlyList<(Product Product, WholesaleInfo? Info)>> BoGrosProductsAsync(CancellationToken ct)
    {
        // When product_wholesale does not exist, the second column becomes a literal NULL, so the
        // query never names a missing table.
        var hasWholesale = await TableReadyAsync("product_wholesale", ct);
        // A product whose payload has no archived key counts as not archived through COALESCE.
        // Rows are sorted by normalized name and then id so ties keep a stable order, and at most
        // 5000 come back.
        await using var cmd = Cmd("SELECT p.payload::text,"
            + (hasWholesale ? "(SELECT w.payload::text FROM evsaria_l0.product_wholesale w WHERE w.tenant_id=p.tenant_id AND w.product_id=p.id)" : "NULL")
            + "\r\nFROM evsaria_l0.products p WHERE p.tenant_id=@t AND NOT COALESCE((p.payload->>'archived')::boolean,false) ORDER BY p.name_norm,p.id LIMIT 5000");
        var list = new List<(Product, WholesaleInfo?)>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Column 1 is null when the table is missing or the product has no wholesale row, which
        // yields a null Info. The null-forgiving operator assumes every product payload
        // deserializes to an object.
        while (await r.ReadAsync(ct)) list.Add((JsonSerializer.Deserialize<Product>(r.GetString(0), Wire.Json)!,
            r.IsDBNull(1) ? null : JsonSerializer.Deserialize<WholesaleInfo>(r.GetString(1), Wire.Json)));
        return list;
    }

    // Tournées de livraison et logistique.
    public async Task<bool> LogisticsReadyAsync(CancellationToken ct) => await TableReadyAsync("delivery_tours", ct);
    /// <summary>
    /// With locked set, FOR UPDATE holds the row until the surrounding transaction ends, so a read
    /// followed by SaveLogisticsAsync cannot interleave with another writer.
    /// </summary>
    public Task<Logistics> LogisticsAsync(bool locked = false, CancellationToken ct = default) => One<Logistics>(
        "SELECT payload::text FROM evsaria_l0.logistics WHERE tenant_id=@t AND site_id=@s" + (locked ? " FOR UPDATE" : ""), ct);
    public async Task SaveLogisticsAsync(Logistics value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json);
        int n;
        // VALUES is positional, so the parameter order must match the table's column order. ON
        // CONFLICT DO NOTHING turns an existing row into 0 affected rows, which is reported as a
        // version conflict rather than a duplicate-key error.
        if (expectedVersion == 0) n = await Exec("INSERT INTO evsaria_l0.logistics VALUES(@t,@s,CAST(@json AS jsonb),@v) ON CONFLICT DO NOTHING",
            ct, ("json", json), ("v", value.Version));
        else n = await Exec("UPDATE evsaria_l0.logistics SET payload=CAST(@json AS jsonb),version=@v WHERE tenant_id=@t AND site_id=@s AND version=@old",
            ct, ("json", json), ("v", value.Version), ("old", expectedVersion));
        // For example, a caller loads version 3, sets value.Version to 4 and passes 3. If another
        // writer has already stored 4, the WHERE clause matches nothing, n is 0 and this throws.
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La logistique a changé entre-temps. Rechargez la page. / تغيرت معلومات النقل في الأثناء. أعد تحميل الصفحة.", 409);
    }
    public Task<OrderLogistics?> OrderLogisticsAsync(Guid orderId, bool locked, CancellationToken ct) => One<OrderLogistics>(
        "SELECT payload::text FROM evsaria_l0.order_logistics WHERE tenant_id=@t AND site_id=@s AND order_id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", orderId));
    /// <summary>
    /// Orders still marked 'wait' are returned whatever their date, along with any order delivered
    /// on or after since. They are sorted by date and then order id, with at most 3000 rows.
    /// </summary>
    public Task<IReadOnlyList<OrderLogistics>> OrderLogisticsListAsync(DateOnly since, CancellationToken ct) => Many<OrderLogistics>(
        "SELECT payload::text FROM evsaria_l0.order_logistics WHERE tenant_id=@t AND site_id=@s AND (delivery='wait' OR delivery_date>=@d) ORDER BY delivery_date,order_id LIMIT 3000", ct, ("d", since));
    public async Task SaveOrderLogisticsAsync(OrderLogistics value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json);
        int n;
        // delivery_date and delivery are copied out of the payload so the list query above can
        // filter on them. The update branch rewrites them together with the payload to keep both
        // in step.
        if (expectedVersion == 0) n = await Exec("INSERT INTO evsaria_l0.order_logistics VALUES(@t,@s,@id,@d,@dl,CAST(@json AS jsonb),@v) ON CONFLICT DO NOTHING",
            ct, ("id", value.OrderId), ("d", value.DeliveryDate), ("dl", value.Delivery), ("json", json), ("v", value.Version));
        else n = await Exec("UPDATE evsaria_l0.order_logistics SET delivery_date=@d,delivery=@dl,payload=CAST(@json AS jsonb),version=@v WHERE tenant_id=@t AND site_id=@s AND order_id=@id AND version=@old",
            ct, ("id", value.OrderId), ("d", value.DeliveryDate), ("dl", value.Delivery), ("json", json), ("v", value.Version), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La commande a changé entre-temps. Rechargez la page. / تغيرت الطلبية في الأثناء. أعد تحميل الصفحة.", 409);
    }
    /// <summary>
    /// The default since is DateOnly.MinValue, so every tour matches the date test. Tours whose
    /// status is not 'close' are included whatever their date.
    /// </summary>
    public Task<IReadOnlyList<DeliveryTour>> ToursAsync(DateOnly since = default, CancellationToken ct = default) => Many<DeliveryTour>(
        "SELECT payload::text FROM evsaria_l0.delivery_tours WHERE tenant_id=@t AND site_id=@s AND (tour_date>=@d OR status<>'close') ORDER BY tour_date,number LIMIT 1000", ct, ("d", since));
    public Task<DeliveryTour?> TourAsync(Guid id, bool locked, CancellationToken ct) => One<DeliveryTour>(
        "SELECT payload::text FROM evsaria_l0.delivery_tours WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    public async Task SaveTourAsync(DeliveryTour value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json);
        int n;
        // The tour number is written only on insert; the update branch changes date, status,
        // payload and version but leaves number as it was.
        if (expectedVersion == 0) n = await Exec("INSERT INTO evsaria_l0.delivery_tours VALUES(@t,@s,@id,@n,@d,@st,CAST(@json AS jsonb),@v) ON CONFLICT DO NOTHING",
            ct, ("id", value.Id), ("n", value.Number), ("d", value.Date), ("st", value.Status), ("json", json), ("v", value.Version));
        else n = await Exec("UPDATE evsaria_l0.delivery_tours SET tour_date=@d,status=@st,payload=CAST(@json AS jsonb),version=@v WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old",
            ct, ("id", value.Id), ("d", value.Date), ("st", value.Status), ("json", json), ("v", value.Version), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La tournée a changé entre-temps. Rechargez la page. / تغيرت الجولة في الأثناء. أعد تحميل الصفحة.", 409);
    }
    public async Task DeleteTourAsync(Guid id, int expectedVersion, CancellationToken ct)
    {
        // A missing id also gives 0 rows, so it is reported as the same conflict as a stale
        // version.
        var n = await Exec("DELETE FROM evsaria_l0.delivery_tours WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", id), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La tournée a changé entre-temps. Rechargez la page. / تغيرت الجولة في الأثناء. أعد تحميل الصفحة.", 409);
    }
    public async Task<int> TourCountAsync(CancellationToken ct)
    {
        // Counts every tour of the site whatever its status; the bigint count is narrowed with
        // Convert.ToInt32.
        await using var cmd = Cmd("SELECT count(*) FROM evsaria_l0.delivery_tours WHERE tenant_id=@t AND site_id=@s");
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    // Suppression d’une promotion.
    public async Task DeletePromotionAsync(Guid id, int expectedVersion, CancellationToken ct)
    {
        // Deletes only when the stored version still equals expectedVersion. Any other count,
        // including an absent id, becomes a 409.
        var n = await Exec("DELETE FROM evsaria_l0.promotions WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", id), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La promotion a été modifiée entre-temps. Rechargez la page. / تم تعديل العرض الترويجي في الأثناء. أعد تحميل الصفحة.", 409);
    }

    /// <summary>
    /// Readiness of the superette back office is judged by whether fresh_returns exists.
    /// </summary>
    public async Task<bool> SupBoReadyAsync(CancellationToken ct) => await TableReadyAsync("fresh_returns", ct);

    public async Task<IReadOnlyDictionary<Guid, (long OnHandMilli, long SoldMilli, bool Approved)>> SupStatsAsync(CancellationToken ct)
    {
        // Without lot_products, the approved column is the constant false and that table is never
        // referenced.
        var hasLots = await TableReadyAsync("lot_products", ct);
        // For every product of the tenant, with no archive filter, this selects its lot flag, its
        // stock in thousandths (0 without a stock row) and its quantity sold over 30 days. The
        // sold quantity sums quantityMilli over the JSON lines of Posted sales; for example, lines
        // of 1500 and 2500 for one product give 4000.
        await using var cmd = Cmd("SELECT p.id,"
            + (hasLots ? "COALESCE((SELECT lp.enabled FROM evsaria_l0.lot_products lp WHERE lp.tenant_id=@t AND lp.site_id=@s AND lp.product_id=p.id),false)" : "false")
            + ",COALESCE((SELECT st.quantity_milli FROM evsaria_l0.stocks st WHERE st.tenant_id=@t AND st.site_id=@s AND st.product_id=p.id),0)::bigint,\r\n"
            + " COALESCE(x.q,0)::bigint\r\nFROM evsaria_l0.products p LEFT JOIN (\r\n  SELECT (l->>'productId')::uuid AS pid,sum((l->>'quantityMilli')::bigint) AS q FROM evsaria_l0.sales s CROSS JOIN LATERAL jsonb_array_elements(s.payload->'lines') l\r\n"
            + "  WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Posted' AND s.posted_at>=now()-interval '30 days' GROUP BY 1) x ON x.pid=p.id\r\nWHERE p.tenant_id=@t");
        var dict = new Dictionary<Guid, (long, long, bool)>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) dict[r.GetGuid(0)] = (r.GetInt64(2), r.GetInt64(3), r.GetBoolean(1));
        return dict;
    }

    public async Task<IReadOnlyList<(Guid Id, string Json)>> SupFlagsAsync(string kind, CancellationToken ct)
    {
        // Returns the payload as raw text without deserializing it, so its shape is left to the
        // caller for each kind.
        await using var cmd = Cmd("SELECT id,payload::text FROM evsaria_l0.sup_flags WHERE tenant_id=@t AND site_id=@s AND kind=@k");
        cmd.Parameters.AddWithValue("k", kind);
        var list = new List<(Guid, string)>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add((r.GetGuid(0), r.GetString(1)));
        return list;
    }
    /// <summary>
    /// Upsert on (tenant, site, kind, id) with no version check, so the last write replaces the
    /// payload.
    /// </summary>
    public async Task SaveSupFlagAsync(string kind, Guid id, string json, CancellationToken ct) => await Exec(
        "INSERT INTO evsaria_l0.sup_flags VALUES(@t,@s,@k,@id,CAST(@json AS jsonb)) ON CONFLICT(tenant_id,site_id,kind,id) DO UPDATE SET payload=EXCLUDED.payload",
        ct, ("k", kind), ("id", id), ("json", json));

    // Changements de prix planifiés.
    public Task<IReadOnlyList<PriceChange>> PriceChangesAsync(CancellationToken ct) => Many<PriceChange>(
        "SELECT payload::text FROM evsaria_l0.price_changes WHERE tenant_id=@t AND site_id=@s ORDER BY number DESC LIMIT 500", ct);
    /// <summary>
    /// Locks every planned change effective on or before day, with no row limit, ordered by
    /// effective date and then number, so the caller receives them in application order and holds
    /// them until its transaction ends.
    /// </summary>
    public Task<IReadOnlyList<PriceChange>> DuePriceChangesAsync(DateOnly day, CancellationToken ct) => Many<PriceChange>(
        "SELECT payload::text FROM evsaria_l0.price_changes WHERE tenant_id=@t AND site_id=@s AND status='planifie' AND effective_date<=@d ORDER BY effective_date,number FOR UPDATE", ct, ("d", day));
    public Task<PriceChange?> PriceChangeAsync(Guid id, bool locked, CancellationToken ct) => One<PriceChange>(
        "SELECT payload::text FROM evsaria_l0.price_changes WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    public async Task SavePriceChangeAsync(PriceChange v, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(v, Wire.Json);
        int n;
        // Number is set only on insert. The update refreshes effective_date and status alongside
        // the payload so the due-change query filters on current values.
        if (expectedVersion == 0) n = await Exec("INSERT INTO evsaria_l0.price_changes VALUES(@t,@s,@id,@n,@d,@st,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING",
            ct, ("id", v.Id), ("n", v.Number), ("d", v.EffectiveDate), ("st", v.Status), ("v", v.Version), ("json", json));
        else n = await Exec("UPDATE evsaria_l0.price_changes SET effective_date=@d,status=@st,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old",
            ct, ("id", v.Id), ("d", v.EffectiveDate), ("st", v.Status), ("v", v.Version), ("json", json), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Ce changement de prix a été modifié entre-temps. Rechargez la page. / تم تعديل تغيير السعر هذا في الأثناء. أعد تحميل الصفحة.", 409);
    }
    public async Task DeletePriceChangeAsync(Guid id, int expectedVersion, CancellationToken ct)
    {
        // Version-guarded delete; a missing id or a stale version both end in the conflict error.
        var n = await Exec("DELETE FROM evsaria_l0.price_changes WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", id), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Ce changement de prix a été modifié entre-temps. Rechargez la page. / تم تعديل تغيير السعر هذا في الأثناء. أعد تحميل الصفحة.", 409);
    }
    // The highest number taken (CP-0041 gives 41), 0 when there is none; a purged change keeps its number taken.
    public async Task<int> PriceChangeLastNumberAsync(CancellationToken ct)
    {
        // substring returns null for a number that does not match letters, hyphen and digits, and
        // max skips nulls, so such rows do not count. coalesce gives 0 for an empty table.
        await using var cmd = Cmd("SELECT coalesce(max(substring(number from '^[A-Z]+-([0-9]+)$')::int),0) FROM evsaria_l0.price_changes WHERE tenant_id=@t AND site_id=@s");
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    // Étiquettes rayon.
    public Task<IReadOnlyList<ShelfLabel>> ShelfLabelsAsync(CancellationToken ct) => Many<ShelfLabel>(
        "SELECT payload::text FROM evsaria_l0.shelf_labels WHERE tenant_id=@t AND site_id=@s ORDER BY payload->>'date',product_id LIMIT 2000", ct);
    /// <summary>
    /// Keyed by product, so each product has one label per site and a later save replaces the
    /// earlier one.
    /// </summary>
    public async Task SaveShelfLabelAsync(ShelfLabel v, CancellationToken ct) => await Exec(
        "INSERT INTO evsaria_l0.shelf_labels VALUES(@t,@s,@id,CAST(@json AS jsonb)) ON CONFLICT(tenant_id,site_id,product_id) DO UPDATE SET payload=EXCLUDED.payload",
        ct, ("id", v.ProductId), ("json", JsonSerializer.Serialize(v, Wire.Json)));
    /// <summary>
    /// A null list deletes every label of the site, while an empty list matches nothing through
    /// ANY. The result is the number of rows removed.
    /// </summary>
    public async Task<int> DeleteShelfLabelsAsync(IReadOnlyList<Guid>? productIds, CancellationToken ct) => productIds is null
        ? await Exec("DELETE FROM evsaria_l0.shelf_labels WHERE tenant_id=@t AND site_id=@s", ct)
        : await Exec("DELETE FROM evsaria_l0.shelf_labels WHERE tenant_id=@t AND site_id=@s AND product_id=ANY(@ids)", ct, ("ids", productIds.ToArray()));

    // Avaries de fraîcheur.
    public Task<IReadOnlyList<FreshWaste>> FreshWasteAsync(DateOnly since, CancellationToken ct) => Many<FreshWaste>(
        "SELECT payload::text FROM evsaria_l0.fresh_waste WHERE tenant_id=@t AND site_id=@s AND day>=@d ORDER BY day,payload->>'at' LIMIT 5000", ct, ("d", since));
    /// <summary>
    /// Always locks the row with FOR UPDATE, unlike the other single reads, which lock only on
    /// request.
    /// </summary>
    public Task<FreshWaste?> FreshWasteOneAsync(Guid id, CancellationToken ct) => One<FreshWaste>(
        "SELECT payload::text FROM evsaria_l0.fresh_waste WHERE tenant_id=@t AND site_id=@s AND id=@id FOR UPDATE", ct, ("id", id));
    /// <summary>
    /// On conflict only the payload is replaced; the day column keeps the value written by the
    /// first insert.
    /// </summary>
    public async Task SaveFreshWasteAsync(FreshWaste v, CancellationToken ct) => await Exec(
        "INSERT INTO evsaria_l0.fresh_waste VALUES(@t,@s,@id,@d,CAST(@json AS jsonb)) ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET payload=EXCLUDED.payload",
        ct, ("id", v.Id), ("d", v.Date), ("json", JsonSerializer.Serialize(v, Wire.Json)));
    /// <summary>
    /// No version check is made and the row count is not inspected, so deleting an absent id does
    /// nothing.
    /// </summary>
    public async Task DeleteFreshWasteAsync(Guid id, CancellationToken ct) => await Exec(
        "DELETE FROM evsaria_l0.fresh_waste WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));

    // Bons de retour.
    public Task<IReadOnlyList<FreshReturn>> FreshReturnsAsync(CancellationToken ct) => Many<FreshReturn>(
        "SELECT payload::text FROM evsaria_l0.fresh_returns WHERE tenant_id=@t AND site_id=@s ORDER BY number DESC LIMIT 300", ct);
    /// <summary>
    /// locked adds FOR UPDATE for a read that will be followed by a versioned save or delete.
    /// </summary>
    public Task<FreshReturn?> FreshReturnAsync(Guid id, bool locked, CancellationToken ct) => One<FreshReturn>(
        "SELECT payload::text FROM evsaria_l0.fresh_returns WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    public async Task SaveFreshReturnAsync(FreshReturn v, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(v, Wire.Json);
        int n;
        // Number is written only when the slip is created. Updates touch just version and payload.
        if (expectedVersion == 0) n = await Exec("INSERT INTO evsaria_l0.fresh_returns VALUES(@t,@s,@id,@n,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING",
            ct, ("id", v.Id), ("n", v.Number), ("v", v.Version), ("json", json));
        else n = await Exec("UPDATE evsaria_l0.fresh_returns SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old",
            ct, ("id", v.Id), ("v", v.Version), ("json", json), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Ce bon de retour a été modifié entre-temps. Rechargez la page. / تم تعديل وصل الإرجاع هذا في الأثناء. أعد تحميل الصفحة.", 409);
    }
    public async Task DeleteFreshReturnAsync(Guid id, int expectedVersion, CancellationToken ct)
    {
        // Requires the stored version to match, as the save does.
        var n = await Exec("DELETE FROM evsaria_l0.fresh_returns WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old",
            ct, ("id", id), ("old", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "Ce bon de retour a été modifié entre-temps. Rechargez la page. / تم تعديل وصل الإرجاع هذا في الأثناء. أعد تحميل الصفحة.", 409);
    }
    // The highest number taken (RF-0041 gives 41), 0 when there is none; a deleted slip keeps its number taken.
    public async Task<int> FreshReturnLastNumberAsync(CancellationToken ct)
    {
        // Uses the same pattern as the price change counter, applied to return slip numbers.
        await using var cmd = Cmd("SELECT coalesce(max(substring(number from '^[A-Z]+-([0-9]+)$')::int),0) FROM evsaria_l0.fresh_returns WHERE tenant_id=@t AND site_id=@s");
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    // Pièces commerciales.
    public async Task<bool> TradeDocsReadyAsync(CancellationToken ct) => await TableReadyAsync("trade_docs", ct);

    public async Task<IReadOnlyList<(Guid Id, int Version, string Json)>> TradeDocsAsync(string kind, CancellationToken ct)
    {
        // Returns each row's version with its raw JSON so a caller can pass it back as the
        // expected version. The newest updated rows come first, tied by id, with at most 5000.
        await using var cmd = Cmd("SELECT id,version,payload::text FROM evsaria_l0.trade_docs WHERE tenant_id=@t AND site_id=@s AND kind=@k ORDER BY updated_at DESC,id LIMIT 5000");
        cmd.Parameters.AddWithValue("k", kind);
        var list = new List<(Guid, int, string)>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add((r.GetGuid(0), r.GetInt32(1), r.GetString(2)));
        return list;
    }

}
