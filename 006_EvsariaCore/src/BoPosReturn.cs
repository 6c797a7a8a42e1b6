/*
 * Holds a return request against a POS sale: the sale id, the credited amount the client expects,
 * the returned lines and how to treat them. The three optional expectations are left out of the
 * serialized JSON whenever they are null.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// A return request against a POS sale.
/// </summary>
public sealed record BoPosReturn(
    Guid SaleId, long ExpectedCreditedMinor,
    IReadOnlyList<DeliveryQuantity> Lines,
    string Reason, string Mode, bool Restock, string? Method = null,
    ReturnIdentification? Identification = null,
    RefundBalanceExpectation? ExpectedBalance = null,
    long? ExpectedStampAdjustmentMinor = null)
{
    /// <summary>
    /// Redeclaring the positional member lets the attribute apply, and the initializer carries over
    /// the constructor value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReturnIdentification? Identification { get; init; } = Identification;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RefundBalanceExpectation? ExpectedBalance { get; init; } = ExpectedBalance;

    /// <summary>
    /// Null means no stamp adjustment is sent, which differs from an explicit zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ExpectedStampAdjustmentMinor { get; init; } = ExpectedStampAdjustmentMinor;
}
