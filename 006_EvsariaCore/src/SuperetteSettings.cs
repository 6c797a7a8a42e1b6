using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Shop configuration read by the POS: the barcode-prefix rules for variable-weight scale labels,
/// whether a cash session is required, the loyalty card's point economics and the optional deposit
/// types.
/// </summary>
/// <remarks>
/// A scale label is one of the <see cref="ScalePrefixes"/>, the <see cref="ScaleItemDigits"/>-digit
/// item code and the <see cref="ScaleValue"/> in <see cref="ScaleDecimals"/> decimal places.
/// </remarks>
public sealed record SuperetteSettings(
    int Version, bool ScaleEnabled, IReadOnlyList<string> ScalePrefixes,
    int ScaleItemDigits, string ScaleValue, int ScaleDecimals, bool RequireCashSession,
    DateTimeOffset? UpdatedAt = null, Guid? UpdatedBy = null,
    // The in-store card's point economics: win LoyaltyPointsPer100 points per 100 spent through a
    // register, and redeem LoyaltyPointMinor per point once the balance reaches LoyaltyMinRedeem.
    bool LoyaltyEnabled = false, int LoyaltyPointsPer100 = 1, long LoyaltyPointMinor = 100, int LoyaltyMinRedeem = 500,
    // Omitted from the JSON while unset.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<DepositType>? Deposits = null)
{
    /// <summary>
    /// Fallback used when no settings have been saved: Version 0, no UpdatedAt or UpdatedBy,
    /// loyalty off, and Deposits null so it is left out of the JSON. With ScaleDecimals 3, a label
    /// value of 01250 reads as 1.250. A cash session is not required, so sales can go through
    /// without opening one.
    /// </summary>
    public static readonly SuperetteSettings Default = new(0,
        // GS1 in-store barcode prefixes: 20/27 mark variable-weight product.
        ScaleEnabled: true, ScalePrefixes: ["20", "27"], ScaleItemDigits: 5,
        ScaleValue: "Weight", ScaleDecimals: 3,
        RequireCashSession: false);
}
