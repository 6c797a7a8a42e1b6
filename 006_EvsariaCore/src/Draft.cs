namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Draft-verkoop (READ-MODEL).
/// </summary>
public sealed record Draft(
    Guid Id,
    int Version,
    string Status, // "open" | "committed"
    string CustomerName,
    IReadOnlyList<BasketLine> Lines,
    Guid? CustomerId = null,
    Guid? QuoteId = null,
    int BasketDiscountBps = 0,
    long BasketDiscountMinor = 0,
    string? BasketDiscountReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int PricingVersion = 0);
