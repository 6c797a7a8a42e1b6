/*
 * Reads the supplier invoices of the caller's tenant and site that carry a positive stamp amount
 * within a date period, and totals those amounts. ReadAsync first checks the permission and
 * validates the period. It then runs a single query and builds a PurchaseStampTotals. The total
 * and count in that result cover every matching row, while its invoice list is capped at 500 rows
 * in invoice-date then number order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Evsaria.Core;

namespace Evsaria.Postgres;

public sealed record PurchaseStampRow(Guid InvoiceId,string Number,Guid SupplierId,string SupplierName,DateTimeOffset InvoiceDate,long StampMinor);
public sealed record PurchaseStampTotals(DateOnly From,DateOnly To,long TotalMinor,int Count,IReadOnlyList<PurchaseStampRow> Invoices);

public static class TimbreAchats
{
    public static async Task<PurchaseStampTotals> ReadAsync(NpgsqlDataSource source,Scope scope,DateOnly from,DateOnly to,CancellationToken ct)
    {
        scope.Demand(Permission.ReadAccounting);
        // The span check below compares day numbers, so 2024-01-01 to 2024-12-31 (365) passes
        // while a period of 367 days or more fails.
        if(to<from)throw new RuleException("INVALID_PERIOD","La date de fin est avant la date de début : corrigez la période. / تاريخ النهاية قبل تاريخ البداية: صحح الفترة.",422);
        if(to.DayNumber-from.DayNumber>366)throw new RuleException("INVALID_PERIOD","Choisissez une période d’un an au plus. / اختر فترة لا تتجاوز سنة واحدة.",422);
        // Invoices that are cancelled or have a missing or zero stamp are excluded. Each invoice
        // date is converted to its local date in the Africa/Algiers zone before the period test.
        // The supplier name becomes empty when no supplier row matches.
        await using var c=source.CreateCommand("""
SELECT i.id,i.number,i.supplier_id,coalesce(su.payload->>'name',''),(i.payload->>'invoiceDate')::timestamptz,(i.payload->>'stampMinor')::bigint
FROM evsaria_l0.supplier_invoices i
LEFT JOIN evsaria_l0.suppliers su ON su.tenant_id=i.tenant_id AND su.id=i.supplier_id
WHERE i.tenant_id=@t AND i.site_id=@s AND coalesce((i.payload->>'stampMinor')::bigint,0)>0 AND coalesce(i.payload->>'status','')<>'Cancelled'
  AND (((i.payload->>'invoiceDate')::timestamptz) AT TIME ZONE 'Africa/Algiers')::date BETWEEN @from AND @to
ORDER BY 5,2
""");
        c.Parameters.AddWithValue("t",scope.TenantId);c.Parameters.AddWithValue("s",scope.SiteId);c.Parameters.AddWithValue("from",from);c.Parameters.AddWithValue("to",to);
        var rows=new List<PurchaseStampRow>();await using var r=await c.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))rows.Add(new(r.GetGuid(0),r.GetString(1),r.GetGuid(2),r.GetString(3),r.GetFieldValue<DateTimeOffset>(4),r.GetInt64(5)));
        // Sum and Count run over all rows, so they stay correct even when more than 500 invoices
        // match and the list is truncated.
        return new(from,to,rows.Sum(x=>x.StampMinor),rows.Count,rows.Take(500).ToArray());
    }
}
