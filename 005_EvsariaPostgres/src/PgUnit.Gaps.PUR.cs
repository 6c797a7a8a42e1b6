namespace Evsaria.Postgres;

using Evsaria.Application;
using Evsaria.Core;
using System.Text.Json;

// Lot reads and writes of the purchase pieces (Commerce.LotReceiptReturns supplier return with lots),
// on the lot_movements table of LotSchema and the lot_allocations table (Schema.sql, end block).
internal sealed partial class PgUnit
{
  public async Task<IReadOnlyList<LotMovement>> LotMovementsAsync(IReadOnlyCollection<Guid> lotIds, CancellationToken ct)
  {
    // No lot, no read (the lot tables may not be installed).
    if (lotIds.Count == 0) return [];
    await using var c = Cmd("SELECT id,lot_id,product_id,source_id,kind,quantity_milli,at FROM evsaria_l0.lot_movements WHERE tenant_id=@t AND site_id=@s AND lot_id=ANY(@l) ORDER BY lot_id,at,id", ("l", lotIds.ToArray()));
    await using var r = await c.ExecuteReaderAsync(ct);
    var list = new List<LotMovement>();
    while (await r.ReadAsync(ct)) list.Add(new(r.GetGuid(0), r.GetGuid(1), r.GetGuid(2), r.GetGuid(3), r.GetString(4), r.GetInt64(5), new DateTimeOffset(r.GetDateTime(6))));
    return list;
  }

  public Task AddLotAllocationAsync(LotAllocation a, CancellationToken ct) =>
    Exec("INSERT INTO evsaria_l0.lot_allocations(tenant_id,site_id,id,source_id,kind,number,at,payload) VALUES(@t,@s,@id,@src,@k,@n,@at,CAST(@j AS jsonb))", ct,
      ("id", a.Id), ("src", a.SourceId), ("k", a.Kind), ("n", a.Number), ("at", a.At.UtcDateTime), ("j", JsonSerializer.Serialize(a, Wire.Json)));

  public async Task<int> DedupeLotMovementsAsync(Guid sourceId, string kind, CancellationToken ct) =>
    // Without the lot tables there is no lot movement to look at.
    !await LotsReadyAsync(ct) ? 0 : await Exec("""
      DELETE FROM evsaria_l0.lot_movements m USING evsaria_l0.lot_movements d
      WHERE m.tenant_id=@t AND m.site_id=@s AND m.source_id=@src AND m.kind=@k
        AND d.tenant_id=m.tenant_id AND d.site_id=m.site_id AND d.source_id=m.source_id AND d.kind=m.kind
        AND d.lot_id=m.lot_id AND d.quantity_milli=m.quantity_milli AND (d.at,d.id)<(m.at,m.id)
      """, ct, ("src", sourceId), ("k", kind));
}
