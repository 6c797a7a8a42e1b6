/*
 * Holds the data for a new quote as an immutable record: identifier, customer, validity limit and
 * basket lines, plus optional payment, walk-in, replacement, issue and number-keeping details.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Each optional member defaults to null, and JsonIgnore with WhenWritingNull leaves it out of the
/// serialized JSON while it is null.
/// </summary>
public sealed record NewQuote(
    Guid Id, Guid CustomerId, DateTimeOffset ValidUntil, IReadOnlyList<BasketLine> Lines,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PaymentMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WalkInName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WalkInPhone = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ReplacesQuoteId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReplacesVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocumentIssue? Issue = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? KeepNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? KeepNumberReason = null);
