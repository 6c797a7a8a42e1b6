/*
 * Runs the PostgreSQL reads and writes behind the product catalogue page and board counts, cheque
 * re-presentations, the company profile with its logo and stamp, and the container corrections
 * tied to returns. Catalogue queries build SQL text from fixed fragments and pass user values only
 * as parameters, scoped to the tenant and, for stock and profile data, the site. Container
 * corrections are held in memory in `_containerCorrections`, keyed by source id, with
 * `_containerCorrectionReturn` marking the one now waiting for its return. Callers must run
 * `PrepareContainerCorrectionAsync`, then bind the return and the replacement, then
 * `CompleteContainerCorrectionAsync`.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit, IUnitOfWork, IAsyncDisposable {
  /// <summary>
  /// Returns one page of products plus the total match count, so the caller can page without a
  /// second request. Both queries share the same WHERE text and parameters, so the count always
  /// matches the filter behind the page.
  /// </summary>
  public async Task<(IReadOnlyList<Product> Rows, long Total)> CataloguePageAsync(CatalogueQuery q, CancellationToken ct) {
    // Each board state adds a filter, and all three exclude products whose trimmed,
    // NFKC-normalised, upper-cased family is in `@sys`. "marge" keeps priced products whose margin
    // is below `@bps` basis points, with VAT removed from the price when `@extract` is set. For
    // example, price 12000 with taxBps 2000 gives round(12000*10000/12000) = 10000 net; with cost
    // 8000, (10000-8000)*10000 = 20,000,000, which is below 2500*10000, so it is listed. An
    // unknown state adds nothing.
    var state = q.State switch {
      "rupture" => " AND COALESCE((p.payload->>'trackStock')::boolean,false) AND COALESCE((SELECT st.quantity_milli FROM evsaria_l0.stocks st WHERE st.tenant_id=p.tenant_id AND st.site_id=@s AND st.product_id=p.id),0)<=0 AND NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")=ANY(@sys))",
      "sans-cout" => " AND COALESCE((p.payload->>'trackStock')::boolean,false) AND COALESCE((p.payload->>'costMinor')::bigint,0)=0 AND NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")=ANY(@sys))",
      "marge" => " AND COALESCE((p.payload->>'costMinor')::bigint,0)>0 AND (CASE WHEN @extract AND COALESCE((p.payload->>'taxBps')::integer,0)>0 THEN round(COALESCE((p.payload->>'priceMinor')::bigint,0)*10000.0/(10000+COALESCE((p.payload->>'taxBps')::integer,0))) ELSE COALESCE((p.payload->>'priceMinor')::bigint,0) END)>0 AND ((CASE WHEN @extract AND COALESCE((p.payload->>'taxBps')::integer,0)>0 THEN round(COALESCE((p.payload->>'priceMinor')::bigint,0)*10000.0/(10000+COALESCE((p.payload->>'taxBps')::integer,0))) ELSE COALESCE((p.payload->>'priceMinor')::bigint,0) END)-COALESCE((p.payload->>'costMinor')::bigint,0))*10000<@bps*(CASE WHEN @extract AND COALESCE((p.payload->>'taxBps')::integer,0)>0 THEN round(COALESCE((p.payload->>'priceMinor')::bigint,0)*10000.0/(10000+COALESCE((p.payload->>'taxBps')::integer,0))) ELSE COALESCE((p.payload->>'priceMinor')::bigint,0) END) AND NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE \"pg_c_utf8\")=ANY(@sys))",
      _ => "",
    };
    // An empty search or filter turns its clause off. The search matches the normalised reference,
    // the name or any identifier by substring. `@archived` is "include" for every product;
    // otherwise it keeps archived products only when it is "only" and active ones for any other
    // value.
    var where = """
      FROM evsaria_l0.products p WHERE p.tenant_id=@t
      AND (@q='' OR strpos(p.reference_norm,@q)>0 OR strpos(p.name_norm,@q)>0 OR EXISTS(SELECT 1 FROM evsaria_l0.identifiers i WHERE i.tenant_id=p.tenant_id AND i.product_id=p.id AND strpos(i.value_norm,@q)>0))
      AND (@family='' OR upper(normalize(COALESCE(p.payload->'classification'->>'family',''),NFKC) COLLATE "pg_c_utf8")=upper(@family COLLATE "pg_c_utf8"))
      AND (@archived='include' OR COALESCE((p.payload->>'archived')::boolean,false)=(@archived='only'))
      AND (NOT @empty OR COALESCE(p.payload->'classification'->>'family','')='')
      AND (@s1='' OR strpos(upper(normalize(COALESCE(p.payload->'classification'->>'spec1',''),NFKC) COLLATE "pg_c_utf8"),upper(@s1 COLLATE "pg_c_utf8"))>0)
      AND (@s2='' OR strpos(upper(normalize(COALESCE(p.payload->'classification'->>'spec2',''),NFKC) COLLATE "pg_c_utf8"),upper(@s2 COLLATE "pg_c_utf8"))>0)
      AND (@s3='' OR strpos(upper(normalize(COALESCE(p.payload->'classification'->>'spec3',''),NFKC) COLLATE "pg_c_utf8"),upper(@s3 COLLATE "pg_c_utf8"))>0)
      """ + state;
    var args = new List<(string Key, object? Value)> { ("q", q.Search), ("family", q.Family), ("s1", q.Spec1), ("s2", q.Spec2), ("s3", q.Spec3), ("empty", q.Unclassified), ("offset", q.Offset), ("limit", q.Limit), ("archived", q.Archived) };
    // Only the state fragments use `@sys`, so it is added only when a state fragment was chosen.
    if (state != "") args.Add(("sys", BoardSystemKeys));
    if (q.State == "marge") {
      args.Add(("bps", q.MarginBps));
      args.Add(("extract", q.ExtractVat));
    }
    // The count runs first with the full argument list, and the page query reuses the same
    // arguments.
    using var count = Cmd("SELECT count(*) " + where, [.. args]);
    var total = (long)(await count.ExecuteScalarAsync(ct) ?? 0L);
    // Ordering by id after the reference gives equal references a fixed order, so OFFSET/LIMIT
    // pages do not overlap or skip rows.
    return (await Many<Product>("SELECT p.payload::text " + where + " ORDER BY p.reference_norm,p.id OFFSET @offset LIMIT @limit", ct, [.. args]), total);
  }
  /// <summary>
  /// Counts every board bucket for the tenant in one pass, using FILTER clauses. The seven results
  /// are, in order: active, archived, active without a family, active not stock-tracked, active out
  /// of stock at the site, active tracked with no cost, and active below the margin. The last four
  /// leave out system families, and the margin test matches the "marge" state in
  /// `CataloguePageAsync`.
  /// </summary>
  public async Task<CatalogueBoardCounts> CatalogueBoardAsync(int marginBps, bool extractVat, CancellationToken ct) {
    const string extractedExpression = "(CASE WHEN @extract AND COALESCE((p.payload->>'taxBps')::integer,0)>0 THEN round(COALESCE((p.payload->>'priceMinor')::bigint,0)*10000.0/(10000+COALESCE((p.payload->>'taxBps')::integer,0))) ELSE COALESCE((p.payload->>'priceMinor')::bigint,0) END)";
    await using var c = Cmd($"""
      SELECT count(*) FILTER(WHERE NOT COALESCE((p.payload->>'archived')::boolean,false)),count(*) FILTER(WHERE NOT (NOT COALESCE((p.payload->>'archived')::boolean,false))),
       count(*) FILTER(WHERE NOT COALESCE((p.payload->>'archived')::boolean,false) AND COALESCE(p.payload->'classification'->>'family','')=''),
       count(*) FILTER(WHERE NOT COALESCE((p.payload->>'archived')::boolean,false) AND NOT COALESCE((p.payload->>'trackStock')::boolean,false) AND NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE "pg_c_utf8")=ANY(@sys))),
       count(*) FILTER(WHERE NOT COALESCE((p.payload->>'archived')::boolean,false) AND COALESCE((p.payload->>'trackStock')::boolean,false) AND COALESCE((SELECT st.quantity_milli FROM evsaria_l0.stocks st WHERE st.tenant_id=p.tenant_id AND st.site_id=@s AND st.product_id=p.id),0)<=0 AND NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE "pg_c_utf8")=ANY(@sys))),
       count(*) FILTER(WHERE NOT COALESCE((p.payload->>'archived')::boolean,false) AND COALESCE((p.payload->>'trackStock')::boolean,false) AND COALESCE((p.payload->>'costMinor')::bigint,0)=0 AND NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE "pg_c_utf8")=ANY(@sys))),
       count(*) FILTER(WHERE NOT COALESCE((p.payload->>'archived')::boolean,false) AND COALESCE((p.payload->>'costMinor')::bigint,0)>0 AND {extractedExpression}>0 AND ({extractedExpression}-COALESCE((p.payload->>'costMinor')::bigint,0))*10000<@bps*{extractedExpression} AND NOT (COALESCE(p.payload->'classification'->>'family','')<>'' AND upper(btrim(normalize(p.payload->'classification'->>'family',NFKC)) COLLATE "pg_c_utf8")=ANY(@sys)))
      FROM evsaria_l0.products p WHERE p.tenant_id=@t
      """,
      ("sys", BoardSystemKeys), ("bps", marginBps), ("extract", extractVat));
    await using var r = await c.ExecuteReaderAsync(ct);
    // An aggregate with no GROUP BY always yields exactly one row, so the read is not checked.
    await r.ReadAsync(ct);
    // Column order must match the positional constructor of `CatalogueBoardCounts`.
    return new(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6));
  }
  public async Task<bool> ChequeRepresentationsReadyAsync(CancellationToken ct) {
    // `to_regclass` yields NULL when the table does not exist, so this reports whether the schema
    // has the table yet.
    await using var c = Cmd("SELECT to_regclass('evsaria_l0.cheque_representations') IS NOT NULL");
    return (bool)(await c.ExecuteScalarAsync(ct)!)!;
  }
  /// <summary>
  /// Returns null instead of failing when the re-presentation table does not exist yet.
  /// </summary>
  public async Task<CustomerChequeRepresentation?> ChequeRepresentationAsync(Guid previousPaymentId, CancellationToken ct) =>
    !await ChequeRepresentationsReadyAsync(ct) ? null : await One<CustomerChequeRepresentation>("SELECT payload::text FROM evsaria_l0.cheque_representations WHERE tenant_id=@t AND site_id=@s AND previous_payment_id=@id", ct, ("id", previousPaymentId));
  public async Task AddChequeRepresentationAsync(CustomerChequeRepresentation v, CancellationToken ct) {
    // Writes one row per line, keyed by that line's previous payment. Each row holds the whole
    // serialised re-presentation, so a lookup by any previous payment returns the full object. A
    // missing allocation payment is stored as NULL.
    foreach (var line in v.Lines) {
      await Exec("INSERT INTO evsaria_l0.cheque_representations VALUES(@t,@s,@old,@id,@new,@allocation,CAST(@json AS jsonb))", ct,
        ("old", line.PreviousPaymentId), ("id", v.Id), ("new", line.PaymentId), ("allocation", (object?)line.AllocationPaymentId ?? DBNull.Value),
        ("json", JsonSerializer.Serialize(v, Wire.Json)));
    }
  }
  public async Task<bool> CompanyReadyAsync(CancellationToken ct) { await using var c = Cmd("SELECT to_regclass('evsaria_l0.company_profile') IS NOT NULL"); return (bool)(await c.ExecuteScalarAsync(ct)!)!; }
  /// <summary>
  /// When no profile row exists, returns a default with every text field empty and the final flag
  /// true.
  /// </summary>
  public async Task<CompanyProfile> CompanyAsync(CancellationToken ct) => await One<CompanyProfile>("SELECT payload::text FROM evsaria_l0.company_profile WHERE tenant_id=@t AND site_id=@s", ct) ?? new("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", true);
  /// <summary>
  /// An upsert on (tenant, site) keeps a single profile row per site. It replaces only the payload,
  /// leaving the logo and stamp as they are.
  /// </summary>
  public async Task SaveCompanyAsync(CompanyProfile value, CancellationToken ct) => await Exec("""
    INSERT INTO evsaria_l0.company_profile(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb))
    ON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=excluded.payload
    """, ct, ("json", JsonSerializer.Serialize(value, Wire.Json)));
  /// <summary>
  /// Also overwrites the logo and its type. A null logo or type is stored as NULL, which clears any
  /// existing image.
  /// </summary>
  public async Task SaveCompanyLogoAsync(CompanyProfile value, byte[]? logo, string? type, CancellationToken ct) => await Exec("""
    INSERT INTO evsaria_l0.company_profile(tenant_id,site_id,payload,logo,logo_type) VALUES(@t,@s,CAST(@json AS jsonb),@logo,@type)
    ON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=excluded.payload,logo=excluded.logo,logo_type=excluded.logo_type
    """, ct, ("json", JsonSerializer.Serialize(value, Wire.Json)), ("logo", logo ?? (object)DBNull.Value), ("type", type ?? (object)DBNull.Value));
  /// <summary>
  /// Checks whether the stamp column exists, so callers can skip stamp handling on an older schema.
  /// </summary>
  public async Task<bool> CompanyStampReadyAsync(CancellationToken ct) { await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM information_schema.columns WHERE table_schema='evsaria_l0' AND table_name='company_profile' AND column_name='stamp')"); return (bool)(await c.ExecuteScalarAsync(ct)!)!; }
  public async Task SaveCompanyStampAsync(CompanyProfile value, byte[]? stamp, string? type, CancellationToken ct) => await Exec("""
    INSERT INTO evsaria_l0.company_profile(tenant_id,site_id,payload,stamp,stamp_type) VALUES(@t,@s,CAST(@json AS jsonb),@stamp,@type)
    ON CONFLICT(tenant_id,site_id) DO UPDATE SET payload=excluded.payload,stamp=excluded.stamp,stamp_type=excluded.stamp_type
    """, ct, ("json", JsonSerializer.Serialize(value, Wire.Json)), ("stamp", stamp ?? (object)DBNull.Value), ("type", type ?? (object)DBNull.Value));
  /// <summary>
  /// Returns null when there is no profile row or no stamp. A missing type defaults to "image/png".
  /// </summary>
  public async Task<(byte[] Image, string Type)?> CompanyStampAsync(CancellationToken ct) { await using var c = Cmd("SELECT stamp,stamp_type FROM evsaria_l0.company_profile WHERE tenant_id=@t AND site_id=@s"); await using var r = await c.ExecuteReaderAsync(ct); return await r.ReadAsync(ct) && r.GetValue(0) is byte[] image ? (image, r.GetValue(1) as string ?? "image/png") : null; }
  /// <summary>
  /// Same as `CompanyStampAsync`, but for the logo columns.
  /// </summary>
  public async Task<(byte[] Image, string Type)?> CompanyLogoAsync(CancellationToken ct) { await using var c = Cmd("SELECT logo,logo_type FROM evsaria_l0.company_profile WHERE tenant_id=@t AND site_id=@s"); await using var r = await c.ExecuteReaderAsync(ct); return await r.ReadAsync(ct) && r.GetValue(0) is byte[] image ? (image, r.GetValue(1) as string ?? "image/png") : null; }
  /// <summary>
  /// Records which allocated container rows each returned product must reverse before a return is
  /// written. Products with no container stock are skipped. If no product needs a correction,
  /// nothing is recorded, and the later bind and complete calls become no-ops.
  /// </summary>
  public async Task PrepareContainerCorrectionAsync(Guid sourceId, IReadOnlyList<DeliveryQuantity> quantities, string returnKind, CancellationToken ct) {
    // Rejects an empty id, any return kind outside the three listed, and a second preparation for
    // the same source.
    if (sourceId == Guid.Empty || returnKind is not ("Cancellation" or "CustomerReturn" or "PosReturn") || _containerCorrections.ContainsKey(sourceId)) throw ContainerRules.Changed();
    // A new correction is refused while the one waiting for its return still has products not yet
    // returned.
    if (_containerCorrectionReturn is { } returned && _containerCorrections.TryGetValue(returned, out var incompatible) && incompatible.Returned.Count != incompatible.Allocations.Count) throw ContainerRules.Changed();
    var rows = await ContainerSourceAsync([sourceId], ct); ContainerRules.Active(rows);
    var allocations = new Dictionary<Guid, ContainerMovement[]>();
    // Products are handled in product-id order, so the same quantities are always checked in the
    // same sequence.
    foreach (var q in quantities.OrderBy(q => q.ProductId)) {
      if (await ProductAsync(q.ProductId, true, ct) is null) throw ContainerRules.Changed();
      var stock = await StockContainersAsync(q.ProductId, ct);
      if (stock.Count == 0) continue;
      var ordinary = rows.Where(x => x.ProductId == q.ProductId && ContainerRules.Allocated(x) > 0).ToArray();
      // The allocated quantities on the source must add up exactly to the quantity returned. A
      // product that already has a Cancellation row cannot be corrected again.
      if (ordinary.Sum(ContainerRules.Allocated) != q.QuantityMilli || rows.Any(x => x.ProductId == q.ProductId && x.Kind == "Cancellation")) throw ContainerRules.CorrectionOrigin();
      allocations.Add(q.ProductId, ordinary);
    }
    if (allocations.Count == 0) return;
    _containerCorrections.Add(sourceId, new(sourceId, returnKind, allocations));
    // Marks this source as the one that `BindContainerCorrectionReturn` may bind.
    _containerCorrectionReturn = sourceId;
  }
  /// <summary>
  /// Links the replacement document only after every allocated product has been returned. The same
  /// replacement id cannot serve two corrections, and a correction cannot be bound twice.
  /// </summary>
  public void BindContainerReplacement(Guid sourceId, Guid replacementId) {
    if (!_containerCorrections.TryGetValue(sourceId, out var value)) return;
    if (replacementId == Guid.Empty || value.Replacement is not null || value.Returned.Count != value.Allocations.Count || _containerCorrections.Values.Any(x => x.Replacement == replacementId)) throw ContainerRules.Changed();
    value.Replacement = replacementId;
  }
  public void BindContainerCorrectionReturn(Guid sourceId, Guid returnId) {
    if (!_containerCorrections.TryGetValue(sourceId, out var value)) return;
    // Only the source marked by the latest preparation can take a return id, and only once.
    if (_containerCorrectionReturn != sourceId || returnId == Guid.Empty || value.ReturnId is not null) throw ContainerRules.Changed();
    value.ReturnId = returnId;
  }
  /// <summary>
  /// Ends a correction once a replacement is bound and every allocated product has been both
  /// returned and carried over. The entry is removed, and the return marker is cleared if it
  /// pointed here, which lets a new preparation pass the check in
  /// `PrepareContainerCorrectionAsync`.
  /// </summary>
  public void CompleteContainerCorrection(Guid sourceId) {
    if (!_containerCorrections.TryGetValue(sourceId, out var value)) return;
    if (value.Replacement is null || value.Returned.Count != value.Allocations.Count || value.Carried.Count != value.Allocations.Count) throw ContainerRules.Changed();
    _containerCorrections.Remove(sourceId);
    if (_containerCorrectionReturn == sourceId) _containerCorrectionReturn = null;
  }
}
