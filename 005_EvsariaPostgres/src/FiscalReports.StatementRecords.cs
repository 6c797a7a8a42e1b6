/*
 * Declares private immutable positional records that the FiscalReports class uses to hold
 * statement figures, rows and per-party movements.
 */
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

public static partial class FiscalReports
{
    private sealed partial record Deductible;

    /// <summary>
    /// Record equality compares the two lists by reference, not by their contents.
    /// </summary>
    private sealed record G50Figures(
        long CaNet, long Collected, long Deductible, long Due, long Credit,
        long Stamp, int StampCount, List<RateRow> Rates, List<Deductible> Purchases);

    /// <summary>
    /// Rates maps an int key to an (Ht, Tva) pair, and equality compares that dictionary by
    /// reference.
    /// </summary>
    private sealed record JRow(DateTimeOffset At, string Number, EtatText Type,
        string Party, string Nif, Dictionary<int,(long Ht,long Tva)> Rates,
        long Stamp, long Ttc, EtatText Status, string Tone);

    private sealed record ClientMovement(
        Guid CustomerId,
        FiscalRevenue.Ev Event,
	long Net,
	long Tax);

    /// <summary>
    /// Paid and Reversed are kept as separate long amounts, not one signed value.
    /// </summary>
    private sealed record SupplierMovement(
        Guid SupplierId,
        DateTimeOffset At,
	long Paid,
	long Reversed,
	string Invoice,
	string Reference,
	string Method);
}
