namespace Evsaria.Core;

/// <summary>One page of a list (Commerce.ArticlesAndCorbeille corbeille): the page's items, the zero-based page number, the page
/// size and the count of every item across the pages.</summary>
public sealed record PagedData<T>(IReadOnlyList<T> Items, int Page, int Size, int Total);

/// <summary>The corbeille counters (Commerce.ArticlesAndCorbeille): the entries visible to the caller, and those not yet expired.</summary>
public sealed record CorbeilleSummary(int Visible, int Live);
