using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Snapshot of a customer's credit limit. <c>Version</c> is the
/// concurrency token; <c>UpdatedAt</c> / <c>UpdatedBy</c> record who last
/// touched this limit and when.
/// </summary>
public sealed record CreditLimit(
    System.Guid CustomerId,
    long? LimitMinor,
    int Version,
    System.DateTimeOffset UpdatedAt,
    System.Guid UpdatedBy);

/// <summary>
/// Command record for setting/updating a customer's credit limit.
/// </summary>
public sealed record SetCreditLimit(
    System.Guid CustomerId,
    long? LimitMinor);

/// <summary>
/// Ageing bucket breakdown for a customer's outstanding receivables.
/// Buckets: 0-30 days, 31-60 days, 61-90 days, over 90 days.
/// </summary>
public sealed record AgingBuckets(long Days0To30, long Days31To60, long Days61To90, long Over90);

/// <summary>
/// One line from a wholesale customer's most recent sale.
/// </summary>
public sealed record LastSaleLine(System.Guid ProductId, long QuantityMilli, string TariffName, string Reference, string Name);

/// <summary>
/// The most recent sale for a wholesale customer.
/// </summary>
public sealed record LastSale(System.Guid SaleId, string Number, System.DateTimeOffset PostedAt, IReadOnlyList<LastSaleLine> Lines);

/// <summary>
/// Wholesale customer view body: credit limit, amount due, ageing,
/// open receivables, the last sale and a credit version.
/// </summary>
public sealed record WholesaleCustomer(
    System.Guid CustomerId,
    long? LimitMinor,
    long DueMinor,
    AgingBuckets Aging,
    IReadOnlyList<Receivable> Open,
    LastSale? Last,
    int CreditVersion);
