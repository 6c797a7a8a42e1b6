namespace Evsaria.Core;

/// <summary>Stamp duty, computed from a scale (exempt threshold, bands per 100, minimum); the default scale when none is given.</summary>
public static class StampDutyRules
{
    /// <summary>The stamp duty on an amount, with the default scale.</summary>
    public static long Compute(long totalMinor) => Compute(totalMinor, null);

    /// <summary>The stamp duty on an amount, in minor units: nothing up to the exempt threshold, else the band's rate per started 100, never below the scale's minimum.</summary>
    public static long Compute(long totalMinor, StampScale? scale)
    {
        var s = scale ?? StampScale.Default;
        if (totalMinor <= (long)(s.Exempt * 100m))
        {
            return 0;
        }
        // Rounds up to started hundreds of currency units (10000 minor units): 10001 minor gives 2
        // hundreds, 10000 gives 1.
        var hundreds = (totalMinor + 9999) / 10000;
        // The first band whose UpTo covers the amount wins, so bands must be ordered by rising
        // UpTo; an amount beyond all of them falls back to the last band.
        var b = s.Bands.FirstOrDefault(x => x.UpTo is null || totalMinor <= (long)(x.UpTo.Value * 100m))
            ?? s.Bands[s.Bands.Count - 1];
        var on = Rules.Round(hundreds * b.Per100 * 100m);
        return Math.Max((long)(s.Minimum * 100m), on);
    }

    /// <summary>Splits an amount received against a total, with the default scale.</summary>
    public static (long Balance, long Duty, long Excess) Settle(long totalMinor, long receivedMinor)
        => Settle(totalMinor, receivedMinor, null);

    /// <summary>Splits an amount received into the balance it settles, the stamp duty on that balance, and the excess.</summary>
    public static (long Balance, long Duty, long Excess) Settle(long totalMinor, long receivedMinor, StampScale? scale)
    {
        // Nothing to settle: any positive amount received is returned as excess, a non-positive
        // one as zero.
        if (totalMinor <= 0 || receivedMinor <= 0) return (0, 0, Math.Max(0, receivedMinor));
        var full = Buy(totalMinor);
        // checked makes an overflowing total plus duty throw rather than wrap into a wrong
        // comparison.
        if (receivedMinor >= checked(totalMinor + full)) return (totalMinor, full, receivedMinor - totalMinor - full);
        // The largest balance whose amount plus duty fits the amount received: halve the overshoot downwards, then step up one unit at a time.
        var balance = Math.Min(totalMinor, receivedMinor);
        while (balance > 0 && balance + Buy(balance) > receivedMinor) balance -= Math.Max(1, (balance + Buy(balance) - receivedMinor) / 2);
        while (balance < totalMinor && balance + 1 + Buy(balance + 1) <= receivedMinor) balance++;
        // Duty is charged on the settled balance only, not on the full total; the excess is what
        // remains after both.
        var duty = Buy(balance);
        return (balance, duty, receivedMinor - balance - duty);

        long Buy(long x) => Compute(x, scale);
    }

    /// <summary>Is the stamp due on this receipt? Only on a positive amount not paid by transfer, cheque or card.</summary>
    public static bool Applies(string? paymentMethod, long receivedMinor)
        => receivedMinor > 0 && paymentMethod is not ("Transfer" or "Cheque" or "Card");
}
