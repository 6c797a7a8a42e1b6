/*
 * Immutable record pairing an expected version with scale-barcode, cash-session and optional
 * loyalty settings.
 */
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Loyalty parameters default to null, so callers may leave them out.
/// </summary>
public sealed record ChangeSuperetteSettings(
    int ExpectedVersion,
    bool ScaleEnabled,
    IReadOnlyList<string> ScalePrefixes,
    int ScaleItemDigits,
    string ScaleValue,
    int ScaleDecimals,
    bool RequireCashSession,
    bool? LoyaltyEnabled = null,
    int? LoyaltyPointsPer100 = null,
    long? LoyaltyPointMinor = null,
    int? LoyaltyMinRedeem = null);
