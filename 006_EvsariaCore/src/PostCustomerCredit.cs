/*
 * Request to post a customer credit on a sale; restock, expected paid amount and return
 * identification are left out of serialized JSON while at their defaults.
 */
using System.Text.Json.Serialization;
namespace Evsaria.Core;

public sealed record PostCustomerCredit(Guid SaleId,long ExpectedCreditedMinor,string Reference,
    string Reason,IReadOnlyList<DeliveryQuantity> Lines,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]bool Restock=false,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]long? ExpectedPaidMinor=null,
    [property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ReturnIdentification? Identification=null);
