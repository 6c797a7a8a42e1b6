namespace Evsaria.Core;

/// <summary>Turns lot tracking on or off for a product.</summary>
public sealed record SetLotTracking(Guid ProductId, bool Enabled);

/// <summary>Assigns a new lot to a product.</summary>
public sealed record AssignLot(
    Guid Id,
    Guid ProductId,
    string Number,
    DateOnly? ExpiryDate,
    long QuantityMilli,
    string Note);
