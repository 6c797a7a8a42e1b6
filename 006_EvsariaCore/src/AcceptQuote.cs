namespace Evsaria.Core;

/// <summary>User command to mark a quote as Accepted.</summary>
public sealed record AcceptQuote(Guid QuoteId, int ExpectedVersion);
