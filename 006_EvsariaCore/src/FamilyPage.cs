/*
 * Carries a paged request for product families and its result, and checks a request before it is
 * used: Normalize rejects a null request, out-of-range paging and an invalid search, then returns
 * a copy holding the normalized search.
 */
namespace Evsaria.Core;

public sealed record FamilyQuery(string? Search = null, int Offset = 0, int Limit = 20);
public sealed record FamilyEntry(string Key, string Label, long Products);
public sealed record FamilyPage(IReadOnlyList<FamilyEntry> Items, long Total, int Offset, int Limit);

public static class FamilyQueryRules
{
    public static FamilyQuery Normalize(FamilyQuery q)
    {
        if (q is null) throw new RuleException("INVALID_REQUEST", "Recherche requise. / البحث مطلوب.", 422);
        // Offset must lie in 0 to 1,000,000 and Limit in 1 to 100, so a Limit of 0 or 101 throws.
        if (q.Offset < 0 || q.Offset > 1_000_000 || q.Limit < 1 || q.Limit > 100)
            throw new RuleException("INVALID_PAGINATION", "Pagination invalide. / ترقيم الصفحات غير صالح.", 422);
        var search = Rules.Normalize(q.Search);
        // Length and control characters are checked on the normalized text, not the raw input.
        if (search.Length > 80 || search.Any(char.IsControl))
            throw new RuleException("INVALID_FILTER", "Recherche de famille invalide. / البحث عن العائلة غير صالح.", 422);
        return q with { Search = search };
    }
}
