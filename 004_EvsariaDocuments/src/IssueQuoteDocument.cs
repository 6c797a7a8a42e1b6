/*
 * Carries the quote ID and a pinned template ID and version to issue with.
 */
namespace Evsaria.Documents;

public sealed record IssueQuoteDocument(
    Guid QuoteId,
    Guid TemplateId,
    int TemplateVersion);
