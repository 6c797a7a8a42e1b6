/*
 * Declares immutable records for saving a restaurant order, acting on an order at an expected
 * version, and describing stored lines and kitchen lines; they hold data and no logic.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;

namespace Evsaria.Core;

public sealed record RestaurantLineInput(Guid Id, Guid ProductId, int ProductVersion, long QuantityMilli,
    string? Note = null);

public sealed record SaveRestaurantOrder(
    Guid Id, int ExpectedVersion, string Mode, string? TableId, int Covers,
    IReadOnlyList<RestaurantLineInput> Lines, int PricingVersion, Guid? CustomerId = null);

public sealed record RestaurantAction(Guid Id, int ExpectedVersion, string? Reason = null);

/// <summary>
/// InvoicedMilli defaults to 0, so callers may leave it out when building a line.
/// </summary>
public sealed record RestaurantLine(Guid Id, Guid ProductId, int ProductVersion, string Name, string Unit,
    long QuantityMilli, long SentMilli, string? Note, long InvoicedMilli = 0);

public sealed record RestaurantKitchenLine(Guid LineId, string Name, string Unit, long QuantityMilli, string? Note);
