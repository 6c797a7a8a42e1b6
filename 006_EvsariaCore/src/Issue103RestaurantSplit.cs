/*
 * Immutable records describe restaurant order parts paid as separate sales, plus the request and
 * result of pricing a part preview.
 */
namespace Evsaria.Core;

public sealed record RestaurantPaidPart(
    Guid Id,
    Guid SaleId,
    string SaleNumber,
    long TotalMinor,
    IReadOnlyList<RestaurantPartQuantity> Lines);

public sealed record RestaurantPartSale(
    Guid Id,
    string Number,
    string Status,
    long TotalMinor);

public sealed record RestaurantPartPreview(
    Guid OrderId,
    int OrderVersion,
    Guid DraftId,
    int DraftVersion,
    CaissePriced Price,
    string PricingMode);

/// <summary>
/// Pairs an expected order version with a draft and its version.
/// </summary>
public sealed record PreviewRestaurantPart(
    Guid OrderId,
    int ExpectedVersion,
    Guid DraftId,
    int DraftVersion);
