/*
 * Builds the monthly G50 preparatory statement, with French and Arabic labels, for one scope. It
 * checks the period, opens a reader, loads the regimes and passes them with the year and month to
 * G50CoreAsync, which returns every figure used. The rest only lays those figures out as sections,
 * KPIs, notes and a raw data object.
 */
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

public static partial class FiscalReports
{
    /// <summary>
    /// Returns a display model, not a filing; all amounts come from G50CoreAsync.
    /// </summary>
    public static async Task<Etat> G50Async(NpgsqlDataSource src, Scope scope,
        int m, int y, CancellationToken ct)
    {
        // Rejects the period before any database access, so new DateOnly(y, m, 1) below cannot
        // throw; for example m = 13 fails with INVALID_PERIOD and status 422.
        if (m is < 1 or > 12 || y is < 2000 or > 2100)
            throw new RuleException("INVALID_PERIOD", "Mois invalide. / شهر غير صالح.", 422);

        // The reader is disposed when the method returns, after both queries that use it.
        await using var r = await OpenAsync(src, scope, ct);
        // Regimes are loaded first because G50CoreAsync takes them as input.
        var regimes = await RegimesAsync(r, ct);
        var fig = await G50CoreAsync(r, y, m, regimes, ct);
        var first = new DateOnly(y, m, 1);
        // The deductible section is dropped only when deductible VAT is zero and the regimes on
        // both the first and the last day of the month are no-VAT ones. For February 2024, first
        // is 2024-02-01 and the end is 2024-03-01 minus one day, 2024-02-29. If either day falls
        // under a VAT regime, the section stays.
        var noDeductible = fig.Deductible == 0
            && FiscalRules.NoVat(FiscalRules.RegimeAt(regimes, first)?.Regime)
            && FiscalRules.NoVat(FiscalRules.RegimeAt(regimes, first.AddMonths(1).AddDays(-1))?.Regime);

        // One row per rate, with credits shown negated. SalesNet 1000 and CreditNet 200 display as
        // 1000, -200 and 800, and tax is SalesTax minus CreditTax.
        var rows = fig.Rates.Select<RateRow, IReadOnlyList<object>>(x =>
        [
            new EtatText(x.B.Fr, x.B.Ar), x.SalesNet, -x.CreditNet,
            x.SalesNet - x.CreditNet, x.SalesTax - x.CreditTax
        ]).ToList();
        // Kept for the Labels field of the data object at the end.
        var labelsAr = fig.Rates.Select(x => x.B.Ar).ToList();

        // The last two totals come from fig.CaNet and fig.Collected rather than from summing the
        // rows here.
        var section = new EtatSection("Chiffre d’affaires et TVA collectée", "رقم الأعمال والرسم المحصل",
            [
                new EtatCol("Opérations", "العمليات", "text"),
                new EtatCol("CA HT des ventes", "رقم الأعمال خ.ر للمبيعات", "money"),
                new EtatCol("Avoirs HT", "الفواتير التخفيضية خ.ر", "money"),
                new EtatCol("CA HT net", "رقم الأعمال الصافي خ.ر", "money"),
                new EtatCol("TVA collectée", "الرسم المحصل", "money")
            ], rows,
            [
                new EtatText("Total", "المجموع"), fig.Rates.Sum(x => x.SalesNet),
                -fig.Rates.Sum(x => x.CreditNet), fig.CaNet, fig.Collected
            ]);

        // Bps is divided by 100 and printed with up to two decimals, so 1900 shows as "19 %" and
        // 950 as "9.5 %". The purchase base is net of supplier credits, and the deductible cell is
        // invoice tax minus credit tax.
        var deductible = new EtatSection("TVA déductible (achats du mois)", "الرسم القابل للخصم (مشتريات الشهر)",
            [
                new EtatCol("Taux", "المعدل", "text"),
                new EtatCol("Achats HT", "المشتريات خ.ر", "money"),
                new EtatCol("TVA des factures", "رسم الفواتير", "money"),
                new EtatCol("Avoirs fournisseurs (TVA)", "تخفيضات الموردين (الرسم)", "money"),
                new EtatCol("TVA déductible", "الرسم القابل للخصم", "money")
            ],
            fig.Purchases.Select<Deductible, IReadOnlyList<object>>(x =>
            [
                $"{(decimal)x.Bps / 100:0.##} %", x.Net - x.CreditNet, x.Tax, -x.CreditTax, x.Tax - x.CreditTax
            ]).ToList(),
            [
                new EtatText("Total", "المجموع"), fig.Purchases.Sum(x => x.Net - x.CreditNet),
                fig.Purchases.Sum(x => x.Tax), -fig.Purchases.Sum(x => x.CreditTax), fig.Deductible
            ],
            null,
            "Avoirs fournisseurs répartis au prorata des taux de leur facture.",
            "تخفيضات الموردين موزعة حسب معدلات فاتورتها.");

        // Shows an amount to pay when one is due, or when there is no credit either. With Due and
        // Credit both 0, the recap reads "TVA à payer" with 0.
        var payable = fig.Due > 0 || fig.Credit == 0;
        // The deductible row is added through a spread, so under noDeductible the recap has three
        // rows instead of four.
        var recap = new EtatSection("Récapitulatif", "الخلاصة",
            [new EtatCol("Rubrique", "البند", "text"), new EtatCol("Montant", "المبلغ", "money")],
            [
                [new EtatText("TVA collectée", "الرسم المحصل"), fig.Collected],
                .. (noDeductible
                    ? []
                    : new IReadOnlyList<object>[]
                    {
                        new object[] { new EtatText("TVA déductible", "الرسم القابل للخصم"), fig.Deductible }
                    }),
                [
                    payable
                        ? new EtatText("TVA à payer", "الرسم المستحق الدفع")
                        : new EtatText("Crédit de TVA (à reporter)", "قرض الرسم (يرحل)"),
                    payable ? fig.Due : fig.Credit
                ],
                [
                    new EtatText($"Droit de timbre perçu ({fig.StampCount} encaissements)",
                        $"حق الطابع المحصل ({fig.StampCount} تحصيل)"),
                    fig.Stamp
                ]
            ]);

        // The KPI branch tests fig.Credit > 0, not payable. Section count, KPIs and notes all
        // follow noDeductible. The anonymous object repeats the raw figures, with each rate's Net
        // and Tax worked out as in the display rows.
        return new Etat("G50", "État préparatoire G50 — à reporter sur le formulaire officiel",
            "كشف تحضيري G50 — يُنقل إلى الاستمارة الرسمية",
            $"Mois de {MonthFr(y, m)}",
            $"شهر {MonthAr(y, m)}",
            [
                new EtatKpi("CA HT net", "رقم الأعمال الصافي", fig.CaNet, null, "money"),
                new EtatKpi("TVA collectée", "الرسم المحصل", fig.Collected, null, "money"),
                .. (noDeductible
                    ? []
                    : new[] { new EtatKpi("TVA déductible", "الرسم القابل للخصم", fig.Deductible, null, "money") }),
                fig.Credit > 0
                    ? new EtatKpi("Crédit de TVA", "قرض الرسم", fig.Credit, "ok", "money")
                    : new EtatKpi("TVA à payer", "الرسم المستحق", fig.Due, "warn", "money"),
                new EtatKpi("Droit de timbre", "حق الطابع", fig.Stamp, null, "money")
            ],
            noDeductible ? new[] { section, recap } : new[] { section, deductible, recap },
            [
                .. Note0Fr,
                .. (noDeductible
                    ? new[] { "Régime forfaitaire (IFU) tout le mois : pas de TVA déductible sur les achats." }
                    : []),
                "Chaque document reste dans le mois de son émission ; une annulation est déduite au mois de l’annulation, l’extourne d’un avoir rajoutée à sa date (un mois déposé ne change pas). Avoirs déduits au mois de leur émission ; factures de tickets non comptées (les tickets le sont déjà). Consignes et soldes de reprise exclus ; récapitulatif TVA figé des factures.",
                "Crédit de TVA des mois précédents non repris : à reporter par votre comptable.",
                "Droit de timbre : perçu sur les paiements en espèces du mois (date d’encaissement)."
            ],
            [
                .. Note0Ar,
                .. (noDeductible
                    ? new[] { "النظام الجزافي (الضريبة الجزافية الوحيدة) طوال الشهر: لا يوجد رسم قابل للخصم على المشتريات." }
                    : []),
                "كل وثيقة تبقى في شهر إصدارها؛ الإلغاء يخصم في شهر الإلغاء. الفواتير التخفيضية تخصم في شهر إصدارها؛ فواتير التذاكر غير محسوبة؛ الكفالات وأرصدة الاسترجاع مستثناة.",
                "قرض الرسم للأشهر السابقة غير مدرج: ينقله محاسبك.",
                "حق الطابع: المحصل على المدفوعات النقدية للشهر."
            ],
            new
            {
                Year = y,
                Month = m,
                fig.CaNet,
                fig.Collected,
                fig.Deductible,
                fig.Due,
                fig.Credit,
                fig.Stamp,
                Rates = fig.Rates.Select(x => new
                {
                    x.B.Key,
                    x.B.Bps,
                    x.B.Ar,
                    x.SalesNet,
                    x.CreditNet,
                    Net = x.SalesNet - x.CreditNet,
                    Tax = x.SalesTax - x.CreditTax
                }).ToArray(),
                Labels = labelsAr
            });
    }
}
