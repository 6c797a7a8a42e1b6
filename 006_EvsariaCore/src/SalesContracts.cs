/*
 * Defines immutable records for sales requests and results: a checkout of a draft with optional
 * payment, stock, voucher, serial and restaurant details, a sale cancellation, and an
 * id-with-version result. Optional checkout members are left out of written JSON when null or
 * default, so a serialized checkout carries only the fields that were set.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Only the first three members are required; for example SecondMinor = 0 or StockConfirm = false
/// writes no such property, while ReceivedMinor is always written.
/// </summary>
public sealed record Checkout(Guid DraftId, int ExpectedVersion, long ReceivedMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PaymentMethod = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StockPin = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool StockConfirm = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SecondMethod = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long SecondMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ApprovalPin = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long RedeemPoints = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StockApproval = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool OverrideCreditLimit = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? VoucherNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long VoucherMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<SaleSerial>? Serials = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ContainerPreference>? ContainerPreferences = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RestaurantCheckout? Restaurant = null);

/// <summary>
/// With no ignore conditions, both members are always serialized.
/// </summary>
public sealed record CancelSale(Guid SaleId, string Reason);

/// <summary>
/// Both members are always written, even a zero version.
/// </summary>
public sealed record EntityResult(Guid Id, int Version);
