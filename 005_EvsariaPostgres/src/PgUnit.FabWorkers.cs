/*
 * Reads and writes one tenant's stock-by-warehouse view, customer credit limits, POS layouts, and
 * workshop worker records (workers, rates, jobs, payments) on the unit's Postgres connection.
 * Optional features are first probed with to_regclass, and the answer is cached in a field for the
 * rest of the unit's life. Rows are stored as a JSON payload next to copies of a few key columns.
 * Reads deserialize the payload, while filters and guards use the columns. Guarded writes compare
 * the caller's expected version in SQL and turn a zero-row result, or a matching unique violation,
 * into a RuleException with status 409.
 */
using System.Data;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Postgres transaction over one tenant/site. Machine repositories are tables keyed by entity id, with an exact version, for reads, creates and guarded updates.</summary>
internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    /// <summary>
    /// Builds one row per stock-tracked product whose normalized reference or name contains the
    /// normalized query; an empty query matches every product. Rows are sorted by reference and
    /// capped at limit.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseProductRow>> WarehouseProductRowsAsync(string query, int limit, CancellationToken ct)
    {
        // Loaded before the reader opens, because the same command connection cannot run a second
        // query while the product reader is still being read.
        var warehouses = await WarehousesAsync(ct);
        await using var c = Cmd("""
            SELECT p.id,p.payload->>'reference',p.payload->>'name',p.payload->>'unit',coalesce(s.quantity_milli,0),
              coalesce((SELECT json_object_agg(w.warehouse_id,w.quantity_milli) FROM evsaria_l0.warehouse_stocks w
                        WHERE w.tenant_id=p.tenant_id AND w.site_id=@s AND w.product_id=p.id AND w.quantity_milli<>0),'{}')::text
            FROM evsaria_l0.products p
            LEFT JOIN evsaria_l0.stocks s ON s.tenant_id=p.tenant_id AND s.site_id=@s AND s.product_id=p.id
            WHERE p.tenant_id=@t AND coalesce((p.payload->>'trackStock')::boolean,false)
              AND (@q='' OR strpos(p.reference_norm,@q)>0 OR strpos(p.name_norm,@q)>0)
            ORDER BY p.reference_norm,p.id LIMIT @l
            """, ("q", Rules.Normalize(query)), ("l", limit));
        await using var r = await c.ExecuteReaderAsync(ct);
        var rows = new List<WarehouseProductRow>();
        while (await r.ReadAsync(ct))
        {
            // Total stock for the site; a product with no stocks row reads as 0 through coalesce.
            var qty = r.GetInt64(4);
            // Maps warehouse id to its nonzero quantity; the subquery yields '{}' when no
            // warehouse holds any, so the map is then empty.
            var by = JsonSerializer.Deserialize<Dictionary<Guid, long>>(r.GetString(5), (JsonSerializerOptions?)null) ?? new();
            // the default store keeps WHOLE books under its own stocks row (the sales layer and every old document read there);
            // only the SPLIT is wholesale storage, so the warehouse allocation is the portion beyond what the sub-stores hold.
            var balances = new List<WarehouseBalance> { new(Guid.Empty, "PRINCIPAL", "Dépôt principal", qty - by.Values.Sum()) };
            // Active warehouses are always listed, even at 0. An inactive one appears only while
            // it still holds stock, so no quantity is ever dropped from the list.
            foreach (var x in warehouses) if (x.Active || by.ContainsKey(x.Id)) balances.Add(new(x.Id, x.Code, x.Name, by.GetValueOrDefault(x.Id)));
            rows.Add(new(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3), qty, balances));
        }
        return rows;
    }

    // wholesale extension — one customer_credit row per customer carries its limit; the layout table backs the editor.
    public async Task<bool> WholesaleReadyAsync(CancellationToken ct)
    {
        // Cached per unit, so the catalog lookup runs at most once per transaction object.
        if (_wholesale is { } known) return known;
        // to_regclass returns NULL for a missing table, so this reads false on databases without
        // the credit table instead of raising an error.
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.customer_credit') IS NOT NULL");
        bool migrated = (bool)(await c.ExecuteScalarAsync(ct))!;
        _wholesale = migrated;
        return migrated;
    }

    /// <summary>The customer's limit and version, or null when none is set (the pre-wholesale databases).</summary>
    public async Task<CreditLimit?> CreditLimitAsync(Guid customerId, CancellationToken ct)
    {
        // Without the table there is no limit to read, so callers see the same null as when no row
        // exists for the customer.
        if (!await WholesaleReadyAsync(ct)) return null;
        await using var c = Cmd("SELECT limit_minor,version,updated_at,updated_by FROM evsaria_l0.customer_credit WHERE tenant_id=@t AND customer_id=@c", ("c", customerId));
        await using var r = await c.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        // A row can exist with a NULL limit_minor, which yields a CreditLimit whose LimitMinor is
        // null rather than a null result.
        return new CreditLimit(customerId, r.IsDBNull(0) ? null : r.GetInt64(0), r.GetInt32(1), r.GetFieldValue<DateTimeOffset>(2), r.GetGuid(3));
    }

    /// <summary>Insert at version 0 or update at the caller's version; a newer version elsewhere raises VERSION_CONFLICT (409).</summary>
    public async Task SaveCreditLimitAsync(CreditLimit credit, int expectedVersion, CancellationToken ct)
    {
        // With expectedVersion 0, ON CONFLICT DO NOTHING makes an existing row affect 0 rows, so a
        // create that races another create is reported as a conflict. The positional VALUES list
        // depends on the table's column order.
        int rows = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.customer_credit VALUES(@t,@c,@l,@v,@at,@by) ON CONFLICT DO NOTHING", ct, ("c", credit.CustomerId), ("l", (object?)credit.LimitMinor ?? DBNull.Value), ("v", credit.Version), ("at", credit.UpdatedAt.UtcDateTime), ("by", credit.UpdatedBy))
            : await Exec("UPDATE evsaria_l0.customer_credit SET limit_minor=@l,version=@v,updated_at=@at,updated_by=@by WHERE tenant_id=@t AND customer_id=@c AND version=@old", ct,
                ("c", credit.CustomerId), ("l", (object?)credit.LimitMinor ?? DBNull.Value), ("v", credit.Version), ("at", credit.UpdatedAt.UtcDateTime), ("by", credit.UpdatedBy), ("old", expectedVersion));
        // Example: the caller read version 3 and saves version 4 with expectedVersion 3. If
        // someone else already wrote 4, the WHERE version=3 matches nothing, rows is 0, and this
        // throws.
        if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Le plafond de ce client a changé entre-temps. Rechargez la fiche. / تغير سقف الدين لهذا الزبون في الأثناء. أعد تحميل البطاقة.", 409);
    }

    /// <summary>poste → layout JSON for every published layout (drafts stay their editors' business).</summary>
    public async Task<IReadOnlyDictionary<string, string>> PosLayoutsAsync(CancellationToken ct)
    {
        // Stays empty when the table is absent, so every poste falls back to its built-in layout.
        Dictionary<string, string> map = new();
        if (!await WholesaleReadyAsync(ct)) return map;
        // Postes whose key starts with '!' are left out of the published map.
        await using var c = Cmd("SELECT poste,layout FROM evsaria_l0.pos_layouts WHERE tenant_id=@t AND poste NOT LIKE '!%'");
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) map[r.GetString(0)] = r.GetString(1);
        // One entry per poste, because (tenant_id, poste) is the conflict key used on save.
        return map;
    }

    /// <summary>Publish (upsert) or, with layout=null, reset one poste to the built-in PosLayout table.</summary>
    public Task SavePosLayoutAsync(string poste, string? layout, DateTimeOffset at, CancellationToken ct) => layout is null
        ? Exec("DELETE FROM evsaria_l0.pos_layouts WHERE tenant_id=@t AND poste=@p", ct, ("p", poste))
        : Exec("INSERT INTO evsaria_l0.pos_layouts VALUES(@t,@p,@l,@at) ON CONFLICT(tenant_id,poste) DO UPDATE SET layout=@l,updated_at=@at", ct, ("p", poste), ("l", layout), ("at", at.UtcDateTime));

    // ── Manufacture — ouvrières de l’atelier ──
    public async Task<bool> WorkersReadyAsync(CancellationToken ct)
    {
        // Only fab_worker_payments is probed; the worker, rate and job tables are assumed to exist
        // alongside it.
        if (_workers is { } known) return known;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.fab_worker_payments') IS NOT NULL");
        bool ready = (bool)(await c.ExecuteScalarAsync(ct))!;
        _workers = ready;
        return ready;
    }

    /// <summary>
    /// Active workers first, then by case-insensitive name, with id breaking ties so the order is
    /// stable.
    /// </summary>
    public Task<IReadOnlyList<FabWorker>> FabWorkersAsync(CancellationToken ct) =>
        Many<FabWorker>("SELECT payload::text FROM evsaria_l0.fab_workers WHERE tenant_id=@t AND site_id=@s ORDER BY active DESC,lower(name),id", ct);

    /// <summary>
    /// With locked set, FOR UPDATE holds the row until the transaction ends, so a concurrent locked
    /// read waits for it.
    /// </summary>
    public Task<FabWorker?> FabWorkerAsync(Guid id, bool locked, CancellationToken ct) =>
        One<FabWorker>("SELECT payload::text FROM evsaria_l0.fab_workers WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));

    /// <summary>Insert the ouvrière; a duplicate id in the same site is WORKER_DUPLICATE (409).</summary>
    public async Task AddFabWorkerAsync(FabWorker w, CancellationToken ct)
    {
        // name, active and version are copied into columns next to the payload; the list ordering
        // and the version guard rely on those columns.
        try { await Exec("INSERT INTO evsaria_l0.fab_workers(tenant_id,site_id,id,name,active,version,payload) VALUES(@t,@s,@id,@n,@a,@v,CAST(@json AS jsonb))", ct,
            ("id", w.Id), ("n", w.Name), ("a", w.Active), ("v", w.Version), ("json", JsonSerializer.Serialize(w, Wire.Json))); }
        catch (PostgresException e) when (e.SqlState == "23505") // unique_violation: the same card created twice
        { throw new RuleException("WORKER_DUPLICATE", "Cette fiche existe déjà. Rechargez la page. / هذه البطاقة موجودة مسبقا. أعد تحميل الصفحة.", 409); }
    }

    /// <summary>
    /// Callers pass a worker whose Version is already the new value, with expectedVersion holding
    /// the one they read.
    /// </summary>
    public async Task UpdateFabWorkerAsync(FabWorker w, int expectedVersion, CancellationToken ct)
    {
        // All copied columns are rewritten together with the payload so the two never drift apart.
        int rows = await Exec("UPDATE evsaria_l0.fab_workers SET name=@n,active=@a,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
            ("id", w.Id), ("n", w.Name), ("a", w.Active), ("v", w.Version), ("old", expectedVersion), ("json", JsonSerializer.Serialize(w, Wire.Json)));
        if (rows != 1) throw new RuleException("VERSION_CONFLICT", "La fiche de l’ouvrière a changé entre-temps. Rechargez. / تغيرت بطاقة العاملة في الأثناء. أعد التحميل.", 409);
    }

    /// <summary>
    /// Rows are grouped by kind in descending order, then by key; id breaks ties.
    /// </summary>
    public Task<IReadOnlyList<FabWorkerRate>> FabWorkerRatesAsync(CancellationToken ct) =>
        Many<FabWorkerRate>("SELECT payload::text FROM evsaria_l0.fab_worker_rates WHERE tenant_id=@t AND site_id=@s ORDER BY kind DESC,key,id", ct);

    /// <summary>Insert at version 0 or update at the caller's version; a changed tariff raises VERSION_CONFLICT (409).</summary>
    public async Task SaveFabWorkerRateAsync(FabWorkerRate r, int expectedVersion, CancellationToken ct)
    {
        // Serialized once and reused by either branch.
        string json = JsonSerializer.Serialize(r, Wire.Json);
        // The kind column is written only on insert; the update branch changes key, active,
        // version and payload.
        int rows = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.fab_worker_rates(tenant_id,site_id,id,kind,key,active,version,payload) VALUES(@t,@s,@id,@k,@key,@a,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING", ct,
                ("id", r.Id), ("k", r.Kind), ("key", r.Key), ("a", r.Active), ("v", r.Version), ("json", json))
            : await Exec("UPDATE evsaria_l0.fab_worker_rates SET key=@key,active=@a,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
                ("id", r.Id), ("key", r.Key), ("a", r.Active), ("v", r.Version), ("old", expectedVersion), ("json", json));
        if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Le tarif a changé entre-temps. Rechargez. / تغيرت التعريفة في الأثناء. أعد التحميل.", 409);
    }

    /// <summary>Count one task; a duplicate id in the same site is JOB_DUPLICATE (409).</summary>
    public async Task AddFabWorkerJobAsync(FabWorkerJob j, CancellationToken ct)
    {
        // Optional order and step values go in as DBNull so the columns hold SQL NULL.
        try { await Exec("INSERT INTO evsaria_l0.fab_worker_jobs(tenant_id,site_id,id,worker_id,day,at,kind,source,quantity,amount_minor,order_id,step_key,cancelled,version,payload) VALUES(@t,@s,@id,@w,@d,@at,@k,@src,@q,@a,@o,@sk,@c,@v,CAST(@json AS jsonb))", ct,
            ("id", j.Id), ("w", j.WorkerId), ("d", j.Day), ("at", j.At.UtcDateTime), ("k", j.Kind), ("src", j.Source), ("q", j.Quantity), ("a", j.AmountMinor),
            ("o", (object?)j.OrderId ?? DBNull.Value), ("sk", (object?)j.StepKey ?? DBNull.Value), ("c", j.Cancelled), ("v", j.Version), ("json", JsonSerializer.Serialize(j, Wire.Json))); }
        catch (PostgresException e) when (e.SqlState == "23505") // unique_violation: the same run settled twice
        { throw new RuleException("JOB_DUPLICATE", "Ce travail est déjà compté (même identifiant). Rechargez la page. / هذا العمل محسوب مسبقا (نفس المعرف). أعد تحميل الصفحة.", 409); }
    }

    /// <summary>Cancel/remark in place; a changed row raises VERSION_CONFLICT (409). The original work is never deleted.</summary>
    public async Task UpdateFabWorkerJobAsync(FabWorkerJob j, int expectedVersion, CancellationToken ct)
    {
        // Only cancelled, version and payload change here; worker, day, quantity and amount
        // columns keep their inserted values.
        int rows = await Exec("UPDATE evsaria_l0.fab_worker_jobs SET cancelled=@c,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
            ("id", j.Id), ("c", j.Cancelled), ("v", j.Version), ("old", expectedVersion), ("json", JsonSerializer.Serialize(j, Wire.Json)));
        if (rows != 1) throw new RuleException("VERSION_CONFLICT", "Ce travail a changé entre-temps. Rechargez. / تغير هذا العمل في الأثناء. أعد التحميل.", 409);
    }

    /// <summary>Locked when a reversing kind is about to be recorded, so two devices cannot each cancel the same work.</summary>
    public Task<FabWorkerJob?> FabWorkerJobAsync(Guid id, bool locked, CancellationToken ct) =>
        One<FabWorkerJob>("SELECT payload::text FROM evsaria_l0.fab_worker_jobs WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));

    /// <summary>
    /// Each filter is skipped when its parameter is null. The ::uuid and ::date casts give Postgres
    /// a type for a null parameter.
    /// </summary>
    public Task<IReadOnlyList<FabWorkerJob>> FabWorkerJobsAsync(Guid? workerId, DateOnly? from, DateOnly? to, bool openOnly, CancellationToken ct) =>
        Many<FabWorkerJob>("""
            SELECT j.payload::text FROM evsaria_l0.fab_worker_jobs j
            JOIN evsaria_l0.fab_workers w ON (w.tenant_id,w.site_id,w.id)=(j.tenant_id,j.site_id,j.worker_id)
            WHERE j.tenant_id=@t AND j.site_id=@s AND (@w::uuid IS NULL OR j.worker_id=@w)
              AND (@f::date IS NULL OR j.day>=@f) AND (@to::date IS NULL OR j.day<=@to)
              AND (NOT @open OR j.day>coalesce((w.payload->>'paidThrough')::date,'-infinity'::date))
            ORDER BY j.day DESC,j.at DESC,j.id LIMIT 20000
            """, ct,
            ("w", (object?)workerId ?? DBNull.Value), ("f", (object?)from ?? DBNull.Value), ("to", (object?)to ?? DBNull.Value), ("open", openOnly));

    /// <summary>Every task that settles one customer order.</summary>
    public Task<IReadOnlyList<FabWorkerJob>> FabWorkerJobsForOrderAsync(Guid orderId, CancellationToken ct) =>
        Many<FabWorkerJob>("SELECT payload::text FROM evsaria_l0.fab_worker_jobs WHERE tenant_id=@t AND site_id=@s AND order_id=@o ORDER BY at,id", ct, ("o", orderId));

    /// <summary>Net (cancellations excluded) work settled per customer order — one scan capped by the id list the caller already paginated.</summary>
    public async Task<IReadOnlyDictionary<Guid, long>> FabWorkerLabourAsync(IReadOnlyCollection<Guid> orderIds, CancellationToken ct)
    {
        // Orders with no uncancelled jobs get no entry, so callers must treat a missing key as
        // zero.
        Dictionary<Guid, long> map = new();
        // An empty id list returns early without running a query.
        if (orderIds.Count == 0) return map;
        // The sum is cast to bigint so GetInt64 can read it whatever type Postgres returns for the
        // aggregate.
        await using var c = Cmd("SELECT order_id,sum(amount_minor)::bigint FROM evsaria_l0.fab_worker_jobs WHERE tenant_id=@t AND site_id=@s AND order_id=ANY(@ids) AND NOT cancelled GROUP BY order_id", ("ids", orderIds.ToArray()));
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) map[r.GetGuid(0)] = r.GetInt64(1);
        return map;
    }

    /// <summary>Record one money movement; a second reversal of the same movement is refused (409).</summary>
    public async Task AddFabWorkerPaymentAsync(FabWorkerPayment p, CancellationToken ct)
    {
        // The payment number and the reversal link are stored as columns. The unique constraint on
        // the reversal link is what rejects a second reversal of the same movement.
        try { await Exec("INSERT INTO evsaria_l0.fab_worker_payments(tenant_id,site_id,id,worker_id,number,at,day,kind,amount_minor,method,account_id,reversal_of,payload) VALUES(@t,@s,@id,@w,@n,@at,@d,@k,@a,@m,@acc,@rev,CAST(@json AS jsonb))", ct,
            ("id", p.Id), ("w", p.WorkerId), ("n", p.Number), ("at", p.At.UtcDateTime), ("d", p.Day), ("k", p.Kind), ("a", p.AmountMinor), ("m", p.Method),
            ("acc", (object?)p.AccountId ?? DBNull.Value), ("rev", (object?)p.ReversalOf ?? DBNull.Value), ("json", System.Text.Json.JsonSerializer.Serialize(p, Wire.Json))); }
        catch (PostgresException e) when (e.SqlState == "23505" && e.ConstraintName == "fab_worker_payments_reversal")
        {
            // matched on the reversal constraint name only, so another unique index is never mislabelled.
            throw p.Kind == "SettlementCancel"
                ? new RuleException("ALREADY_CANCELLED", "Ce règlement est déjà annulé. / هذا التسديد ملغى مسبقا.", 409)
                : new RuleException("ALREADY_REVERSED", "Cette avance est déjà contre-passée. / لهذا التسبيق قيد عكسي مسبقا.", 409);
        }
    }

    /// <summary>
    /// No lock is taken, unlike the worker and job lookups.
    /// </summary>
    public Task<FabWorkerPayment?> FabWorkerPaymentAsync(Guid id, CancellationToken ct) =>
        One<FabWorkerPayment>("SELECT payload::text FROM evsaria_l0.fab_worker_payments WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));

    /// <summary>
    /// Open movements exclude every Settlement row and any movement dated on or before the worker's
    /// paidThrough. Other kinds after that date stay open. Results are capped at 20000, newest
    /// first.
    /// </summary>
    public Task<IReadOnlyList<FabWorkerPayment>> FabWorkerPaymentsAsync(Guid? workerId, DateOnly? from = null, DateOnly? to = null, bool openOnly = false, CancellationToken ct = default) =>
        Many<FabWorkerPayment>("""
            SELECT p.payload::text FROM evsaria_l0.fab_worker_payments p
            JOIN evsaria_l0.fab_workers w ON (w.tenant_id,w.site_id,w.id)=(p.tenant_id,p.site_id,p.worker_id)
            WHERE p.tenant_id=@t AND p.site_id=@s AND (@w::uuid IS NULL OR p.worker_id=@w)
              AND (@f::date IS NULL OR p.day>=@f) AND (@to::date IS NULL OR p.day<=@to)
              AND (NOT @open OR (p.kind<>'Settlement' AND p.day>coalesce((w.payload->>'paidThrough')::date,'-infinity'::date)))
            ORDER BY p.day DESC,p.at DESC,p.number LIMIT 20000
            """, ct,
            ("w", (object?)workerId ?? DBNull.Value), ("f", (object?)from ?? DBNull.Value), ("to", (object?)to ?? DBNull.Value), ("open", openOnly));

    /// <summary>Count the movements already numbered under one prefix and year, cancellations and reversals included.</summary>
    public async Task<long> FabWorkerPaymentCountAsync(string prefix, int year, CancellationToken ct)
    {
        // The pattern is prefix, year and a trailing wildcard. Prefix X with year Y matches every
        // number starting with "X-Y-", whatever its kind.
        await using var c = Cmd("SELECT count(*) FROM evsaria_l0.fab_worker_payments WHERE tenant_id=@t AND site_id=@s AND number LIKE @p",
            ("p", prefix + "-" + year + "-%"));
        // count(*) returns bigint, so the unboxing to long is exact.
        return (long)(await c.ExecuteScalarAsync(ct))!;
    }

    // ── Manufacture — atelier d’assemblage ──
    public async Task<bool> WorkshopReadyAsync(CancellationToken ct)
    {
        // Cached like the other readiness flags, but both the orders table and the routings table
        // must exist for this to be true.
        if (_workshop is { } known) return known;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.workshop_orders') IS NOT NULL AND to_regclass('evsaria_l0.workshop_routings') IS NOT NULL");
        // The assignment caches the flag and returns its value in one expression.
        return (_workshop = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }

    /// <summary>
    /// A routing is looked up by recipe id within the site, so each recipe has at most the one row
    /// this returns.
    /// </summary>
    public Task<WorkshopRouting?> WorkshopRoutingAsync(Guid recipeId, CancellationToken ct) =>
        One<WorkshopRouting>("SELECT payload::text FROM evsaria_l0.workshop_routings WHERE tenant_id=@t AND site_id=@s AND recipe_id=@id", ct, ("id", recipeId));
}
