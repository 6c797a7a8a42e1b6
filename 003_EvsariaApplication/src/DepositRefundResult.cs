namespace Evsaria.Application;

/// <summary>Outcome of a completed/cancelled order's deposit refund: the refunded amount in
/// minor units, whether a row was recorded, and the reason.</summary>
public sealed record DepositRefundResult(long AmountMinor, bool Recorded, string Reason);
