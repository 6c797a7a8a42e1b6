/*
 * Builds one page of the production documents that produced, or consumed, a given article lot, for
 * a caller holding price-read permission. It loads the matching archive documents in one read
 * transaction. For "used" it keeps only documents whose consumption lines name that article and
 * lot. It sorts, pages, collects every referenced article, and adds lot movement traces when lot
 * reading is allowed. Costs are passed through ProdHideCosts per document.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<ProductionArchiveRoute> ProductionArchiveRouteAsync(Scope scope, Guid art, string lot, string kind, int page = 0, CancellationToken ct = default)
    {
        scope.Demand(Permission.PriceRead);
        if (art == Guid.Empty || string.IsNullOrWhiteSpace(lot) || lot.Length > 40 ||
            kind is not ("produced" or "used")) throw new RuleException("INVALID_HISTORY_QUERY", "Lot ou page invalide. / الحصة أو الصفحة غير صالحة.", 422);
        if (page < 0 || page > 1_000_000) throw new RuleException("INVALID_HISTORY_QUERY", "Lot ou page invalide. / الحصة أو الصفحة غير صالحة.", 422);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var query = new ProductionArchiveQuery("route", null, null, art, "", kind, lot.Trim());
        var all = await ArchiveDocs(tx, query, ct);
        // For "used", consumption lines are loaded for every candidate document, so the filter
        // below sees lines beyond the current page.
        var uses = kind == "used" ? await ArchiveUses(tx, all.Select(d => d.Id), ct) : [];
        if (kind == "used")
        {
            var found = uses.Where(u => u.Line.ProductId == art &&
                string.Equals(u.Line.Number, lot.Trim(), StringComparison.OrdinalIgnoreCase)).Select(u => u.SourceId).ToHashSet();
            all = all.Where(d => found.Contains(d.Id)).ToList();
        }
        // Start values are compared as ordinal strings, newest first. Ties fall back to Id, so
        // page contents stay stable between calls.
        all = all.OrderByDescending(d => d.Data.GetProperty("start").GetString(), StringComparer.Ordinal)
                 .ThenBy(d => d.Id).ToList();
        var (at, pages) = ArchivePaging(all.Count, page);
        var docs = all.Skip(at * ArchivePageSize).Take(ArchivePageSize).ToArray();
        // Reloaded for just the page's documents, replacing the wider set used for filtering.
        uses = await ArchiveUses(tx, docs.Select(d => d.Id), ct);
        var parsed = docs.Select(d => JsonNode.Parse(d.Data.GetRawText())!.AsObject()).ToArray();
        // Article ids come from document headers, consumption lines, "cons" entries and the
        // requested article, deduplicated.
        var ids = parsed.Select(o => G(o, "art")).Concat(uses.Select(u => u.Line.ProductId))
            .Concat(parsed.SelectMany(o => ((o["cons"] as JsonArray) ?? new JsonArray())
                .OfType<JsonObject>().Select(c => G(c, "art")))).Append(art).Distinct().ToArray();
        var articles = await ArchiveArticles(tx, ids, ct);
        var traces = new List<LotTrace>();
        // Without lot permission, or when lots are not ready, traces stay empty rather than
        // failing.
        if (scope.Can(Permission.LotRead) && await tx.LotsReadyAsync(ct))
            foreach (var group in uses.Select(u => (ProdId: u.Line.ProductId, Number: u.Line.Number))
                .Append((ProdId: art, Number: lot.Trim())).GroupBy(x => x.ProdId))
            {
                var lots = await tx.LotsAsync(group.Key, ct);
                var numbers = group.Select(x => x.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var l in lots.Where(l => numbers.Contains(l.Number)))
                {
                    var movs = await tx.LotMovementsAsync(l.Id, ct);
                    var a = ArchiveArticle(articles, l.ProductId);
                    traces.Add(new LotTrace(l, a.Code, a.Name, a.Unit, movs,
                        await tx.LotSourceInfoAsync(movs.Select(m => m.SourceId).Distinct().ToArray(), ct)));
                }
            }
        return new ProductionArchiveRoute(docs.Select(d => ProdHideCosts(scope, "prod.of", d)).ToArray(),
            uses, [.. articles.Values], traces, all.Count, at, pages, ArchivePageSize);
    }

    /// <summary>
    /// Status defaults to 422 unless a caller passes another.
    /// </summary>
    private static RuleException OfErr(string m, int s = 422) => new("INVALID_VALUE", m, s);
}
