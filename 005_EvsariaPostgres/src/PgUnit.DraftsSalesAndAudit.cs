/*
 * Persists and reads drafts, sales, payments, supplier returns, stock changes, outbox entries,
 * audit rows and production-archive data for one unit of work, with every query sharing one
 * connection and transaction. Most statements filter on the @t and @s parameters, which are not
 * passed by these methods. AdjustStockAsync is the most involved path: it validates the change,
 * guards the stock row against going negative, checks the main warehouse, then calls the mutation
 * and lot helpers before writing the movement row. CommitAsync refuses to commit while container
 * corrections or unsettled container preferences remain.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit
{
    public async Task AddSupplierReturnAsync(SupplierReturn r, CancellationToken ct)
    {
        try
        {
            // The insert names no columns, so the values must stay in the table's column order. A
            // unique violation (SQLSTATE 23505) is turned into a 409 rule error.
            await Exec("INSERT INTO evsaria_l0.supplier_returns VALUES(@t,@s,@id,@supplier,@receipt,@reference,@at,CAST(@json AS jsonb))", ct, ("id", r.Id), ("supplier", r.SupplierId), ("receipt", r.PurchaseReceiptId), ("reference", r.Reference), ("at", r.At), ("json", JsonSerializer.Serialize(r, Wire.Json)));
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            throw new RuleException("DUPLICATE_RETURN", "Cette référence de retour fournisseur existe déjà. / مرجع الإرجاع إلى المورد هذا موجود من قبل.", 409);
        }
    }
    public Task<IReadOnlyList<SupplierReturn>> SupplierReturnsAsync(Guid receiptId, CancellationToken ct) => Many<SupplierReturn>("SELECT payload::text FROM evsaria_l0.supplier_returns WHERE tenant_id=@t AND site_id=@s AND receipt_id=@id ORDER BY at,id", ct, ("id", receiptId));
    /// <summary>
    /// Returns 0 when the product has no stock row yet.
    /// </summary>
    public async Task<long> StockAsync(Guid id, CancellationToken ct)
    { await using var c = Cmd("SELECT quantity_milli FROM evsaria_l0.stocks WHERE tenant_id=@t AND site_id=@s AND product_id=@id", ("id", id)); return await c.ExecuteScalarAsync(ct) is long v ? v : 0; }
    public async Task AdjustStockAsync(Movement m, CancellationToken ct)
    {
        var product = await ProductAsync(m.ProductId, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var current = await StockBalanceAsync(m.ProductId, ct);
        // The revision is incremented on every successful adjustment, so this cap keeps it well
        // below the long maximum.
        if (current.Revision >= 9_000_000_000_000_000L)
            throw new RuleException("STOCK_REVISION_LIMIT", "Révision maximale atteinte. / تم بلوغ الحد الأقصى للمراجعات.", 422);
        // Zero changes are rejected, and a single change may not exceed one million units in
        // either direction, counted in thousandths.
        if (m.QuantityMilli == 0 || m.QuantityMilli > 1_000_000_000 || m.QuantityMilli < -1_000_000_000)
            throw new RuleException("INVALID_QUANTITY", "Variation de stock invalide. / تغير المخزون غير صالح.", 422);
        // Example: current 999_999_500 plus delta 600 gives 1_000_000_100, which is over the cap
        // and rejected. Negative deltas never trip this check.
        if (current.QuantityMilli + m.QuantityMilli > 1_000_000_000)
            throw new RuleException("STOCK_LIMIT", "Limite du stock atteinte. / تم بلوغ حد المخزون.", 422);
        // Ensures a zero-quantity row exists so the guarded UPDATE below has a row to hit for a
        // product never stocked before.
        await Exec("INSERT INTO evsaria_l0.stocks(tenant_id,site_id,product_id,quantity_milli) VALUES(@t,@s,@pid,0) ON CONFLICT DO NOTHING", ct, ("pid", m.ProductId));
        // The WHERE clause refuses any change that would leave the quantity below zero. In that
        // case no row is affected. Example: stock 2_000 with delta -3_000 gives -1_000, so zero
        // rows are updated and the insufficient-stock error is raised.
        if (await Exec("UPDATE evsaria_l0.stocks SET quantity_milli=quantity_milli+@delta,revision=revision+1\r\nWHERE tenant_id=@t AND site_id=@s AND product_id=@pid AND quantity_milli+@delta>=0", ct, ("pid", m.ProductId), ("delta", m.QuantityMilli)) != 1)
        {
            // Available stock is re-read for the message and clamped at zero. The requested amount
            // is shown as -delta, so a withdrawal appears as a positive number.
            var available = await StockAsync(m.ProductId, ct);
            throw new RuleException("INSUFFICIENT_STOCK", $"Stock insuffisant pour « {product.Name} » : {WarehouseRules.FormatMilli(Math.Max(0, available))} {product.Unit} en stock, {WarehouseRules.FormatMilli(-m.QuantityMilli)} demandé(s). Enregistrez d’abord la réception de la marchandise (achat) ou un ajustement de stock. / المخزون غير كاف لـ « {product.Name} »: {WarehouseRules.FormatMilli(Math.Max(0, available))} {product.Unit} في المخزون، والمطلوب {WarehouseRules.FormatMilli(-m.QuantityMilli)}. سجّل أولا استلام البضاعة (شراء) أو تسوية للمخزون.", 409);
        }
        // Only withdrawals are checked, and only when warehouses are enabled. The balance is read
        // again after the update, so it already includes this delta.
        if (m.QuantityMilli < 0 && await WarehousesReadyAsync(ct))
        {
            var general = (await StockBalanceAsync(m.ProductId, ct)).QuantityMilli;
            if (general < await SecondaryWarehouseQuantityAsync(m.ProductId, ct))
                throw new RuleException("INSUFFICIENT_STOCK", "Stock insuffisant dans le dépôt principal : le reste est rangé dans un autre dépôt. Transférez-le d’abord. / المخزون غير كاف في المستودع الرئيسي: الباقي موجود في مستودع آخر. حوّله أولا.", 409);
        }
        // These calls and the movement insert run only after every check above has passed without
        // throwing.
        await Mutate(product, m, ct);
        await ConsumeLotsAsync(m, ct);
        await Exec("INSERT INTO evsaria_l0.movements VALUES(@t,@s,@id,@pid,@source,@kind,@delta,@at)", ct, ("id", m.Id), ("pid", m.ProductId), ("source", m.SourceId), ("kind", m.Kind), ("delta", m.QuantityMilli), ("at", m.At));
    }
    /// <summary>
    /// With locked set, FOR UPDATE holds the row lock until the transaction ends.
    /// </summary>
    public Task<Draft?> DraftAsync(Guid id, bool locked, CancellationToken ct) => One<Draft>("SELECT payload::text FROM evsaria_l0.drafts WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    public async Task SaveDraftAsync(Draft d, CancellationToken ct)
    {
        // Upsert: an existing draft gets its version and payload replaced by d's values. This
        // statement does not compare them with the stored version.
        await Exec("INSERT INTO evsaria_l0.drafts VALUES(@t,@s,@id,@v,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET version=EXCLUDED.version,payload=EXCLUDED.payload", ct, ("id", d.Id), ("v", d.Version), ("json", JsonSerializer.Serialize(d, Wire.Json)));
    }
    /// <summary>
    /// Only payloads whose JSON status is 'Draft' are returned, capped at the first 50 by id.
    /// </summary>
    public Task<IReadOnlyList<Draft>> DraftsAsync(CancellationToken ct) => Many<Draft>("SELECT payload::text FROM evsaria_l0.drafts WHERE tenant_id=@t AND site_id=@s AND payload->>'status'='Draft' ORDER BY id LIMIT 50", ct);
    /// <summary>
    /// Per tenant, site and year, the first call inserts 1 and returns it. Each later call
    /// increments and returns the new value, so the third call for a year returns 3. The
    /// conflicting row stays locked until commit, so concurrent callers wait rather than receive
    /// the same number.
    /// </summary>
    public async Task<long> NextNumberAsync(int year, CancellationToken ct)
    { await using var c = Cmd("INSERT INTO evsaria_l0.counters VALUES(@t,@s,@year,1)\r\nON CONFLICT(tenant_id,site_id,year) DO UPDATE SET last_number=evsaria_l0.counters.last_number+1\r\nRETURNING last_number", ("year", year)); return (long?)await c.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("Numérotation indisponible."); }
    public Task<Sale?> SaleAsync(Guid id, bool locked = false, CancellationToken ct = default) => One<Sale>("SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
    public async Task SaveSaleAsync(Sale s, CancellationToken ct)
    {
        // Posted sales must fall on an open day, except customer opening-balance sales. Sales in
        // any other status skip the check.
        if (s.Status == "Posted" && !OpeningBalanceRules.CustomerOpeningSale(s)) await RequireOpenDayAsync(s.PostedAt, ct);
        // On conflict only the payload changes. The draft_id, number and posted_at columns keep
        // the values from the first insert.
        await Exec("INSERT INTO evsaria_l0.sales(tenant_id,site_id,id,draft_id,number,posted_at,payload) VALUES(@t,@s,@id,@draft,@number,@at,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET payload=EXCLUDED.payload", ct, ("id", s.Id), ("draft", s.DraftId), ("number", s.Number), ("at", s.PostedAt), ("json", JsonSerializer.Serialize(s, Wire.Json)));
        // Runs on every save, whether or not the sale is posted, and only after the row exists.
        await CaptureSaleCostsAsync(s.Id, ct);
    }
    /// <summary>
    /// Returns the 50 most recent sales, with id breaking ties on equal posting times.
    /// </summary>
    public Task<IReadOnlyList<Sale>> SalesAsync(CancellationToken ct) => Many<Sale>("SELECT payload::text FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s ORDER BY posted_at DESC,id LIMIT 50", ct);
    public async Task<IReadOnlyList<Movement>> MovementsAsync(Guid sourceId, CancellationToken ct)
    {
        await using var c = Cmd("SELECT id,product_id,source_id,kind,quantity_milli,at FROM evsaria_l0.movements WHERE tenant_id=@t AND site_id=@s AND source_id=@source ORDER BY product_id", ("source", sourceId)); await using var r = await c.ExecuteReaderAsync(ct);
        // Columns are read by position, so they must match the SELECT order. The offset of each
        // timestamp follows the Kind of the DateTime the reader returns.
        var items = new List<Movement>(); while (await r.ReadAsync(ct)) items.Add(new Movement(r.GetGuid(0), r.GetGuid(1), r.GetGuid(2), r.GetString(3), r.GetInt64(4), new DateTimeOffset(r.GetDateTime(5)))); return items;
    }
    public async Task AddPaymentAsync(Payment p, CancellationToken ct)
    {
        // Payments are refused for a day that is not open, and this check runs before anything is
        // written.
        await RequireOpenDayAsync(p.At, ct);
        // A null BatchId must be sent as DBNull for the parameter to store SQL NULL.
        await Exec("INSERT INTO evsaria_l0.payments(tenant_id,site_id,id,sale_id,amount_minor,kind,at,batch_id) VALUES(@t,@s,@id,@sale,@amount,@kind,@at,@batch)", ct, ("id", p.Id), ("sale", p.SaleId), ("amount", p.AmountMinor), ("kind", p.Kind), ("at", p.At), ("batch", (object?)p.BatchId ?? DBNull.Value));
        await SessionPaymentHookAsync(p, ct);
    }
    public async Task AppendEventAsync(QueueEntry q, CancellationToken ct)
    { await Exec("INSERT INTO evsaria_l0.outbox(tenant_id,site_id,id,kind,entity_id,at,state) VALUES(@t,@s,@id,@kind,@entity,@at,@state)", ct, ("id", q.Id), ("kind", q.Kind), ("entity", q.EntityId), ("at", q.At), ("state", q.State)); }
    /// <summary>
    /// Each audit row gets a fresh id, and the user and device come from the scope field rather
    /// than the caller.
    /// </summary>
    public async Task AuditAsync(string action, Guid entityId, CancellationToken ct)
    { await Exec("INSERT INTO evsaria_l0.audit(tenant_id,site_id,id,user_id,device_id,action,entity_id) VALUES(@t,@s,@id,@user,@device,@action,@entity)", ct, ("id", Guid.NewGuid()), ("user", scope.UserId), ("device", scope.DeviceId), ("action", action), ("entity", entityId)); }
    public async Task<Diagnostic> DiagnoseAsync(CancellationToken ct)
    {
        // All six counts come from one round trip. Products are counted per tenant only, and only
        // pending outbox entries are counted. The ::integer casts turn COUNT's bigint into a type
        // GetInt32 can read.
        await using var c = Cmd("SELECT\r\n(SELECT COUNT(*)::integer FROM evsaria_l0.products WHERE tenant_id=@t),\r\n(SELECT COUNT(*)::integer FROM evsaria_l0.drafts WHERE tenant_id=@t AND site_id=@s AND payload->>'status'='Draft'),\r\n(SELECT COUNT(*)::integer FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s),\r\n(SELECT COUNT(*)::integer FROM evsaria_l0.movements WHERE tenant_id=@t AND site_id=@s),\r\n(SELECT COUNT(*)::integer FROM evsaria_l0.payments WHERE tenant_id=@t AND site_id=@s),\r\n(SELECT COUNT(*)::integer FROM evsaria_l0.outbox WHERE tenant_id=@t AND site_id=@s AND state='Pending')");
        // A SELECT without FROM always yields exactly one row, so the ReadAsync result is not
        // checked.
        await using var r = await c.ExecuteReaderAsync(ct); await r.ReadAsync(ct); return new Diagnostic(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5));
    }
    /// <summary>
    /// Returns the 100 newest outbox entries in any state.
    /// </summary>
    public async Task<IReadOnlyList<QueueEntry>> QueueAsync(CancellationToken ct)
    { await using var c = Cmd("SELECT id,kind,entity_id,at,state FROM evsaria_l0.outbox WHERE tenant_id=@t AND site_id=@s ORDER BY at DESC,id LIMIT 100"); await using var r = await c.ExecuteReaderAsync(ct); var items = new List<QueueEntry>(); while (await r.ReadAsync(ct)) items.Add(new QueueEntry(r.GetGuid(0), r.GetString(1), r.GetGuid(2), new DateTimeOffset(r.GetDateTime(3)), r.GetString(4))); return items; }
    public Task CommitAsync(CancellationToken ct)
    {
        // Throws before committing, so the transaction is left uncommitted while container work is
        // outstanding.
        if (_containerCorrections.Count > 0 || _containerPreferences.Values.Any(x => x.Remaining != 0)) throw ContainerRules.Changed();
        return transaction.CommitAsync(ct);
    }
    /// <summary>
    /// The finally block closes the connection even when disposing the transaction throws.
    /// </summary>
    public async ValueTask DisposeAsync() { try { await transaction.DisposeAsync(); } finally { await connection.DisposeAsync(); } }
    public Task<Product?> ProductByReferenceAsync(string reference, CancellationToken ct) => One<Product>("SELECT payload::text FROM evsaria_l0.products WHERE tenant_id=@t AND reference_norm=@r", ct, ("r", Rules.Normalize(reference)));
    public Task<IReadOnlyList<Supplier>> AllSuppliersAsync(CancellationToken ct) => Many<Supplier>("SELECT payload::text FROM evsaria_l0.suppliers WHERE tenant_id=@t ORDER BY code_norm,id", ct);
    /// <summary>
    /// Returns the first matching product id, or null when no barcode matches.
    /// </summary>
    public async Task<Guid?> BarcodeOwnerAsync(string value, CancellationToken ct) { await using var c = Cmd("SELECT product_id FROM evsaria_l0.identifiers WHERE tenant_id=@t AND kind='barcode' AND value_norm=@v LIMIT 1", ("v", Rules.Normalize(value))); return await c.ExecuteScalarAsync(ct) is Guid id ? id : null; }
    public async Task<IReadOnlyList<TdItem>> ProductionArchiveDocumentsAsync(ProductionArchiveQuery query, Guid after, int limit, CancellationToken ct)
    {
        // The "used" route view queries lot tables, so it returns empty until lots are available.
        if (query.View == "route" && query.Type == "used" && !await LotsReadyAsync(ct)) return [];
        // Chooses the extra filter. For "route" with "produced", the document's art must match and
        // a declaration must name the lot, case-insensitively, with a positive good quantity. For
        // any other "route" type, a lot movement from this document must reference that product
        // and lot. For "stats", any declaration date must fall in range. Otherwise the start date
        // must fall in range. Dates are compared as yyyy-MM-dd text, which sorts in date order,
        // and an empty bound is ignored.
        var route = query.View == "route" ? query.Type == "produced" ? "payload->'data'->>'art'=@art::text AND EXISTS(SELECT 1 FROM jsonb_array_elements(coalesce(payload->'data'->'decl','[]'::jsonb)) x WHERE lower(x->>'lot')=lower(@lot) AND (x->>'good')::numeric>0)" : "EXISTS(SELECT 1 FROM evsaria_l0.lot_movements m JOIN evsaria_l0.lots l ON l.tenant_id=m.tenant_id AND l.site_id=m.site_id AND l.id=m.lot_id WHERE m.tenant_id=@t AND m.site_id=@s AND m.source_id=d.id AND m.product_id=@art AND lower(l.number)=lower(@lot))" : query.View == "stats" ? "EXISTS(SELECT 1 FROM jsonb_array_elements(coalesce(payload->'data'->'decl','[]'::jsonb)) x WHERE (@f='' OR x->>'date'>=@f) AND (@u='' OR x->>'date'<=@u))" : "(@f='' OR payload->'data'->>'start'>=@f) AND (@u='' OR payload->'data'->>'start'<=@u)";
        // Keyset paging returns ids after the given one. The limit is clamped, so 0 becomes 1 and
        // 5000 becomes 1000. An empty status disables that filter, and a null Art is sent as
        // Guid.Empty.
        await using var c = Cmd("SELECT payload::text FROM evsaria_l0.trade_docs d WHERE tenant_id=@t AND site_id=@s AND kind='prod.of' AND id>@after AND (@st='' OR payload->'data'->>'status'=@st) AND " + route + " ORDER BY id LIMIT @limit", ("after", after), ("limit", Math.Clamp(limit, 1, 1000)), ("f", query.From?.ToString("yyyy-MM-dd") ?? ""), ("u", query.To?.ToString("yyyy-MM-dd") ?? ""), ("st", query.Status), ("art", query.Art ?? Guid.Empty), ("lot", query.Q));
        await using var r = await c.ExecuteReaderAsync(ct);
        var items = new List<TdItem>(); while (await r.ReadAsync(ct)) items.Add(JsonSerializer.Deserialize<TdItem>(r.GetString(0), Wire.Json)!); return items;
    }
    /// <summary>
    /// An empty id set returns at once without a query.
    /// </summary>
    public Task<IReadOnlyList<Product>> ProductionArchiveProductsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct) => ids.Count == 0 ? Task.FromResult<IReadOnlyList<Product>>([]) : Many<Product>("SELECT payload::text FROM evsaria_l0.products WHERE tenant_id=@t AND id=ANY(@ids)", ct, ("ids", ids.ToArray()));
    public async Task<IReadOnlyList<ProductionArchiveUse>> ProductionArchiveUsesAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        if (ids.Count == 0 || !await LotsReadyAsync(ct)) return [];
        // Net consumption per document, product and lot is the negated sum of movements. Example:
        // -500 and +200 give 300 and are kept. Groups with a net of zero or less are dropped.
        await using var c = Cmd("SELECT m.source_id,m.product_id,l.number,l.expiry_date,-sum(m.quantity_milli)\nFROM evsaria_l0.lot_movements m JOIN evsaria_l0.lots l ON l.tenant_id=m.tenant_id AND l.site_id=m.site_id AND l.id=m.lot_id\nWHERE m.tenant_id=@t AND m.site_id=@s AND m.source_id=ANY(@ids)\nGROUP BY m.source_id,m.product_id,l.number,l.expiry_date HAVING -sum(m.quantity_milli)>0\nORDER BY m.source_id,m.product_id,l.number", ("ids", ids.ToArray()));
        await using var r = await c.ExecuteReaderAsync(ct);
        // A NULL expiry date becomes a null DateOnly.
        var uses = new List<ProductionArchiveUse>(); while (await r.ReadAsync(ct)) uses.Add(new(r.GetGuid(0), new LineLot(r.GetGuid(1), r.GetString(2), r.IsDBNull(3) ? null : DateOnly.FromDateTime(r.GetDateTime(3)), r.GetInt64(4)))); return uses;
    }
    /// <summary>
    /// With locked set, FOR UPDATE locks the recipe row until the transaction ends.
    /// </summary>
    public Task<ProductionRecipe?> ProductionRecipeAsync(Guid id, bool locked, CancellationToken ct) => One<ProductionRecipe>("SELECT payload::text FROM evsaria_l0.production_recipes WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
}
