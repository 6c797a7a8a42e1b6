/*
 * Stores and reads, in PostgreSQL, import dossiers, sale corrections, invoice-order checks, a
 * customer's recent sold lines, and lot-tracking data. The queries against data rows filter on the
 * tenant and site parameters. Unique-key violations (SQLSTATE 23505) and writes that hit no row
 * become RuleExceptions, mostly 409, so callers see a business error rather than a driver error.
 * The correction and lot tables are optional: a probe checks once whether they exist, caches the
 * answer in a field, and readers return empty or false when the tables are missing. Two further
 * in-memory maps on the unit hold per-product lot-consumption instructions that callers register
 * through the last methods.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
namespace Evsaria.Postgres;
internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    public async Task SaveImpFileAsync(ImpFile f, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(f, Wire.Json);
        try
        {
            // Version 0 means a new dossier. The INSERT silently does nothing if the id already
            // exists, which leaves n at 0 and becomes VERSION_CONFLICT. Any other version is an
            // optimistic update: with expectedVersion 3 and f.Version 4, the row changes only
            // while its stored version is still 3.
            var n = expectedVersion == 0
                ? await Exec("INSERT INTO evsaria_l0.imp_files(tenant_id,site_id,id,number,day,state,version,payload) VALUES(@t,@s,@id,@n,@d,@st,@v,CAST(@json AS jsonb)) ON CONFLICT (tenant_id,site_id,id) DO NOTHING", ct,
                    ("id", f.Id), ("n", f.Number), ("d", f.Day), ("st", f.State), ("v", f.Version), ("json", json))
                : await Exec("UPDATE evsaria_l0.imp_files SET day=@d,state=@st,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
                    ("id", f.Id), ("d", f.Day), ("st", f.State), ("v", f.Version), ("old", expectedVersion), ("json", json));
            // Zero rows means either the id already existed on insert or another writer moved the
            // version first. Both cases are reported the same way.
            if (n != 1) throw new RuleException("VERSION_CONFLICT", "Le dossier a changé entre-temps. Rechargez la page. / تغير الملف في الأثناء. أعد تحميل الصفحة.", 409);
        }
        catch (PostgresException e) when (e.SqlState == "23505")
        {
            // A unique violation outside the ON CONFLICT target (tenant, site, id) still raises
            // 23505, and it is reported as a duplicate dossier number.
            throw new RuleException("IMPORT_DUPLICATE", "Ce numéro de dossier existe déjà. Rechargez la page. / رقم الملف هذا موجود مسبقا. أعد تحميل الصفحة.", 409);
        }
    }

    // Count of IMP-{year} dossiers.
    public async Task<long> ImpFileCountAsync(int year, CancellationToken ct)
    {
        // The LIKE pattern matches numbers starting with "IMP-", the year, then a dash, so the
        // count covers only that year's dossiers.
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.imp_files WHERE tenant_id=@t AND site_id=@s AND number LIKE @p",
            ("p", $"IMP-{year}-%"));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    // Optional sale-correction tables (absent on a fresh/test L2 schema that predates them).
    public async Task<bool> InvoiceCorrectionsReadyAsync(CancellationToken ct)
    {
        // The cached value is reused, including false, so tables created later are not seen by
        // this instance.
        if (_invoiceCorrections is { } r) return r;
        // to_regclass returns NULL for a missing relation, so this yields false rather than an
        // error.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.sale_corrections') IS NOT NULL");
        return (_invoiceCorrections = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
    public async Task SaveSaleCorrectionAsync(SaleCorrection correction, Sale after, CancellationToken ct)
    {
        var doc = JsonSerializer.Serialize(after, Wire.Json);
        try
        {
            // INSERT…SELECT copies the sale's current payload as before_doc in the same statement.
            // If the sale does not exist it inserts 0 rows and raises NOT_FOUND. This must run
            // before the UPDATE below, or before_doc would hold the corrected document.
            if (await Exec("INSERT INTO evsaria_l0.sale_corrections(tenant_id,site_id,id,sale_id,version,at,payload,before_doc,after_doc)\nSELECT @t,@s,@id,x.id,@v,@at,CAST(@json AS jsonb),x.payload,CAST(@doc AS jsonb) FROM evsaria_l0.sales x WHERE x.tenant_id=@t AND x.site_id=@s AND x.id=@sale", ct,
                ("id", correction.Id), ("sale", correction.SaleId), ("v", correction.Version), ("at", correction.At.UtcDateTime), ("json", JsonSerializer.Serialize(correction, Wire.Json)), ("doc", doc)) != 1)
                throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        }
        catch (PostgresException e) when (e.SqlState == "23505") // concurrency guard
        {
            throw new RuleException("VERSION_CONFLICT", "Cette facture vient d’être corrigée par quelqu’un d’autre. Rechargez-la. / تم تصحيح هذه الفاتورة للتو من طرف شخص آخر. أعد تحميلها.", 409);
        }
        // Overwrites the sale with the corrected document and its posted time, so later reads of
        // sales (such as customer history) see only the corrected state.
        if (await Exec("UPDATE evsaria_l0.sales SET payload=CAST(@doc AS jsonb),posted_at=@posted WHERE tenant_id=@t AND site_id=@s AND id=@sale", ct,
            ("doc", doc), ("posted", after.PostedAt.UtcDateTime), ("sale", correction.SaleId)) != 1) throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
    }
    public async Task<IReadOnlyList<SaleCorrectionView>> SaleCorrectionsAsync(Guid saleId, CancellationToken ct)
    {
        var list = new List<SaleCorrectionView>();
        // Without the corrections table the sale simply has no corrections.
        if (!await InvoiceCorrectionsReadyAsync(ct)) return list;
        // Newest correction version comes first.
        await using var c = Cmd("SELECT payload::text,before_doc::text,after_doc::text FROM evsaria_l0.sale_corrections WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY version DESC", ("id", saleId));
        // Each row yields the correction plus the sale as it was before and after that correction.
        await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) list.Add(new(JsonSerializer.Deserialize<SaleCorrection>(r.GetString(0), Wire.Json)!, JsonSerializer.Deserialize<Sale>(r.GetString(1), Wire.Json)!, JsonSerializer.Deserialize<Sale>(r.GetString(2), Wire.Json)!));
        return list;
    }
    // Original invoice of each corrected sale (version 1 before-doc = exactly what was posted),
    // one round-trip; an id absent from the result was never corrected. No table yet = none.
    public async Task<IReadOnlyDictionary<Guid, Sale>> IssuedSalesAsync(IReadOnlyCollection<Guid> saleIds, CancellationToken ct)
    {
        var map = new Dictionary<Guid, Sale>();
        // An empty id set skips the query entirely.
        if (saleIds.Count == 0 || !await InvoiceCorrectionsReadyAsync(ct)) return map;
        await using var c = Cmd("SELECT sale_id,before_doc::text FROM evsaria_l0.sale_corrections WHERE tenant_id=@t AND site_id=@s AND version=1 AND sale_id=ANY(@ids)", ("ids", saleIds.ToArray()));
        await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) map[r.GetGuid(0)] = JsonSerializer.Deserialize<Sale>(r.GetString(1), Wire.Json)!;
        return map;
    }
    public async Task<IReadOnlyList<SaleCorrection>> SaleCorrectionListAsync(DateTimeOffset from, int max, CancellationToken ct)
    {
        if (!await InvoiceCorrectionsReadyAsync(ct)) return [];
        // Returns at most max corrections made at or after from, newest first, with id breaking
        // ties on equal timestamps.
        return await Many<SaleCorrection>("SELECT payload::text FROM evsaria_l0.sale_corrections WHERE tenant_id=@t AND site_id=@s AND at>=@f ORDER BY at DESC,id LIMIT @n", ct, ("f", from.UtcDateTime), ("n", max));
    }

    // A sale is chained once the fiscal chain holds a document-bound row for it.
    public async Task<bool> SaleChainedAsync(Guid saleId, CancellationToken ct)
    {
        // Without the fiscal tables no sale counts as chained.
        if (!await FiscalControlsReadyAsync(ct)) return false;
        // Only rows with seq above zero count as bound to the document.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.fiscal_chain WHERE tenant_id=@t AND site_id=@s AND doc_id=@d AND seq>0)", ("d", saleId));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    // Nearest order invoice of the same year whose number and posted date are out of order with this one.
    public async Task<(string Number, DateTimeOffset Posted)?> InvoiceOutOfOrderAsync(Guid saleId, string number,
        DateTimeOffset at, DateTimeOffset yearFrom, DateTimeOffset yearTo, bool earlier, CancellationToken ct)
    {
        // Length first, then byte-wise number order, then posted strictly after/before.
        var cmp = earlier
            ? "(length(x.number)<length(@n) OR (length(x.number)=length(@n) AND x.number COLLATE \"C\"<@n COLLATE \"C\"))"
            : "(length(x.number)>length(@n) OR (length(x.number)=length(@n) AND x.number COLLATE \"C\">@n COLLATE \"C\"))";
        // Searches only order-linked sales (customer_order_id set) posted within [yearFrom,
        // yearTo), excluding the sale itself. With earlier=true it finds a smaller number posted
        // after at, and ORDER BY DESC returns the latest such sale. With earlier=false it finds a
        // larger number posted before at, and ASC returns the earliest. Example: "F-9" counts as
        // smaller than "F-10" because its length is shorter.
        await using var c = Cmd($"SELECT x.number,x.posted_at FROM evsaria_l0.sales x WHERE x.tenant_id=@t AND x.site_id=@s AND x.id<>@id AND x.customer_order_id IS NOT NULL\n   AND x.posted_at>=@y0 AND x.posted_at<@y1 AND {cmp} AND x.posted_at{(earlier ? ">" : "<")}@at ORDER BY x.posted_at {(earlier ? "DESC" : "ASC")} LIMIT 1",
            ("id", saleId), ("n", number), ("at", at.UtcDateTime), ("y0", yearFrom.UtcDateTime), ("y1", yearTo.UtcDateTime));
        await using var r = await c.ExecuteReaderAsync(ct);
        // posted_at is read as a DateTime and marked UTC before the offset is built. No row gives
        // null.
        return await r.ReadAsync(ct) ? (r.GetString(0), new DateTimeOffset(DateTime.SpecifyKind(r.GetDateTime(1), DateTimeKind.Utc))) : null;
    }
    // Customer history: the latest three posted sale lines per requested product, in one round trip.
    // Every saved correction rewrites sales.payload/posted_at with the corrected doc, so a
    // positive-quantity line still present in the payload is a kept delivery.
    public async Task<IReadOnlyList<(Guid ProductId, DateTimeOffset PostedAt, string Number, long QuantityMilli, long NetMinor, long TotalMinor, int TaxBps, string Mode)>> CustomerSoldLinesAsync(Guid customerId, IReadOnlyList<Guid> products, DateTimeOffset since, CancellationToken ct)
    {
        var list = new List<(Guid, DateTimeOffset, string, long, long, long, int, string)>();
        // No products means nothing to query.
        if (products.Count == 0) return list;
        // Each line of each Posted sale becomes one row, and only positive quantities of the
        // requested products are kept. ROW_NUMBER ranks a product's lines newest first, with sale
        // id breaking ties, and rn<=3 keeps three per product. Two lines of the same product on
        // one sale use two of those three slots. A missing taxBps reads as 0 and a missing
        // pricingMode reads as 'ht'.
        await using var c = Cmd("SELECT pid,posted_at,number,qty,net,total,tax,mode FROM (\r\n  SELECT (l->>'productId')::uuid pid,s.posted_at,s.number,(l->>'quantityMilli')::bigint qty,(l->>'netMinor')::bigint net,(l->>'totalMinor')::bigint total,\r\n    COALESCE((l->>'taxBps')::int,0) tax,COALESCE(s.payload->>'pricingMode','ht') mode,\r\n    ROW_NUMBER() OVER (PARTITION BY (l->>'productId')::uuid ORDER BY s.posted_at DESC,s.id) rn\r\n  FROM evsaria_l0.sales s CROSS JOIN LATERAL jsonb_array_elements(s.payload->'lines') l\r\n  WHERE s.tenant_id=@t AND s.site_id=@s AND s.customer_id=@c AND s.posted_at>=@since AND s.payload->>'status'='Posted'\r\n    AND (l->>'productId')::uuid=ANY(@p) AND (l->>'quantityMilli')::bigint>0) x\r\nWHERE rn<=3 ORDER BY pid,posted_at DESC", ("c", customerId), ("since", since.UtcDateTime), ("p", products.ToArray()));
        await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) list.Add((r.GetGuid(0), r.GetFieldValue<DateTimeOffset>(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt32(6), r.GetString(7)));
        return list;
    }
    // Optional lot tables (absent on a schema that predates them).
    public async Task<bool> LotsReadyAsync(CancellationToken ct)
    {
        // Same one-time cached probe as for corrections, but both lot tables must exist.
        if (_lots is { } r) return r;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.lot_movements') IS NOT NULL AND to_regclass('evsaria_l0.lot_products') IS NOT NULL");
        _lots = (bool)(await c.ExecuteScalarAsync(ct))!;
        return _lots.Value;
    }
    public async Task<bool> LotTrackedAsync(Guid productId, CancellationToken ct)
    {
        if (!await LotsReadyAsync(ct)) return false;
        // A product with no lot_products row reads as not tracked.
        await using var c = Cmd("SELECT coalesce((SELECT enabled FROM evsaria_l0.lot_products WHERE tenant_id=@t AND site_id=@s AND product_id=@p),false)", ("p", productId));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    public async Task SetLotTrackingAsync(Guid productId, bool enabled, CancellationToken ct)
    {
        await ProductAsync(productId, true, ct);
        // Only enabling is refused when the product has stock containers. Disabling is always
        // written.
        if (enabled && (await StockContainersAsync(productId, ct)).Count > 0) throw ContainerRules.Incompatible();
        // An upsert, so toggling repeatedly keeps one row per product.
        await Exec("INSERT INTO evsaria_l0.lot_products(tenant_id,site_id,product_id,enabled) VALUES(@t,@s,@p,@e)\r\nON CONFLICT(tenant_id,site_id,product_id) DO UPDATE SET enabled=excluded.enabled", ct,
            ("p", productId), ("e", enabled));
    }
    /// <summary>
    /// A null productId lists every lot of the site. Lots are ordered by expiry with undated lots
    /// last, then by number.
    /// </summary>
    public Task<IReadOnlyList<Lot>> LotsAsync(Guid? productId, CancellationToken ct) => productId is { } p
        ? Many<Lot>("SELECT payload::text FROM evsaria_l0.lots WHERE tenant_id=@t AND site_id=@s AND product_id=@p ORDER BY expiry_date NULLS LAST,number", ct, ("p", p))
        : Many<Lot>("SELECT payload::text FROM evsaria_l0.lots WHERE tenant_id=@t AND site_id=@s ORDER BY expiry_date NULLS LAST,number", ct);
    public Task<Lot> LotAsync(Guid id, CancellationToken ct) =>
        One<Lot>("SELECT payload::text FROM evsaria_l0.lots WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));
    public async Task SaveLotAsync(Lot value, CancellationToken ct)
    {
        await ProductAsync(value.ProductId, true, ct);
        // Lots are refused for any product that has stock containers.
        if ((await StockContainersAsync(value.ProductId, ct)).Count > 0) throw ContainerRules.Incompatible();
        var map = await WarehouseIdentityMapAsync(value.ProductId, ct);
        // The lot's remaining quantity may not drop below what the warehouse map records for this
        // lot. Example: with 5000 milli recorded there, saving 3000 is rejected.
        if (value.RemainingMilli < map.Lots.Where(x => x.LotId == value.Id).Sum(x => x.QuantityMilli))
            throw new RuleException("LOT_OTHER_WAREHOUSE", "Cette quantité de lot se trouve dans un autre dépôt. Transférez-la au principal avant cette sortie. / هذه الكمية من الحصة في مستودع آخر. حوّلها إلى الرئيسي قبل الإخراج.", 409);
        try
        {
            // The upsert is keyed by id, so an existing lot is rewritten. A 23505 here therefore
            // comes from another unique constraint and is reported as a duplicate lot number.
            await Exec("INSERT INTO evsaria_l0.lots(tenant_id,site_id,id,product_id,number,expiry_date,remaining_milli,payload) VALUES(@t,@s,@id,@p,@n,@e,@r,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET number=excluded.number,expiry_date=excluded.expiry_date,remaining_milli=excluded.remaining_milli,payload=excluded.payload", ct,
                ("id", value.Id), ("p", value.ProductId), ("n", value.Number), ("e", (object?)value.ExpiryDate ?? DBNull.Value), ("r", value.RemainingMilli), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        catch (PostgresException e) when (e.SqlState == "23505")
        {
            throw new RuleException("DUPLICATE_LOT", "Ce numéro de lot existe déjà pour cet article. / رقم الحصة هذا موجود من قبل لهذه المادة.", 409);
        }
    }
    public async Task AddLotMovementAsync(LotMovement m, CancellationToken ct)
    {
        // A plain insert, so reusing a movement id surfaces as a database error.
        await Exec("INSERT INTO evsaria_l0.lot_movements(tenant_id,site_id,id,lot_id,product_id,source_id,kind,quantity_milli,at) VALUES(@t,@s,@id,@l,@p,@src,@k,@q,@at)", ct,
            ("id", m.Id), ("l", m.LotId), ("p", m.ProductId), ("src", m.SourceId), ("k", m.Kind), ("q", m.QuantityMilli), ("at", m.At.UtcDateTime));
    }
    public async Task<IReadOnlyList<LotMovement>> LotMovementsAsync(Guid lotId, CancellationToken ct)
    {
        // Movements come back in time order, with id breaking ties, which suits a running balance.
        await using var c = Cmd("SELECT id,lot_id,product_id,source_id,kind,quantity_milli,at FROM evsaria_l0.lot_movements WHERE tenant_id=@t AND site_id=@s AND lot_id=@l ORDER BY at,id", ("l", lotId));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<LotMovement>();
        while (await r.ReadAsync(ct)) list.Add(new(r.GetGuid(0), r.GetGuid(1), r.GetGuid(2), r.GetGuid(3), r.GetString(4), r.GetInt64(5), new DateTimeOffset(r.GetDateTime(6))));
        return list;
    }
    public async Task<IReadOnlyList<Guid>> TrackedProductIdsAsync(CancellationToken ct)
    {
        // Disabled products are left out even though their rows remain.
        await using var c = Cmd("SELECT product_id FROM evsaria_l0.lot_products WHERE tenant_id=@t AND site_id=@s AND enabled");
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<Guid>();
        while (await r.ReadAsync(ct)) list.Add(r.GetGuid(0));
        return list;
    }
    public void SkipLotConsumptionOnce(Guid productId, Guid sourceId, long quantityMilli) =>
        SkipLotConsumptionOnce(productId, sourceId, quantityMilli, "CustomerReturnReversal");
    public void SkipLotConsumptionOnce(Guid productId, Guid sourceId, long quantityMilli, string kind)
    {
        // Accepts only a non-empty source, a strictly negative quantity (for example -2000 passes
        // and 0 fails) and one of the two reversal kinds. Only one skip per product may be
        // pending, and a second one is rejected.
        if (sourceId == Guid.Empty || quantityMilli >= 0 || kind is not ("CustomerReturnReversal" or "PosReturnReversal") || _identifiedLotSkips.ContainsKey(productId))
            throw new RuleException("RETURN_INTEGRITY", "Plan de lot invalide. / خطة الحصة غير صالحة.", 409);
        _identifiedLotSkips.Add(productId, (sourceId, quantityMilli, kind));
    }
    /// <summary>
    /// The indexer replaces any plan already held for the product. The plan is stored unchecked.
    /// </summary>
    public void DirectLotConsumption(Guid productId, IReadOnlyList<(Guid LotId, long QuantityMilli)> plan) => _directed[productId] = plan;
    public async Task<IReadOnlyList<Guid>> LotIdsBySourceAsync(Guid sourceId, CancellationToken ct)
    {
        // DISTINCT returns each lot once, even when the source moved it several times.
        await using var c = Cmd("SELECT DISTINCT lot_id FROM evsaria_l0.lot_movements WHERE tenant_id=@t AND site_id=@s AND source_id=@src", ("src", sourceId));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<Guid>();
        while (await r.ReadAsync(ct)) list.Add(r.GetGuid(0));
        return list;
    }
}
