/*
 * Backs the back-office sales reports with queries against the evsaria_l0 schema.
 * ProductReferencesAsync probes every product_id column and jsonb payload column for a product id
 * and returns labels for where it is used. BoSalesAsync lists posted sales with cost and payment
 * detail. BoSalesTotalAsync and CancelledSalesCountAsync sum or count sales over the same
 * half-open time range. BoCreditsAsync returns unreversed customer credits for the range. Optional
 * tables change the sales SQL only through flags read before the query is built.
 */
namespace Evsaria.Postgres;

using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using System.Text.Json;
using static System.Linq.Enumerable;

internal sealed partial class PgUnit
{
  public async Task<IReadOnlyList<string>> ProductReferencesAsync(Guid productId, CancellationToken ct)
  {
    // Candidate columns come from the catalogue in table, column order, so the probing order is
    // stable.
    var columns = new List<(string Table,string Column)>();
    await using var c = Cmd("SELECT table_name,column_name FROM information_schema.columns WHERE table_schema='evsaria_l0' AND (column_name='product_id' OR (column_name='payload' AND data_type='jsonb')) ORDER BY 1,2");
    // The reader is closed before the probes below run on the same connection.
    await using (var r = await c.ExecuteReaderAsync(ct))
      while(await r.ReadAsync(ct))columns.Add((r.GetString(0),r.GetString(1)));
    // Labels are kept sorted and deduplicated with ordinal comparison, so the returned array is
    // ordered and each label appears once.
    var used=new SortedSet<string>(StringComparer.Ordinal);
    foreach(var (table,column) in columns)
    {
      // Tables in ProductOwned are never probed. A table is also skipped once its label (from
      // UseLabels, or the table name itself) has been found, so tables that share a label stop
      // being probed after the first hit.
      if(ProductOwned.Contains(table)||used.Contains(UseLabels.GetValueOrDefault(table,table)))continue;
      // A product_id column is compared for equality. A jsonb payload is cast to text and matched
      // with LIKE against the id's string form anywhere in the document.
      var sql=column=="product_id"?$"SELECT EXISTS(SELECT 1 FROM evsaria_l0.{table} WHERE product_id=@p)":$"SELECT EXISTS(SELECT 1 FROM evsaria_l0.{table} WHERE payload::text LIKE @like)";
      // Both parameters are bound for either query, but each SQL text references only one of them.
      await using var q=Cmd(sql,("p",productId),("like","%"+productId+"%"));
      if(await q.ExecuteScalarAsync(ct) is true)used.Add(UseLabels.GetValueOrDefault(table,table));
    }
    // Stock counts as a use only when some quantity is nonzero. A zero-quantity stock row does not
    // add "stock".
    await using var stock=Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.stocks WHERE tenant_id=@t AND product_id=@p AND quantity_milli<>0)",("p",productId));
    if(await stock.ExecuteScalarAsync(ct) is true)used.Add("stock");
    return used.ToArray();
  }

  public async Task<IReadOnlyList<BoSale>> BoSalesAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
  {
    // These readiness checks run first. Each clause is then either spliced into the SQL or left as
    // an empty string.
    var costs=await SaleCostsReadyAsync(ct);
    var withoutRepresentation=await ChequeRepresentationsReadyAsync(ct)
      ?"AND NOT EXISTS(SELECT 1 FROM evsaria_l0.cheque_representations cr WHERE cr.tenant_id=p.tenant_id AND cr.site_id=p.site_id AND (cr.new_payment_id=p.id OR cr.allocation_payment_id=p.id))":"";
    var transfers=await DocumentTransferReversalsReadyAsync(ct)
      ?"AND NOT EXISTS(SELECT 1 FROM evsaria_l0.document_payment_transfer_reversals pr WHERE (pr.tenant_id,pr.site_id,pr.in_payment_id)=(p.tenant_id,p.site_id,p.id))":"";
    // Per sale, the query takes the first audit user for the creation actions and the sum of
    // positive payments of listed kinds made no later than one minute after posting. It also takes
    // the kind of the largest such payment, which excludes Voucher and Advance. When the table is
    // present it adds a product-to-unit-cost JSON map. Cancelled sales and sales matched by
    // NotTradeSql.OnlySale are excluded.
    await using var c=Cmd($"""
      SELECT s.id,s.number,s.posted_at,s.payload::text,
       (SELECT a.user_id FROM evsaria_l0.audit a WHERE a.tenant_id=s.tenant_id AND a.entity_id=s.id AND a.action IN ('sale.posted','sales.document.created','sales.document.from-quote','customer.delivery.invoiced','customer.order.invoiced') ORDER BY a.at LIMIT 1),
       (SELECT COALESCE(sum(p.amount_minor),0) FROM evsaria_l0.payments p WHERE p.tenant_id=s.tenant_id AND p.site_id=s.site_id AND p.sale_id=s.id AND p.kind IN ('Cash','Transfer','Cheque','Voucher','Advance','CreditTransfer') AND p.amount_minor>0 {transfers} {withoutRepresentation} AND p.at<=s.posted_at+interval '1 minute'),
       (SELECT p.kind FROM evsaria_l0.payments p WHERE p.tenant_id=s.tenant_id AND p.site_id=s.site_id AND p.sale_id=s.id AND p.kind IN ('Cash','Transfer','Cheque','CreditTransfer') AND p.amount_minor>0 {transfers} {withoutRepresentation} AND p.at<=s.posted_at+interval '1 minute' ORDER BY p.amount_minor DESC LIMIT 1),
       {(costs ? "(SELECT json_object_agg(sc.product_id,sc.unit_cost_minor)::text FROM evsaria_l0.sale_costs sc WHERE sc.tenant_id=s.tenant_id AND sc.site_id=s.site_id AND sc.sale_id=s.id)":"NULL")}
      FROM evsaria_l0.sales s
      WHERE s.tenant_id=@t AND s.site_id=@s AND s.posted_at>=@f AND s.posted_at<@to AND COALESCE(s.payload->>'status','')<>'Cancelled' AND NOT {NotTradeSql.OnlySale("s")}
      ORDER BY s.posted_at
      """,("f",from.UtcDateTime),("to",to.UtcDateTime));
    var rows=new List<(Guid Id,string Number,DateTimeOffset At,Sale Sale,Guid?By,long Paid,string? TransferPay,Dictionary<Guid,long>? Costs)>();
    // All rows are buffered and the reader is disposed before the loop awaits ProductAsync.
    await using(var r=await c.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))rows.Add((r.GetGuid(0),r.GetString(1),r.GetFieldValue<DateTimeOffset>(2),JsonSerializer.Deserialize<Sale>(r.GetString(3),Wire.Json)!,r.IsDBNull(4)?null:r.GetGuid(4),r.GetInt64(5),r.IsDBNull(6)?null:r.GetString(6),r.IsDBNull(7)?null:JsonSerializer.Deserialize<Dictionary<Guid,long>>(r.GetString(7))));
    // productCost caches fallback product costs for this call only, so each product is looked up
    // at most once.
    var result=new List<BoSale>();var productCost=new Dictionary<Guid,long>();
    foreach(var x in rows)
    {
      var lines=new List<BoSaleLine>();
      foreach(var l in x.Sale.Lines)
      {
        long? recordedCost=null;
        // A unit cost recorded in sale_costs wins. Otherwise the product's current CostMinor is
        // used, or 0 when ProductAsync returns null.
        if(x.Costs is not null&&x.Costs.TryGetValue(l.ProductId,out var recorded))recordedCost=recorded;
        else
        {
          if(!productCost.TryGetValue(l.ProductId,out var cached))
            productCost[l.ProductId]=cached=(await ProductAsync(l.ProductId,false,ct))?.CostMinor??0;
          recordedCost=cached;
        }
        // The line cost is unit cost times quantity in thousandths, passed to Rules.Round. For
        // example, a unit cost of 250 and 1500 milli gives 375.
        lines.Add(new(l.ProductId,l.QuantityMilli,l.TotalMinor,l.NetMinor,Rules.Round(recordedCost!.Value*(decimal)l.QuantityMilli/1000m)));
      }
      var pay=VoucherRules.SalePay(x.Paid,x.Sale.Totals.TotalMinor,x.TransferPay,x.Sale.VoucherMinor);
      // Because && binds tighter than ||, a sale is "doc" when it has a customer order, or when it
      // has a quote and its number starts with "F". Every other sale is "pos".
      result.Add(new BoSale(x.Id,x.Number,x.At,x.Sale.CustomerId,x.By,pay,
        x.Sale.Totals.TotalMinor,lines,x.Sale.CustomerOrderId is not null||x.Sale.QuoteId is not null&&x.Sale.Number.StartsWith("F")?"doc":"pos",
        Math.Max(0,Math.Min(x.Paid,x.Sale.Totals.TotalMinor)),VoucherRules.PayCode(x.TransferPay),x.Sale.VoucherMinor));
    };
    return result;
  }

  public async Task<IReadOnlyList<(CustomerCredit Credit,string SaleNumber,string? CustomerName)>> BoCreditsAsync(DateTimeOffset from,DateTimeOffset to,CancellationToken ct)
  {
    // Credits are filtered and ordered by the timestamp inside the payload. A credit that has any
    // reversal row is left out. The customer name prefers a non-empty name on the sale, then the
    // customer record.
    await using var c=Cmd("""
      SELECT c.payload::text,s.number,COALESCE(NULLIF(s.payload->>'customerName',''),cu.payload->>'name')
      FROM evsaria_l0.customer_credits c
      JOIN evsaria_l0.sales s ON s.tenant_id=c.tenant_id AND s.site_id=c.site_id AND s.id=c.sale_id
      LEFT JOIN evsaria_l0.customers cu ON cu.tenant_id=s.tenant_id AND cu.id=s.customer_id
      WHERE c.tenant_id=@t AND c.site_id=@s AND (c.payload->>'at')::timestamptz>=@f AND (c.payload->>'at')::timestamptz<@to
       AND NOT EXISTS(SELECT 1 FROM evsaria_l0.customer_credit_reversals r WHERE r.tenant_id=c.tenant_id AND r.site_id=c.site_id AND r.credit_id=c.id)
      ORDER BY (c.payload->>'at')::timestamptz,c.number
      """,("f",from.UtcDateTime),("to",to.UtcDateTime));
    var result=new List<(CustomerCredit,string,string?)>();
    await using var r=await c.ExecuteReaderAsync(ct);
    while(await r.ReadAsync(ct))result.Add((JsonSerializer.Deserialize<CustomerCredit>(r.GetString(0),Wire.Json)!,r.GetString(1),r.IsDBNull(2)?null:r.GetString(2)));
    return result;
  }

  public async Task<long> BoSalesTotalAsync(DateTimeOffset from,DateTimeOffset to,CancellationToken ct)
  {
    // Uses the same range and exclusions as BoSalesAsync. COALESCE makes an empty range return 0
    // instead of null.
    await using var c=Cmd("SELECT COALESCE(sum((payload->'totals'->>'totalMinor')::bigint),0)::bigint FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND posted_at>=@f AND posted_at<@to AND COALESCE(payload->>'status','')<>'Cancelled' AND NOT "+NotTradeSql.OnlySale("sales"),("f",from.UtcDateTime),("to",to.UtcDateTime));
    return(long)(await c.ExecuteScalarAsync(ct))!;
  }

  public async Task<int> CancelledSalesCountAsync(DateTimeOffset from,DateTimeOffset to,CancellationToken ct)
  {
    // Uses the same half-open range as the sales queries, but counts only rows whose status is
    // exactly Cancelled.
    await using var c=Cmd("SELECT count(*)::int FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND posted_at>=@f AND posted_at<@to AND payload->>'status'='Cancelled'",("f",from.UtcDateTime),("to",to.UtcDateTime));
    return(int)(await c.ExecuteScalarAsync(ct))!;
  }
}
