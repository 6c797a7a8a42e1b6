/*
 * Back-office reads for the catalogue, the stock list, stock movements, customer sale dates and
 * customer payments, plus claiming a fiscal number, finding a product's last receipt and reading a
 * document's fiscal-chain hash. The catalogue and stock lists share BoProductRowsAsync, and BoItem
 * and BoText shape its rows. The queries bind only their own parameters and rely on Cmd for @t and
 * @s. Optional tables are checked with TableReadyAsync before they are used.
 */
namespace Evsaria.Postgres;

using Evsaria.Application;
using Evsaria.Core;
using System.Text.Json;

// Back-office reads of Commerce.0-49, on the products, stocks, identifiers, movements,
// sales and payments tables of the base schema.
internal sealed partial class PgUnit
{
  // One undeleted product with its stock on this site, barcode, reorder rule and lot flag.
  private async Task<IReadOnlyList<(Product P, JsonElement Raw, long Stock, string Barcode, ReorderRule? Rule, bool Lots)>> BoProductRowsAsync(string where, CancellationToken ct, params (string Name, object Value)[] parameters)
  {
    // When reorder_rules or lot_products is absent, the query selects NULL or false in its place,
    // so the column positions read below stay the same.
    var rules = await TableReadyAsync("reorder_rules", ct);
    var lots = await TableReadyAsync("lot_products", ct);
    // where is appended after the archived filter, so callers pass text that starts with AND or
    // ORDER BY and carries their own LIMIT. The LEFT JOIN keeps a product with no stock row here
    // as 0. A product with no barcode gets '', and one with several gets one of them in no set
    // order.
    await using var c = Cmd($"""
      SELECT p.payload::text,COALESCE(st.quantity_milli,0),
        COALESCE((SELECT i.value_norm FROM evsaria_l0.identifiers i WHERE i.tenant_id=p.tenant_id AND i.product_id=p.id AND i.kind='barcode' LIMIT 1),''),
        {(rules ? "(SELECT r.payload::text FROM evsaria_l0.reorder_rules r WHERE r.tenant_id=p.tenant_id AND r.site_id=@s AND r.product_id=p.id)" : "NULL")},
        {(lots ? "COALESCE((SELECT l.enabled FROM evsaria_l0.lot_products l WHERE l.tenant_id=p.tenant_id AND l.site_id=@s AND l.product_id=p.id),false)" : "false")}
      FROM evsaria_l0.products p LEFT JOIN evsaria_l0.stocks st ON st.tenant_id=p.tenant_id AND st.site_id=@s AND st.product_id=p.id
      WHERE p.tenant_id=@t AND NOT COALESCE((p.payload->>'archived')::boolean,false) {where}
      """, parameters);
    var rows = new List<(Product, JsonElement, long, string, ReorderRule?, bool)>();
    await using var r = await c.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct))
    {
      var json = r.GetString(0);
      // The payload is read both as a Product and as a raw JsonElement, so BoText can read keys
      // such as nameAr and location straight from the JSON.
      rows.Add((JsonSerializer.Deserialize<Product>(json, Wire.Json)!, JsonDocument.Parse(json).RootElement, r.GetInt64(1), r.GetString(2),
        r.IsDBNull(3) ? null : JsonSerializer.Deserialize<ReorderRule>(r.GetString(3), Wire.Json), r.GetBoolean(4)));
    }
    return rows;
  }

  /// <summary>
  /// Gives '' when the key is absent or is not a JSON string.
  /// </summary>
  private static string BoText(JsonElement raw, string key) => raw.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
  // The pack size is the first packaging's quantity, 1 unit (1000 milli) without one.
  private static long BoPack(Product p) => p.Packagings is { Count: > 0 } k ? k[0].QuantityMilli : 1000;

  /// <summary>
  /// A missing family gives '' and missing tariffs give an empty list. BoPack gives 12000 for a
  /// first packaging of 12000 milli (12 units), and 1000 when there is no packaging.
  /// </summary>
  private static BoCatalogItem BoItem((Product P, JsonElement Raw, long Stock, string Barcode, ReorderRule? Rule, bool Lots) x) =>
    new(x.P.Id, x.P.Reference, x.P.Name, BoText(x.Raw, "nameAr"), x.P.Classification?.Family ?? "", x.P.Unit, x.P.TrackStock, x.P.PriceMinor,
      x.P.TaxBps, x.P.Version, x.P.Tariffs ?? [], x.Barcode, x.Stock, BoPack(x.P), BoText(x.Raw, "location"), x.P.CostMinor);

  /// <summary>
  /// Capped at 5000 rows, ordered by normalised name with id breaking ties. The rule fields are
  /// null when there is no rule or no rule table, and an empty location becomes null.
  /// </summary>
  public async Task<IReadOnlyList<BoStockProduct>> BoStockProductsAsync(CancellationToken ct) =>
    (await BoProductRowsAsync("ORDER BY p.name_norm,p.id LIMIT 5000", ct)).Select(x => new BoStockProduct(x.P.Id, x.P.Reference, x.P.Name,
      BoText(x.Raw, "nameAr"), x.P.Classification?.Family ?? "", x.P.Unit, x.Stock, x.Rule?.MinMilli, x.Rule?.TargetMilli, x.P.CostMinor, x.P.TaxBps,
      x.Rule?.SupplierId, BoPack(x.P), x.Lots, BoText(x.Raw, "location") is { Length: > 0 } l ? l : null, x.P.Version)).ToArray();

  public async Task<IReadOnlyList<BoCatalogItem>> BoCatalogAsync(CancellationToken ct) =>
    (await BoProductRowsAsync("ORDER BY p.name_norm,p.id LIMIT 5000", ct)).Select(BoItem).ToArray();

  public async Task<(IReadOnlyList<BoCatalogItem> Rows, long Total, IReadOnlyList<string>? Families)> BoCatalogSearchAsync(string search, string family, int offset, int limit, bool withFamilies, CancellationToken ct)
  {
    // The search matches the normalised reference or name, or a barcode; the family filter is exact.
    const string filter = """
      AND (@q='' OR p.reference_norm LIKE '%'||@q||'%' OR p.name_norm LIKE '%'||@q||'%'
        OR EXISTS(SELECT 1 FROM evsaria_l0.identifiers i WHERE i.tenant_id=p.tenant_id AND i.product_id=p.id AND i.value_norm=@q))
      AND (@f='' OR COALESCE(p.payload->'classification'->>'family','')=@f)
      """;
    // An empty normalised search matches every product. Otherwise it must be a substring of the
    // reference or the name, or exactly equal to a barcode.
    var q = Rules.Normalize(search);
    var rows = (await BoProductRowsAsync(filter + " ORDER BY p.name_norm,p.id OFFSET @o LIMIT @n", ct, ("q", q), ("f", family), ("o", offset), ("n", limit))).Select(BoItem).ToArray();
    // The count reuses the filter without paging, so Total counts every match. For example, Total
    // can be 137 while offset 40 and limit 20 return matches 41 to 60.
    await using var c = Cmd("SELECT count(*) FROM evsaria_l0.products p WHERE p.tenant_id=@t AND NOT COALESCE((p.payload->>'archived')::boolean,false) " + filter, ("q", q), ("f", family));
    var total = (long)(await c.ExecuteScalarAsync(ct))!;
    if (!withFamilies) return (rows, total, null);
    var families = new List<string>();
    // Families ignore the search and family filters: they are all the distinct non-empty families
    // of unarchived products, sorted. They are null when not requested.
    await using var fc = Cmd("""
      SELECT DISTINCT p.payload->'classification'->>'family' f FROM evsaria_l0.products p
      WHERE p.tenant_id=@t AND NOT COALESCE((p.payload->>'archived')::boolean,false) AND COALESCE(p.payload->'classification'->>'family','')<>'' ORDER BY 1
      """);
    await using (var r = await fc.ExecuteReaderAsync(ct)) while (await r.ReadAsync(ct)) families.Add(r.GetString(0));
    return (rows, total, families);
  }

  public async Task<(IReadOnlyList<BoMovement> Movements, bool Truncated)> BoMovementsAsync(DateTimeOffset from, Guid? productId, int limit, CancellationToken ct)
  {
    // One row more than the limit tells whether the list was cut.
    await using var c = Cmd("""
      SELECT m.id,m.at,m.product_id,m.kind,m.quantity_milli,COALESCE(p.payload->>'reference',''),m.source_id
      FROM evsaria_l0.movements m LEFT JOIN evsaria_l0.products p ON p.tenant_id=m.tenant_id AND p.id=m.product_id
      WHERE m.tenant_id=@t AND m.site_id=@s AND m.at>=@f AND (@p::uuid IS NULL OR m.product_id=@p::uuid)
      ORDER BY m.at DESC,m.id LIMIT @n
      """, ("f", from.UtcDateTime), ("p", (object?)productId ?? DBNull.Value), ("n", limit + 1));
    var list = new List<BoMovement>();
    await using var r = await c.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct))
      list.Add(new BoMovement(r.GetGuid(0), r.GetFieldValue<DateTimeOffset>(1), r.GetGuid(2), r.GetString(3), r.GetInt64(4), r.GetString(5), null, "", r.GetGuid(6)));
    // For example, with limit 50, reading 51 rows sets Truncated to true and only the first 50 are
    // returned.
    var truncated = list.Count > limit;
    return (truncated ? list.Take(limit).ToArray() : list, truncated);
  }

  /// <summary>
  /// aggregate is spliced into the SQL; the wrappers below pass min or max. The result has one
  /// entry per customer. Cancelled sales, sales without a customer and rows with no status are left
  /// out, because &lt;&gt; compared with NULL is not true.
  /// </summary>
  private async Task<IReadOnlyDictionary<Guid, DateTimeOffset>> BoSaleDatesAsync(string aggregate, CancellationToken ct)
  {
    await using var c = Cmd($"SELECT customer_id,{aggregate}(posted_at) FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND customer_id IS NOT NULL AND payload->>'status'<>'Cancelled' GROUP BY customer_id");
    var result = new Dictionary<Guid, DateTimeOffset>();
    await using var r = await c.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct)) result[r.GetGuid(0)] = r.GetFieldValue<DateTimeOffset>(1);
    return result;
  }
  public Task<IReadOnlyDictionary<Guid, DateTimeOffset>> BoFirstSalesAsync(CancellationToken ct) => BoSaleDatesAsync("min", ct);
  public Task<IReadOnlyDictionary<Guid, DateTimeOffset>> BoLastSalesAsync(CancellationToken ct) => BoSaleDatesAsync("max", ct);

  // The payments table keeps no reference: it is left empty.
  public async Task<IReadOnlyList<BoCustomerPayment>> BoCustomerPaymentsAsync(DateTimeOffset from, CancellationToken ct)
  {
    // Lists only payments tied to a sale that has a customer, newest first and capped at 5000;
    // each payment carries its sale number.
    await using var c = Cmd("""
      SELECT y.id,y.at,s.customer_id,y.kind,'',y.amount_minor,s.number
      FROM evsaria_l0.payments y JOIN evsaria_l0.sales s ON s.tenant_id=y.tenant_id AND s.site_id=y.site_id AND s.id=y.sale_id
      WHERE y.tenant_id=@t AND y.site_id=@s AND y.at>=@f AND s.customer_id IS NOT NULL ORDER BY y.at DESC,y.id LIMIT 5000
      """, ("f", from.UtcDateTime));
    var list = new List<BoCustomerPayment>();
    await using var r = await c.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct)) list.Add(new(r.GetGuid(0), r.GetFieldValue<DateTimeOffset>(1), r.GetGuid(2), r.GetString(3), r.GetString(4), r.GetInt64(5), r.GetString(6)));
    return list;
  }

  // A fiscal number is free when no sale carries it and the fiscal_numbers registry (FiscalDocsSchema) takes it.
  public async Task<bool> ClaimFiscalNumberAsync(string kind, string number, CancellationToken ct)
  {
    // Any sale on this site that already uses the number refuses the claim.
    await using (var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND number=@n)", ("n", number)))
      if ((bool)(await c.ExecuteScalarAsync(ct))!) return false;
    // Without the registry table, the sales check alone decides and nothing is reserved.
    if (!await TableReadyAsync("fiscal_numbers", ct)) return true;
    // ON CONFLICT DO NOTHING adds no row for a number that is already registered, so only an
    // insert count of 1 means this call took the number.
    return await Exec("INSERT INTO evsaria_l0.fiscal_numbers(tenant_id,site_id,number,kind) VALUES(@t,@s,@n,@k) ON CONFLICT DO NOTHING", ct,
      ("n", number), ("k", kind)) == 1;
  }

  // The newest purchase receipt carrying the product, and the rate its line recorded (none on plain receipt lines).
  public async Task<(DateTimeOffset At, int? TaxBps)?> LastReceiptOfAsync(Guid productId, CancellationToken ct)
  {
    // Each receipt's lines are expanded so the product can match any line. Ties on received_at
    // have no set order.
    await using var c = Cmd("""
      SELECT r.received_at,(l->>'taxBps')::int FROM evsaria_l0.purchase_receipts r CROSS JOIN LATERAL jsonb_array_elements(r.payload->'lines') l
      WHERE r.tenant_id=@t AND r.site_id=@s AND (l->>'productId')::uuid=@p ORDER BY r.received_at DESC LIMIT 1
      """, ("p", productId));
    await using var r = await c.ExecuteReaderAsync(ct);
    // Null when the product was never received here. TaxBps is null when the matching line lacks
    // taxBps.
    if (!await r.ReadAsync(ct)) return null;
    return (r.GetFieldValue<DateTimeOffset>(0), r.IsDBNull(1) ? null : r.GetInt32(1));
  }

  // The hash of a document's link in the fiscal chain (FiscalControlsSchema), null when it is not chained.
  public async Task<string?> FiscalFingerprintAsync(Guid docId, CancellationToken ct)
  {
    if (!await TableReadyAsync("fiscal_chain", ct)) return null;
    // The link with the highest seq is taken. No table, no row or a NULL hash all give null.
    await using var c = Cmd("SELECT hash FROM evsaria_l0.fiscal_chain WHERE tenant_id=@t AND site_id=@s AND doc_id=@doc ORDER BY seq DESC LIMIT 1", ("doc", docId));
    return await c.ExecuteScalarAsync(ct) as string;
  }
}
