namespace Evsaria.Core;

/// <summary>
/// Lot of a product with its initial and remaining quantity, expiry date and history.
/// </summary>
public sealed record Lot(
    Guid Id,
    Guid ProductId,
    string Number,
    DateOnly? ExpiryDate,
    long InitialMilli,
    long RemainingMilli,
    string Note,
    DateTimeOffset CreatedAt,
    Guid CreatedBy,
    int Version,
    IReadOnlyList<HrEvent> History);
