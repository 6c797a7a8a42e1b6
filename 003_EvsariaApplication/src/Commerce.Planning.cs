/*
 * Builds one page of the production planning view for a seven-day window. It validates the query,
 * loads open production orders, filters and sorts them into rows, and counts rows due today, due
 * later and late. It then spreads each order's remaining quantity across work stations as hours
 * per day, using the order's snapshot or a looked-up bill of materials. Orders whose routing gives
 * no usable load are counted as capped, and station days whose hours exceed capacity are counted.
 */
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<ProductionPlanningPage> ProductionPlanningAsync(
        ProductionPlanningQuery query, Scope scope, CancellationToken ct)
    {
        scope.Demand(Permission.ProductionRead);
        if (query.Mode is not ("today" or "week" or "late")
            || query.Page is < 0 or > 1_000_000
            || query.Q.Length > 120
            || query.Art == Guid.Empty
            || (query.Status.Length > 0 && !OfOpen.Contains(query.Status)))
            throw new RuleException(
                "INVALID_PLANNING_QUERY",
                "Filtres du planning invalides. / مرشحات التخطيط غير صالحة.", 422);
        var today = Today();
        // "today" mode ignores From, and the other modes fall back to today when From is absent.
        var from = query.Mode == "today" ? today : query.From ?? today;
        // Stops AddDays(6) from running past DateOnly.MaxValue.
        if (from.DayNumber > DateOnly.MaxValue.DayNumber - 6)
            throw new RuleException(
                "INVALID_PLANNING_QUERY",
                "Choisissez une autre semaine. / اختر أسبوعا آخر.", 422);
        var to = from.AddDays(6);
        var other = query.Q.Trim();
        await using var db = await _dataStore.BeginReadAsync(scope, ct);
        var orders = new List<TdItem>();
        // Orders are fetched once per status in OfOpen; if trade documents are not ready, the list
        // stays empty and the page has no rows.
        if (await db.TradeDocsReadyAsync(ct))
            foreach (var status in OfOpen)
                orders.AddRange(await ArchiveDocs(db, new ProductionArchiveQuery(
                    "trace", null, null, null, status, "produced", "", 0), ct));
        var parsed = orders
            .Select(d => (d, job: JsonNode.Parse(d.Data.GetRawText())!.AsObject()))
            .ToArray();
        // The filtered article is added so that it appears in the returned article list even when
        // no order matches it.
        var arts = await ArchiveArticles(db, parsed
            .Select(o => G(o.job, "art"))
            .Concat(query.Art is { } a ? [a] : []), ct);
        var shown = new List<ProductionPlanningRow>();
        foreach (var (d, j) in parsed)
        {
            var art = G(j, "art");
            var info = ArchiveArticle(arts, art);
            if (query.Art is { } art0 && art0 != art) continue;
            if (query.Status.Length > 0 && S(j, "status") != query.Status) continue;
            if (!ArchiveSearch($"{info.Name} {info.Ar} {info.Code} {S(j, "num")}", other)) continue;
            var start = OfDate(S(j, "start"), "Début");
            var late = OfDate(S(j, "end"), "Fin") < today;
            // Late orders are shown on today, and orders that started before the window are shown
            // on its first day. For example, from Monday with a Friday start, the row's day is
            // Monday.
            var due = late ? today : start < from ? from : start;
            shown.Add(new ProductionPlanningRow(
                d.Id, d.Version, S(j, "num"), info, N(j, "qty"), N(j, "produced"),
                S(j, "start"), S(j, "end"), S(j, "status"), S(j, "prio"),
                late, due.ToString("yyyy-MM-dd")));
        }
        var td = today.ToString("yyyy-MM-dd");
        var fd = from.ToString("yyyy-MM-dd");
        var ed = to.ToString("yyyy-MM-dd");
        // These counts use every filtered row, before the "late" mode filter. Because days are
        // yyyy-MM-dd strings, ordinal comparison follows date order.
        var elapsed = shown.Count(r => r.Day == td);
        var after = shown.Count(r => string.CompareOrdinal(r.Day, td) > 0);
        var late0 = shown.Count(r => r.Late);
        var rows = shown
            .Where(r => query.Mode != "late" || r.Late)
            .OrderByDescending(r => r.Late)
            .ThenBy(r => r.Start, StringComparer.Ordinal)
            .ThenBy(r => r.Number, StringComparer.Ordinal)
            .ThenBy(r => r.Id).ToArray();
        var station = (await db.TradeDocsReadyAsync(ct)
            ? await DocsAsync<TdItem>(db, "prod.postes", ct)
            : new List<TdItem>()).ToDictionary(d => d.Id, d => JsonNode.Parse(d.Data.GetRawText())!.AsObject());
        // Each station gets seven slots, where slot i is the day from + i.
        var load = station.Keys.ToDictionary(id => id, _ => new decimal[7]);
        var open = new Dictionary<Guid, JsonObject?>();
        var capped = 0;
        foreach (var (_, j) in parsed)
        {
            var rest = Math.Max(0, N(j, "qty") - N(j, "produced"));
            if (rest == 0) continue;
            var start = OfDate(S(j, "start"), "Début");
            var end = OfDate(S(j, "end"), "Fin");
            var late = end < today;
            // A late order loads only today; otherwise its load runs from the later of start and
            // today up to its end.
            var waterStart = late ? today : start < today ? today : start;
            var waterEnd = late ? today : end;
            if (waterStart > to || waterEnd < from) continue;
            var so = j["snap"] as JsonObject;
            // Bill-of-materials lookups are cached by id, and a null result is cached too, so each
            // id is read once.
            if (so is null && Guid.TryParse(S(j, "bom"), out var bom)
                && !open.TryGetValue(bom, out so))
            {
                var doc = await DocAsync<TdItem>(db, "prod.bom", bom, false, ct);
                open[bom] = so = doc is null ? null : JsonNode.Parse(doc.Data.GetRawText())!.AsObject();
            }
            var @out = N(so, "out");
            var ops = so?["ops"] is JsonArray n
                ? n.OfType<JsonObject>().Where(p => N(p, "min") > 0).ToArray()
                : Array.Empty<JsonObject>();
            if (@out <= 0 || ops.Length == 0) { capped++; continue; }
            var odd = false;
            foreach (var p in ops)
            {
                // An operation on an unknown or unparsable station marks the order capped once,
                // but its other operations still add load.
                if (!Guid.TryParse(S(p, "wc"), out var wc) || !load.TryGetValue(wc, out var days))
                {
                    odd = true;
                    continue;
                }
                // For example, 90 minutes with rest 20 and out 10 gives 3 hours; over a 3-day
                // window that adds 1 hour to each day inside the week.
                var hours = N(p, "min") / 60M * rest / @out;
                var days0 = waterEnd.DayNumber - waterStart.DayNumber + 1;
                for (var i = 0; i < 7; i++)
                {
                    var d = from.AddDays(i);
                    if (d >= waterStart && d <= waterEnd)
                        days[i] += hours / days0;
                }
            }
            if (odd) capped++;
        }
        var stations = station.Select(s => Station(s, from, load)).OrderBy(s => s.Name, StringComparer.Ordinal).ThenBy(s => s.Id).ToArray();
        // Paging counts only the rows left after the mode filter.
        var (page, pages) = ArchivePaging(rows.Length, query.Page);
        return new ProductionPlanningPage(
            td, fd, ed, query.Mode, rows.Skip(page * ArchivePageSize)
                .Take(ArchivePageSize).ToArray(),
            arts.Values.OrderBy(a => a.Name, StringComparer.Ordinal)
                .ThenBy(a => a.Id).ToArray(),
            elapsed, after, late0, rows.Length, page, pages, ArchivePageSize,
            stations, capped, stations.Sum(s =>
                s.Days.Count(d => d.Hours > d.Capacity)));
    }
}
