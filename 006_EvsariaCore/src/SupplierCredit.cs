namespace Evsaria.Core;

/// <summary>A concession the supplier grants after the fact, recorded against a received invoice.</summary>
public sealed record SupplierCredit(
    Guid Id,
    Guid SupplierId,
    Guid InvoiceId,
    string Number,
    DateTimeOffset At,
    long AmountMinor,
    string Reason);
