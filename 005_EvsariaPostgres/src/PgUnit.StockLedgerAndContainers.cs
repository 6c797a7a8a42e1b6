/*
 * Persists and reads stock data in PostgreSQL for one tenant and site: balances, stock documents,
 * the movement ledger, containers and their movements, override settings, user PINs and
 * regularizations. Most rows keep the full object as a jsonb payload, which reads return as text
 * for Many or One to deserialize, while a few columns are copied out for filtering and ordering.
 * Container and override features first check whether their tables exist, and cache that answer on
 * the instance. Version-guarded writes throw a 409 RuleException, or ContainerRules.Changed, when
 * the expected version no longer matches.
 */
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using NpgsqlTypes;
using System.Data.Common;
using System.Text.Json;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit : IPurchaseCancellationUnit {
  /// <summary>
  /// A product with no stock row reads as a zero quantity at revision 0, not as an error.
  /// </summary>
  public async Task<StockBalance> StockBalanceAsync(Guid id, CancellationToken ct) {
    await using NpgsqlCommand c = Cmd("SELECT quantity_milli,revision FROM evsaria_l0.stocks WHERE tenant_id=@t AND site_id=@s AND product_id=@id", ("id", id));
    await using NpgsqlDataReader r = await c.ExecuteReaderAsync(ct);
    return await r.ReadAsync(ct) ? new(r.GetInt64(0), r.GetInt64(1)) : new(0, 0);
  }

  public async Task AddStockDocumentAsync(StockDocument d, CancellationToken ct) =>
    await Exec("INSERT INTO evsaria_l0.stock_documents(tenant_id,site_id,id,at,kind,payload) VALUES(@t,@s,@id,@at,@kind,CAST(@data AS jsonb))", ct,
      ("id", d.Id), ("at", d.At), ("kind", d.Kind), ("data", JsonSerializer.Serialize(d, Wire.Json)));

  /// <summary>
  /// Returns at most 51 documents, newest first, with id breaking ties between documents that share
  /// a timestamp.
  /// </summary>
  public Task<IReadOnlyList<StockDocument>> StockDocumentsAsync(CancellationToken ct) => Many<StockDocument>("SELECT payload::text FROM evsaria_l0.stock_documents WHERE tenant_id=@t AND site_id=@s ORDER BY at DESC,id LIMIT 51", ct);

  /// <summary>
  /// The issue filter keeps documents whose payload has an identities key, has no reversalOf key,
  /// and has a lines array with an element whose productId equals the given id. The count and the
  /// page are two separate queries, so the total covers all matches while the page holds only rows
  /// offset+1 through offset+limit. For example, offset 20 and limit 10 return rows 21 to 30.
  /// </summary>
  public async Task<(IReadOnlyList<StockDocument> Items, long Total)> StockIssueHistoryAsync(Guid productId, int offset, int limit, CancellationToken ct) {
    const string issueFilter = "AND payload ? 'identities' AND NOT payload ? 'reversalOf' AND payload->'lines' @> jsonb_build_array(jsonb_build_object('productId',@p::text))";
    await using NpgsqlCommand count = Cmd("SELECT count(*) FROM evsaria_l0.stock_documents WHERE tenant_id=@t AND site_id=@s " + issueFilter, ("p", productId));
    // count(*) yields a PostgreSQL bigint, so the scalar unboxes as long.
    long total = (long)await count.ExecuteScalarAsync(ct)!;
    IReadOnlyList<StockDocument> items = await Many<StockDocument>("SELECT payload::text FROM evsaria_l0.stock_documents WHERE tenant_id=@t AND site_id=@s " + issueFilter + " ORDER BY at DESC,id DESC LIMIT @n OFFSET @o", ct, ("p", productId), ("n", limit), ("o", offset));
    return (items, total);
  }

  /// <summary>
  /// Each movement is joined against the three tables its source_id may point to. The reason comes
  /// from the stock document if there is one. Otherwise it depends on kind, and ProductionReversal
  /// is tested before Production because the Production% pattern would also match it. A Production
  /// movement reads "Fabrication " followed by the batch number. The user comes from the document,
  /// else the reversal. At most 101 rows are returned, newest first.
  /// </summary>
  public async Task<IReadOnlyList<StockLedgerEntry>> StockLedgerAsync(Guid id, CancellationToken ct) {
    await using NpgsqlCommand c = Cmd("""
SELECT m.id,m.product_id,m.source_id,m.kind,m.quantity_milli,m.at,
  coalesce(d.payload->>'reason',CASE WHEN m.kind LIKE 'ProductionReversal%' THEN pr.payload->>'reason' WHEN m.kind LIKE 'Production%' THEN 'Fabrication '||(b.payload->>'number') END),
  coalesce((d.payload->>'userId')::uuid,(pr.payload->>'userId')::uuid)
FROM evsaria_l0.movements m
LEFT JOIN evsaria_l0.stock_documents d ON (d.tenant_id,d.site_id,d.id)=(m.tenant_id,m.site_id,m.source_id)
LEFT JOIN evsaria_l0.production_batches b ON (b.tenant_id,b.site_id,b.id)=(m.tenant_id,m.site_id,m.source_id)
LEFT JOIN evsaria_l0.production_reversals pr ON (pr.tenant_id,pr.site_id,pr.id)=(m.tenant_id,m.site_id,m.source_id)
WHERE m.tenant_id=@t AND m.site_id=@s AND m.product_id=@id ORDER BY m.at DESC,m.id LIMIT 101
""", ("id", id));
    await using NpgsqlDataReader r = await c.ExecuteReaderAsync(ct);
    var result = new List<StockLedgerEntry>();
    while (await r.ReadAsync(ct)) result.Add(new(new(r.GetGuid(0), r.GetGuid(1), r.GetGuid(2), r.GetString(3), r.GetInt64(4), new(r.GetDateTime(5))), r.IsDBNull(6) ? null : r.GetString(6), r.IsDBNull(7) ? null : r.GetGuid(7)));
    return result;
  }

  /// <summary>
  /// The first answer is stored in _containers and reused for the life of this instance, so tables
  /// created afterwards are not seen by it.
  /// </summary>
  public async Task<bool> ContainersReadyAsync(CancellationToken ct) {
    if (_containers is { } known) return known;
    await using NpgsqlCommand c = Cmd("SELECT to_regclass('evsaria_l0.stock_containers') IS NOT NULL AND to_regclass('evsaria_l0.container_movements') IS NOT NULL");
    return (_containers = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
  }
  /// <summary>
  /// Returns an empty list instead of querying when the container tables are absent.
  /// </summary>
  public async Task<IReadOnlyList<StockContainer>> StockContainersAsync(Guid productId, CancellationToken ct) =>
    await ContainersReadyAsync(ct)
      ? await Many<StockContainer>("SELECT payload::text FROM evsaria_l0.stock_containers WHERE tenant_id=@t AND site_id=@s AND product_id=@p ORDER BY id", ct, ("p", productId))
      : Array.Empty<StockContainer>();
  public async Task<IReadOnlyList<Guid>> ContainerProductIdsAsync(CancellationToken ct) {
    if (!await ContainersReadyAsync(ct)) return Array.Empty<Guid>();
    await using NpgsqlCommand c = Cmd("SELECT DISTINCT product_id FROM evsaria_l0.stock_containers WHERE tenant_id=@t AND site_id=@s");
    await using NpgsqlDataReader r = await c.ExecuteReaderAsync(ct);
    var ids = new List<Guid>();
    while (await r.ReadAsync(ct)) ids.Add(r.GetGuid(0));
    return ids;
  }
  /// <summary>
  /// Validates the container's entry fields, then requires a stock-tracked product with the same
  /// unit. With expectedVersion, the stored container must keep the same product, unit, capacity,
  /// label and kind, and must sit at exactly that version while the new value is one higher. For
  /// example, expected 3 needs stored version 3 and new version 4.
  /// </summary>
  public async Task SaveStockContainerAsync(StockContainer value, int? expectedVersion, CancellationToken ct) {
    ContainerRules.Entry(new(value.Id, value.Label, value.Kind, value.CapacityMilli, value.RemainingMilli, value.Opened));
    var product = await ProductAsync(value.ProductId, true, ct) ?? throw ContainerRules.Changed();
    if (value.Unit != product.Unit || !product.TrackStock) throw ContainerRules.Changed();
    if (expectedVersion is { } prior) {
      StockContainer? current = await One<StockContainer>("SELECT payload::text FROM evsaria_l0.stock_containers WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", value.Id));
      // Any difference in these fields, or a missing row, is reported as a concurrent change.
      if (current is null || current.ProductId != value.ProductId || current.Unit != value.Unit || current.CapacityMilli != value.CapacityMilli || current.Label != value.Label || current.Kind != value.Kind || value.Version != prior + 1 || current.Version != prior) throw ContainerRules.Changed();
    }
    try {
      if (expectedVersion is { } e) {
        // The payload version in the WHERE clause repeats the check atomically. If another writer
        // advanced the row after the read above, zero rows change and Changed is thrown.
        if (await Exec("UPDATE evsaria_l0.stock_containers SET payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND product_id=@p AND (payload->>'version')::int=@v", ct,
          ("id", value.Id), ("p", value.ProductId), ("v", e), ("json", JsonSerializer.Serialize(value, Wire.Json))) != 1) throw ContainerRules.Changed();
      } else await Exec("INSERT INTO evsaria_l0.stock_containers VALUES(@t,@s,@id,@p,@label,CAST(@json AS jsonb))", ct, ("id", value.Id), ("p", value.ProductId), ("label", Rules.Normalize(value.Label)), ("json", JsonSerializer.Serialize(value, Wire.Json)));
    } catch (PostgresException ex) when (ex.SqlState == "23505") { throw new RuleException("CONTAINER_EXISTS", "Ce repère de contenant existe déjà pour cet article. / مرجع الوعاء موجود مسبقا لهذه المادة.", 409); }
  }
  public async Task AddContainerMovementAsync(ContainerMovement value, CancellationToken ct) =>
    await Exec("INSERT INTO evsaria_l0.container_movements VALUES(@t,@s,@id,@p,@c,@m,@src,@at,CAST(@json AS jsonb))", ct,
      ("id", value.Id), ("p", value.ProductId), ("c", value.ContainerId), ("m", value.MovementId), ("src", value.SourceId), ("at", value.At), ("json", JsonSerializer.Serialize(value, Wire.Json)));
  /// <summary>
  /// Rows and count are separate queries. The count is cast to int in SQL so the scalar unboxes as
  /// int, and the requested offset and limit are returned with the page.
  /// </summary>
  public async Task<ContainerHistory> ContainerHistoryAsync(Guid productId, int offset, int limit, CancellationToken ct) {
    IReadOnlyList<ContainerMovement> rows = await Many<ContainerMovement>("SELECT payload::text FROM evsaria_l0.container_movements WHERE tenant_id=@t AND site_id=@s AND product_id=@p ORDER BY at DESC,id DESC OFFSET @o LIMIT @l", ct, ("p", productId), ("o", offset), ("l", limit));
    await using NpgsqlCommand count = Cmd("SELECT count(*)::int FROM evsaria_l0.container_movements WHERE tenant_id=@t AND site_id=@s AND product_id=@p", ("p", productId));
    return new(rows, (int)(await count.ExecuteScalarAsync(ct))!, offset, limit);
  }
  /// <summary>
  /// The source ids are sent as one array parameter matched with ANY, giving the movements oldest
  /// first.
  /// </summary>
  public async Task<IReadOnlyList<ContainerMovement>> ContainerSourceAsync(IReadOnlyList<Guid> sourceIds, CancellationToken ct) =>
    await ContainersReadyAsync(ct) ? await Many<ContainerMovement>("SELECT payload::text FROM evsaria_l0.container_movements WHERE tenant_id=@t AND site_id=@s AND source_id=ANY(@ids) ORDER BY at,id", ct, ("ids", sourceIds.ToArray())) : Array.Empty<ContainerMovement>();
  /// <summary>
  /// Records a permitted container count change for the product as a source and delta pair.
  /// </summary>
  public void PermitContainerCount(Guid productId, Guid sourceId, long delta) => _containerCounts.Add(productId, (sourceId, delta));
  /// <summary>
  /// The join keeps only deliveries of the order that have at least one container movement, and
  /// DISTINCT collapses deliveries that have several. Unless includeCancelled is set, a filter
  /// fragment built for alias d is appended.
  /// </summary>
  public async Task<IReadOnlyList<Guid>> ContainerOrderSourcesAsync(Guid orderId, bool includeCancelled, CancellationToken ct) {
    if (!await ContainersReadyAsync(ct)) return Array.Empty<Guid>();
    string active = includeCancelled ? "" : await ActiveDeliverySqlAsync("d", ct);
    await using NpgsqlCommand c = Cmd("SELECT DISTINCT d.id FROM evsaria_l0.customer_deliveries d JOIN evsaria_l0.container_movements m ON m.tenant_id=d.tenant_id AND m.site_id=d.site_id AND m.source_id=d.id WHERE d.tenant_id=@t AND d.site_id=@s AND d.order_id=@o" + active, ("o", orderId));
    await using NpgsqlDataReader r = await c.ExecuteReaderAsync(ct);
    var ids = new List<Guid>();
    while (await r.ReadAsync(ct)) ids.Add(r.GetGuid(0));
    return ids;
  }

  /// <summary>
  /// Builds a movement record from a snapshot of the container and product. The source is the
  /// movement's TraceId when set, else its SourceId. The container's current RemainingMilli is
  /// paired with the given after value, and the acting user comes from scope.
  /// </summary>
  private ContainerMovement Log(StockContainer c, Product p, Movement m, long after, Guid? original = null) => new(Guid.NewGuid(), c.Id, p.Id, m.Id, m.TraceId ?? m.SourceId, original, m.Kind, m.At, scope.UserId, p.Reference, p.Name, c.Label, c.Kind, c.Unit, c.CapacityMilli, c.RemainingMilli, after, null, null);

  /// <summary>
  /// Cached like the container check. It gates the override settings, PINs and open counts below.
  /// </summary>
  public async Task<bool> StockOverrideReadyAsync(CancellationToken ct) {
    if (_stockOverrideReady is { } known) return known;
    await using NpgsqlCommand c = Cmd("SELECT to_regclass('evsaria_l0.stock_regularizations') IS NOT NULL");
    return (_stockOverrideReady = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
  }
  /// <summary>
  /// Falls back to the defaults both when the table is absent and when the site has no row yet.
  /// </summary>
  public async Task<StockOverrideSettings> StockOverrideSettingsAsync(CancellationToken ct) => await StockOverrideReadyAsync(ct)
      ? await One<StockOverrideSettings>("SELECT payload::text FROM evsaria_l0.stock_override_settings WHERE tenant_id=@t AND site_id=@s", ct) ?? StockOverrideSettings.Default
      : StockOverrideSettings.Default;
  /// <summary>
  /// Expected version 0 means the first save. If a row already exists, ON CONFLICT DO NOTHING
  /// affects zero rows, so that case is reported as a version conflict just like a failed guarded
  /// update.
  /// </summary>
  public async Task SaveStockOverrideSettingsAsync(StockOverrideSettings value, int expectedVersion, CancellationToken ct) {
    var json = JsonSerializer.Serialize(value, Wire.Json);
    var changed = expectedVersion == 0
      ? await Exec("INSERT INTO evsaria_l0.stock_override_settings(tenant_id,site_id,version,payload) VALUES(@t,@s,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING", ct, ("v", value.Version), ("json", json))
      : await Exec("UPDATE evsaria_l0.stock_override_settings SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND version=@old", ct, ("v", value.Version), ("old", expectedVersion), ("json", json));
    if (changed != 1) throw new RuleException("VERSION_CONFLICT", "Le réglage a été modifié entre-temps. Rechargez la page. / تم تعديل الإعداد في الأثناء. أعد تحميل الصفحة.", 409);
  }
  /// <summary>
  /// PINs are filtered by tenant only, with no site condition, and the list is empty when the
  /// override tables are absent.
  /// </summary>
  public async Task<IReadOnlyList<(Guid UserId, string Hash, DateTimeOffset SetAt)>> StockPinsAsync(CancellationToken ct) {
    var list = new List<(Guid, string, DateTimeOffset)>();
    if (!await StockOverrideReadyAsync(ct)) return list;
    await using NpgsqlCommand c = Cmd("SELECT user_id,hash,set_at FROM evsaria_l0.stock_pins WHERE tenant_id=@t ORDER BY user_id");
    await using NpgsqlDataReader r = await c.ExecuteReaderAsync(ct);
    while (await r.ReadAsync(ct)) list.Add((r.GetGuid(0), r.GetString(1), r.GetFieldValue<DateTimeOffset>(2)));
    return list;
  }
  /// <summary>
  /// A null hash removes the user's PIN. Otherwise the row is inserted, or its hash and time are
  /// replaced.
  /// </summary>
  public async Task SetStockPinAsync(Guid userId, string? hash, DateTimeOffset at, CancellationToken ct) {
    if (hash is null) await Exec("DELETE FROM evsaria_l0.stock_pins WHERE tenant_id=@t AND user_id=@u", ct, ("u", userId));
    else await Exec("""
INSERT INTO evsaria_l0.stock_pins(tenant_id,user_id,hash,set_at) VALUES(@t,@u,@h,@at)
ON CONFLICT(tenant_id,user_id) DO UPDATE SET hash=excluded.hash,set_at=excluded.set_at
""", ct, ("u", userId), ("h", hash), ("at", at));
  }
  public async Task AddStockRegularizationAsync(StockRegularization r, CancellationToken ct) => await Exec("INSERT INTO evsaria_l0.stock_regularizations(tenant_id,site_id,id,at,status,version,payload) VALUES(@t,@s,@id,@at,@st,@v,CAST(@json AS jsonb))", ct,
    ("id", r.Id), ("at", r.At), ("st", r.Status), ("v", r.Version), ("json", JsonSerializer.Serialize(r, Wire.Json)));
  /// <summary>
  /// The update applies only while the stored version equals expectedVersion. Any other affected
  /// count means someone else has already processed the regularization.
  /// </summary>
  public async Task UpdateStockRegularizationAsync(StockRegularization r, int expectedVersion, CancellationToken ct) {
    if (await Exec("UPDATE evsaria_l0.stock_regularizations SET status=@st,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct,
        ("id", r.Id), ("st", r.Status), ("v", r.Version), ("old", expectedVersion), ("json", JsonSerializer.Serialize(r, Wire.Json))) != 1)
      throw new RuleException("VERSION_CONFLICT", "Cette régularisation a été traitée entre-temps. Rechargez la page. / تمت معالجة هذه التسوية في الأثناء. أعد تحميل الصفحة.", 409);
  }
  /// <summary>
  /// With locked set, FOR UPDATE holds a row lock until the surrounding transaction ends, so
  /// concurrent processors wait here.
  /// </summary>
  public Task<StockRegularization?> StockRegularizationAsync(Guid id, bool locked, CancellationToken ct) =>
    One<StockRegularization>("SELECT payload::text FROM evsaria_l0.stock_regularizations WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""), ct, ("id", id));
  /// <summary>
  /// The branches are in parentheses so that each one keeps its own ORDER BY and LIMIT. This
  /// returns up to 500 open regularizations and up to 100 others, each group newest first.
  /// </summary>
  public Task<IReadOnlyList<StockRegularization>> StockRegularizationsAsync(CancellationToken ct) =>
    Many<StockRegularization>("""
(SELECT payload::text FROM evsaria_l0.stock_regularizations WHERE tenant_id=@t AND site_id=@s AND status='Open' ORDER BY at DESC LIMIT 500)
UNION ALL
(SELECT payload::text FROM evsaria_l0.stock_regularizations WHERE tenant_id=@t AND site_id=@s AND status<>'Open' ORDER BY at DESC LIMIT 100)
""", ct);
  public async Task<int> OpenStockRegularizationsAsync(CancellationToken ct) {
    if (!await StockOverrideReadyAsync(ct)) return 0;
    await using NpgsqlCommand c = Cmd("SELECT count(*)::int FROM evsaria_l0.stock_regularizations WHERE tenant_id=@t AND site_id=@s AND status='Open'");
    return (int)(await c.ExecuteScalarAsync(ct))!;
  }
  /// <summary>
  /// Unlike the other readiness checks, this result is not cached, so the query runs on every call.
  /// </summary>
  public async Task<bool> StockSettingsReadyAsync(CancellationToken ct) { await using NpgsqlCommand c = Cmd("SELECT to_regclass('evsaria_l0.stock_settings') IS NOT NULL"); return (bool)(await c.ExecuteScalarAsync(ct))!; }
}
