using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Input to <see cref="SalesDocumentService.CreateFromQuoteAsync(SalesDocumentFromQuote)"/> — a quote turned into a sales document.</summary>
public sealed record SalesDocumentFromQuote(
    Guid Id,
    Guid QuoteId,
    int ExpectedQuoteVersion,
    string Kind,
    bool Deliver = false,
    string? Reference = null,
    long ReceivedMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool OverrideCreditLimit = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PaymentMode = null);
