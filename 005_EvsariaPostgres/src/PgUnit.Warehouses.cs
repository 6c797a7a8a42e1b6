/*
 * Stores and reads warehouse data in PostgreSQL: stock quantities per warehouse, lot balances and
 * serial locations per product, warehouse records, numbered warehouse documents, and
 * reconciliation records. Readiness checks let callers degrade when the warehouse or identity
 * tables are absent. WarehousesReadyAsync caches its answer in _warehouses. A product's identity
 * map counts as established once EstablishWarehouseIdentitiesAsync has inserted its marker row.
 * GuardSecondarySerialWritesAsync combines that flag, the summed warehouse stock and the serial
 * location table to block serial status changes.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    public async Task<WarehouseIdentityMap> WarehouseIdentityMapAsync(Guid productId, CancellationToken ct)
    {
        // Without the identity tables the map is returned as not established, with no lots or
        // serials, so callers must treat the product's locations as unknown.
        if (!await WarehouseIdentitiesReadyAsync(ct)) return new WarehouseIdentityMap(false, [], []);
        // The flag only reflects whether the product's marker row exists; lots and serials are
        // read whatever its value.
        await using var established = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.warehouse_identity_products WHERE tenant_id=@t AND site_id=@s AND product_id=@p)", ("p", productId));
        var ready = (bool)(await established.ExecuteScalarAsync(ct))!;
        var lots = new List<WarehouseLotBalance>();
        var serials = new List<WarehouseSerialLocation>();
        // Only positive lot balances are returned, so a lot set to zero by SetWarehouseLotAsync
        // keeps its row but drops out of the map.
        await using (var c = Cmd("SELECT warehouse_id,lot_id,quantity_milli FROM evsaria_l0.warehouse_lots WHERE tenant_id=@t AND site_id=@s AND product_id=@p AND quantity_milli>0", ("p", productId)))
        await using (var r = await c.ExecuteReaderAsync(ct)) while (await r.ReadAsync(ct)) lots.Add(new WarehouseLotBalance(r.GetGuid(0), r.GetGuid(1), r.GetInt64(2)));
        await using (var c = Cmd("SELECT serial_id,warehouse_id FROM evsaria_l0.warehouse_serials WHERE tenant_id=@t AND site_id=@s AND product_id=@p", ("p", productId)))
        await using (var r = await c.ExecuteReaderAsync(ct)) while (await r.ReadAsync(ct)) serials.Add(new WarehouseSerialLocation(r.GetGuid(0), r.GetGuid(1)));
        return new WarehouseIdentityMap(ready, lots, serials);
    }

    public async Task EstablishWarehouseIdentitiesAsync(Guid productId, CancellationToken ct)
    {
        // ON CONFLICT DO NOTHING makes this idempotent: repeated calls leave a single marker row.
        await Exec("INSERT INTO evsaria_l0.warehouse_identity_products(tenant_id,site_id,product_id) VALUES(@t,@s,@p) ON CONFLICT DO NOTHING", ct, ("p", productId));
    }

    public async Task SetWarehouseLotAsync(Guid productId, Guid lotId, Guid warehouseId, long quantityMilli, CancellationToken ct)
    {
        // The key is lot plus warehouse, and a conflict overwrites the quantity with the given
        // value rather than adding to it. Writing 0 keeps the row, which WarehouseIdentityMapAsync
        // then skips.
        await Exec("""
            INSERT INTO evsaria_l0.warehouse_lots(tenant_id,site_id,product_id,lot_id,warehouse_id,quantity_milli) VALUES(@t,@s,@p,@l,@w,@q)
            ON CONFLICT(tenant_id,site_id,lot_id,warehouse_id) DO UPDATE SET quantity_milli=excluded.quantity_milli
            """, ct, ("p", productId), ("l", lotId), ("w", warehouseId), ("q", quantityMilli));
    }

    public async Task SetWarehouseSerialAsync(Guid productId, Guid serialId, Guid warehouseId, CancellationToken ct)
    {
        // Guid.Empty as the warehouse deletes the serial's location row. Otherwise the upsert is
        // keyed on the serial alone, so a serial holds at most one warehouse and a new value moves
        // it.
        if (warehouseId == Guid.Empty)
            await Exec("DELETE FROM evsaria_l0.warehouse_serials WHERE tenant_id=@t AND site_id=@s AND serial_id=@id", ct, ("id", serialId));
        else await Exec("""
            INSERT INTO evsaria_l0.warehouse_serials(tenant_id,site_id,product_id,serial_id,warehouse_id) VALUES(@t,@s,@p,@id,@w)
            ON CONFLICT(tenant_id,site_id,serial_id) DO UPDATE SET warehouse_id=excluded.warehouse_id
            """, ct, ("p", productId), ("id", serialId), ("w", warehouseId));
    }

    async Task GuardSecondarySerialWritesAsync(IReadOnlyList<SerialNumber> values, CancellationToken ct)
    {
        // A serial is checked only when its new status is not InStock and differs from the stored
        // one, or when no serial is stored. For example, stored InStock written as Sold is
        // checked, but Sold rewritten as Sold is not.
        var transitions = new List<SerialNumber>();
        foreach (var value in values.Where(s => s.Status != "InStock"))
        {
            var current = await ReadSerialNumberAsync(value.Id, ct);
            if (current is null || current.Status != value.Status) transitions.Add(value);
        }
        var ids = transitions.Select(s => s.Id).ToArray();
        if (ids.Length == 0) return;
        // Each product is checked once. With no established map and a positive summed warehouse
        // quantity, such as 3000, the write is refused with STOCK_IDENTITY_LOCATION. When the
        // identity tables are absent the map is never established, so any warehouse stock blocks.
        foreach (var product in transitions.Select(s => s.ProductId).Distinct())
        {
            var unknown = !(await WarehouseIdentityMapAsync(product, ct)).Established && await SecondaryWarehouseQuantityAsync(product, ct) > 0;
            if (unknown) throw new RuleException("STOCK_IDENTITY_LOCATION", "La répartition des appareils dans les dépôts existants est inconnue. Vérifiez-la avant de rattacher ce numéro à une vente. / توزيع الأجهزة في المستودعات الموجودة غير معروف. تحقّق منه قبل ربط هذا الرقم ببيع.", 409);
        }
        // The location check needs the identity tables. If any checked serial still has a row in
        // warehouse_serials, the write is refused, and the error asks for a transfer to the main
        // depot first.
        if (!await WarehouseIdentitiesReadyAsync(ct)) return;
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.warehouse_serials WHERE tenant_id=@t AND site_id=@s AND serial_id=ANY(@ids))", ("ids", ids));
        if (await c.ExecuteScalarAsync(ct) is true) throw new RuleException("SERIAL_OTHER_WAREHOUSE", "Cet appareil se trouve dans un autre dépôt. Transférez-le au dépôt principal avant de le vendre ou de le sortir. / هذا الجهاز في مستودع آخر. حوّله إلى المستودع الرئيسي قبل بيعه أو إخراجه.", 409);
    }

    public async Task<bool> WarehouseReconciliationReadyAsync(CancellationToken ct)
    {
        // to_regclass yields NULL for a missing table instead of raising an error. Unlike
        // WarehousesReadyAsync, this result is not cached.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.warehouse_identity_reconciliations') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    public async Task<IReadOnlyList<ReturnSerialOption>> WarehouseSerialInventoryAsync(Guid productId, CancellationToken ct)
    {
        if (!await SerialsReadyAsync(ct)) return [];
        // Only InStock serials are listed, ordered by id. The version comes from the JSON payload,
        // and serial2 may be NULL.
        await using var c = Cmd("SELECT id,serial,serial2,(payload->>'version')::int FROM evsaria_l0.serial_numbers WHERE tenant_id=@t AND site_id=@s AND product_id=@p AND status='InStock' ORDER BY id", ("p", productId));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<ReturnSerialOption>();
        while (await r.ReadAsync(ct)) list.Add(new ReturnSerialOption(r.GetGuid(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetInt32(3)));
        return list;
    }

    public Task AddWarehouseReconciliationAsync(WarehouseReconciliationDocument doc, CancellationToken ct)
        => Exec("INSERT INTO evsaria_l0.warehouse_identity_reconciliations(tenant_id,site_id,id,product_id,at,payload) VALUES(@t,@s,@id,@p,@at,CAST(@json AS jsonb))", ct, ("id", doc.Id), ("p", doc.ProductId), ("at", doc.At), ("json", JsonSerializer.Serialize(doc, Wire.Json)));

    public async Task<(IReadOnlyList<WarehouseReconciliationDocument> Rows, long Total)> WarehouseReconciliationsAsync(Guid productId, int offset, int limit, CancellationToken ct)
    {
        // Total counts every reconciliation for the product, regardless of offset and limit. The
        // page orders by time, then id, both descending, so rows with equal times keep a stable
        // order across pages.
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.warehouse_identity_reconciliations WHERE tenant_id=@t AND site_id=@s AND product_id=@p", ("p", productId));
        var total = (long)(await c.ExecuteScalarAsync(ct))!;
        var rows = await Many<WarehouseReconciliationDocument>("SELECT payload::text FROM evsaria_l0.warehouse_identity_reconciliations WHERE tenant_id=@t AND site_id=@s AND product_id=@p ORDER BY at DESC,id DESC LIMIT @l OFFSET @o", ct, ("p", productId), ("l", limit), ("o", offset));
        return (rows, total);
    }

    public void SkipWarehouseIdentityIssueLots(Guid productId, Guid source, long quantity)
    {
        // A plan needs a non-empty source warehouse and a strictly negative quantity, and only one
        // plan per product is allowed in this unit. For example, -2000 from a warehouse is
        // accepted, while 0, a positive value or a second call for the same product throws.
        if (source == Guid.Empty || quantity >= 0 || _warehouseIdentityIssues.ContainsKey(productId)) throw new RuleException("STOCK_IDENTITY_INTEGRITY", "Plan de sortie invalide. / خطة الإخراج غير صالحة.", 409);
        _warehouseIdentityIssues.Add(productId, (source, quantity));
    }

    public async Task<bool> WarehousesReadyAsync(CancellationToken ct)
    {
        // The first answer is kept in _warehouses for the life of this instance, so tables created
        // later are not seen by it. All three tables must exist for the answer to be true.
        if (_warehouses is { } value) return value;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.warehouse_stocks') IS NOT NULL AND to_regclass('evsaria_l0.warehouse_documents') IS NOT NULL AND to_regclass('evsaria_l0.warehouse_counters') IS NOT NULL");
        return (_warehouses = (bool)(await c.ExecuteScalarAsync(ct))!)!.Value;
    }

    public Task<IReadOnlyList<Warehouse>> WarehousesAsync(CancellationToken ct)
        => Many<Warehouse>("SELECT payload::text FROM evsaria_l0.warehouses WHERE tenant_id=@t AND site_id=@s ORDER BY code", ct);

    public Task<Warehouse?> WarehouseAsync(Guid id, CancellationToken ct)
        => One<Warehouse>("SELECT payload::text FROM evsaria_l0.warehouses WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));

    public async Task SaveWarehouseAsync(Warehouse value, CancellationToken ct)
    {
        try
        {
            // A conflict on id updates both the code column and the payload.
            // Any other unique violation, such as a duplicate code, surfaces as 23505 and is
            // turned into the rule error below.
            await Exec("INSERT INTO evsaria_l0.warehouses(tenant_id,site_id,id,code,payload) VALUES(@t,@s,@id,@code,CAST(@json AS jsonb))\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET code=excluded.code,payload=excluded.payload", ct, ("id", value.Id), ("code", value.Code), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            throw new RuleException("DUPLICATE_WAREHOUSE_CODE", "Ce code de dépôt est déjà utilisé. / رمز المستودع هذا مستعمل من قبل.", 409);
        }
    }

    public async Task<bool> WarehouseHasStockAsync(Guid warehouseId, CancellationToken ct)
    {
        // Rows holding zero do not count as stock; only positive quantities do.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.warehouse_stocks WHERE tenant_id=@t AND site_id=@s AND warehouse_id=@w AND quantity_milli>0)", ("w", warehouseId));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    public async Task<IReadOnlyList<WarehouseStockLine>> WarehouseStockAsync(Guid warehouseId, CancellationToken ct)
    {
        // Products are joined on tenant only, not site. Rows are kept when the quantity is nonzero
        // rather than positive. A payload without archived reads as false, and rows are sorted by
        // normalized reference, then id.
        await using var c = Cmd("""
            SELECT p.id,p.payload->>'reference',p.payload->>'name',p.payload->>'unit',coalesce((p.payload->>'archived')::boolean,false),w.quantity_milli
            FROM evsaria_l0.warehouse_stocks w JOIN evsaria_l0.products p ON p.tenant_id=w.tenant_id AND p.id=w.product_id
            WHERE w.tenant_id=@t AND w.site_id=@s AND w.warehouse_id=@w AND w.quantity_milli<>0 ORDER BY p.reference_norm,p.id
            """, ("w", warehouseId));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<WarehouseStockLine>();
        while (await r.ReadAsync(ct)) list.Add(new WarehouseStockLine(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetBoolean(4), r.GetInt64(5)));
        return list;
    }

    public async Task<long> WarehouseQuantityAsync(Guid warehouseId, Guid productId, CancellationToken ct)
    {
        await using var c = Cmd("SELECT quantity_milli FROM evsaria_l0.warehouse_stocks WHERE tenant_id=@t AND site_id=@s AND warehouse_id=@w AND product_id=@p", ("w", warehouseId), ("p", productId));
        // When no row exists for this warehouse and product, the result is 0.
        return await c.ExecuteScalarAsync(ct) is long q ? q : 0;
    }

    public async Task<long> SecondaryWarehouseQuantityAsync(Guid productId, CancellationToken ct)
    {
        if (!await WarehousesReadyAsync(ct)) return 0;
        // Returns 0 when the warehouse tables are absent. Otherwise it sums the product's quantity
        // across every warehouse row, and coalesce turns "no rows" into 0.
        await using var c = Cmd("SELECT coalesce(sum(quantity_milli),0)::bigint FROM evsaria_l0.warehouse_stocks WHERE tenant_id=@t AND site_id=@s AND product_id=@p", ("p", productId));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    public async Task SetWarehouseQuantityAsync(Guid warehouseId, Guid productId, long quantityMilli, CancellationToken ct)
    {
        // The container check runs before the range check. Zero is always allowed, so a depot can
        // be cleared, but a nonzero amount for a product with containers throws
        // ContainerRules.Depot. Values outside 0 to 1_000_000_000 throw STOCK_LIMIT, so 2500 is
        // written and -1 is rejected.
        if (quantityMilli != 0 && (await StockContainersAsync(productId, ct)).Count > 0) throw ContainerRules.Depot();
        if (quantityMilli < 0 || quantityMilli > 1_000_000_000) throw new RuleException("STOCK_LIMIT", "Quantité de dépôt hors limites. / كمية المستودع خارج الحدود.", 422);
        await Exec("INSERT INTO evsaria_l0.warehouse_stocks(tenant_id,site_id,warehouse_id,product_id,quantity_milli) VALUES(@t,@s,@w,@p,@q)\nON CONFLICT(tenant_id,site_id,warehouse_id,product_id) DO UPDATE SET quantity_milli=excluded.quantity_milli", ct, ("w", warehouseId), ("p", productId), ("q", quantityMilli));
    }

    public async Task<long> NextWarehouseNumberAsync(string prefix, int year, CancellationToken ct)
    {
        // The first call for a prefix and year inserts 1. Later calls increment the counter inside
        // the same statement, and RETURNING hands back the new value, so the third call returns 3.
        // Including the year in the key restarts numbering for each year.
        await using var c = Cmd("""
            INSERT INTO evsaria_l0.warehouse_counters(tenant_id,site_id,prefix,year,last_number) VALUES(@t,@s,@prefix,@year,1)
            ON CONFLICT(tenant_id,site_id,prefix,year) DO UPDATE SET last_number=evsaria_l0.warehouse_counters.last_number+1
            RETURNING last_number
            """, ("prefix", prefix), ("year", year));
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    public Task<WarehouseDocument?> WarehouseDocumentAsync(Guid id, CancellationToken ct)
        => One<WarehouseDocument>("SELECT payload::text FROM evsaria_l0.warehouse_documents WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));

    public Task AddWarehouseDocumentAsync(WarehouseDocument value, CancellationToken ct)
        => Exec("INSERT INTO evsaria_l0.warehouse_documents(tenant_id,site_id,id,number,kind,at,payload) VALUES(@t,@s,@id,@n,@k,@at,CAST(@json AS jsonb))", ct, ("id", value.Id), ("n", value.Number), ("k", value.Kind), ("at", value.At.UtcDateTime), ("json", JsonSerializer.Serialize(value, Wire.Json)));

    public async Task<(IReadOnlyList<WarehouseDocument> Rows, int Total)> WarehouseDocumentsAsync(string? kind, int offset, int limit, CancellationToken ct)
    {
        // The kind condition and its parameter are added only when a kind is given. The same
        // argument array is reused for the count, which leaves @o and @l unused there.
        var filter = kind is null ? "" : " AND kind=@k";
        var args = kind is null ? new (string, object)[] { ("o", offset), ("l", limit) } : new (string, object)[] { ("o", offset), ("l", limit), ("k", kind) };
        // Pages order by time descending, with ties broken by id ascending. The total is cast to
        // int in SQL so the unboxing matches.
        var rows = await Many<WarehouseDocument>("SELECT payload::text FROM evsaria_l0.warehouse_documents WHERE tenant_id=@t AND site_id=@s" + filter + " ORDER BY at DESC,id OFFSET @o LIMIT @l", ct, args);
        await using var c = Cmd("SELECT count(*)::int FROM evsaria_l0.warehouse_documents WHERE tenant_id=@t AND site_id=@s" + filter, args);
        return (rows, (int)(await c.ExecuteScalarAsync(ct))!);
    }
}
