/*
 * Builds two read-only finance reports for one tenant and site: net article sales over an
 * inclusive day window, and a valuation of current stock. Each public method checks FinanceRead,
 * opens its own connection and a read-only repeatable-read transaction, then runs several
 * aggregate queries through a local Cmd helper that binds the scope parameters. ReadAsync puts one
 * SQL prefix of per-line facts in front of its totals, series and per-product queries, so all
 * three are computed from the same rows in one snapshot. StockValueAsync reuses one
 * stock-and-product projection for its totals, families and rows, then adds a per-warehouse
 * breakdown. Quantities are in thousandths, hence the divisions by 1000.
 */
using System.Data;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

// « Sorties nettes d'articles » et « Valorisation du stock » — deux états de PILOTAGE, pas des
// journaux : le premier totalise des FAITS (ventes validées − avoirs − retours datés dans la
// fenêtre) ; le second PHOTOGRAPHIE le stock courant.

/// <summary>
/// La requête de ces états, en agrégats SQL. Les JOURS sont ceux de l'exploitation (horodatages en
/// Africa/Algiers) ; le graphe est journalier, ou mensuel au-delà de 62 jours.
///
/// Les avoirs et retours annulés ne figurent pas dans le calcul.
/// </summary>
public static class NetReport
{
    private const string Local = "AT TIME ZONE 'Africa/Algiers'";

    /// <param name="from">Premier jour, inclus.</param>
    /// <param name="to">Dernier jour, inclus.</param>
    public static async Task<NetReportResult> ReadAsync(NpgsqlDataSource source, Scope scope,
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Runs before the period checks and before any connection is opened.
        scope.Demand(Permission.FinanceRead);

        // Both bounds are inclusive, so from equal to to is a valid one-day report.
        if (to < from)
            throw new RuleException("INVALID_PERIOD",
                "La date de fin est avant la date de début : corrigez la période. / تاريخ النهاية قبل تاريخ البداية: صحح الفترة.", 422);
        // The check is on the day difference, not the day count: a difference of 366 passes and
        // covers 367 calendar days, while 367 is rejected.
        if (to.DayNumber - from.DayNumber > 366)
            throw new RuleException("INVALID_PERIOD",
                "Choisissez une période d’un an au plus. / اختر فترة لا تتجاوز سنة واحدة.", 422);

        // Example: 1 March to 2 May is a 62-day difference and stays daily; one more day switches
        // to monthly points. The value is bound as @g for date_trunc and is also returned in the
        // result.
        string granularity = to.DayNumber - from.DayNumber > 62 ? "month" : "day";

        await using var connection = await source.OpenConnectionAsync(ct);
        // Every query below runs in this one snapshot, so totals, series and product rows agree
        // even if sales are posted while the report runs.
        await using var tx = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // Lecture seule — un radar ne touche pas une ligne.
        await new NpgsqlCommand("SET TRANSACTION READ ONLY", connection, tx).ExecuteNonQueryAsync(ct);

        // Coûts REJOUÉS au vendu quand la table sale_costs existe ; repli sur le coût courant de
        // l'article sinon.
        bool snapshots;
        // to_regclass returns NULL for a missing table instead of raising an error, so the probe
        // yields false when sale_costs is absent.
        await using (var probe = Cmd("SELECT to_regclass('evsaria_l0.sale_costs') IS NOT NULL"))
            snapshots = (bool)(await probe.ExecuteScalarAsync(ct))!;
        // Without the table the fragment is a typed NULL, so coalesce in facts falls back to the
        // product's current costMinor, then 0. The subquery refers to r.sale and r.product, so it
        // only fits inside facts, where raw is aliased r; credit rows have a NULL sale and match
        // no snapshot.
        string unitCost = snapshots
            ? "(SELECT sc.unit_cost_minor FROM evsaria_l0.sale_costs sc WHERE sc.tenant_id=@t AND sc.site_id=@s AND sc.sale_id=r.sale AND sc.product_id=r.product)"
            : "NULL::bigint";

        // Les FAITS de la fenêtre, partagés par les trois requêtes : jour, vente, produit, quantités
        // vendues/retournées, nets ventes/avoirs et coût unitaire (repli sur le coût courant).
        string components =
            $"""
            WITH sale_lines AS (
              SELECT (s.posted_at {Local})::date AS d,s.id AS sale,(l->>'productId')::uuid AS product,(l->>'quantityMilli')::bigint AS qty,
                     (l->>'netMinor')::bigint AS net,(l->>'trackStock')::boolean AS stocked
              FROM evsaria_l0.sales s CROSS JOIN LATERAL jsonb_array_elements(s.payload->'lines') l
              WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Posted' AND NOT {NotTradeSql.OnlySale("s")} AND (s.posted_at {Local})::date BETWEEN @from AND @to),
            credits AS (
              SELECT c.id,((c.payload->>'at')::timestamptz {Local})::date AS d,c.payload
              FROM evsaria_l0.customer_credits c
              WHERE c.tenant_id=@t AND c.site_id=@s AND ((c.payload->>'at')::timestamptz {Local})::date BETWEEN @from AND @to
                AND NOT EXISTS(SELECT 1 FROM evsaria_l0.customer_credit_reversals r WHERE (r.tenant_id,r.site_id,r.credit_id)=(c.tenant_id,c.site_id,c.id))),
            credit_lines AS (
              SELECT c.d,(l->>'productId')::uuid AS product,(l->>'netMinor')::bigint AS net FROM credits c CROSS JOIN LATERAL jsonb_array_elements(c.payload->'lines') l WHERE NOT {NotTradeSql.Line("l")}),
            returns AS (
              SELECT ((r.payload->>'at')::timestamptz {Local})::date AS d,r.sale_id AS sale,(l->>'productId')::uuid AS product,(l->>'quantityMilli')::bigint AS qty
              FROM evsaria_l0.pos_returns r CROSS JOIN LATERAL jsonb_array_elements(r.payload->'lines') l
              WHERE r.tenant_id=@t AND r.site_id=@s AND ((r.payload->>'at')::timestamptz {Local})::date BETWEEN @from AND @to AND (l->>'trackStock')::boolean
                AND NOT EXISTS(SELECT 1 FROM evsaria_l0.pos_return_reversals x WHERE (x.tenant_id,x.site_id,x.return_id)=(r.tenant_id,r.site_id,r.id))
              UNION ALL
              SELECT ((r.payload->>'at')::timestamptz {Local})::date,
                (SELECT x.id FROM evsaria_l0.sales x WHERE (x.tenant_id,x.site_id,x.customer_delivery_id)=(r.tenant_id,r.site_id,r.delivery_id) LIMIT 1),
                (l->>'productId')::uuid,(l->>'quantityMilli')::bigint
              FROM evsaria_l0.customer_returns r CROSS JOIN LATERAL jsonb_array_elements(r.payload->'lines') l
              WHERE r.tenant_id=@t AND r.site_id=@s AND ((r.payload->>'at')::timestamptz {Local})::date BETWEEN @from AND @to AND (l->>'trackStock')::boolean
                AND NOT EXISTS(SELECT 1 FROM evsaria_l0.customer_return_reversals x WHERE (x.tenant_id,x.site_id,x.return_id)=(r.tenant_id,r.site_id,r.id))),
            unit_cost AS (SELECT p.id,coalesce((p.payload->>'costMinor')::bigint,0) AS cost FROM evsaria_l0.products p WHERE p.tenant_id=@t),
            raw AS (
              SELECT d,sale,product,qty AS sold,0::bigint AS returned,net AS sales_net,0::bigint AS credit_net,CASE WHEN stocked THEN qty ELSE 0 END AS cost_qty FROM sale_lines
              UNION ALL SELECT d,NULL::uuid,product,0,0,0,net,0 FROM credit_lines
              UNION ALL SELECT d,sale,product,0,qty,0,0,-qty FROM returns),
            facts AS (
              SELECT r.*,coalesce({unitCost},u.cost,0) AS ucost,
                     r.cost_qty::numeric*coalesce({unitCost},u.cost,0) AS cost_x1000
              FROM raw r LEFT JOIN unit_cost u ON u.id=r.product)
            """;

        // In the shared prefix, credits and both kinds of return drop any row that has a reversal,
        // returns keep only stock-tracked lines, and a customer return finds its sale through the
        // delivery id. In raw, credits carry cost_qty 0, so they change revenue but not cost;
        // returns carry -qty, so their cost is negative. cost_x1000 is milli-quantity times unit
        // cost: 2500 × 400 = 1,000,000, which is 1000 minor units after dividing by 1000.
        NetTotals totals;
        // Columns 0–5 read the sales table directly and use each sale's stored totals instead of
        // the line facts; 6–8 count and sum unreversed credits; 9 and 10 split cost into outgoing
        // and returned, each rounded per product before summing; 11 counts products with stocked
        // movement and no known unit cost.
        await using (var cmd = Cmd(components + $"""
            SELECT
             (SELECT count(*) FROM evsaria_l0.sales s WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Posted' AND NOT {NotTradeSql.OnlySale("s")} AND (s.posted_at {Local})::date BETWEEN @from AND @to),
             (SELECT coalesce(sum((payload->'totals'->>'netMinor')::bigint),0) FROM evsaria_l0.sales s WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Posted' AND NOT {NotTradeSql.OnlySale("s")} AND (s.posted_at {Local})::date BETWEEN @from AND @to),
             (SELECT coalesce(sum((payload->'totals'->>'taxMinor')::bigint),0) FROM evsaria_l0.sales s WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Posted' AND NOT {NotTradeSql.OnlySale("s")} AND (s.posted_at {Local})::date BETWEEN @from AND @to),
             (SELECT coalesce(sum((payload->'totals'->>'totalMinor')::bigint),0) FROM evsaria_l0.sales s WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Posted' AND NOT {NotTradeSql.OnlySale("s")} AND (s.posted_at {Local})::date BETWEEN @from AND @to),
             (SELECT count(*) FROM evsaria_l0.sales s WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Cancelled' AND NOT {NotTradeSql.OnlySale("s")} AND (s.posted_at {Local})::date BETWEEN @from AND @to),
             (SELECT coalesce(sum((payload->'totals'->>'totalMinor')::bigint),0) FROM evsaria_l0.sales s WHERE s.tenant_id=@t AND s.site_id=@s AND s.payload->>'status'='Cancelled' AND NOT {NotTradeSql.OnlySale("s")} AND (s.posted_at {Local})::date BETWEEN @from AND @to),
             (SELECT count(*) FROM credits),
             (SELECT coalesce(sum(net),0) FROM credit_lines),
             (SELECT coalesce(sum((payload->>'totalMinor')::bigint),0) FROM credits),
             (SELECT coalesce(sum(x.c),0) FROM (SELECT round(sum(CASE WHEN f.cost_x1000>0 THEN f.cost_x1000 ELSE 0 END)/1000)::bigint AS c FROM facts f GROUP BY f.product) x),
             (SELECT coalesce(sum(x.c),0) FROM (SELECT round(sum(CASE WHEN f.cost_x1000<0 THEN -f.cost_x1000 ELSE 0 END)/1000)::bigint AS c FROM facts f GROUP BY f.product) x),
             (SELECT count(DISTINCT f.product) FROM facts f WHERE f.cost_qty<>0 AND f.ucost=0)
            """))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // The query is a single row of scalar subqueries, so one read is enough.
            await r.ReadAsync(ct);
            // Ordinals follow the SELECT list: 1 is sales net, 7 is credit net from the lines, 8
            // is credit total from the headers.
            long salesHt = r.GetInt64(1), creditHt = r.GetInt64(7), creditTtc = r.GetInt64(8);
            long costOut = r.GetInt64(9), costBack = r.GetInt64(10);
            int missingCost = (int)r.GetInt64(11);
            // Example: sales 10,000 minus credits 1,000 gives a net of 9,000.
            long netHt = salesHt - creditHt;
            // Example: cost out 6,000 minus cost back 500 gives 5,500, so the margin below is
            // 3,500.
            long netCost = costOut - costBack;
            long margin = netHt - netCost;
            // The rate is in hundredths of a percent: 3,500 × 10000 / 9,000 = 3888.9, rounded to
            // 3889, i.e. 38.89%. It is null when net revenue is zero or negative, which also
            // avoids dividing by zero.
            int? marginRate = netHt <= 0 ? null : (int)Math.Round((decimal)margin * 10000m / netHt);
            // Credit tax is derived as credit total minus credit net, and the net total including
            // tax is the sales total (ordinal 3) minus the credit total.
            totals = new NetTotals(r.GetInt64(0), salesHt, r.GetInt64(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6),
                creditHt, creditTtc - creditHt, creditTtc, netHt, r.GetInt64(3) - creditTtc, costOut, costBack, netCost, margin,
                marginRate, missingCost);
        }

        var series = new List<NetPoint>();
        // One point per day or month start; a period with no facts yields no row, so the series
        // can have gaps.
        await using (var cmd = Cmd(components + """
            SELECT date_trunc(@g,f.d)::date AS p,sum(f.sales_net)::bigint,sum(f.credit_net)::bigint,round(sum(f.cost_x1000)/1000)::bigint
            FROM facts f GROUP BY 1 ORDER BY 1
            """))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // Each point's net is sales minus credits, computed here; its cost is the signed sum,
            // so returns lower it.
            while (await r.ReadAsync(ct))
                series.Add(new NetPoint(DateOnly.FromDateTime(r.GetDateTime(0)), r.GetInt64(1), r.GetInt64(2),
                    r.GetInt64(1) - r.GetInt64(2), r.GetInt64(3)));
        }

        var products = new List<NetProductRow>();
        // Rows sort by net revenue descending, then by reference; reading 201 rows reveals whether
        // more than 200 exist. A product missing from products still appears, labelled '?' and
        // 'Article supprimé'. Unit cost is weighted by cost quantity, e.g. 1,000,000 / 2500 = 400;
        // when that quantity nets to zero, the largest unit cost seen is shown instead.
        await using (var cmd = Cmd(components + """
            SELECT f.product,coalesce(p.payload->>'reference','?'),coalesce(p.payload->>'name','Article supprimé'),coalesce(p.payload->>'unit',''),
                   sum(f.sold)::bigint,sum(f.returned)::bigint,sum(f.sales_net)::bigint,sum(f.credit_net)::bigint,
                   CASE WHEN sum(f.cost_qty)<>0 THEN round(sum(f.cost_x1000)/sum(f.cost_qty))::bigint ELSE coalesce(max(f.ucost),0) END,round(sum(f.cost_x1000)/1000)::bigint
            FROM facts f LEFT JOIN evsaria_l0.products p ON p.tenant_id=@t AND p.id=f.product
            GROUP BY f.product,p.payload ORDER BY sum(f.sales_net)-sum(f.credit_net) DESC,2 LIMIT 201
            """))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Row margin is net revenue minus signed cost, the same rule as the totals.
                long net = r.GetInt64(6) - r.GetInt64(7);
                long cost = r.GetInt64(9);
                products.Add(new NetProductRow(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), r.GetInt64(7), net, r.GetInt64(8), cost, net - cost));
            }
        }

        // Only the first 200 rows are returned; the flag reports that a 201st was found.
        return new NetReportResult(from, to, granularity, totals, series, products.Take(200).ToArray(), products.Count > 200);

        // Paramètres SYSTÉMATIQUES des requêtes ci-dessus.
        NpgsqlCommand Cmd(string sql)
        {
            // Each command joins the one transaction and gets all five parameters, whether its SQL
            // uses them or not. As a local function it reads connection, tx and granularity, all
            // assigned before its first call.
            var cmd = new NpgsqlCommand(sql, connection, tx);
            cmd.Parameters.AddWithValue("t", scope.TenantId);
            cmd.Parameters.AddWithValue("s", scope.SiteId);
            cmd.Parameters.AddWithValue("from", from);
            cmd.Parameters.AddWithValue("to", to);
            cmd.Parameters.AddWithValue("g", granularity);
            return cmd;
        }
    }

    // --- Valorisation du stock courant. Les lignes sont triées par valeur décroissante et bornées à
    //     3001 pour détecter le tronquage. ---
    public static async Task<StockValueResult> StockValueAsync(NpgsqlDataSource source, Scope scope,
        CancellationToken ct, string pricingMode = "ht")
    {
        scope.Demand(Permission.FinanceRead);
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // Same read-only snapshot as the other report, so all the stock queries below see the same
        // quantities.
        await new NpgsqlCommand("SET TRANSACTION READ ONLY", connection, tx).ExecuteNonQueryAsync(ct);
        // En mode « final » le prix saisi est TTC : le HT se déduit ligne par ligne,
        // round(round(qté × prix) × 10000 ÷ (10000+taux)) ; dans les autres modes le prix est HT.
        bool va = pricingMode == "final";
        // Per-line net-of-tax value in "final" mode: qty 2000 at price 1190 with tax 1900 gives
        // round(2380) × 10000 / 11900 = 2000. Lines with no tax skip the division.
        string v = va ? "CASE WHEN tax>0 THEN round(round(qty::numeric*price/1000)*10000/(10000+tax)) ELSE round(qty::numeric*price/1000) END" : "qty::numeric*price/1000";
        // In "final" mode each line is rounded before summing; in the other modes the sum is
        // rounded once at the end.
        string soldHtSql = va ? $"coalesce(sum({v}),0)::bigint"
            : "coalesce(round(sum(qty::numeric*price)/1000),0)::bigint";
        // Mode TTC : somme des lignes arrondies ; exonéré : le TTC vaut le HT ; sinon la taxe s'applique à la somme.
        string soldTtcSql = pricingMode == "final" ? "coalesce(sum(round(qty::numeric*price/1000)),0)::bigint"
            : pricingMode == "exempt" ? soldHtSql
            : "coalesce(round(sum(qty::numeric*price*(10000+tax)/10000)/1000),0)::bigint";
        // The per-row value and unit price follow the same mode rule, so a row's figure matches
        // its share of the totals.
        string rowHt = va ? $"({v})::bigint" : "round(qty::numeric*price/1000)::bigint";
        string priceHt = va ? "(CASE WHEN tax>0 THEN round(price::numeric*10000/(10000+tax)) ELSE price END)::bigint" : "price";
        // Only positive stock quantities count; missing cost, price and tax become 0, an empty
        // family becomes 'Sans famille', and the name stays nullable. Each query below wraps this
        // projection as subquery b.
        const string facts =
            """
            SELECT p.id,coalesce(p.payload->>'reference','?') AS ref,p.payload->>'name' AS name,coalesce(p.payload->>'unit','') AS unit,s.quantity_milli AS qty,
                   coalesce((p.payload->>'costMinor')::bigint,0) AS cost,coalesce((p.payload->>'priceMinor')::bigint,0) AS price,coalesce((p.payload->>'taxBps')::int,0) AS tax,
                   coalesce(nullif(p.payload->'classification'->>'family',''),'Sans famille') AS fam
            FROM evsaria_l0.stocks s JOIN evsaria_l0.products p ON p.tenant_id=s.tenant_id AND p.id=s.product_id
            WHERE s.tenant_id=@t AND s.site_id=@s AND s.quantity_milli>0
            """;
        long total = 0, items = 0, noCostQty = 0; int noCost = 0;
        // The cost value is rounded once over the whole stock; the row also counts lines,
        // zero-cost lines and their quantity.
        await using (var c = Cmd("SELECT coalesce(round(sum(qty::numeric*cost)/1000),0)::bigint,count(*),count(*) FILTER (WHERE cost=0)::int,coalesce(sum(qty) FILTER (WHERE cost=0),0)::bigint FROM (" + facts + ") b"))
        { await using var r = await c.ExecuteReaderAsync(ct); await r.ReadAsync(ct); total = r.GetInt64(0); items = r.GetInt64(1); noCost = r.GetInt32(2); noCostQty = r.GetInt64(3); }

        // Totaux PRIX DE VENTE — vue d'ensemble informative : HT et TTC du stock au prix de vente.
        long saleHt = 0, saleTtc = 0; int noPrice = 0;
        // Outside "final" and "exempt", tax is added before the single rounding: qty 1000 at price
        // 1000 with tax 1900 gives 1,000,000 × 11900 / 10000 / 1000 = 1190.
        await using (var cv = Cmd($"SELECT {soldHtSql},{soldTtcSql},count(*) FILTER (WHERE price=0)::int FROM ({facts}) b"))
        { await using var r = await cv.ExecuteReaderAsync(ct); await r.ReadAsync(ct); saleHt = r.GetInt64(0); saleTtc = r.GetInt64(1); noPrice = r.GetInt32(2); }

        var fams = new List<StockValueByFamily>();
        // Families are ordered by cost value descending, then by name.
        await using (var c = Cmd($"SELECT fam,count(*),coalesce(round(sum(qty::numeric*cost)/1000),0)::bigint,{soldHtSql} FROM ({facts}) b GROUP BY fam ORDER BY 3 DESC,1"))
        { await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) fams.Add(new(r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3))); }

        var rows = new List<StockValueRow>();
        // Each row's value is rounded on its own, so the rows need not add up exactly to the
        // total. Reading 3001 rows reveals whether more than 3000 exist.
        await using (var c = Cmd($"SELECT id,ref,name,unit,qty,cost,round(qty::numeric*cost/1000)::bigint AS v,fam,price,tax,{rowHt},{priceHt} FROM ({facts}) b ORDER BY v DESC,ref LIMIT 3001"))
        { await using var r = await c.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) rows.Add(new(r.GetGuid(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), r.GetString(7), r.GetInt64(8), r.GetInt32(9), r.GetInt64(10), r.GetInt64(11))); }

        // Multi-dépôts : ventilation par dépôt, quand la table des stocks par dépôt existe.
        var byWarehouse = new List<StockValueByWarehouse>();
        bool hasWarehouses;
        await using (var c = Cmd("SELECT to_regclass('evsaria_l0.warehouse_stocks') IS NOT NULL"))
            hasWarehouses = (bool)(await c.ExecuteScalarAsync(ct))!;
        if (hasWarehouses)
        {
            // The left joins keep warehouses that hold no stock, with value 0; a product without a
            // cost counts as 0.
            await using var c = Cmd("SELECT w.id,w.code,w.payload->>'name',coalesce(round(sum(ws.quantity_milli::numeric*coalesce((p.payload->>'costMinor')::bigint,0))/1000),0)::bigint\r\nFROM evsaria_l0.warehouses w\r\nLEFT JOIN evsaria_l0.warehouse_stocks ws ON (ws.tenant_id,ws.site_id,ws.warehouse_id)=(w.tenant_id,w.site_id,w.id)\r\nLEFT JOIN evsaria_l0.products p ON p.tenant_id=ws.tenant_id AND p.id=ws.product_id\r\nWHERE w.tenant_id=@t AND w.site_id=@s GROUP BY w.id,w.code,w.payload ORDER BY w.code");
            await using var r = await c.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) byWarehouse.Add(new(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetInt64(3)));
        }
        // Le dépôt principal porte le reste (total moins la somme des dépôts) : la ventilation retombe
        // ainsi toujours sur le total.
        long siteTotal = total - byWarehouse.Sum(w => w.ValueMinor);
        // Guid.Empty marks the main depot, which is inserted first so it heads the list.
        byWarehouse.Insert(0, new StockValueByWarehouse(System.Guid.Empty, "PRINCIPAL", "Dépôt principal", siteTotal));

        // The timestamp is the time of reading; rows are capped at 3000, with the flag set when
        // the cap was hit.
        return new(DateTimeOffset.UtcNow, total, items, noCost, noCostQty, byWarehouse, rows.Take(3000).ToArray(), rows.Count > 3000, saleHt, saleTtc, fams, noPrice, pricingMode);

        // Only tenant and site are bound here, because the stock queries take no period or
        // granularity.
        NpgsqlCommand Cmd(string sql)
        {
            var cmd = new NpgsqlCommand(sql, connection, tx);
            cmd.Parameters.AddWithValue("t", scope.TenantId);
            cmd.Parameters.AddWithValue("s", scope.SiteId);
            return cmd;
        }
    }
}
