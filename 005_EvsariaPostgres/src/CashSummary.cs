using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>
/// Les chiffres d’une journée de caisse (Z) : ventes, encaissements par mode, dépenses payées en
/// espèces et timbres, lus dans la transaction de l’appelant pour que la clôture enregistre
/// exactement ce qu’elle a contrôlé.
/// </summary>
internal static class CashSummary
{
    public static async Task<CashSummaryResult> ReadAsync(NpgsqlConnection connection, NpgsqlTransaction tx, Scope scope, DateOnly day, CancellationToken ct)
    {
        // The cash day runs from local midnight (Algeria, UTC+1) to the next one, end excluded.
        var from = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), CashDayRules.Algiers);
        var to = from.AddDays(1);
        const string Counter = "payload->>'customerOrderId' IS NULL AND payload->>'customerDeliveryId' IS NULL";
        CashSalesFigures sales;
        await using (var c = Command($"""
            SELECT count(*) FILTER(WHERE payload->>'status'='Posted'),
             coalesce(sum((payload->'totals'->>'netMinor')::bigint) FILTER(WHERE payload->>'status'='Posted'),0)::bigint,
             coalesce(sum((payload->'totals'->>'taxMinor')::bigint) FILTER(WHERE payload->>'status'='Posted'),0)::bigint,
             coalesce(sum((payload->'totals'->>'totalMinor')::bigint) FILTER(WHERE payload->>'status'='Posted'),0)::bigint,
             count(*) FILTER(WHERE payload->>'status'='Cancelled'),
             count(*) FILTER(WHERE payload->>'status'='Posted' AND {Counter}),
             coalesce(sum((payload->'totals'->>'totalMinor')::bigint) FILTER(WHERE payload->>'status'='Posted' AND {Counter}),0)::bigint,
             count(*) FILTER(WHERE payload->>'status'='Posted' AND NOT ({Counter})),
             coalesce(sum((payload->'totals'->>'totalMinor')::bigint) FILTER(WHERE payload->>'status'='Posted' AND NOT ({Counter})),0)::bigint
            FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND posted_at>=@from AND posted_at<@to AND NOT {NotTradeSql.OnlySale("sales")}
            """))
        await using (var r = await c.ExecuteReaderAsync(ct))
        {
            await r.ReadAsync(ct);
            sales = new(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), r.GetInt64(7), r.GetInt64(8));
        }
        // Advances are not takings of the day; every other mode is listed, only cash goes to the drawer.
        var receipts = await LinesAsync("SELECT kind,count(*),sum(amount_minor)::bigint FROM evsaria_l0.payments WHERE tenant_id=@t AND site_id=@s AND at>=@from AND at<@to AND kind<>'Advance' GROUP BY kind ORDER BY kind");
        // Expenses paid in cash on the day, by category, negative: money leaving the drawer.
        var outflows = await HasAsync("expenses") ? await LinesAsync("""
            SELECT payload->>'category',count(*),-sum((payload->>'amountMinor')::bigint)::bigint FROM evsaria_l0.expenses
            WHERE tenant_id=@t AND site_id=@s AND payload->>'status'='Paid' AND payload->>'paymentMethod'='Cash'
            AND (SELECT (e->>'at')::timestamptz FROM jsonb_array_elements(payload->'history') e WHERE e->>'action'='Pay' LIMIT 1)>=@from
            AND (SELECT (e->>'at')::timestamptz FROM jsonb_array_elements(payload->'history') e WHERE e->>'action'='Pay' LIMIT 1)<@to
            GROUP BY 1 ORDER BY 1
            """) : [];
        long stamps = 0;
        if (await HasAsync("stamp_duties"))
            await using (var c = Command("SELECT coalesce(sum(amount_minor),0)::bigint FROM evsaria_l0.stamp_duties WHERE tenant_id=@t AND site_id=@s AND at>=@from AND at<@to"))
                stamps = (long)(await c.ExecuteScalarAsync(ct))!;
        // Stamp duty is collected in cash on top of the payment it goes with.
        var cashIn = receipts.Where(x => x.Kind == "Cash").Sum(x => x.AmountMinor) + stamps;
        return new CashSummaryResult(day, from, to, sales, receipts, outflows, cashIn, outflows.Sum(x => x.AmountMinor), null, stamps);

        NpgsqlCommand Command(string sql)
        {
            var c = new NpgsqlCommand(sql, connection, tx);
            c.Parameters.AddWithValue("t", scope.TenantId); c.Parameters.AddWithValue("s", scope.SiteId);
            c.Parameters.AddWithValue("from", from.UtcDateTime); c.Parameters.AddWithValue("to", to.UtcDateTime);
            return c;
        }
        async Task<bool> HasAsync(string table)
        {
            await using var c = Command("SELECT to_regclass(@name) IS NOT NULL");
            c.Parameters.AddWithValue("name", "evsaria_l0." + table);
            return (bool)(await c.ExecuteScalarAsync(ct))!;
        }
        async Task<List<CashLine>> LinesAsync(string sql)
        {
            await using var c = Command(sql);
            await using var r = await c.ExecuteReaderAsync(ct);
            var lines = new List<CashLine>();
            while (await r.ReadAsync(ct)) lines.Add(new(r.IsDBNull(0) ? "" : r.GetString(0), r.GetInt64(1), r.GetInt64(2)));
            return lines;
        }
    }
}
