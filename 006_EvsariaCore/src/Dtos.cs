/*
 * Immutable records that carry return, ticket and BoAvoir results; their System.Text.Json
 * attributes leave null cash-refundable amounts out of the serialized output.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record BoPosReturnResult(
    CustomerCredit? Credit, PosReturn Return, CustomerRefund? Refund)
{
    public long RefundStampAdjustmentMinor { get; init; }
    public long ToGiveMinor { get; init; }
}

public sealed record BoTicket(Sale Sale, string Pay, long CreditedMinor
, IReadOnlyDictionary<Guid, long> CreditedMilli, IReadOnlyDictionary<Guid, long> ReturnedMilli
, long PaidMinor = 0, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CashRefundableMinor = null)
{
    /// <summary>
    /// Expression-bodied, so it always reads 1; it has a public getter, so System.Text.Json still
    /// writes it.
    /// </summary>
    public int IdentifiedReturnsVersion => 1;
    /// <summary>
    /// Starts as an empty list when not initialized, though an object initializer may still set
    /// null.
    /// </summary>
    public IReadOnlyList<ReturnProductIdentity>? ReturnIdentities { get; init; } = [];
}

public sealed record BoAvoir(Guid Id, string Number, DateTimeOffset At, Guid SaleId, string SaleNumber, Guid? CustomerId, string CustomerName
, string Reason, bool Restock, long AmountMinor, string Status, IReadOnlyList<SaleLine> Lines
, long RefundableMinor, long RefundedMinor = 0, long BalanceMinor = 0
, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CashRefundableMinor = null);
