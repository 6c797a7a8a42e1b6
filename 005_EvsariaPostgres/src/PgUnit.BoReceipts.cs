/*
 * Serves back-office purchasing reads: recent receipts with their order, quantities received per
 * order and product, and what is still owed to each supplier. It also reads purchase drafts, which
 * return empty when their table does not exist. TableReadyAsync is the shared existence check.
 */
namespace Evsaria.Postgres;

using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using System.Text.Json;
using static System.Linq.Enumerable;

internal sealed partial class PgUnit
{
  private async Task<bool> TableReadyAsync(string table,CancellationToken ct)
  {
    // The table name is interpolated into the SQL text rather than bound, so callers pass fixed
    // names.
    await using var c=Cmd($"SELECT to_regclass('evsaria_l0.{table}') IS NOT NULL");
    return(bool)(await c.ExecuteScalarAsync(ct))!;
  }

  public async Task<IReadOnlyList<(PurchaseReceipt Receipt,string OrderNumber,string SupplierName)>> BoReceiptsAsync(DateTimeOffset from,int limit,CancellationToken ct)
  {
    await using var c=Cmd("""
      SELECT r.payload::text,o.number,o.payload->>'supplierName' FROM evsaria_l0.purchase_receipts r
      JOIN evsaria_l0.purchase_orders o ON o.tenant_id=r.tenant_id AND o.site_id=r.site_id AND o.id=r.order_id
      WHERE r.tenant_id=@t AND r.site_id=@s AND r.received_at>=@f ORDER BY r.received_at DESC,r.id LIMIT @n
      """,("f",from.UtcDateTime),("n",limit));
    var rows=new List<(PurchaseReceipt,string,string)>();
    // A missing supplier name becomes an empty string rather than null.
    await using(var r=await c.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))rows.Add((JsonSerializer.Deserialize<PurchaseReceipt>(r.GetString(0),Wire.Json)!,r.GetString(1),r.IsDBNull(2)?"":r.GetString(2)));
    return rows;
  }

  public async Task<IReadOnlyDictionary<Guid,Dictionary<Guid,long>>> BoReceivedByOrderAsync(IReadOnlyCollection<Guid> orderIds,CancellationToken ct)
  {
    var result=new Dictionary<Guid,Dictionary<Guid,long>>();
    // An empty id list returns an empty map without querying.
    if(orderIds.Count==0)return result;
    await using var c=Cmd("""
      SELECT r.order_id,(l->>'productId')::uuid,sum((l->>'receivedMilli')::bigint)::bigint FROM evsaria_l0.purchase_receipts r,jsonb_array_elements(r.payload->'lines') l
      WHERE r.tenant_id=@t AND r.site_id=@s AND r.order_id=ANY(@ids) GROUP BY 1,2
      """,("ids",orderIds.ToArray()));
    await using var r=await c.ExecuteReaderAsync(ct);
    while(await r.ReadAsync(ct))
    {var order=r.GetGuid(0);if(!result.TryGetValue(order,out var m))result[order]=m=[];m[r.GetGuid(1)]=r.GetInt64(2);}
    return result;
  }

  public async Task<IReadOnlyDictionary<Guid,long>> BoSupplierDueAsync(CancellationToken ct)
  {
    var reversals=await SupplierPaymentReversalsReadyAsync(ct);
    // Non-cancelled invoices add to the balance, while payments and supplier credits subtract.
    // Payment reversals add back only when their table exists.
    await using var c=Cmd("""
      SELECT supplier_id,sum(v)::bigint FROM (
       SELECT i.supplier_id,COALESCE((i.payload->>'totalMinor')::bigint,0) v FROM evsaria_l0.supplier_invoices i WHERE i.tenant_id=@t AND i.site_id=@s AND COALESCE(i.payload->>'status','')<>'Cancelled'
       UNION ALL SELECT p.supplier_id,-p.amount_minor FROM evsaria_l0.supplier_payments p WHERE p.tenant_id=@t AND p.site_id=@s
      """+(reversals?" UNION ALL SELECT r.supplier_id,r.amount_minor FROM evsaria_l0.supplier_payment_reversals r WHERE r.tenant_id=@t AND r.site_id=@s":"")+" UNION ALL SELECT x.supplier_id,-x.amount_minor FROM evsaria_l0.supplier_credits x WHERE x.tenant_id=@t AND x.site_id=@s) z GROUP BY 1");
    var result=new Dictionary<Guid,long>();
    await using var r=await c.ExecuteReaderAsync(ct);
    while(await r.ReadAsync(ct))result[r.GetGuid(0)]=Math.Max(0,r.GetInt64(1));
    return result;
  }

  public async Task<bool> PurchaseDraftsReadyAsync(CancellationToken ct)=>await TableReadyAsync("purchase_drafts",ct);
  public async Task<IReadOnlyList<BoPurchaseDraft>> PurchaseDraftsAsync(CancellationToken ct)=>
    await PurchaseDraftsReadyAsync(ct)?await Many<BoPurchaseDraft>("SELECT payload::text FROM evsaria_l0.purchase_drafts WHERE tenant_id=@t AND site_id=@s ORDER BY updated_at DESC,id",ct):[];
  public Task<BoPurchaseDraft?> PurchaseDraftAsync(Guid id,CancellationToken ct)=>
    One<BoPurchaseDraft>("SELECT payload::text FROM evsaria_l0.purchase_drafts WHERE tenant_id=@t AND site_id=@s AND id=@id FOR UPDATE",ct,("id",id));
}
