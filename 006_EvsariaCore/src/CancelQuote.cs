namespace Evsaria.Core;

/// <summary>User command to cancel a quote.</summary>
public sealed record CancelQuote(Guid QuoteId, int ExpectedVersion, string? Reason);
