using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Place a customer order (cold quote→order server-side convert, or a
/// walk-in/walk-up guest checkout/sale with no prior quote or named
/// customer). ALWAYS converted to an order by the API — never a quote.
/// DTO camelCase (payload); `Lines` maps to the "lines" field.
/// </summary>
/// <param name="PaymentMode">Optional POS checkout instruction — mode
/// (<c>cash</c>|<c>card</c>|<c>transfer</c>|<c>check</c>|<c>other</c>),
/// chosen at checkout. Does NOT alter the issued document's content.
/// <c>null</c> = not specified (nothing recorded). Honoured only on the
/// walk-in/walk-up path; the API rejects it with 400 on a named-customer
/// order or quote-convert path. OMITTED on the wire when null, so an older
/// payload without it still deserializes cleanly as <c>null</c>.</param>
/// <param name="WalkInName">Caller-entered guest/walk-up display name
/// used with <c>walkIn</c>. Official walk-in/cash customers are no
/// longer auto-created: walk-up sales are tied only to the logged-in
/// Dolibarr user. OMITTED on the wire (not merely null) when
/// absent — <see cref="JsonIgnoreCondition.WhenWritingNull"/>.</param>
/// <param name="WalkInPhone">Caller-entered walk-up contact phone, same omit-
/// when-null rule as <paramref name="WalkInName"/>.</param>
/// <param name="Issue">Caller-chosen document issue mode for the walk-up
/// invoice (<c>sale</c>|<c>online</c> + payment technique — see
/// <see cref="DocumentIssue"/>). OMITTED on the wire when null (default) so
/// an artifact that predates this field still sends the byte-identical body
/// any legacy client always did; null ⇒ the API falls back to its own
/// bill-at-sale default. Honoured only on the walk-in/walk-up path; the API
/// rejects it with 400 on a named-customer order or quote-convert path,
/// mirroring <see cref="PaymentMode"/>.</param>
public sealed record NewCustomerOrder(
    Guid Id,
    Guid CustomerId,
    IReadOnlyList<BasketLine> Lines,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PaymentMode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WalkInName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WalkInPhone = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocumentIssue? Issue = null);

/// <summary>
/// Cold quote-&gt;order server-side convert (the canonical flow — we do NOT
/// replay old quote lines from a previous artifact/catalog: a stale artifact
/// must not silently carry stale prices, this always uses the server's
/// current Evsaria data). ExpectedQuoteVersion guards the race: reject-stale
/// on a live version bump (409) instead of using a changed quote's lines.
/// </summary>
public sealed record OrderFromQuote(
    Guid Id,
    Guid QuoteId,
    int ExpectedQuoteVersion);
