/*
 * Immutable result of a customer payment batch: amount and method, the customer's due before and
 * after, per-sale allocations and receivables still open; JSON omits a zero stamp duty and null
 * Reference or Number.
 */
namespace Evsaria.Core;
using System.Text.Json.Serialization;
public sealed record CustomerPaymentBatch(Guid Id, Guid CustomerId, string CustomerCode, string CustomerName,
    long AmountMinor, string Method, DateTimeOffset At, long CustomerDueBeforeMinor,
    long CustomerDueAfterMinor, IReadOnlyList<CustomerPaymentAllocation> Allocations, IReadOnlyList<Receivable> OpenAfter,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long StampDutyMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reference = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Number = null);
