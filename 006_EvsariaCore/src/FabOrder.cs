/*
 * Holds one order as an immutable record: customer, product, optional measures, price and tax, a
 * list of steps, a deposit, amounts paid and optional links to a quote, a sale, a cancellation or
 * a legacy record. The trailing optional fields are left out of written JSON while null, or while
 * zero for the two cost fields, so unset values add nothing to the output.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Money fields are whole numbers in minor units. Current counts leading steps with DoneAt set: if
/// only the first two are done, it is 2, and with every step done it equals Steps.Count.
/// </summary>
public sealed record FabOrder(
    Guid Id, string Number, int Version, string Status,
    Guid CustomerId, string CustomerName, string? Phone, bool WalkIn,
    string Product, string? Description,
    IReadOnlyDictionary<string, string>? Measures,
    long PriceMinor, int TaxBps, DateOnly? PromisedDate,
    IReadOnlyList<FabOrderStep> Steps, FabDeposit Deposit,
    long PaidMinor, long CashPaidMinor, DateTimeOffset CreatedAt, Guid CreatedBy, string CreatedByName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? QuoteId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? QuoteNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long CostMaterialsMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long CostLabourMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? SaleId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SaleNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? DeliveredAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? CancelledAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CancelReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DepositFate = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? LegacyId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? LegacyNumber = null)
{
    /// <summary>Index of the first not-yet-done step — where the job stands.</summary>
    [JsonIgnore]
    public int Current => Steps.TakeWhile(s => s.DoneAt is not null).Count();

    // Open is true only for the exact strings "InProgress" and "Ready", so any other status,
    // including a differently cased one, counts as closed.
    [JsonIgnore]
    public bool Open => Status is "InProgress" or "Ready";
}
