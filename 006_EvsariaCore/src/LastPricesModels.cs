using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Request body for POST /api/v1/pricing/last — the last UNIT price this
/// customer actually paid for each given product (client quote/order).
/// </summary>
public sealed record LastPricesRequest(IReadOnlyList<Guid> ProductIds);

/// <summary>One qualifying last-paid entry: its quantity and its (HT,TTC)
/// minor-unit breakdown (TTC=HT when non redevable/free).
/// QuantityMilli==0 means a <c>free</c> (gratuit) item.</summary>
/// <param name="TaxBps">The VAT rate (bps) this price was paid at
/// (0 = exempt/redevable/gratuit) — so the UI can convert it to the
/// currently selected TaxMode at the current rate without drift.</param>
/// <param name="Mode">The mode (<c>ht</c>|<c>ttc</c>|<c>free</c>) the
/// customer actually paid in. Together with <see cref="QuantityMilli"/>
/// (0 ⇔ free) it drives the FIELD-0 label in the UI ("Dernier prix payé
/// par…"): an "HT"/"TTC" label is only trustworthy when the unit price
/// itself is non-zero. Derived by the API from the source
/// order/quote's own <c>printWithVat</c> + whether
/// its HT/TTC totals match — NOT just the row's <c>totalEx</c>.</param>
public sealed record LastPriceEntry(
    Guid ProductId,
    DateTimeOffset At,
    string Number,
    long QuantityMilli,
    long UnitHtMinor,
    long UnitTtcMinor,
    int TaxBps = 0,
    string Mode = "ht");

/// <summary>Response: the last-paid entries for the customer, one per
/// product.</summary>
public sealed record LastPrices(Guid CustomerId, IReadOnlyList<LastPriceEntry> Items);
