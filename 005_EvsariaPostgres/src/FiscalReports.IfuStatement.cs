/*
 * Builds the preparatory G12 bis statement for one year under the given scope. It loads the regime
 * history and tax parameters, splits the year into the periods taxed under IFU, and sums goods and
 * services turnover for each period. Tax is computed once on the whole-year totals, using the last
 * period's regime. The result carries a bilingual per-period table and a data object for the
 * caller.
 */
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

public static partial class FiscalReports
{
    /// <summary>
    /// État IFU par périodes de régime. Le CA cumulé de toutes les périodes sous IFU sert tel quel de base.
    /// </summary>
    public static async Task<Etat> Ifu(NpgsqlDataSource src, int y, Scope scope, CancellationToken ct)
    {
        // Years outside 2000–2100 are rejected with a 422 rule error before any database work.
        if (y is < 2000 or > 2100)
            throw new RuleException("INVALID_PERIOD", "Année invalide. / سنة غير صالحة.", 422);
        // The connection is opened before the try block, so the finally clause only disposes a
        // connection that was actually opened.
        var opened = await OpenAsync(src, scope, ct);
        try
        {
            var regimes = await RegimesAsync(opened, ct);
            var parameters = await ParamsAsync(opened, ct);

            // Each segment is a half-open range [from, toExclusive) with its regime, so labels
            // subtract one day: a segment ending before 01/07 displays as "au 30/06".
            var segments = IfuPeriods(regimes, y);
            long totalGoods = 0, totalServices = 0;
            var rows = new List<IReadOnlyList<object>>();
            foreach (var (from, toExclusive, dispatch) in segments)
            {
                // The same half-open bounds go to the query, so adjacent segments never count a
                // day twice.
                var (g, s) = await NatureSplitAsync(opened, Start(from), Start(toExclusive), ct);
                totalGoods += g;
                totalServices += s;
                rows.Add(new object[] { new EtatText(
                    $"Du {from:dd/MM/yyyy} au {toExclusive.AddDays(-1):dd/MM/yyyy} — {Evsaria.Core.FiscalRules.Label(dispatch)}",
                    $"من {from:dd/MM/yyyy} إلى {toExclusive.AddDays(-1):dd/MM/yyyy} — {Evsaria.Core.FiscalRules.Label(dispatch)}"), g, s, g + s });
            }
            // Le régime affiché est celui en vigueur au 31/12.
            var regime = segments.Count > 0 ? segments[^1].Item3 : RegimeOfYear(regimes, y);
            // With no IFU segment, the regime comes from RegimeOfYear and the totals stay at zero.
            var periodEnd = new DateOnly(y, 12, 31);
            var due = IfuTax.Compute(regime, totalGoods, totalServices, parameters, periodEnd);

            var etat = IfuEtat("G12bis", "État préparatoire G12 bis (déclaration définitive) — à reporter sur le formulaire officiel", "كشف تحضيري G12 مكرر (التصريح النهائي) — يُنقل إلى الاستمارة الرسمية", y, regime, due, false, default(long?), default(long?));
            var section = new EtatSection(
                "Chiffre d’affaires par période sous IFU",
                "رقم الأعمال حسب فترات الضريبة الجزافية",
                new[] { new EtatCol("Période", "الفترة", "text"), new EtatCol("CA biens", "رقم أعمال السلع", "money"), new EtatCol("CA services", "رقم أعمال الخدمات", "money"), new EtatCol("Total", "المجموع", "money") },
                rows,
                new object[] { new EtatText("Total", "المجموع"), totalGoods, totalServices, totalGoods + totalServices },
                null,
                segments.Count == 0
                    ? "Aucune période sous IFU cette année : rien à déclarer."
                    : "Seules les périodes sous IFU (ou auto-entrepreneur) sont comptées.",
                segments.Count == 0
                    ? "لا توجد فترة تحت الضريبة الجزافية هذه السنة."
                    : "تحتسب فترات الضريبة الجزافية فقط.");
            // A copy of the statement is returned with this section appended after its existing
            // sections, and Data repeats segment end dates as inclusive days.
            return etat with
            {
                Sections = [.. etat.Sections, section],
                Data = new
                {
                    Year = y,
                    Regime = regime,
                    due.GoodsMinor,
                    due.ServicesMinor,
                    due.ComputedMinor,
                    due.MinimumMinor,
                    due.TaxMinor,
                    due.MinimumApplied,
                    due.GoodsRate,
                    due.ServicesRate,
                    Segments = segments.Select(p => new { From = p.Item1, To = p.Item2.AddDays(-1), Dispatch = p.Item3 }).ToArray(),
                },
            };
        }
        finally { if (opened != null) await opened.DisposeAsync(); }
    }
}
