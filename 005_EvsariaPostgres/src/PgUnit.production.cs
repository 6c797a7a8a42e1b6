/*
 * Reads and writes production recipes, production batches, purchase records, quotes and freed
 * document numbers in the evsaria_l0 PostgreSQL schema, through the shared Exec, Cmd, One and Many
 * helpers. Each document is kept as a jsonb payload serialised with Wire.Json, and a few fields
 * are copied into ordinary columns for filtering, ordering and keys. Concurrent writes are
 * detected in SQL: unique violations, version checks and status guards in WHERE clauses that
 * affect no row, each turned into a RuleException with status 409. Per-year document numbers come
 * from counter rows that are upserted and incremented in a single statement.
 */
namespace Evsaria.Postgres;

using Application;
using Core;
using Npgsql;
using System.Data;
using System.Text.Json;

internal sealed partial class PgUnit
{
  /// <summary>
  /// Returns at most 500 recipes for the tenant and site, ordered by id, so the list is stable from
  /// one call to the next.
  /// </summary>
  public Task<IReadOnlyList<ProductionRecipe>> ProductionRecipesAsync(CancellationToken ct)
    => Many<ProductionRecipe>("SELECT payload::text FROM evsaria_l0.production_recipes WHERE tenant_id=@t AND site_id=@s ORDER BY id LIMIT 500", ct);
  /// <summary>
  /// Inserts the recipe's columns in the table's own column order, because the INSERT names no
  /// columns, and stores the full recipe as the payload.
  /// </summary>
  public async Task AddProductionRecipeAsync(ProductionRecipe r, CancellationToken ct)
  {
    try
    {
      // SQLSTATE 23505 is PostgreSQL's unique_violation, so a clash on a unique key becomes a
      // RECIPE_EXISTS conflict with status 409 instead of a raw database error.
      await Exec("INSERT INTO evsaria_l0.production_recipes VALUES(@t,@s,@id,@product,@version,CAST(@json AS jsonb))", ct,
                ("id", r.Id), ("product", r.ProductId), ("version", r.Version), ("json", JsonSerializer.Serialize(r, Wire.Json)));
    }
    catch (PostgresException ex) when (ex.SqlState == "23505") { throw new RuleException("RECIPE_EXISTS", "Une recette existe déjà pour cet article sur ce site. / توجد وصفة من قبل لهذه المادة في هذا الموقع.", 409); }
  }
  /// <summary>
  /// Optimistic concurrency: the row is written only while its stored version still equals
  /// expectedVersion. For example, with expectedVersion 3 and r.Version 4, a writer that already
  /// moved the row to 4 leaves no row matching version=3, so nothing changes.
  /// </summary>
  public async Task UpdateProductionRecipeAsync(ProductionRecipe r, int expectedVersion, CancellationToken ct)
  {
    var changed = await Exec("UPDATE evsaria_l0.production_recipes SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
      ("id", r.Id), ("v", r.Version), ("old", expectedVersion), ("json", JsonSerializer.Serialize(r, Wire.Json)));
    // Zero affected rows means the version moved on or the recipe does not exist for this tenant
    // and site; both cases are reported as VERSION_CONFLICT.
    if (changed != 1) throw new RuleException("VERSION_CONFLICT", "La recette a changé entre-temps. Rechargez la page. / تغيرت الوصفة في الأثناء. أعد تحميل الصفحة.", 409);
  }
  /// <summary>
  /// When locked is true, FOR UPDATE keeps the row locked until the surrounding transaction ends,
  /// so a read-modify-write cannot interleave with another writer.
  /// </summary>
  public Task<ProductionBatch?> ProductionBatchAsync(Guid id, bool locked, CancellationToken ct)
    => One<ProductionBatch>("SELECT payload::text FROM evsaria_l0.production_batches WHERE tenant_id=@t AND site_id=@s AND id=@id"+(locked?" FOR UPDATE":""), ct, ("id", id));
  /// <summary>
  /// Newest batches come first, with id DESC breaking ties on equal created_at, capped at 200 rows.
  /// </summary>
  public Task<IReadOnlyList<ProductionBatch>> ProductionBatchesAsync(CancellationToken ct)
    => Many<ProductionBatch>("SELECT payload::text FROM evsaria_l0.production_batches WHERE tenant_id=@t AND site_id=@s ORDER BY created_at DESC,id DESC LIMIT 200", ct);
  /// <summary>
  /// Unlike recipes and quotes, a duplicate key here is not mapped to a RuleException, so the
  /// PostgresException reaches the caller.
  /// </summary>
  public async Task AddProductionBatchAsync(ProductionBatch b, CancellationToken ct)
    => await Exec("INSERT INTO evsaria_l0.production_batches VALUES(@t,@s,@id,@number,@recipe,@at,CAST(@json AS jsonb))", ct,
      ("id", b.Id), ("number", b.Number), ("recipe", b.RecipeId), ("at", b.CreatedAt), ("json", JsonSerializer.Serialize(b, Wire.Json)));
  /// <summary>
  /// Atomic per-year counter: the first call for a tenant, site and year inserts 1 and returns 1.
  /// Each later call hits ON CONFLICT and adds one to the row, so the second returns 2. The row
  /// lock taken by the upsert keeps two concurrent callers from getting the same number.
  /// </summary>
  public async Task<long> NextProductionBatchNumberAsync(int year, CancellationToken ct)
  {
    await using var cmd=Cmd("INSERT INTO evsaria_l0.production_counters VALUES(@t,@s,@year,1) ON CONFLICT(tenant_id,site_id,year) DO UPDATE SET last_number=evsaria_l0.production_counters.last_number+1 RETURNING last_number",("year",year));
    // The scalar is unboxed straight to long, so last_number must come back as a 64-bit integer.
    return (long)(await cmd.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("Production counter missing"));
  }
  /// <summary>
  /// The new payload is accepted only when the stored state allows it, so a batch that has already
  /// moved on cannot be overwritten with stale data.
  /// </summary>
  public async Task UpdateProductionBatchAsync(ProductionBatch b, CancellationToken ct)
  {
    // The guard reads the stored payload, not the new one. A Draft batch may always be rewritten.
    // A Posted or PartiallyReversed batch may be rewritten only when the new ReversedMilli is
    // strictly greater than the stored reversedMilli: stored 500 with new 800 passes, but a second
    // writer also sending 800 after the first has committed fails. Any other stored status blocks
    // the update.
    var changed=await Exec("UPDATE evsaria_l0.production_batches SET payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND (payload->>'status'='Draft' OR ((payload->>'status' IN ('Posted','PartiallyReversed')) AND @reversed>(payload->>'reversedMilli')::bigint))",ct,
      ("id",b.Id),("json",JsonSerializer.Serialize(b,Wire.Json)),("reversed",b.ReversedMilli));
    // No matching row means the state changed or the batch is missing, and both surface as
    // BATCH_CLOSED with status 409.
    if(changed!=1) throw new RuleException("BATCH_CLOSED","Le lot a déjà changé d’état. / تغيرت حالة الحصة من قبل.",409);
  }
  /// <summary>
  /// Reversals of one batch are returned in time order, with id breaking ties on equal timestamps.
  /// </summary>
  public Task<IReadOnlyList<ProductionBatchReversal>> ProductionBatchReversalsAsync(Guid batchId,CancellationToken ct)
    => Many<ProductionBatchReversal>("SELECT payload::text FROM evsaria_l0.production_reversals WHERE tenant_id=@t AND site_id=@s AND batch_id=@id ORDER BY at,id",ct,("id",batchId));
  public async Task AddProductionBatchReversalAsync(ProductionBatchReversal r,CancellationToken ct)
    => await Exec("INSERT INTO evsaria_l0.production_reversals(tenant_id,site_id,id,batch_id,number,at,payload) VALUES(@t,@s,@id,@batch,@number,@at,CAST(@json AS jsonb))",ct,
      ("id",r.Id),("batch",r.BatchId),("number",r.Number),("at",r.At),("json",JsonSerializer.Serialize(r,Wire.Json)));
  /// <summary>
  /// Collects one bilingual message for each reason that blocks changing the product's nature; an
  /// empty list means none was found. Most counts filter only on tenant_id, so they span every site
  /// of the tenant.
  /// </summary>
  public async Task<IReadOnlyList<string>> ProductNatureBlockersAsync(Guid productId,CancellationToken ct)
  {
    // Binds the product id twice: as a uuid for plain column comparisons, and as a string for
    // jsonb containment, where ids are stored as JSON text.
    async Task<long> N(string sql)
    {
      // Each helper call opens and disposes its own command, so the checks run one after another.
      await using var c=Cmd(sql,("p",productId),("ps",productId.ToString()));
      // A null scalar counts as zero; sum() of a bigint column comes back as numeric.
      return Convert.ToInt64(await c.ExecuteScalarAsync(ct) ?? 0L);
    }
    // to_regclass returns NULL for a missing table instead of raising an error, which lets the
    // optional tables be checked before they are queried.
    async Task<bool> TableExistsAsync(string table)
    {
      await using var c=Cmd("SELECT to_regclass(@name) IS NOT NULL",("name","evsaria_l0."+table));
      return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
    var b=new List<string>();
    // Any non-zero sum blocks, including a negative balance.
    var stock=await N("SELECT COALESCE(sum(quantity_milli),0) FROM evsaria_l0.stocks WHERE tenant_id=@t AND product_id=@p");
    if(stock!=0) b.Add($"il reste {FormatMilli(stock)} en stock (mettez-le à zéro par un inventaire ou une sortie de stock) / بقي {FormatMilli(stock)} في المخزون (اجعله صفرا بجرد أو بإخراج من المخزون)");
    // The warehouse, lot, serial and stocktake checks are skipped entirely when their table does
    // not exist.
    if(await TableExistsAsync("warehouse_stocks"))
    { var warehouse=await N("SELECT COALESCE(sum(quantity_milli),0) FROM evsaria_l0.warehouse_stocks WHERE tenant_id=@t AND product_id=@p"); if(warehouse!=0) b.Add($"il reste {FormatMilli(warehouse)} dans les dépôts secondaires / بقي {FormatMilli(warehouse)} في المستودعات الثانوية"); }
    // Only products whose lot tracking is enabled count here.
    if(await TableExistsAsync("lot_products") && await N("SELECT count(*) FROM evsaria_l0.lot_products WHERE tenant_id=@t AND product_id=@p AND enabled")>0) b.Add("le suivi par lot est activé (désactivez-le dans Lots et péremption) / التتبع بالحصة مفعل (عطّله في الحصص وتاريخ انتهاء الصلاحية)");
    // The enabled flag is read from the JSON payload and cast to boolean.
    if(await TableExistsAsync("serial_products") && await N("SELECT count(*) FROM evsaria_l0.serial_products WHERE tenant_id=@t AND product_id=@p AND (payload->>'enabled')::boolean")>0) b.Add("le suivi par numéro de série est activé (désactivez-le dans Numéros de série) / التتبع بالرقم التسلسلي مفعل (عطّله في الأرقام التسلسلية)");
    // @> matches when any line object contains productId equal to the id string, whatever other
    // keys the line has. Purchase order status is read from the payload, while customer orders
    // below use the status column.
    var orders=await N("SELECT count(*) FROM evsaria_l0.purchase_orders WHERE tenant_id=@t AND payload->>'status' IN ('Ordered','PartiallyReceived') AND payload->'lines' @> jsonb_build_array(jsonb_build_object('productId',@ps))");
    if(orders>0) b.Add($"{orders} commande(s) fournisseur à réceptionner le contiennent / {orders} طلبية (طلبيات) شراء في انتظار الاستلام تحتوي عليها");
    var customerOrders=await N("SELECT count(*) FROM evsaria_l0.customer_orders WHERE tenant_id=@t AND status IN ('Ordered','PartiallyDelivered') AND payload->'lines' @> jsonb_build_array(jsonb_build_object('productId',@ps))");
    if(customerOrders>0) b.Add($"{customerOrders} commande(s) client à livrer le contiennent / {customerOrders} طلبية (طلبيات) زبون في انتظار التسليم تحتوي عليها");
    // A recipe counts both when it produces the product and when the product is one of its
    // components.
    var recipes=await N("SELECT count(*) FROM evsaria_l0.production_recipes WHERE tenant_id=@t AND (product_id=@p OR payload->'components' @> jsonb_build_array(jsonb_build_object('productId',@ps)))");
    if(recipes>0) b.Add($"il figure dans {recipes} recette(s) de fabrication / موجودة في {recipes} وصفة (وصفات) تصنيع");
    // Only lines belonging to stocktakes whose status is Open are counted, found by joining on
    // tenant, site and stocktake id.
    if(await TableExistsAsync("stocktake_lines"))
    { var open=await N("SELECT count(*) FROM evsaria_l0.stocktake_lines l JOIN evsaria_l0.stocktakes s ON s.tenant_id=l.tenant_id AND s.site_id=l.site_id AND s.id=l.stocktake_id WHERE l.tenant_id=@t AND l.product_id=@p AND s.status='Open'"); if(open>0) b.Add($"un inventaire en cours le compte ({open}) / جرد جار يحسبها ({open})"); }
    return b;
  }
  /// <summary>
  /// Lists purchase orders that are recent or still need attention. An order is included if it was
  /// ordered since the cut-off or is still open. It is also included if it has an unpaid,
  /// uncancelled or recent invoice, a recent receipt, a receipt with no live invoice, or a recent
  /// supplier return.
  /// </summary>
  public async Task<IReadOnlyList<PurchaseOrder>> PurchaseOrdersForListAsync(DateTimeOffset since, CancellationToken ct)
  {
    // The reversals table may not exist yet, so it is probed before the query text is built.
    var reversals=await ReceiptReversalsReadyAsync(ct);
    const string sql = "SELECT o.payload::text FROM evsaria_l0.purchase_orders o WHERE o.tenant_id=@t AND o.site_id=@s AND ("+
      "(o.payload->>'orderedAt')::timestamptz>=@since OR o.payload->>'status' IN ('Ordered','PartiallyReceived')"+
      " OR o.id IN (SELECT i.order_id FROM evsaria_l0.supplier_invoices i WHERE i.tenant_id=@t AND i.site_id=@s"+
      "    AND (i.payload->>'status' NOT IN ('Paid','Cancelled') OR (i.payload->>'invoiceDate')::timestamptz>=@since))"+
      " OR o.id IN (SELECT r.order_id FROM evsaria_l0.purchase_receipts r WHERE r.tenant_id=@t AND r.site_id=@s AND (r.received_at>=@since"+
      "    OR NOT EXISTS(SELECT 1 FROM evsaria_l0.supplier_invoices i WHERE i.tenant_id=r.tenant_id AND i.site_id=r.site_id AND i.order_id=r.order_id AND i.payload->>'status'<>'Cancelled')))"+
      " OR o.id IN (SELECT r.order_id FROM evsaria_l0.supplier_returns x JOIN evsaria_l0.purchase_receipts r ON r.tenant_id=x.tenant_id AND r.site_id=x.site_id AND r.id=x.receipt_id"+
      "    WHERE x.tenant_id=@t AND x.site_id=@s AND x.at>=@since)"+
      " {{REVERSALS}})"+
      "ORDER BY (o.payload->>'orderedAt')::timestamptz DESC,o.id DESC";
    // {{REVERSALS}} becomes an extra OR clause only when the reversals table exists, and otherwise
    // an empty string. The cut-off is bound as a UTC DateTime.
    return await Many<PurchaseOrder>(sql.Replace("{{REVERSALS}}", reversals ? "OR o.id IN (SELECT v.order_id FROM evsaria_l0.purchase_receipt_reversals v WHERE v.tenant_id=@t AND v.site_id=@s AND v.at>=@since)" : ""), ct, ("since", since.UtcDateTime));
  }
  public Task<IReadOnlyList<PurchaseReceipt>> PurchaseReceiptsOfOrdersAsync(IReadOnlyList<Guid> orderIds,CancellationToken ct)
    => Many<PurchaseReceipt>("SELECT payload::text FROM evsaria_l0.purchase_receipts WHERE tenant_id=@t AND site_id=@s AND order_id=ANY(@ids) ORDER BY received_at,id",ct,("ids", orderIds.ToArray()));
  public Task<IReadOnlyList<SupplierInvoice>> PurchaseInvoicesOfOrdersAsync(IReadOnlyList<Guid> orderIds,CancellationToken ct)
    => Many<SupplierInvoice>("SELECT payload::text FROM evsaria_l0.supplier_invoices WHERE tenant_id=@t AND site_id=@s AND order_id=ANY(@ids) ORDER BY id",ct,("ids", orderIds.ToArray()));
  public Task<IReadOnlyList<SupplierReturn>> SupplierReturnsOfReceiptsAsync(IReadOnlyList<Guid> receiptIds,CancellationToken ct)
    => Many<SupplierReturn>("SELECT payload::text FROM evsaria_l0.supplier_returns WHERE tenant_id=@t AND site_id=@s AND receipt_id=ANY(@ids) ORDER BY at,id",ct,("ids", receiptIds.ToArray()));
  public Task<IReadOnlyList<SupplierCredit>> SupplierCreditsOfSuppliersAsync(IReadOnlyList<Guid> supplierIds,CancellationToken ct)
    => Many<SupplierCredit>("SELECT payload::text FROM evsaria_l0.supplier_credits WHERE tenant_id=@t AND site_id=@s AND supplier_id=ANY(@ids) ORDER BY at,id",ct,("ids", supplierIds.ToArray()));
  public Task<PurchaseRequest?> PurchaseRequestAsync(Guid id, CancellationToken ct)
    => One<PurchaseRequest>("SELECT payload::text FROM evsaria_l0.purchase_requests WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));
  public Task<IReadOnlyList<PurchaseRequest>> PurchaseRequestsAsync(CancellationToken ct)
    => Many<PurchaseRequest>("SELECT payload::text FROM evsaria_l0.purchase_requests WHERE tenant_id=@t AND site_id=@s ORDER BY created_at DESC,id LIMIT 200", ct);
  /// <summary>
  /// Upsert keyed on tenant, site and id: a repeat save replaces only the payload, so created_at
  /// keeps the value from the first insert.
  /// </summary>
  public async Task SavePurchaseRequestAsync(PurchaseRequest value, CancellationToken ct)
    => await Exec(@"INSERT INTO evsaria_l0.purchase_requests(tenant_id,site_id,id,created_at,payload) VALUES(@t,@s,@id,@at,CAST(@json AS jsonb))
        ON CONFLICT(tenant_id,site_id,id) DO UPDATE SET payload=excluded.payload", ct,
      ("id",value.Id),("at",value.CreatedAt.UtcDateTime),("json",JsonSerializer.Serialize(value,Wire.Json)));
  /// <summary>
  /// locked adds FOR UPDATE, as for batches, so the quote row stays locked until the surrounding
  /// transaction ends.
  /// </summary>
  public Task<Quote?> QuoteAsync(Guid id, bool locked = false, CancellationToken ct = default)
    => One<Quote>("SELECT payload::text FROM evsaria_l0.quotes WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
  /// <summary>
  /// Ordered by number and then id, with no row limit.
  /// </summary>
  public Task<IReadOnlyList<Quote>> QuotesAsync(CancellationToken ct)
    => Many<Quote>("SELECT payload::text FROM evsaria_l0.quotes WHERE tenant_id=@t AND site_id=@s ORDER BY number,id", ct);

  /// <summary>
  /// Status and version are also stored as columns, so the later update can check the version in
  /// SQL.
  /// </summary>
  public async Task AddQuoteAsync(Quote quote, CancellationToken ct)
  {
    try
    {
      await Exec("INSERT INTO evsaria_l0.quotes(tenant_id,site_id,id,customer_id,number,version,status,payload) VALUES(@t,@s,@id,@customer,@number,@version,@status,CAST(@json AS jsonb))", ct,
        ("id", quote.Id), ("customer", quote.CustomerId), ("number", quote.Number), ("version", quote.Version), ("status", quote.Status), ("json", JsonSerializer.Serialize(quote, Wire.Json)));
    }
    catch (PostgresException ex) when (ex.SqlState == "23505")
    { throw new RuleException("DUPLICATE_QUOTE", "Ce devis existe déjà. / عرض السعر هذا موجود من قبل.", 409); }
  }

  /// <summary>
  /// The update applies only while the stored version equals expectedVersion; otherwise no row
  /// changes and VERSION_CONFLICT is thrown.
  /// </summary>
  public async Task UpdateQuoteAsync(Quote quote, int expectedVersion, CancellationToken ct)
  {
    // draft_id and sale_id are extracted from the same JSON text, so a payload without draftId or
    // saleId sets that column to NULL.
    await using var cmd = Cmd("UPDATE evsaria_l0.quotes SET number=@number,version=@version,status=@status,payload=CAST(@json AS jsonb),draft_id=(CAST(@json AS jsonb)->>'draftId')::uuid,sale_id=(CAST(@json AS jsonb)->>'saleId')::uuid WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@expected",
      ("number", quote.Number), ("version", quote.Version), ("status", quote.Status), ("json", JsonSerializer.Serialize(quote, Wire.Json)),
      ("id", quote.Id), ("expected", expectedVersion));
    if (await cmd.ExecuteNonQueryAsync(ct) != 1) throw new RuleException("VERSION_CONFLICT", "Le devis a changé. / تغير عرض السعر.", 409);
  }
  /// <summary>
  /// Merges freed numbers from three sources. Quotes (DV) carry their freed metadata in the
  /// payload. Customer orders (CC) and deliveries (BL) take the time and reason from their latest
  /// audit row.
  /// </summary>
  public async Task<IReadOnlyList<FreedNumber>> FreedNumbersAsync(CancellationToken ct)
  {
    // Only quotes whose payload has an originalNumber key are read, newest freed first, capped at
    // 500.
    var q=await Many<Quote>("SELECT payload::text FROM evsaria_l0.quotes WHERE tenant_id=@t AND site_id=@s AND payload ? 'originalNumber' ORDER BY (payload->>'numberFreedAt')::timestamptz DESC NULLS LAST,number LIMIT 500",ct);
    var all=q.Select(q=>new FreedNumber("DV",q.Id,q.Number,q.OriginalNumber!,q.ReplacedById,q.NumberFreedAt,q.NumberFreedBy,q.NumberFreedReason)).ToList();
    // For orders and deliveries, the time is the newest audit row whose action starts with
    // document.number.freed:, and the reason is the second ' | '-separated part of that action.
    // The trailing LIMIT 500 applies to the whole UNION ALL.
    await using var c=Cmd("SELECT 'CC',o.id,o.number,o.payload->>'originalNumber',(SELECT a.at FROM evsaria_l0.audit a WHERE a.tenant_id=o.tenant_id AND a.site_id=o.site_id AND a.entity_id=o.id AND a.action LIKE 'document.number.freed:%' ORDER BY a.at DESC LIMIT 1),(SELECT split_part(a.action,' | ',2) FROM evsaria_l0.audit a WHERE a.tenant_id=o.tenant_id AND a.site_id=o.site_id AND a.entity_id=o.id AND a.action LIKE 'document.number.freed:%' ORDER BY a.at DESC LIMIT 1) FROM evsaria_l0.customer_orders o WHERE o.tenant_id=@t AND o.site_id=@s AND o.payload ? 'originalNumber' UNION ALL SELECT 'BL',d.id,d.number,d.payload->>'originalNumber',(SELECT a.at FROM evsaria_l0.audit a WHERE a.tenant_id=d.tenant_id AND a.site_id=d.site_id AND a.entity_id=d.id AND a.action LIKE 'document.number.freed:%' ORDER BY a.at DESC LIMIT 1),(SELECT split_part(a.action,' | ',2) FROM evsaria_l0.audit a WHERE a.tenant_id=d.tenant_id AND a.site_id=d.site_id AND a.entity_id=d.id AND a.action LIKE 'document.number.freed:%' ORDER BY a.at DESC LIMIT 1) FROM evsaria_l0.customer_deliveries d WHERE d.tenant_id=@t AND d.site_id=@s AND d.payload ? 'originalNumber' LIMIT 500");
    // ReplacedById and the freeing user are not available for orders and deliveries, so they are
    // set to null, and a missing originalNumber becomes an empty string.
    await using var r=await c.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))
      all.Add(new FreedNumber(r.GetString(0),r.GetGuid(1),r.GetString(2),r.IsDBNull(3)?"":r.GetString(3),null,r.IsDBNull(4)?null:r.GetFieldValue<DateTimeOffset>(4),null,r.IsDBNull(5)?null:r.GetString(5)));
    // Sorts all sources together by time, newest first; entries with no time sort last, because
    // nullable comparison ranks null below every value.
    return all.OrderByDescending(x=>x.At).ToArray();
  }

  /// <summary>
  /// Works like the production counter, but on the quote counter row for the tenant, site and year.
  /// </summary>
  public async Task<long> NextQuoteNumberAsync(int year, CancellationToken ct)
  {
    await using var cmd = Cmd("INSERT INTO evsaria_l0.quote_counters VALUES(@t,@s,@year,1) ON CONFLICT(tenant_id,site_id,year) DO UPDATE SET last_number=evsaria_l0.quote_counters.last_number+1 RETURNING last_number", ("year", year));
    return (long)(await cmd.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("Numérotation indisponible."));
  }
  /// <summary>
  /// Reports whether the receipt reversals table exists, using to_regclass so a missing table
  /// returns false instead of raising an error.
  /// </summary>
  public async Task<bool> ReceiptReversalsReadyAsync(CancellationToken ct)
  { await using var c=Cmd("SELECT to_regclass('evsaria_l0.purchase_receipt_reversals') IS NOT NULL"); return (bool)(await c.ExecuteScalarAsync(ct))!; }
  /// <summary>
  /// Archives a receipt by first writing a reversal record that carries its snapshot, then deleting
  /// the live receipt row.
  /// </summary>
  public async Task ArchiveReceiptAsync(PurchaseReceiptReversal v, CancellationToken ct)
  {
    await Exec("INSERT INTO evsaria_l0.purchase_receipt_reversals(tenant_id,site_id,id,receipt_id,order_id,at,payload) VALUES(@t,@s,@id,@r,@o,@at,CAST(@json AS jsonb))",ct,
      ("id",v.Id),("r",v.Receipt.Id),("o",v.Receipt.PurchaseOrderId),("at",v.At),("json",JsonSerializer.Serialize(v,Wire.Json)));
    // If the delete removes anything other than exactly one row, the receipt has already changed
    // and VERSION_CONFLICT is thrown. The insert above is undone only when both statements run in
    // one transaction that is rolled back.
    if(await Exec("DELETE FROM evsaria_l0.purchase_receipts WHERE tenant_id=@t AND site_id=@s AND id=@id",ct,("id",v.Receipt.Id))!=1) throw new RuleException("VERSION_CONFLICT","Cette réception a changé : rechargez la page. / تغير هذا الاستلام: أعد تحميل الصفحة.",409);
  }
}
