/*
 * Record holding a draft id, an expected version and a quote id.
 */
namespace Evsaria.Application;

public sealed record QuoteCounterPreviewRequest(Guid DraftId, int ExpectedVersion, Guid QuoteId);
