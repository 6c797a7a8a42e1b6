/*
 * Reads sales and payment totals for one tenant and site over a period, after checking the
 * caller's permission and the period. Both queries run in one repeatable-read transaction, so they
 * read the same snapshot. Payments are grouped by kind, with a second payment table merged in when
 * it exists.
 */
using System.Data;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

public static class CommercialStatistics
{
    public static async Task<CommercialStatisticsResult> ReadAsync(NpgsqlDataSource source,Scope scope,DateTimeOffset from,DateTimeOffset to,CancellationToken ct)
    {
        scope.Demand(Permission.SaleRead);
        if(to<=from)throw new RuleException("INVALID_PERIOD","La date de fin est avant la date de début : corrigez la période. / تاريخ النهاية قبل تاريخ البداية: صحح الفترة.",422);
        // A span of exactly 367 days passes, but anything longer is rejected with 422.
        if(to-from>TimeSpan.FromDays(367))throw new RuleException("INVALID_PERIOD","Choisissez une période d’un an au plus. / اختر فترة لا تتجاوز سنة واحدة.",422);
        await using var connection=await source.OpenConnectionAsync(ct);
        await using var tx=await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        SalesFigures sales;
        // FILTER limits the sums to posted sales while still counting cancelled ones. COALESCE
        // turns an empty sum into 0, which GetInt64 can read. The period includes from and
        // excludes to.
        await using(var command=Command("SELECT count(*) FILTER(WHERE payload->>'status'='Posted'),\r\nCOALESCE(sum((payload->'totals'->>'netMinor')::bigint) FILTER(WHERE payload->>'status'='Posted'),0)::bigint,\r\nCOALESCE(sum((payload->'totals'->>'taxMinor')::bigint) FILTER(WHERE payload->>'status'='Posted'),0)::bigint,\r\nCOALESCE(sum((payload->'totals'->>'totalMinor')::bigint) FILTER(WHERE payload->>'status'='Posted'),0)::bigint,\r\ncount(*) FILTER(WHERE payload->>'status'='Cancelled')\r\nFROM evsaria_l0.sales WHERE tenant_id=@tenant AND site_id=@site AND posted_at>=@from AND posted_at<@to AND NOT {{NT}}".Replace("{{NT}}",NotTradeSql.OnlySale("sales"))))
        {
            await using var reader=await command.ExecuteReaderAsync(ct);
            // An aggregate without GROUP BY returns exactly one row, so the result of ReadAsync is
            // not checked.
            await reader.ReadAsync(ct);
            sales=new SalesFigures(reader.GetInt64(0),reader.GetInt64(1),reader.GetInt64(2),reader.GetInt64(3),reader.GetInt64(4));
        }
        bool fabrication;
        // to_regclass yields null when the table is missing, so the probe is false and no union is
        // added.
        await using(var fabricationProbe=Command("SELECT to_regclass('evsaria_l0.fab_payments') IS NOT NULL"))fabrication=(bool)await fabricationProbe.ExecuteScalarAsync(ct)!;
        // Deposit rows report their method as the kind, Reversal becomes PaymentReversal, and
        // every other kind becomes Refund. Legacy rows are skipped.
        var union=fabrication?" UNION ALL SELECT CASE kind WHEN 'Deposit' THEN method WHEN 'Reversal' THEN 'PaymentReversal' ELSE 'Refund' END,amount_minor FROM evsaria_l0.fab_payments WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to AND kind<>'Legacy'":"";
        await using(var command=Command("SELECT kind,count(*),sum(amount_minor)::bigint FROM (SELECT kind,amount_minor FROM evsaria_l0.payments WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to AND kind<>'Advance'"+union+") x GROUP BY kind ORDER BY kind"))
        {
            var payments=new List<PaymentFigure>();
            await using var reader=await command.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct))payments.Add(new PaymentFigure(reader.GetString(0),reader.GetInt64(1),reader.GetInt64(2)));
            return new CommercialStatisticsResult(from,to,sales,payments);
        }
        // Each command is bound to the shared transaction, and the period bounds are sent as UTC.
        NpgsqlCommand Command(string sql)
        {var c=new NpgsqlCommand(sql,connection,tx);c.Parameters.AddWithValue("tenant",scope.TenantId);c.Parameters.AddWithValue("site",scope.SiteId);c.Parameters.AddWithValue("from",from.UtcDateTime);c.Parameters.AddWithValue("to",to.UtcDateTime);return c;}
    }
}
