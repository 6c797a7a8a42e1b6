namespace Evsaria.Core;

// Customer-order shipment read model.

/// <summary>One delivered line already recorded against the order.</summary>
public sealed record CustomerDeliveryLine(
    Guid ProductId,
    string? Reference,
    string Name,
    string Unit,
    long QuantityMilli,
    bool TrackStock);
