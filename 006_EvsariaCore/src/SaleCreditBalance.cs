/*
 * Holds one sale's total, paid, credited, due and refundable amounts; JSON output omits a null
 * cash-refundable amount.
 */
namespace Evsaria.Core;

using System.Text.Json.Serialization;

public sealed record SaleCreditBalance(
    Guid SaleId,
    long TotalMinor,
    long PaidMinor,
    long CreditedMinor,
    long DueMinor,
    long RefundableMinor,
    string Status,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CashRefundableMinor = null);
