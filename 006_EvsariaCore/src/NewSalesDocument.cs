/*
 * Carries the input for creating a sales document as an immutable record, with basket lines and
 * optional payment, walk-in, issue, container and serial details. The optional trailing parameters
 * are redeclared as init properties initialized from the parameters of the same name, which lets
 * JSON attributes sit on the properties so that unset values are dropped from serialized output.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Input to <see cref="SalesDocumentService.CreateAsync(NewSalesDocument)"/>.</summary>
/// <param name="OverrideCreditLimit">Authorizes going over the customer's outstanding limit (verified by the caller).</param>
/// <param name="WalkInName">Optional walk-in customer details, captured on the order.</param>
public sealed record NewSalesDocument(
    Guid Id,
    string Kind,
    Guid CustomerId,
    IReadOnlyList<BasketLine> Lines,
    bool Deliver = false,
    string? Reference = null,
    long ReceivedMinor = 0,
    string? PaymentMethod = null,
    bool OverrideCreditLimit = false,
    string? PaymentMode = null,
    string? WalkInName = null,
    string? WalkInPhone = null,
    DocumentIssue? Issue = null,
    IReadOnlyList<ContainerPreference>? ContainerPreferences = null,
    IReadOnlyList<SaleSerial>? Serials = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaymentMethod { get; init; } = PaymentMethod;

    /// <summary>
    /// WhenWritingDefault drops false, so the flag appears in JSON only when it is true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OverrideCreditLimit { get; init; } = OverrideCreditLimit;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaymentMode { get; init; } = PaymentMode;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WalkInName { get; init; } = WalkInName;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WalkInPhone { get; init; } = WalkInPhone;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DocumentIssue? Issue { get; init; } = Issue;

    /// <summary>
    /// WhenWritingNull skips only null, so an empty list is still written as an empty array.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ContainerPreference>? ContainerPreferences { get; init; } = ContainerPreferences;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SaleSerial>? Serials { get; init; } = Serials;
}
