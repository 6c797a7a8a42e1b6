using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<decimal> tdPrix(IUnitOfWork tx, Guid id, Dictionary<Guid, decimal> buy, CancellationToken ct)
    {
        // Cached per call chain in the caller's dictionary, so each product is fetched once; a
        // missing product or null cost is stored as 0, and that zero is cached too. CostMinor is
        // in hundredths, e.g. 1250 gives 12.50.
        if (!buy.TryGetValue(id, out var c)) buy[id] = c = (await tx.ProductAsync(id, false, ct))?.CostMinor / 100m ?? 0m;
        return c;
    }

    /// Cost of one operation: its minutes, as hours, at the hourly rate of its work centre.
    private static decimal OperationCost(JsonObject p, Dictionary<string, decimal> postes)
        => N(p, "min") / 60m * postes.GetValueOrDefault(S(p, "wc"));

    private static bool IsRecipeOf(ProductionRecipe x, Guid productId) => x.ProductId == productId;

    /// <summary>
    /// A late row also shows whenever the requested window contains today, even when its dates fall
    /// outside the window.
    /// </summary>
    private static bool InPlanningRange(ProductionPlanningRow r, string fd, string ed, DateOnly from, DateOnly to, DateOnly today)
        => SpanMeets(r, fd, ed) || r.Late && from <= today && to >= today;

    private static bool IsDueToday(ProductionPlanningRow r, string td) => SpanMeets(r, td, td);

    // The row's Start..End span ("yyyy-MM-dd") meets the window fd..ed.
    private static bool SpanMeets(ProductionPlanningRow r, string fd, string ed)
        => string.CompareOrdinal(r.Start, ed) <= 0 && string.CompareOrdinal(r.End, fd) >= 0;

    /// <summary>
    /// Any mode other than "late" or "today" falls back to the date-range filter.
    /// </summary>
    private static bool MatchesMode(ProductionPlanningQuery query, ProductionPlanningRow r, string td, string fd, string ed, DateOnly from, DateOnly to, DateOnly today)
        => query.Mode == "late" ? r.Late : query.Mode == "today" ? IsDueToday(r, td) : InPlanningRange(r, fd, ed, from, to, today);

    /// One station's week: the load of each of the seven days from [from] against its daily capacity (8 hours when unset).
    private static ProductionPlanningStation Station(KeyValuePair<Guid, JsonObject> k, DateOnly from, Dictionary<Guid, decimal[]> load)
    {
        var capacity = N(k.Value, "hours");
        // Zero or negative hours also become 8, so the capacity is never zero.
        if (capacity <= 0m) capacity = 8m;
        // Assumes load holds this station's id with at least seven entries; otherwise the lookup
        // throws.
        return new ProductionPlanningStation(k.Key, S(k.Value, "name"), S(k.Value, "ar"),
            Enumerable.Range(0, 7).Select(i => new ProductionPlanningDay(from.AddDays(i).ToString("yyyy-MM-dd"), load[k.Key][i], capacity)).ToArray());
    }
}
