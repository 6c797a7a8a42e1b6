namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>Marketing promotion. Scope: named products or all, within a validity window. Extended conditions are
/// optional refinements (days / stock limit / min purchase / channel / uplift / free-text terms / coupon code).</summary>
public sealed record Promotion(
    Guid Id, int Version, string Name, string Kind,
    IReadOnlyList<Guid> ProductIds,
    DateOnly StartDate, DateOnly? EndDate,
    bool Active,
    int BuyQuantity = 0, int PayQuantity = 0, int MinQuantity = 0,
    long PriceMinor = 0L, int Bps = 0,
    DateTimeOffset? UpdatedAt = null, Guid? UpdatedBy = null,
    // Extended conditions. Null/defaults = standard.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NameAr = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int>? Days = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int LimitUnits = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long MinPurchaseMinor = 0L,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Channel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int UpliftPct = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Conditions = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Code = null);

/// <summary>Remove a promotion (version precondition).</summary>
public sealed record DeletePromotion(Guid Id, int ExpectedVersion);
