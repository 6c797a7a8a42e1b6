using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>One returned deposit line.</summary>
public sealed record DepositRefundLine(Guid ProductId, long Quantity);

/// <summary>Returned deposit items, optionally for a customer.</summary>
public sealed record DepositRefund(IReadOnlyList<DepositRefundLine> Lines, Guid? CustomerId = null);
