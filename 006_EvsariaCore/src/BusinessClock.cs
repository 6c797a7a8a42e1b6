namespace Evsaria.Core;

/// <summary>The clock documents are issued against (Commerce.DocumentNumbering RequireIssueClockAsync).</summary>
public static class BusinessClock
{
    /// <summary>How far past the issue instant an operation date may lie: the minute IssueDate allows.</summary>
    public static readonly TimeSpan MaxFutureSkew = TimeSpan.FromMinutes(1);

    /// <summary>An instant as the store keeps it: UTC, to the microsecond.</summary>
    public static DateTimeOffset Normalize(DateTimeOffset at) => new(at.UtcTicks - at.UtcTicks % 10, TimeSpan.Zero);

    /// <summary>Whether a date lies no later than its bound; without a bound it is accepted.</summary>
    public static bool AcceptsNotAfter(DateTimeOffset value, DateTimeOffset? bound) =>
        bound is not { } limit || Normalize(value) <= Normalize(limit);
}

/// <summary>The book an archived page is filed in (DocumentIssue.Book). The main fiscal book (no
/// name, or "fiscal") is restrictive: a barred page of it shuts every earlier date.</summary>
public readonly record struct HistoricalBook(string? Name)
{
    public const string Main = "fiscal";

    /// <summary>The book's key in the page register.</summary>
    public string Fiscal => string.IsNullOrWhiteSpace(Name) ? Main : Name.Trim();

    public bool Restrictive => Fiscal == Main;
}
