using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Money back to a customer for a sale.</summary>
public sealed record CustomerRefundPreview(Guid SaleId, string SaleNumber, Guid? CustomerId, string CustomerName, RefundBalanceExpectation Balance, long MaximumMinor, long AmountMinor, string Method, long StampAdjustmentMinor, long ToReturnMinor);
