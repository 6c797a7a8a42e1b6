/*
 * Computes payroll figures in integer minor units. Compute turns one payslip's base pay, days,
 * seniority and typed extra lines into contributions, IRG tax and net pay, calling Irg and Pct
 * along the way. Totals sums computed payslips, and Due, Dues and Annual build payment amounts and
 * yearly summaries on top of Totals. Settings and Lines validate input before it reaches these
 * calculations, throwing RuleException with status 422 on bad values.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public static class PayrollRules
{
    public const int MaxLines = 20;
    /// <summary>
    /// Progressive brackets in major units, ordered by rising Limit. Each Rate applies to the slice
    /// between the previous Limit and its own, and the last entry catches all larger amounts.
    /// </summary>
    private static readonly (decimal Limit, decimal Rate)[] Brackets =
    {
        (20000m, 0m),
        (40000m, .23m),
        (80000m, .27m),
        (160000m, .30m),
        (320000m, .33m),
        (decimal.MaxValue, .35m)
    };
    public static readonly string[] Kinds = { "Cotisable", "Imposable", "NonImposable", "Retenue" };
    public static readonly string[] PaymentKinds = { "Salaires", "CNAS", "IRG" };
    /// <summary>
    /// Truncates down to a multiple of 1000 minor units, so 123456789 becomes 123456000. Zero or
    /// negative input yields 0.
    /// </summary>
    public static long TaxableRounded(long taxableMinor) =>
        taxableMinor <= 0 ? 0 : taxableMinor / 1000 * 1000;

    public static long Irg(long taxableMinor, bool special)
    {
        // Converts the truncated amount to major units, so the 30000 exemption threshold and the
        // bracket limits are compared in the same unit.
        var taxable = (decimal)TaxableRounded(taxableMinor) / 100;
        if (taxable <= 30000m) return 0;
        decimal raw = 0, floor = 0;
        foreach (var (limit, rate) in Brackets)
        {
            // Adds tax for the slice above floor. For taxable 50000 this gives 0 + 20000×.23 +
            // 10000×.27 = 7300.
            if (taxable > floor) raw += (Math.Min(taxable, limit) - floor) * rate;
            floor = limit;
            if (taxable <= limit) break;
        }
        // The discount is 40% of raw, kept between 1000 and 1500 but never more than raw itself.
        // For raw 7300 it is 1500, leaving 5800, which is returned as 580000 minor units.
        var discount = Math.Min(raw, Math.Clamp(raw * .4m, 1000m, 1500m));
        var result = raw - discount;
        // Below 35000 in the normal regime, or 42500 in the special regime, the result gets a
        // further regime-specific scaling and deduction. Any negative outcome is floored to 0 on
        // return.
        if (!special && taxable < 35000m) result = result * 137 / 51 - 3490.625m;
        else if (special && taxable < 42500m) result = result * 93 / 61 - 1980.8048780487804878048780488m;
        return Math.Max(0L, (long)Math.Round(result * 100, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Applies a rate in basis points, rounding half away from zero. For example, 5000000 minor at
    /// 900 bps gives 450000.
    /// </summary>
    public static long Pct(long baseMinor, int bps) =>
        (long)Math.Round((decimal)baseMinor * bps / 10000m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reversed ranges count as zero days rather than reaching HrRules.
    /// </summary>
    public static int WorkingDays(DateOnly from, DateOnly to) =>
        from <= to ? HrRules.WorkingDays(from, to) : 0;

    /// <summary>
    /// The three contribution rates are required and checked on every call. IEP settings and
    /// sick-leave pay fall back to prior when the request leaves them null, and the range checks
    /// run on the merged values.
    /// </summary>
    public static PayrollSettings Settings(SavePayrollSettings r, PayrollSettings prior)
    {
        if (r.EmployeeCnasBps is < 0 or > 3000 || r.EmployerCnasBps is < 0 or > 4000 || r.SocialFundBps is < 0 or > 500)
            throw new RuleException("INVALID_RATE",
                "Taux de cotisation hors limites. / نسبة الاشتراك خارج الحدود.", 422);
        var iep = r.IepBpsPerYear ?? prior.IepBpsPerYear;
        var iepMax = r.IepMaxYears ?? prior.IepMaxYears;
        if (iep is < 0 or > 500)
            throw new RuleException("INVALID_RATE",
                "IEP : de 0 à 5 % par année d’ancienneté. / IEP: من 0 إلى 5 % لكل سنة أقدمية.", 422);
        if (iepMax is < 1 or > 50)
            throw new RuleException("INVALID_RATE",
                "IEP : plafond de 1 à 50 années. / IEP: الحد الأقصى من 1 إلى 50 سنة.", 422);
        return new(r.EmployeeCnasBps, r.EmployerCnasBps, r.SocialFundBps, 0, null,
            iep, iepMax, r.SickLeavePaid ?? prior.SickLeavePaid);
    }
    /// <summary>
    /// Counts completed years only. A hire four calendar years back whose anniversary falls
    /// tomorrow gives 4, which is reduced to 3.
    /// </summary>
    public static int Seniority(DateOnly hire, DateOnly at)
    {
        if (hire > at) return 0;
        var years = at.Year - hire.Year;
        if (at < hire.AddYears(years)) years--;
        return Math.Max(0, years);
    }

    public static string PaymentLabel(string kind) => kind switch
    {
        "Salaires" => "Salaires nets",
        "CNAS" => "CNAS (parts salariale et patronale)",
        "IRG" => "IRG salaires (G50)",
        _ => kind
    };

    /// <summary>
    /// Unlike PaymentLabel, this rejects unknown kinds.
    /// </summary>
    public static string PaymentCategory(string kind) => kind switch
    {
        "Salaires" => "Salaires",
        "CNAS" => "ChargesSociales",
        "IRG" => "ImpotsSalaires",
        _ => throw new RuleException("INVALID_KIND",
            "Paiement inconnu : salaires, CNAS ou IRG. / دفع غير معروف: الأجور أو CNAS أو IRG.", 422)
    };

    /// <summary>
    /// Recomputes the totals from every payslip of the run on each call. The CNAS amount due
    /// combines the employee and employer shares.
    /// </summary>
    public static long Due(PayrollRun run, string kind)
    {
        var totals = Totals(run.Payslips);
        return kind switch
        {
            "Salaires" => totals.NetMinor,
            "CNAS" => totals.EmployeeCnasMinor + totals.EmployerCnasMinor,
            "IRG" => totals.IrgMinor,
            _ => throw new RuleException("INVALID_KIND",
                "Paiement inconnu : salaires, CNAS ou IRG. / دفع غير معروف: الأجور أو CNAS أو IRG.", 422)
        };
    }

    /// <summary>
    /// Produces one entry per PaymentKinds value. Each pairs the amount due with the last Active
    /// payment of that kind, or with null when there is none or Payments is null.
    /// </summary>
    public static IReadOnlyList<PayrollDue> Dues(PayrollRun run) => PaymentKinds.Select(k =>
        new PayrollDue(k, PaymentLabel(k), Due(run, k),
            run.Payments?.LastOrDefault(p => p.Kind == k && p.Status == "Active"))).ToArray();

    public static AnnualPayroll Annual(int year, IEnumerable<PayrollRun> runs)
    {
        // Cancelled runs are dropped entirely. Only Validated runs feed the figures, while Draft
        // months are listed separately.
        var yearRuns = runs.Where(r => r.Year == year && r.Status != "Cancelled").ToArray();
        var validated = yearRuns.Where(r => r.Status == "Validated").OrderBy(r => r.Month).ToArray();
        var employees = validated.SelectMany(r => r.Payslips.Select(p => (r.Month, p)))
            .GroupBy(x => x.p.EmployeeId).Select(g =>
            {
                // Code and name come from the employee's latest validated month, so a renamed
                // employee appears under the newest name.
                var last = g.OrderBy(x => x.Month).Last().p;
                return new AnnualPayrollLine(g.Key, last.Code, last.Name,
                    g.Select(x => x.Month).Distinct().OrderBy(m => m).ToArray(),
                    g.Sum(x => x.p.ContributoryMinor + x.p.Lines.Where(l => l.Kind == "Imposable").Sum(l => l.AmountMinor)),
                    g.Sum(x => x.p.EmployeeCnasMinor), g.Sum(x => x.p.TaxableMinor),
                    g.Sum(x => x.p.IrgMinor), g.Sum(x => x.p.NetMinor),
                    g.Sum(x => x.p.EmployerCnasMinor));
            }).OrderBy(l => l.Code, StringComparer.Ordinal).ToArray();
        return new AnnualPayroll(year, employees, Totals(validated.SelectMany(r => r.Payslips)),
            validated.Select(r => r.Month).ToArray(),
            yearRuns.Where(r => r.Status == "Draft").Select(r => r.Month).OrderBy(m => m).ToArray());
    }

    public static IReadOnlyList<PayLine> Lines(IReadOnlyList<PayLine>? lines)
    {
        // A null list is treated as empty, which passes validation and yields no lines.
        lines ??= Array.Empty<PayLine>();
        if (lines.Count > MaxLines || lines.Any(l => l is null))
            throw new RuleException("INVALID_LINES", $"{MaxLines} lignes au plus. / {MaxLines} سطر على الأكثر.", 422);
        // ToArray forces the per-line checks to run now, rather than when the result is
        // enumerated.
        return lines.Select(l =>
        {
            if (!Kinds.Contains(l.Kind))
                throw new RuleException("INVALID_KIND", "Type de ligne inconnu. / نوع السطر غير معروف.", 422);
            if (l.AmountMinor <= 0)
                throw new RuleException("INVALID_MONEY", "Montant positif requis. / مبلغ موجب مطلوب.", 422);
            Rules.Money(l.AmountMinor);
            // The line is copied with its label passed through Rules.Text under the field name
            // Libellé with limit 80.
            return l with { Label = Rules.Text(l.Label, "Libellé", 80) };
        }).ToArray();
    }

    public static Payslip Compute(Payslip p, PayrollSettings rates)
    {
        // Unpaid days are the month's working days not covered by paid days, plus explicit unpaid
        // days, plus sick days when the settings do not pay sick leave.
        var unpaid = p.MonthWorkingDays - p.PaidWorkingDays + p.UnpaidDays + (rates.SickLeavePaid ? 0 : p.SickDays);
        // Absence is the base prorated by unpaid days: base 4000000 with 2 of 22 days unpaid gives
        // 363636. A month with no working days yields 0, and the clamp keeps the value between 0
        // and the base.
        var absence = p.MonthWorkingDays <= 0 ? 0L
            : (long)Math.Round((decimal)p.BaseMinor * unpaid / p.MonthWorkingDays, MidpointRounding.AwayFromZero);
        absence = Math.Clamp(absence, 0, p.BaseMinor);
        // IEP is bps per year times seniority capped at IepMaxYears, applied to the base after
        // absence. For example, 100 bps with 12 years and a cap of 10 gives 1000 bps.
        var iep = rates.IepBpsPerYear > 0 && p.SeniorityYears > 0
            ? Pct(p.BaseMinor - absence, rates.IepBpsPerYear *
                Math.Min(p.SeniorityYears, rates.IepMaxYears)) : 0L;
        long Sum(string k) => p.Lines.Where(l => l.Kind == k).Sum(l => l.AmountMinor);
        // Order matters: employee CNAS comes from contributory pay, IRG from taxable pay after
        // that deduction, and net from taxable pay after IRG. Checked arithmetic throws on
        // overflow instead of wrapping.
        var contributory = checked(p.BaseMinor - absence + iep + Sum("Cotisable"));
        var employeeCnas = Pct(contributory, rates.EmployeeCnasBps);
        var taxable = checked(contributory - employeeCnas + Sum("Imposable"));
        var irg = Irg(taxable, p.SpecialRegime);
        var net = checked(taxable - irg + Sum("NonImposable") - Sum("Retenue"));
        // Employer CNAS and the social fund use contributory pay as their base but stay out of
        // net. They add only to employer cost, together with the Imposable and NonImposable lines.
        var employerCnas = Pct(contributory, rates.EmployerCnasBps);
        var social = Pct(contributory, rates.SocialFundBps);
        var cost = checked(contributory + Sum("Imposable") + Sum("NonImposable") + employerCnas + social);
        return p with
        {
            IepMinor = iep,
            AbsenceMinor = absence, ContributoryMinor = contributory,
            EmployeeCnasMinor = employeeCnas, TaxableMinor = taxable, IrgMinor = irg,
            NetMinor = net, EmployerCnasMinor = employerCnas, SocialFundMinor = social,
            EmployerCostMinor = cost
        };
    }

    public static PayrollTotals Totals(IEnumerable<Payslip> slips)
    {
        long gross = 0, employeeCnas = 0, irg = 0, net = 0, employerCnas = 0, social = 0, cost = 0;
        foreach (var p in slips)
        {
            // Gross is contributory pay plus Imposable lines, the same definition Annual uses per
            // employee.
            gross += p.ContributoryMinor + p.Lines.Where(x => x.Kind == "Imposable").Sum(x => x.AmountMinor);
            employeeCnas += p.EmployeeCnasMinor;
            irg += p.IrgMinor;
            net += p.NetMinor;
            employerCnas += p.EmployerCnasMinor;
            social += p.SocialFundMinor;
            cost += p.EmployerCostMinor;
        }
        return new(gross, employeeCnas, irg, net, employerCnas, social, cost);
    }
}
