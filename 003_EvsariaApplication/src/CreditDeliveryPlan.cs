/*
 * Declares two immutable positional records that carry data only and compare by value.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed record CreditAvailable(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long QuantityMilli,
    bool TrackStock,
    bool MixedPricing);

/// <summary>
/// Identification may be omitted when constructing, in which case it is null.
/// </summary>
public sealed record CreditReturnLink(
    Guid CreditId,
    string Number,
    IReadOnlyList<CustomerDeliveryLine> Lines,
    ReturnIdentification? Identification = null);
