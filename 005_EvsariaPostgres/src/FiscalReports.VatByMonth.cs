/*
 * Builds a yearly VAT statement by computing the G50 figures for each of the twelve months of year
 * y inside one transaction opened for the given scope. Each month becomes one row, and every
 * numeric column is summed into running totals that feed both the KPI cards and the section's
 * total row.
 */
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

public static partial class FiscalReports
{
    /// <summary>État mensuel de la TVA d'une année.</summary>
    public static async Task<Etat> TvaAsync(NpgsqlDataSource src, int y, Scope scope, CancellationToken ct)
    {
        await using var tx = await OpenAsync(src, scope, ct);
        // The ledger is loaded once and reused for all twelve monthly computations.
        var ledger = await RegimesAsync(tx, ct);
        var rows = new List<IReadOnlyList<object?>>();
        // These six accumulators match, in order, the six numeric columns of each row.
        long tCaNet = 0, tCollected = 0, tDeduct = 0, tDue = 0, tCredit = 0, tStamp = 0;
        for (int m = 1; m <= 12; m++)
        {
            // Each month is computed only from y, m and the ledger, so no previous month's credit
            // is passed in.
            var g = await G50CoreAsync(tx, y, m, ledger, ct);
            // Cell order must match the column order declared in the section below.
            rows.Add(new object?[] { new EtatText(MonthFr(y, m), MonthAr(y, m)), g.CaNet, g.Collected, g.Deductible, g.Due, g.Credit, g.Stamp });
            tCaNet += g.CaNet; tCollected += g.Collected; tDeduct += g.Deductible; tDue += g.Due; tCredit += g.Credit; tStamp += g.Stamp;
        }
        // Only four of the six totals appear as KPIs; the due and credit totals show up only in
        // the total row.
        return new Etat("TVA", "État mensuel de la TVA", "الكشف الشهري للرسم على القيمة المضافة",
            $"Année {y}", $"سنة {y}",
            [
                new EtatKpi("CA HT net", "رقم الأعمال الصافي", tCaNet, null, "money"),
                new EtatKpi("TVA collectée", "الرسم المحصل", tCollected, null, "money"),
                new EtatKpi("TVA déductible", "الرسم القابل للخصم", tDeduct, null, "money"),
                new EtatKpi("Droit de timbre", "حق الطابع", tStamp, null, "money"),
            ],
            [new EtatSection("TVA par mois", "الرسم حسب الشهر",
                [new("Mois", "الشهر", "text"), new("CA HT net", "رقم الأعمال الصافي", "money"), new("TVA collectée", "الرسم المحصل", "money"),
                 new("TVA déductible", "الرسم القابل للخصم", "money"), new("TVA à payer", "الرسم المستحق", "money"),
                 new("Crédit de TVA", "قرض الرسم", "money"), new("Droit de timbre", "حق الطابع", "money")],
                rows, [new EtatText("Total", "المجموع"), tCaNet, tCollected, tDeduct, tDue, tCredit, tStamp])],
            [.. Note0Fr, "Chaque mois est calculé comme l’état G50 du mois (crédit du mois non reporté sur le suivant)."],
            [.. Note0Ar, "كل شهر محسوب مثل كشف G50 للشهر."],
            new { y });
    }
}
