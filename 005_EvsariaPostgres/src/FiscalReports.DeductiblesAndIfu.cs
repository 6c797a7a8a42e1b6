/*
 * Builds the figures behind the monthly G50 and yearly IFU/G12 statements from Postgres:
 * deductible VAT per rate from supplier invoices, supplier credits paired with their invoices,
 * stamp duty totals, and revenue split into goods and services. DeductibleOf chooses which
 * per-rate breakdown of an invoice counts, and Prorata scales such a breakdown down to a partial
 * amount. G50CoreAsync runs the rate, deductible and stamp queries over one calendar month and
 * nets collected VAT against deductible VAT. G12Async validates its input, uses last year's
 * realized split as the default forecast, computes the tax through IfuTax.Compute and renders the
 * result with IfuEtat.
 */
using System.Text.Json;
using Npgsql;
using Evsaria.Core;

namespace Evsaria.Postgres;

public static partial class FiscalReports
{
    /// <summary>
    /// Groups lines by rate in basis points and sums net and tax per rate. For example, lines
    /// (1900, 1000, 190), (1900, 500, 95) and (900, 200, 18) give (1900, 1500, 285) and (900, 200,
    /// 18).
    /// </summary>
    private static IEnumerable<(int Rate, long Net, long Tax)> LinesOf(SupplierInvoice inv) =>
        inv.Lines.GroupBy(l => l.TaxBps).Select(g => (g.Key, g.Sum(l => l.NetMinor), g.Sum(l => l.TaxMinor)));

    /// <summary>TVA déductible d'une facture fournisseur, par taux : aucune ligne
    /// si la facture est annulée; TVA nulle quand le régime du fournisseur (à
    /// défaut, celui en vigueur à la date de la facture) ne comporte pas de TVA;
    /// sinon la ventilation imputée par taux, à défaut les lignes de la facture.</summary>
    private static IReadOnlyList<(int Rate, long Net, long Tax)> DeductibleOf(
        SupplierInvoice inv, IReadOnlyList<FiscalRegimeEntry> regimes)
    {
        // Cancelled invoices contribute nothing, and the regime is not looked up for them.
        if (inv.Status == "Cancelled") return [];
        // A regime stored on the invoice wins over the history lookup; the lookup uses the cash
        // day of the invoice date and may yield null.
        var reg = inv.FiscalRegime ?? FiscalRules.RegimeAt(regimes, CashDayRules.Day(inv.InvoiceDate))?.Regime;
        // Under a no-VAT regime the net bases stay visible per rate, but every tax amount is zero,
        // so nothing is deductible.
        if (FiscalRules.NoVat(reg)) return [.. LinesOf(inv).Select(x => (x.Rate, x.Net, 0L))];
        // Only a non-empty imputed breakdown overrides the lines; a null or empty one falls
        // through to the invoice lines.
        if (inv.Deductible is { Count: > 0 } ded)
            return [.. ded.GroupBy(x => x.TaxBps).Select(g => (g.Key, g.Sum(x => x.NetMinor), g.Sum(x => x.TaxMinor)))];
        return [.. LinesOf(inv)];
    }

    /// <summary>
    /// Scales each rate by amount/total in decimal, so the long product cannot overflow, and rounds
    /// each figure with Rules.Round. For example, net 1000 and tax 190 with amount 500 of total
    /// 2000 gives net 250 and tax Round(47.5). A total of zero or less yields no rows instead of
    /// dividing by zero.
    /// </summary>
    private static IEnumerable<(int Rate, long Net, long Tax)> Prorata(
        IReadOnlyList<(int Rate, long Net, long Tax)> rates, long amount, long total) =>
        total > 0
            ? rates.Select(x => (x.Rate,
                Rules.Round((decimal)x.Net * amount / total),
                Rules.Round((decimal)x.Tax * amount / total)))
            : [];

    /// <summary>
    /// Caps the amount at the invoice's lines total so the share never exceeds one. An amount of
    /// 3000 against a total of 2000 returns the full breakdown.
    /// </summary>
    private static IEnumerable<(int Rate, long Net, long Tax)> Prorata(
        IReadOnlyList<(int Rate, long Net, long Tax)> rates, long amount, SupplierInvoice inv) =>
        Prorata(rates, Math.Min(amount, inv.LinesTotalMinor), inv.LinesTotalMinor);

    /// <summary>
    /// Returns credits dated in [f, to), ordered by date then number, each with its parent invoice.
    /// The inner join drops any credit whose invoice row is not found.
    /// </summary>
    private static async Task<List<(SupplierCredit C, SupplierInvoice Inv)>> CreditsWithInvoiceAsync(
        R r, DateTimeOffset f, DateTimeOffset to, CancellationToken ct)
    {
        var list = new List<(SupplierCredit, SupplierInvoice)>();
        // The join also matches tenant and site, so a credit only pairs with an invoice of the
        // same scope. @t and @s are not passed in this call.
        await using var c = r.Q("SELECT c.payload::text,i.payload::text FROM evsaria_l0.supplier_credits c JOIN "
            + "evsaria_l0.supplier_invoices i ON i.tenant_id=c.tenant_id AND i.site_id=c.site_id AND i.id=c.invoice_id "
            + "WHERE c.tenant_id=@t AND c.site_id=@s AND c.at>=@f AND c.at<@to ORDER BY c.at,c.number",
            ("f", f), ("to", to));
        await using var rd = await c.ExecuteReaderAsync(ct);
        // Each row holds two JSON payloads read with the Wire.Json options; the null-forgiving
        // operator assumes neither payload deserializes to null.
        while (await rd.ReadAsync(ct))
            list.Add((JsonSerializer.Deserialize<SupplierCredit>(rd.GetString(0), Wire.Json)!,
                JsonSerializer.Deserialize<SupplierInvoice>(rd.GetString(1), Wire.Json)!));
        return list;
    }

    private static async Task<(long Duty, int Devices)> StampAsync(
        R r, DateTimeOffset f, DateTimeOffset to, CancellationToken ct)
    {
        // Returns zero duty and zero devices when r.Has reports no stamp_duties, instead of
        // querying.
        if (!await r.Has("stamp_duties", ct)) return (0, 0);
        // coalesce turns an empty period's NULL sum into 0. The device count includes only rows
        // with a positive amount.
        await using var c = r.Q("SELECT coalesce(sum(amount_minor),0)::bigint,count(*) FILTER (WHERE amount_minor>0)::int FROM "
            + "evsaria_l0.stamp_duties WHERE tenant_id=@t AND site_id=@s AND at>=@f AND at<@to",
            ("f", f), ("to", to));
        await using var rd = await c.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY always yields exactly one row, so the read result is not
        // checked.
        await rd.ReadAsync(ct);
        return (rd.GetInt64(0), rd.GetInt32(1));
    }

    private static async Task<G50Figures> G50CoreAsync(R r, int y, int m, IReadOnlyList<FiscalRegimeEntry> regimes, CancellationToken ct)
    {
        // The month runs from its first day up to the first day of the next month, exclusive.
        // AddMonths rolls December into January of y+1.
        var from = new DateOnly(y, m, 1);
        var f = Start(from); var to = Start(from.AddMonths(1));
        var rates = await RatesAsync(r, f, to, ct);
        var ded = await DeductibleAsync(r, f, to, regimes, ct);
        var (duty, devices) = await StampAsync(r, f, to, ct);
        // Turnover, collected VAT and deductible VAT are all netted of credits and summed across
        // every rate.
        var turnover = rates.Sum(x => x.SalesNet - x.CreditNet);
        var collected = rates.Sum(x => x.SalesTax - x.CreditTax);
        var dedTot = ded.Sum(x => x.Tax - x.CreditTax);
        // Only one of payable and excess is non-zero, each floored at 0. For example, collected
        // 5000 and deductible 7000 give payable 0 and excess 2000.
        return new G50Figures(turnover, collected, dedTot, Math.Max(0L, collected - dedTot), Math.Max(0L, dedTot - collected),
            duty, devices, rates, ded);
    }

    private static string MonthFr(int y, int m) => Echeances.MonthFr(new DateOnly(y, m, 1));

    private static string MonthAr(int y, int m) => $"{m:00}/{y}";

    /// <summary>Chiffre d'affaires de la période ventilé par nature : les
    /// services d'un côté, les biens (toute autre nature) de l'autre.</summary>
    private static async Task<(long Goods, long Services)> NatureSplitAsync(
        R r, DateTimeOffset f, DateTimeOffset to, CancellationToken ct)
    {
        // The revenue context is loaded once and reused for every event's nature split.
        var ctx = await FiscalRevenue.ContextAsync(r.C, r.Tx, r.T, r.S, ct);
        long goods = 0, services = 0;
        foreach (var ev in await FiscalRevenue.EventsAsync(r.C, r.Tx, r.T, r.S, f, to, ct))
            foreach (var (nature, amount) in FiscalRevenue.Natures(ev, ctx))
            {
                // Any nature other than exactly "service", including unknown ones, counts as
                // goods.
                if (nature == "service") services += amount; else goods += amount;
            }
        return (goods, services);
    }

    /// <summary>Périodes de l'année soumises à l'IFU, découpées aux changements
    /// de régime (confirmés ou à confirmer) survenus en cours d'année; les
    /// périodes contiguës du même régime sont fusionnées.</summary>
    private static List<(DateOnly From, DateOnly To, string Regime)> IfuPeriods(IReadOnlyList<FiscalRegimeEntry> regimes, int y)
    {
        var list = new List<(DateOnly From, DateOnly To, string Regime)>();
        var y0 = new DateOnly(y, 1, 1); var y1 = new DateOnly(y + 1, 1, 1);
        // Cut points are the effective dates of active entries that are confirmed or awaiting
        // confirmation and fall strictly inside the year. January 1 is excluded because it is
        // already a bound, and duplicate dates are removed.
        var cuts = regimes.Where(FiscalRules.Active)
            .Where(x => x.Status is "confirme" or "a_confirmer")
            .Select(x => x.EffectiveFrom).Where(d => d > y0 && d < y1).Distinct().OrderBy(d => d).ToList();
        var bounds = new List<DateOnly> { y0 }; bounds.AddRange(cuts); bounds.Add(y1);
        for (var i = 0; i + 1 < bounds.Count; i++)
        {
            // The regime in force on the first day of each slice applies to the whole slice.
            var reg = FiscalRules.RegimeAt(regimes, bounds[i])?.Regime;
            // Slices under a non-IFU regime are skipped, which leaves gaps in the list.
            if (!FiscalRules.IsIfu(reg)) continue;
            // A slice extends the previous period only when it starts exactly at that period's
            // exclusive end and has the same regime. With cuts on April 1 and September 1 and
            // regimes IFU, IFU, other, the result is one period from January 1 to September 1.
            if (list.Count > 0 && list[^1].To == bounds[i] && list[^1].Regime == reg)
                list[^1] = (list[^1].From, bounds[i + 1], reg);
            else list.Add((bounds[i], bounds[i + 1], reg));
        }
        return list;
    }

    private static Etat IfuEtat(string code, string titleFr, string titleAr, int y, string regime, IfuTaxResult t,
        bool forecast, long? prevGoods, long? prevServices)
    {
        // The forecast flag chooses between realized and forecast wording in the section title and
        // notes.
        var real = !forecast;
        // Each row shows the amount, the rate as text, and the tax as amount times rate over 100,
        // rounded with Rules.Round.
        var rows = new List<IReadOnlyList<object?>>
        {
            new object?[] { new EtatText("Ventes de biens (marchandises)", "بيع السلع"), t.GoodsMinor,
                t.Regime == "IFU_AE" ? $"{t.GoodsRate:0.##} %" : $"{t.GoodsRate:0.##} %",
                Rules.Round(t.GoodsMinor * t.GoodsRate / 100) },
            new object?[] { new EtatText("Prestations de services et autres activités", "تقديم الخدمات والأنشطة الأخرى"), t.ServicesMinor,
                $"{t.ServicesRate:0.##} %", Rules.Round(t.ServicesMinor * t.ServicesRate / 100) },
        };
        var notesFr = new List<string>(Note0Fr)
        {
            real
                ? "Chiffre d’affaires réalisé : ventes validées moins avoirs ; nature (bien / service) lue sur la fiche article (prestation sans stock = service, sauf réglage contraire)."
                : "Chiffre d’affaires prévisionnel : par défaut celui de l’année précédente, modifiable.",
            $"IFU = max(minimum {t.MinimumMinor / 100:N0} DA ; CA biens × {t.GoodsRate:0.##} % + CA services × {t.ServicesRate:0.##} %) — barème en vigueur à la date de l’état (paramètres datés)."
        };
        // For a non-IFU regime a warning is placed first, but the statement is still built in
        // full.
        if (!FiscalRules.IsIfu(regime))
            notesFr.Insert(0, "Votre régime fiscal (" + FiscalRules.Label(regime) + ") n’est pas l’IFU : cet état ne vous concerne pas.");
        var notesAr = new List<string>(Note0Ar)
        {
            real
                ? "رقم الأعمال المحقق: المبيعات المصادق عليها ناقص الفواتير التخفيضية؛ الطبيعة (سلعة / خدمة) من بطاقة المادة."
                : "رقم الأعمال التقديري: افتراضيا رقم السنة السابقة، قابل للتعديل.",
            $"الضريبة الجزافية = الأكبر بين (الحد الأدنى {t.MinimumMinor / 100:N0} دج ؛ رقم أعمال السلع × {t.GoodsRate:0.##} % + رقم أعمال الخدمات × {t.ServicesRate:0.##} %) — حسب المعايير السارية في تاريخ الكشف."
        };
        if (!FiscalRules.IsIfu(regime))
            notesAr.Insert(0, "نظامك الجبائي (" + FiscalRules.Label(regime) + ") ليس الضريبة الجزافية الوحيدة: هذا الكشف لا يعنيك.");
        // The trailing object carries the raw figures and the previous-year split alongside the
        // rendered sections.
        return new Etat(code, titleFr, titleAr, $"Année {y}", $"سنة {y}",
            [new EtatKpi("CA biens", "رقم أعمال السلع", t.GoodsMinor, null, "money"),
             new EtatKpi("CA services", "رقم أعمال الخدمات", t.ServicesMinor, null, "money"),
             new EtatKpi("Impôt calculé", "الضريبة المحسوبة", t.ComputedMinor, null, "money"),
             new EtatKpi("IFU dû", "الضريبة الجزافية المستحقة", t.TaxMinor, "warn", "money")],
            [new EtatSection(real ? "Chiffre d’affaires réalisé et impôt" : "Chiffre d’affaires prévisionnel et impôt",
                real ? "رقم الأعمال المحقق والضريبة" : "رقم الأعمال التقديري والضريبة",
                [new EtatCol("Nature", "الطبيعة", "text"), new EtatCol("Chiffre d’affaires", "رقم الأعمال", "money"),
                 new EtatCol("Taux", "المعدل", "text"), new EtatCol("Impôt", "الضريبة", "money")],
                rows, [new EtatText("Total", "المجموع"), t.GoodsMinor + t.ServicesMinor, "", t.ComputedMinor]),
             new EtatSection("Impôt dû", "الضريبة المستحقة",
                [new EtatCol("Rubrique", "البند", "text"), new EtatCol("Montant", "المبلغ", "money")],
                [[new EtatText("Impôt calculé", "الضريبة المحسوبة"), t.ComputedMinor],
                 [new EtatText("Minimum d’imposition", "الحد الأدنى للضريبة"), t.MinimumMinor],
                 [t.MinimumApplied ? new EtatText("IFU dû (minimum appliqué)", "الضريبة المستحقة (الحد الأدنى)") : new EtatText("IFU dû", "الضريبة المستحقة"), t.TaxMinor]])
            ],
            notesFr, notesAr,
            new { year = y, regime, goods = t.GoodsMinor, services = t.ServicesMinor, computed = t.ComputedMinor,
                minimum = t.MinimumMinor, tax = t.TaxMinor, minimumApplied = t.MinimumApplied,
                goodsRate = t.GoodsRate, servicesRate = t.ServicesRate,
                previousGoods = prevGoods, previousServices = prevServices });
    }

    private static string RegimeOfYear(IReadOnlyList<FiscalRegimeEntry> regimes, int y)
    {
        // For the current or a future year, the probe is today's cash day; for a past year it is
        // December 31. If no regime is in force on that day, it falls back to the earliest active
        // entry.
        var today = CashDayRules.Day(DateTimeOffset.UtcNow);
        var probe = y >= today.Year ? today : new DateOnly(y, 12, 31);
        return FiscalRules.RegimeAt(regimes, probe)?.Regime
            ?? regimes.Where(FiscalRules.Active).OrderBy(x => x.EffectiveFrom).FirstOrDefault()?.Regime;
    }

    /// <summary>État préparatoire G12 (déclaration prévisionnelle de l'année y) :
    /// chiffre d'affaires prévisionnel saisi, à défaut celui réalisé l'année
    /// précédente; à reporter à la main sur le formulaire officiel.</summary>
    public static async Task<Etat> G12Async(NpgsqlDataSource src, Scope scope, int y, long? goods, long? services, CancellationToken ct)
    {
        // The year must lie in 2000..2100, and any given amount must not be negative; a null
        // amount means last year's realized figure is used.
        if (y < 2000 || y > 2100) throw new RuleException("INVALID_PERIOD", "Année invalide. / سنة غير صالحة.", 422);
        if ((goods is < 0) || (services is < 0)) throw new RuleException("INVALID_MONEY", "Montants positifs. / مبالغ موجبة.", 422);
        await using var r = await OpenAsync(src, scope, ct);
        var regimes = await RegimesAsync(r, ct);
        var ps = await ParamsAsync(r, ct);
        // Year y-1's realized split is always computed. It serves as the default and is also
        // reported as the previous figures.
        var nat = await NatureSplitAsync(r, Start(new DateOnly(y - 1, 1, 1)), Start(new DateOnly(y, 1, 1)), ct);
        var reg = RegimeOfYear(regimes, y);
        // Tax parameters are taken as dated on January 1 of year y.
        var t = IfuTax.Compute(reg, goods ?? nat.Goods, services ?? nat.Services, ps, new DateOnly(y, 1, 1));
        return IfuEtat("G12", "État préparatoire G12 (déclaration prévisionnelle) — à reporter sur le formulaire officiel",
            "كشف تحضيري G12 (التصريح التقديري) — يُنقل إلى الاستمارة الرسمية", y, reg, t, true, nat.Goods, nat.Services);
    }

    /// <summary>
    /// Rejects with a 422 a range whose end is before its start or whose span exceeds 400 days by
    /// DayNumber difference.
    /// </summary>
    private static void Period(DateOnly from, DateOnly to)
    {
        if (to < from || to.DayNumber - from.DayNumber > 400)
            throw new RuleException("INVALID_PERIOD", "Période invalide (400 jours au plus). / فترة غير صالحة (400 يوم على الأكثر).", 422);
    }
}
