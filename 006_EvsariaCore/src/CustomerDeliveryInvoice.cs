/*
 * Request records for invoicing a customer delivery or a customer order with an optional received
 * amount; JSON output omits the credit-limit override when false and the payment mode when null.
 */
namespace Evsaria.Core;

using System.Text.Json.Serialization;

public sealed record InvoiceCustomerDelivery(
    Guid DeliveryId,
    long ReceivedMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool OverrideCreditLimit = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PaymentMode = null);

/// <summary>
/// Unlike the delivery form, the order form carries an expected version.
/// </summary>
public sealed record InvoiceCustomerOrder(
    Guid OrderId,
    int ExpectedVersion,
    long ReceivedMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool OverrideCreditLimit = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PaymentMode = null);
