/*
 * Reads and writes stock, stocktake, scale, loyalty and cash-session data in PostgreSQL tables of
 * schema evsaria_l0; every query filters on @t and @s (and the site-less product queries on @t
 * alone), which no call here passes itself. Settings and most records live as jsonb payloads
 * serialized with Wire.Json and read back through One and Many. Stock and superette settings are
 * cached on the instance and saved with a version check. The superette and loyalty readiness
 * checks probe for their tables once per instance and cache the answer; stock settings and
 * warehouse stock also depend on readiness checks. When tables are missing, readers fall back to
 * defaults or empty results.
 */
using System.Data;
using System.Text.Json;
using Evsaria.Core;
using Evsaria.Application;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    /// <summary>
    /// The first result, whether loaded or default, is kept in _stockSettings for the life of this
    /// instance, so later database changes by others are not seen here; only SaveStockSettingsAsync
    /// replaces the cached value.
    /// </summary>
    public async Task<StockSettings> StockSettingsAsync(CancellationToken ct)
    {
        if (_stockSettings is not null) return _stockSettings;
        // Until the stock_settings table is installed the defaults apply.
        if (!await StockSettingsReadyAsync(ct)) return _stockSettings = StockSettings.Default;
        // No row for the tenant and site yields null, which falls back to the defaults and is
        // cached like a stored value.
        var value = await One<StockSettings>("SELECT payload::text FROM evsaria_l0.stock_settings WHERE tenant_id=@t AND site_id=@s", ct);
        return _stockSettings = value ?? StockSettings.Default;
    }

    /// <summary>
    /// Optimistic versioning: expectedVersion 0 means no row should exist yet, anything else must
    /// equal the stored version. The caller sets the new number in value.Version; nothing here
    /// increments it. Example: stored version 3, expectedVersion 3, value.Version 4 updates one
    /// row; if someone saved version 4 first, no row matches.
    /// </summary>
    public async Task SaveStockSettingsAsync(StockSettings value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json);
        int rows;
        if (expectedVersion == 0)
        {
            // ON CONFLICT DO NOTHING makes a second first-time insert affect 0 rows instead of
            // failing, so it becomes a version conflict below.
            rows = await Exec("INSERT INTO evsaria_l0.stock_settings(tenant_id,site_id,version,payload) VALUES(@t,@s,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING",
                ct, ("v", value.Version), ("json", json));
        }
        else
        {
            rows = await Exec("UPDATE evsaria_l0.stock_settings SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND version=@old",
                ct, ("v", value.Version), ("old", expectedVersion), ("json", json));
        }
        // Any count other than one is reported as HTTP 409, and the cached settings stay as they
        // were.
        if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Les réglages ont été modifiés entre-temps. Rechargez la page. / تم تعديل الإعدادات في الأثناء. أعد تحميل الصفحة.", 409);
        _stockSettings = value;
    }

    /// <summary>
    /// Sums every warehouse row per product into one total; products with no warehouse rows are
    /// absent, and the map is empty when the warehouse tables are not installed.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, long>> SecondaryStocksAsync(CancellationToken ct)
    {
        var map = new Dictionary<Guid, long>();
        if (!await WarehousesReadyAsync(ct)) return map;
        await using var c = Cmd("SELECT product_id,sum(quantity_milli)::bigint FROM evsaria_l0.warehouse_stocks WHERE tenant_id=@t AND site_id=@s GROUP BY product_id");
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) map[r.GetGuid(0)] = r.GetInt64(1);
        return map;
    }

    /// <summary>
    /// Remembers the sale whose lot consumption later cancellation movements will give back; it
    /// stays set on this instance until replaced.
    /// </summary>
    public void RestoreLotsFrom(Guid saleId) => _restoreLotsFrom = saleId;

    /// <summary>Gives each lot the cancelled sale consumed its quantity back, in ascending lot id order.
    /// Applies only when cancelled sales restore their original lots and the product is lot-tracked.</summary>
    async Task RestoreLotsAsync(Movement m, CancellationToken ct)
    {
        // Runs only for a Cancellation movement with a positive quantity after RestoreLotsFrom has
        // been called.
        if (_restoreLotsFrom is not { } saleId || m.Kind != "Cancellation" || m.QuantityMilli <= 0) return;
        if ((await StockSettingsAsync(ct)).CancelledSaleLots != "OriginalLots") return;
        if (!await LotTrackedAsync(m.ProductId, ct)) return;
        var consumed = new List<(Guid lot, long qty)>();
        // Lot movements of the sale are negative when consumed; the sum is negated so consumption
        // comes back positive, and HAVING drops lots whose net is not a loss. Example: -5000 and
        // +2000 on one lot gives 3000.
        await using (var c = Cmd("SELECT lot_id,-sum(quantity_milli)::bigint FROM evsaria_l0.lot_movements\r\n"
            + " WHERE tenant_id=@t AND site_id=@s AND source_id=@src AND product_id=@p GROUP BY lot_id HAVING sum(quantity_milli)<0",
            ("src", saleId), ("p", m.ProductId)))
        {
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) consumed.Add((r.GetGuid(0), r.GetInt64(1)));
        }
        // The cancelled quantity is handed back lot by lot, capped at what each lot lost. Example:
        // cancelling 4000 with lot A 3000 and lot B 2000 returns 3000 to A and 1000 to B; quantity
        // beyond the total consumed goes to no lot.
        var left = m.QuantityMilli;
        foreach (var (lotId, qty) in consumed.OrderBy(x => x.lot))
        {
            if (left == 0) break;
            var back = Math.Min(qty, left);
            var lot = await LotAsync(lotId, ct);
            // A lot that can no longer be loaded is skipped, and its share stays in left for the
            // following lots.
            if (lot is null) continue;
            await SaveLotAsync(lot with { RemainingMilli = lot.RemainingMilli + back }, ct);
            // The return is logged against the cancellation's own source id, not the sale's, so it
            // does not count in a later consumption query for that sale.
            await AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, lot.ProductId, m.SourceId,
                "Cancellation", back, m.At), ct);
            left -= back;
        }
    }

    /// <summary>
    /// Unlike the superette and loyalty checks, this answer is not cached and each call queries the
    /// catalog.
    /// </summary>
    public async Task<bool> StocktakesReadyAsync(CancellationToken ct)
    {
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.stocktakes') IS NOT NULL AND to_regclass('evsaria_l0.stocktake_lines') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Open stocktakes come first (true sorts above false in DESC), then newest, with id breaking
    /// ties; at most 100 are returned.
    /// </summary>
    public Task<IReadOnlyList<Stocktake>> StocktakesAsync(CancellationToken ct)
        => Many<Stocktake>("SELECT payload::text FROM evsaria_l0.stocktakes WHERE tenant_id=@t AND site_id=@s ORDER BY (status='Open') DESC,created_at DESC,id LIMIT 100", ct);

    /// <summary>
    /// FOR UPDATE keeps the row locked until the surrounding transaction ends.
    /// </summary>
    public Task<Stocktake?> StocktakeAsync(Guid id, bool forUpdate, CancellationToken ct)
        => One<Stocktake>("SELECT payload::text FROM evsaria_l0.stocktakes WHERE tenant_id=@t AND site_id=@s AND id=@id" + (forUpdate ? " FOR UPDATE" : ""), ct, ("id", id));

    /// <summary>
    /// An existing stocktake only gets new status and payload; warehouse_id and created_at keep
    /// their first inserted values.
    /// </summary>
    public async Task SaveStocktakeAsync(Stocktake value, CancellationToken ct)
    {
        try
        {
            await Exec("INSERT INTO evsaria_l0.stocktakes(tenant_id,site_id,id,warehouse_id,status,created_at,payload) VALUES(@t,@s,@id,@w,@st,@at,CAST(@json AS jsonb))\r\n"
                + "ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET status=excluded.status,payload=excluded.payload",
                ct, ("id", value.Id), ("w", value.WarehouseId), ("st", value.Status), ("at", value.CreatedAt.UtcDateTime),
                ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        catch (PostgresException e) when (e.SqlState == "23505")
        {
            // Any unique violation that ON CONFLICT on the key does not absorb is reported as an
            // open stocktake already on the warehouse, with HTTP 409.
            throw new RuleException("STOCKTAKE_OPEN", "Un inventaire est déjà en cours sur ce dépôt : terminez-le ou annulez-le d’abord. / يوجد جرد جار في هذا المستودع: أنهه أو ألغه أولا.", 409);
        }
    }

    /// <summary>
    /// Lines are ordered by the reference text inside the payload, then product id.
    /// </summary>
    public Task<IReadOnlyList<StocktakeLine>> StocktakeLinesAsync(Guid id, CancellationToken ct)
        => Many<StocktakeLine>("SELECT payload::text FROM evsaria_l0.stocktake_lines WHERE tenant_id=@t AND site_id=@s AND stocktake_id=@id ORDER BY payload->>'reference',product_id", ct, ("id", id));

    /// <summary>
    /// Always locks the line row, so it must be called inside a transaction to hold the lock.
    /// </summary>
    public Task<StocktakeLine?> StocktakeLineAsync(Guid id, Guid productId, CancellationToken ct)
        => One<StocktakeLine>("SELECT payload::text FROM evsaria_l0.stocktake_lines WHERE tenant_id=@t AND site_id=@s AND stocktake_id=@id AND product_id=@p FOR UPDATE", ct, ("id", id), ("p", productId));

    public async Task SaveStocktakeLinesAsync(Guid id, IReadOnlyList<StocktakeLine> lines, CancellationToken ct)
    {
        // Lines are sent as one JSON array per 500 and expanded server-side, each element's
        // productId becoming the key column; an existing line's payload is replaced. An empty list
        // sends nothing.
        foreach (var chunk in lines.Chunk(500))
            await Exec("INSERT INTO evsaria_l0.stocktake_lines(tenant_id,site_id,stocktake_id,product_id,payload)\r\n"
                + "SELECT @t,@s,@id,(e->>'productId')::uuid,e FROM jsonb_array_elements(CAST(@json AS jsonb)) e\r\n"
                + "ON CONFLICT(tenant_id,site_id,stocktake_id,product_id) DO UPDATE SET payload=excluded.payload",
                ct, ("id", id), ("json", JsonSerializer.Serialize(chunk, Wire.Json)));
    }

    /// <summary>
    /// Lists stock-tracked products as fresh stocktake lines with their theoretical quantity. The
    /// empty Guid as warehouse selects the main stock minus everything held in warehouses: stocks
    /// 10000 with warehouses holding 3000 and 2000 gives 5000. Any other id reads only that
    /// warehouse's row, 0 if absent.
    /// </summary>
    public async Task<IReadOnlyList<(StocktakeLine line, long theoretical)>> StocktakeCandidatesAsync(Guid warehouseId, string family, Guid[]? products, int limit, CancellationToken ct)
    {
        var sql = "SELECT p.id,p.payload->>'reference',p.payload->>'name',p.payload->>'unit',nullif(p.payload->'classification'->>'family',''),\r\n"
            + "  coalesce((p.payload->>'costMinor')::bigint,0),\r\n"
            + "  CASE WHEN @w='00000000-0000-0000-0000-000000000000'::uuid\r\n"
            + "       THEN coalesce(s.quantity_milli,0)-coalesce((SELECT sum(w.quantity_milli) FROM evsaria_l0.warehouse_stocks w WHERE w.tenant_id=p.tenant_id AND w.site_id=@s AND w.product_id=p.id),0)\r\n"
            + "       ELSE coalesce((SELECT w.quantity_milli FROM evsaria_l0.warehouse_stocks w WHERE w.tenant_id=p.tenant_id AND w.site_id=@s AND w.warehouse_id=@w AND w.product_id=p.id),0) END\r\n"
            + "FROM evsaria_l0.products p\r\n"
            + "LEFT JOIN evsaria_l0.stocks s ON s.tenant_id=p.tenant_id AND s.site_id=@s AND s.product_id=p.id\r\n"
            + "WHERE p.tenant_id=@t AND coalesce((p.payload->>'trackStock')::boolean,false) AND (@f='' OR lower(coalesce(p.payload->'classification'->>'family',''))=lower(@f))" + (products is null ? "" : " AND p.id=ANY(@ids)")
            + " ORDER BY p.reference_norm,p.id LIMIT @l";
        // A null family becomes empty text, which the @f='' test turns into no family filter; the
        // family match ignores case.
        var args = new List<(string, object?)> { ("w", warehouseId), ("f", family ?? ""), ("l", limit) };
        if (products is not null) args.Add(("ids", products));
        await using var c = Cmd(sql, args.ToArray());
        await using var r = await c.ExecuteReaderAsync(ct);
        var result = new List<(StocktakeLine, long)>();
        while (await r.ReadAsync(ct))
        {
            var theoretical = r.GetInt64(6);
            // Column 4 is null when the family is missing or empty because of nullif, and cost
            // defaults to 0 when costMinor is absent. The theoretical quantity goes both into the
            // line and beside it.
            result.Add((new StocktakeLine(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), theoretical, null, null, default, null, null, 0, false,
                r.GetInt64(5), null, null), theoretical));
        }
        return result;
    }

    /// <summary>
    /// Each found product maps to its barcode identifier values sorted as text, or an empty array
    /// when it has none; ids with no product row are missing from the map.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, string[]>> BarcodesAsync(Guid[] products, CancellationToken ct)
    {
        await using var c = Cmd("SELECT p.id,coalesce((SELECT array_agg(i->>'value' ORDER BY i->>'value') FROM jsonb_array_elements(coalesce(p.payload->'identifiers','[]'::jsonb)) i WHERE i->>'kind'='barcode'),'{}'::text[])\r\n"
            + "FROM evsaria_l0.products p WHERE p.tenant_id=@t AND p.id=ANY(@ids)", ("ids", products));
        await using var r = await c.ExecuteReaderAsync(ct);
        var map = new Dictionary<Guid, string[]>();
        while (await r.ReadAsync(ct)) map[r.GetGuid(0)] = r.GetFieldValue<string[]>(1);
        return map;
    }

    /// <summary>
    /// Distinct non-empty families of stock-tracked products, sorted, at most 500.
    /// </summary>
    public async Task<IReadOnlyList<string>> StockFamiliesAsync(CancellationToken ct)
    {
        await using var c = Cmd("SELECT DISTINCT p.payload->'classification'->>'family' f FROM evsaria_l0.products p\r\n"
            + "WHERE p.tenant_id=@t AND coalesce((p.payload->>'trackStock')::boolean,false) AND coalesce(p.payload->'classification'->>'family','')<>''\r\n"
            + "ORDER BY 1 LIMIT 500");
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<string>();
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// The answer is true only when all three tables exist, and it is cached in _superette, so
    /// installing them later is not seen by this instance.
    /// </summary>
    public async Task<bool> SuperetteReadyAsync(CancellationToken ct)
    {
        if (_superette is { } ready) return ready;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.superette_settings') IS NOT NULL AND to_regclass('evsaria_l0.cash_sessions') IS NOT NULL AND to_regclass('evsaria_l0.promotions') IS NOT NULL");
        return (_superette = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    /// <summary>
    /// Cached in _superetteSettings the same way as the stock settings.
    /// </summary>
    public async Task<SuperetteSettings> SuperetteSettingsAsync(CancellationToken ct)
    {
        if (_superetteSettings is not null) return _superetteSettings;
        if (!await SuperetteReadyAsync(ct)) return _superetteSettings = SuperetteSettings.Default;
        var value = await One<SuperetteSettings>("SELECT payload::text FROM evsaria_l0.superette_settings WHERE tenant_id=@t AND site_id=@s", ct);
        return _superetteSettings = value ?? SuperetteSettings.Default;
    }

    /// <summary>
    /// Same version protocol as SaveStockSettingsAsync: 0 inserts, otherwise the stored version
    /// must match expectedVersion, and a mismatch gives 409.
    /// </summary>
    public async Task SaveSuperetteSettingsAsync(SuperetteSettings value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json);
        int rows;
        if (expectedVersion == 0)
            rows = await Exec("INSERT INTO evsaria_l0.superette_settings(tenant_id,site_id,version,payload) VALUES(@t,@s,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING",
                ct, ("v", value.Version), ("json", json));
        else
            rows = await Exec("UPDATE evsaria_l0.superette_settings SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND version=@old",
                ct, ("v", value.Version), ("old", expectedVersion), ("json", json));
        if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Les réglages ont été modifiés entre-temps. Rechargez la page. / تم تعديل الإعدادات في الأثناء. أعد تحميل الصفحة.", 409);
        _superetteSettings = value;
    }

    /// <summary>
    /// The PLU is compared as its decimal text with value_norm of scale identifiers; LIMIT 1
    /// without ORDER BY returns one unspecified match if several exist.
    /// </summary>
    public Task<Product?> ProductByScalePluAsync(int plu, CancellationToken ct)
        => One<Product>("SELECT p.payload::text FROM evsaria_l0.identifiers i JOIN evsaria_l0.products p ON p.tenant_id=i.tenant_id AND p.id=i.product_id WHERE i.tenant_id=@t AND i.kind='scale' AND i.value_norm=@v LIMIT 1", ct, ("v", plu.ToString()));

    /// <summary>
    /// Casting value_norm to int sorts PLUs numerically (9 before 12) and requires every scale
    /// value to be integer text.
    /// </summary>
    public async Task<IReadOnlyList<Product>> ScaleProductsAsync(CancellationToken ct)
        => await Many<Product>("SELECT p.payload::text FROM evsaria_l0.identifiers i JOIN evsaria_l0.products p ON p.tenant_id=i.tenant_id AND p.id=i.product_id WHERE i.tenant_id=@t AND i.kind='scale' ORDER BY i.value_norm::int", ct);

    /// <summary>
    /// Cached in _loyalty on first use, like the superette check.
    /// </summary>
    async Task<bool> LoyaltyReadyAsync(CancellationToken ct)
    {
        if (_loyalty is { } ready) return ready;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.loyalty_moves') IS NOT NULL");
        return (_loyalty = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    /// <summary>
    /// A balance is the sum of all point moves, 0 when there are none or the table is missing. With
    /// locked set, a transaction-scoped advisory lock keyed on a hash of the customer id makes
    /// concurrent locked callers for the same customer wait until the first transaction ends.
    /// </summary>
    public async Task<long> LoyaltyBalanceAsync(Guid customerId, bool locked = false, CancellationToken ct = default)
    {
        if (!await LoyaltyReadyAsync(ct)) return 0;
        if (locked) await Exec("SELECT pg_advisory_xact_lock(hashtext('loyalty:'||@c::text))", ct, ("c", customerId));
        await using var c = Cmd("SELECT COALESCE(SUM(points),0)::bigint FROM evsaria_l0.loyalty_moves WHERE tenant_id=@t AND site_id=@s AND customer_id=@c", ("c", customerId));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// Customers without moves are absent from the map.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, long>> LoyaltyBalancesAsync(CancellationToken ct)
    {
        var result = new Dictionary<Guid, long>();
        if (!await LoyaltyReadyAsync(ct)) return result;
        await using var c = Cmd("SELECT customer_id,SUM(points)::bigint FROM evsaria_l0.loyalty_moves WHERE tenant_id=@t AND site_id=@s GROUP BY customer_id");
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result[r.GetGuid(0)] = r.GetInt64(1);
        return result;
    }

    /// <summary>
    /// Newest first, at most limit moves; empty when the loyalty table is missing.
    /// </summary>
    public async Task<IReadOnlyList<LoyaltyMove>> LoyaltyMovesAsync(Guid customerId, int limit, CancellationToken ct)
        => await LoyaltyReadyAsync(ct)
            ? await Many<LoyaltyMove>("SELECT payload::text FROM evsaria_l0.loyalty_moves WHERE tenant_id=@t AND site_id=@s AND customer_id=@c ORDER BY at DESC LIMIT @l", ct, ("c", customerId), ("l", limit))
            : Array.Empty<LoyaltyMove>();

    public async Task<IReadOnlyList<LoyaltyMove>> LoyaltyMovesOfSaleAsync(Guid saleId, CancellationToken ct)
        => await LoyaltyReadyAsync(ct)
            ? await Many<LoyaltyMove>("SELECT payload::text FROM evsaria_l0.loyalty_moves WHERE tenant_id=@t AND site_id=@s AND sale_id=@x ORDER BY at", ct, ("x", saleId))
            : [];

    /// <summary>
    /// Unlike the readers, writing throws 409 when the table is missing. The positional VALUES list
    /// relies on the table's column order, and a null SaleId is stored as SQL NULL.
    /// </summary>
    public async Task AddLoyaltyMoveAsync(LoyaltyMove m, CancellationToken ct)
    {
        if (!await LoyaltyReadyAsync(ct)) throw new RuleException("SUPERETTE_NOT_INSTALLED", "Points de fidélité : tables non installées (mise à jour incomplète). / نقاط الوفاء: الجداول غير مثبتة (تحديث غير مكتمل).", 409);
        await Exec("INSERT INTO evsaria_l0.loyalty_moves VALUES(@t,@s,@id,@c,@x,@k,@p,@at,CAST(@json AS jsonb))", ct,
            ("id", m.Id), ("c", m.CustomerId), ("x", (object?)m.SaleId ?? DBNull.Value), ("k", m.Kind), ("p", m.Points), ("at", m.At),
            ("json", JsonSerializer.Serialize(m, Wire.Json)));
    }

    /// <summary>
    /// Finds the user's session with status Open; locked adds a row lock for the transaction.
    /// Returns null when the superette tables are missing.
    /// </summary>
    public async Task<CashSession?> OpenCashSessionForAsync(Guid userId, bool locked = false, CancellationToken ct = default)
        => await SuperetteReadyAsync(ct)
            ? await One<CashSession>("SELECT payload::text FROM evsaria_l0.cash_sessions WHERE tenant_id=@t AND site_id=@s AND user_id=@u AND status='Open'" + (locked ? " FOR UPDATE" : ""), ct, ("u", userId))
            : null;

    /// <summary>
    /// No readiness check here, so the cash_sessions table must exist.
    /// </summary>
    public Task<CashSession?> CashSessionAsync(Guid id, bool locked, CancellationToken ct)
        => One<CashSession>("SELECT payload::text FROM evsaria_l0.cash_sessions WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
}
