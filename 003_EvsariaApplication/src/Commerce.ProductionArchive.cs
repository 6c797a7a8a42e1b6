/*
 * Builds one page of the production archive for a scope with trade-read rights. Production
 * documents are read in a read transaction and their JSON payloads parsed. For the "stats" view,
 * declarations are summed per produced article; otherwise each order lists its produced lots and,
 * for "trace", the lots it consumed. Articles are loaded in one batch, and rows and stats are
 * paged with the same page index.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Archive de production : lots produits ou utilisés par ordre, ou statistiques par produit, paginés.</summary>
    public async Task<ProductionArchivePage> ProductionArchive(Scope scope, ProductionArchiveQuery query, CancellationToken ct)
    {
        scope.Demand(Permission.TradeRead);
        var q = ArchiveQuery(query);
        // The "route" view passes query normalisation but has no meaning here, so it is rejected
        // with a 422.
        if (q.View == "route") throw new RuleException("INVALID_HISTORY_QUERY", "Écran inconnu. / شاشة غير معروفة.", 422);
        await using var tx = await OpenLocal.BeginReadAsync(scope, ct);
        // If the trade documents are not ready, the page is built from an empty set.
        var ready = await tx.TradeDocsReadyAsync(ct);
        var docs = ready ? await ArchiveDocs(tx, q, ct) : [];
        var parsed = docs.Select(d => (doc: d, value: JsonNode.Parse(d.Data.GetRawText())!.AsObject())).ToArray();
        // Consumption lines are loaded only for "trace", and only when the type filter does not
        // limit the result to produced lots.
        var uses = q.View == "trace" && q.Type != "produced" ? await ArchiveUses(tx, docs.Select(d => d.Id), ct) : [];
        // One lookup covers the produced articles, the consumed articles and the filtered article,
        // so the article filter list holds all of them.
        var arts = await ArchiveArticles(tx, parsed.Select(o => G(o.value,"art")).Concat(uses.Select(u => u.Line.ProductId)).Concat(q.Art is {} a ? [a] : []), ct);
        var articles = arts.Values.OrderBy(a => a.Name, StringComparer.Ordinal).ThenBy(a => a.Id).ToArray();
        var lots = new List<ProductionArchiveLot>();
        var groups = new Dictionary<Guid, ArchiveGroup>();
        var docsUsed = new HashSet<Guid>();
        var lotsGood = new HashSet<(Guid, string)>();
        var decl = 0;
        // Consumption lines are grouped by their source document so each order finds its own in
        // the loop.
        var nested = uses.GroupBy(u => u.SourceId).ToDictionary(g => g.Key, u => u.ToArray());
        foreach (var (doc, value) in parsed) {
            var artId = G(value, "art"); var art = ArchiveArticle(arts, artId); var num = S(value, "num");
            // A missing or non-array "decl" gives no declarations.
            var details = (value["decl"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToArray();
            if (q.View == "stats") {
                if (q.Art is { } produced && produced != artId) continue;
                foreach (var d in details) {
                    var date = S(d, "date"); var lot = S(d, "lot");
                    if (!ArchiveDate(date, q) || !ArchiveSearch(art.Name + " " + art.Ar + " " + art.Code + " " + num + " " + lot, q.Q)) continue;
                    if (!groups.TryGetValue(artId, out var g)) groups[artId] = g = new(art);
                    var good = N(d, "good"); g.Good += good; g.Scrap += N(d, "scrap"); g.Declarations++;
                    decl++; docsUsed.Add(doc.Id);
                    if (good > 0 && lot is { Length: > 0 }) { g.Lots.Add(lot); lotsGood.Add((artId, lot)); }
                    // A declaration with good output but no "cost" marks the article's valuation
                    // incomplete. Otherwise it adds good × cost, for example 10 × 2.5 = 25.
                    if (good > 0 && d["cost"] is null) g.Complete = false; else g.Value += good * N(d, "cost");
                }
            } else {
                var order = new ProductionArchiveOrder(doc.Id, num, S(value, "status"), S(value, "start"));
                // Produced lots merge an order's declarations by lot name and sum their good
                // quantities. Declarations with no good output or no lot are left out.
                if (q.Type != "used" && (q.Art is null || q.Art == artId))
                    foreach (var l in details.Where(d => N(d, "good") > 0 && S(d, "lot").Length > 0).GroupBy(d => S(d, "lot")))
                        if (ArchiveSearch(art.Name + " " + art.Ar + " " + art.Code + " " + num + " " + l.Key, q.Q))
                            lots.Add(new("produced", l.Key, artId, art, order, order.Start, l.Sum(d => N(d, "good"))));
                if (q.Type != "produced")
                    foreach (var use in nested.GetValueOrDefault(doc.Id) ?? [])
                    {
                        var item = ArchiveArticle(arts, use.Line.ProductId);
                        if (q.Art is { } used && used != item.Id) continue;
                        // Consumed quantities are stored in thousandths, so 2500 becomes 2.5.
                        if (ArchiveSearch(item.Name + " " + item.Ar + " " + item.Code + " " + num + " " + use.Line.Number, q.Q))
                            lots.Add(new("used", use.Line.Number, item.Id, item, order, order.Start, use.Line.QuantityMilli / 1000m));
                    }
            }
        }
        // Scrap rate is scrap / (good + scrap), so 90 good and 10 scrap give 0.1. Unit cost is
        // given only when complete and at least one lot had good output.
        var stats = groups.Values.OrderBy(g => g.Article.Name, StringComparer.Ordinal).ThenBy(g => g.Article.Id).Select(g =>
            new ProductionArchiveStat(g.Article.Id, g.Article, g.Good, g.Scrap, g.Good + g.Scrap > 0 ? g.Scrap / (g.Good + g.Scrap) : 0, g.Lots.Count, g.Declarations, g.Complete && g.Lots.Count > 0 ? g.Value / g.Good : null, g.Complete)).ToArray();
        // Newest rows come first, because dates and order numbers are compared as strings in
        // descending order.
        var rows = lots.OrderByDescending(l => l.Date, StringComparer.Ordinal).ThenByDescending(l => l.O.Num, StringComparer.Ordinal)
          .ThenBy(l => l.Lot, StringComparer.Ordinal).ThenBy(l => l.Art).ThenBy(l => l.Kind, StringComparer.Ordinal).ToArray();
        // The total and page count follow the list this view shows. The other list is sliced with
        // the same offset.
        var total = q.View == "stats" ? stats.Length : rows.Length;
        var (page, pages) = ArchivePaging(total, q.Page);
        return new ProductionArchivePage(rows.Skip(page * ArchivePageSize).Take(ArchivePageSize).ToArray(),
          stats.Skip(page * ArchivePageSize).Take(ArchivePageSize).ToArray(),
          new(decl, docsUsed.Count, groups.Count, lotsGood.Count), articles, total, page, pages, ArchivePageSize);
    }
}
