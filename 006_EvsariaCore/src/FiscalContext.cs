/*
 * Holds immutable fiscal settings: a stamp scale of rate bands per 100 with an exempt amount and a
 * minimum, and a context that bundles regime and franchise flags, the scale with its version
 * label, and two rates in basis points.
 */
using System.Collections.Generic;

namespace Evsaria.Core
{
    // Scale as data — never hardcoded.
    public sealed record StampBand(decimal? UpTo, decimal Per100);

    public sealed record StampScale(
        decimal Exempt,
        IReadOnlyList<StampBand> Bands, // the last band has UpTo = null
        decimal Minimum)
    {
        /// <summary>
        /// The bands rise from 1 to 1.5 to 2 per 100 at the 30,000 and 100,000 limits.
        /// </summary>
        public static readonly StampScale Default = new(
            Exempt: 300m,
            Bands: new[]
            {
                new StampBand(30_000, 1m),
                new StampBand(100_000, 1.5m),
                new StampBand(null, 2m),
            },
            Minimum: 5m);
    }

    public sealed record FiscalContext(
        string? Regime,
        bool Ifu,
        string? FranchiseNote,
        bool FranchiseExpired,
        StampScale Stamp,
        string StampVersion,
        int NormalBps,             // 1900 = 19%
        int ReducedBps)            // 900 = 9%
    {
        /// <summary>
        /// Has no regime or franchise, with the default scale and rates of 19% and 9%.
        /// </summary>
        public static readonly FiscalContext None = new(
            Regime: null, Ifu: false,
            FranchiseNote: null, FranchiseExpired: false,
            Stamp: StampScale.Default, StampVersion: "défaut",
            NormalBps: 1900, ReducedBps: 900);
    }
}
