/*
 * Validates forecast options, applies versioned create, update and archive changes to manually
 * entered forecast items, expands their recurrences into dates, computes tax-inclusive
 * purchase-order line amounts, and builds a week-by-week cash forecast. Options must run before
 * Build, which relies on Weeks being 4 to 52. Build receives its flows already assembled and only
 * buckets, totals and scans them. The source label constants and SourceOrder are shared by Build
 * for sorting flows and for the per-week breakdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evsaria.Core;

/// <summary>
/// قواعد توقّع الخزينة: أين سيكون الرصيد بعد أسابيع؟<br/>
/// انطلاقاً من الأرصدة الحالية، ومن الفواتير وأوامر الشراء والرواتب والمصاريف ومبيعات الشبّاك والتوقعات المُدخلة.
/// </summary>
public static class CashForecastRules
{
    /// <summary>
    /// Each constant is the Source label of a flow; SourceOrder below lists all seven.
    /// </summary>
    public const string Customers = "Clients";
    public const string Suppliers = "Fournisseurs";
    public const string Orders = "Commandes fournisseur";
    public const string Salaries = "Salaires";
    public const string Expenses = "Dépenses";
    public const string Manual = "Prévisions";
    public const string Counter = "Ventes au comptoir";

    // ------------------------------------------------------------------
    // الخيارات والحدود
    // ------------------------------------------------------------------

    public static CashForecastOptions Options(CashForecastOptions? o)
    {
        // With no options given, the defaults give a 13-week horizon.
        o ??= new CashForecastOptions(13, true, true, 30, true, 30, true);
        // A horizon of 3 or 53 weeks is rejected, so Build always has between 4 and 52 periods.
        if (o.Weeks < 4 || o.Weeks > 52) throw new RuleException("INVALID_HORIZON", "Horizon : de 4 à 52 semaines. / المدة: من 4 إلى 52 أسبوعا.", 422);
        if (o.UnscheduledDays is < 0 or > 365
            || o.OrderDays is < 0 or > 365)
            throw new RuleException("INVALID_DELAY", "Délai : de 0 à 365 jours. / الأجل: من 0 إلى 365 يوما.", 422);
        return o;
    }

    // ------------------------------------------------------------------
    // البنود المُدخلة يدوياً وتكرارها
    // ------------------------------------------------------------------

    public static readonly string[] Recurrences = ["Once", "Weekly", "Monthly", "Quarterly", "Yearly"];

    /// <summary>
    /// تطبيق تغيير على بند: كل عملية تنتج نسخة جديدة برقم إصدار أعلى،
    /// ويُضاف الحدث إلى سجلّ البند، فلا يُمحى شيء: الحذف أرشفة.
    /// </summary>
    public static CashForecastItem Apply(CashForecastItem? prior, ChangeCashForecastItem r, Guid user, DateTimeOffset at)
    {
        // Rejects a null request before any of its fields are read.
        if (r is null || r.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        // Optimistic concurrency: a new item has version 0, so Create needs ExpectedVersion 0.
        // Updating version 3 needs ExpectedVersion 3 and yields version 4.
        if ((prior?.Version ?? 0) != r.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "La prévision a changé. Rechargez la page. / تغير التوقع. أعد تحميل الصفحة.", 409);
        // The guarded arms come first so that each action rejects a missing or archived item
        // before the plain arm builds the new version.
        var x = r.Action switch
        {
            "Create" when prior is not null => throw new RuleException("ITEM_EXISTS", "Cette prévision existe déjà. / هذا التوقع موجود من قبل.", 409),
            "Create" => Fill(new CashForecastItem(r.Id, 1, "", "Out", 0, default, "Once", null, true, at, Array.Empty<HrEvent>()), r),
            "Update" when prior is null => throw new RuleException("NOT_FOUND", "Prévision introuvable. / التوقع غير موجود.", 404),
            "Update" when !prior.Active => throw new RuleException("ITEM_ARCHIVED", "Prévision supprimée. / التوقع محذوف.", 409),
            "Update" => Fill(prior with { Version = prior.Version + 1 }, r),
            "Archive" when prior is null => throw new RuleException("NOT_FOUND", "Prévision introuvable. / التوقع غير موجود.", 404),
            "Archive" when !prior.Active => throw new RuleException("ITEM_ARCHIVED", "Prévision déjà supprimée. / التوقع محذوف من قبل.", 409),
            "Archive" => prior with { Version = prior.Version + 1, Active = false },
            _ => throw new RuleException("INVALID_ACTION", "Action inconnue. / عملية غير معروفة.", 422),
        };
        // Each successful action, Archive included, appends one event to the history. A blank or
        // whitespace reason is stored as null.
        return x with { History = x.History.Append(new HrEvent(r.Action, user, at, string.IsNullOrWhiteSpace(r.Reason) ? null : Rules.Text(r.Reason, "Motif", 240))).ToArray() };
    }

    /// <summary>
    /// Validates the request fields and copies them onto the item. Any failure throws before the
    /// item is changed.
    /// </summary>
    static CashForecastItem Fill(CashForecastItem x, ChangeCashForecastItem r)
    {
        var label = Rules.Text(r.Label, "Libellé", 120);
        if (r.Direction is not ("In" or "Out")) throw new RuleException("INVALID_DIRECTION", "Choisissez encaissement ou décaissement. / اختر تحصيلا أو صرفا.");
        if (r.AmountMinor <= 0) throw new RuleException("INVALID_MONEY", "Montant positif requis. / مطلوب مبلغ موجب.");
        Rules.Money(r.AmountMinor);
        if (r.FirstDate is null) throw new RuleException("INVALID_DATE", "Date requise. / التاريخ مطلوب.");
        if (!Array.Exists(Recurrences, s => s == r.Recurrence)) throw new RuleException("INVALID_RECURRENCE", "Fréquence inconnue. / التكرار غير معروف.");
        // Until may not precede FirstDate. For a Once item it is then dropped below.
        if (r.Until is { } u && u < r.FirstDate) throw new RuleException("INVALID_DATE", "La date de fin précède la première date. / تاريخ النهاية يسبق التاريخ الأول.");
        return x with
        {
            Label = label, Direction = r.Direction, AmountMinor = r.AmountMinor,
            FirstDate = r.FirstDate.Value, Recurrence = r.Recurrence,
            Until = r.Recurrence == "Once" ? null : r.Until,
        };
    }

    /// <summary>متى يتكرّر البند داخل نافذة، ويتوقف عند تاريخ النهاية المحدّد.</summary>
    public static IEnumerable<DateOnly> Occurrences(CashForecastItem item, DateOnly from, DateOnly to)
    {
        // Archived items yield no dates at all.
        if (!item.Active) yield break;
        // The window ends at Until when it falls before the requested end.
        var end = item.Until is { } u && u < to ? u : to;
        if (item.Recurrence == "Once")
        {
            // A one-off item is returned whenever it is on or before end, even if it is earlier
            // than from, unlike the recurring branch.
            if (item.FirstDate <= end) yield return item.FirstDate;
            yield break;
        }
        // Each date is computed from FirstDate and n rather than from the previous date, so
        // month-end days do not drift. The loop stops at 5000 steps, about 95 years of weekly
        // dates.
        for (var n = 0; n < 5000; n++)
        {
            var d = item.Recurrence switch
            {
                "Weekly" => item.FirstDate.AddDays(7 * n),
                "Monthly" => AddMonths(item.FirstDate, n),
                "Quarterly" => AddMonths(item.FirstDate, 3 * n),
                _ => AddMonths(item.FirstDate, 12 * n),
            };
            // Dates only grow with n, so the first one past end stops the sequence.
            if (d > end) yield break;
            // Dates before from are skipped but still counted in n.
            if (d >= from) yield return d;
        }
    }

    /// <summary>ليس كل شهر له نفس عدد الأيام: اليوم 31 يصير آخر يوم من الشهر القصير، لا تاريخ خاطئ.</summary>
    static DateOnly AddMonths(DateOnly first, int months)
    {
        // Shifting from the first of the month avoids invalid days during the month shift.
        var shifted = new DateOnly(first.Year, first.Month, 1).AddMonths(months);
        // Example: 2024-01-31 plus one month becomes 2024-02-01, then the day is min(31, 29),
        // giving 2024-02-29.
        return new DateOnly(shifted.Year, shifted.Month, Math.Min(first.Day, DateTime.DaysInMonth(shifted.Year, shifted.Month)));
    }

    /// <summary>آخر يوم من شهر.</summary>
    public static DateOnly MonthEnd(int year, int month) => new(year, month, DateTime.DaysInMonth(year, month));

    /// <summary>TTC من مبلغ سطر أمر الشراء (الكمية بالألف والسعر بالوحدة الصغرى بدون ضريبة) ومعدّل الضريبة بأجزاء العشرة آلاف.</summary>
    public static long Ttc(long quantityMilli, long unitCostMinor, int taxBps)
    {
        // Example: quantityMilli 2500 and unit cost 1999 give 4997.5, rounded to 4998.
        var ht = (long)Math.Round((decimal)quantityMilli * unitCostMinor / 1000m, MidpointRounding.AwayFromZero);
        // Tax is rounded on the already rounded net. With 1900 bps, 4998 gives 949.62, rounded to
        // 950, for a total of 5948.
        return ht + (long)Math.Round((decimal)ht * taxBps / 10_000, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// يبني التوقع النهائي من التدفقات المجمّعة، أسبوعاً بأسبوع انطلاقاً من الرصيد الحالي؛
    /// ما تأخّر عن اليوم يُحسب متأخراً ويُدرج في الأسبوع الأول.
    /// </summary>
    public static CashForecast Build(DateOnly today, CashForecastOptions o,
        bool treasury, IReadOnlyList<ForecastAccount> accounts, IEnumerable<ForecastFlow> raw, long averageCounterWeek,
        bool itemsInstalled, IReadOnlyList<CashForecastItem> items, IReadOnlyList<string> notes)
    {
        // Last day of the final week. With 13 weeks that is today plus 90, the end of week 12.
        var horizon = today.AddDays(7 * o.Weeks - 1);
        // Zero amounts and flows past the horizon are dropped. Past-dated flows are marked late
        // and put in period 0. A flow 10 days out gets 10 / 7 = 1, the second week. The sort makes
        // the order deterministic; a source missing from SourceOrder gets index -1 and sorts
        // first.
        var flows = raw.Where(f => f.AmountMinor != 0 && f.Date <= horizon)
            .Select(f => f with { Late = f.Late || f.Date < today, Period = f.Date < today ? 0 : (f.Date.DayNumber - today.DayNumber) / 7 })
            .OrderBy(f => f.Period).ThenBy(f => f.Date).ThenBy(f => Array.IndexOf(SourceOrder, f.Source)).ThenBy(f => f.Label, StringComparer.Ordinal)
            .ToArray();
        // The starting balance is the sum of all accounts.
        var balance = accounts.Sum(a => a.BalanceMinor);
        var periods = new List<ForecastPeriod>();
        var running = balance;
        for (var i = 0; i < o.Weeks; i++)
        {
            // Each week opens with the previous week's closing balance.
            var mine = flows.Where(f => f.Period == i).ToArray();
            var inflow = mine.Where(f => f.AmountMinor > 0).Sum(f => f.AmountMinor);
            // Outflows are negative amounts, negated here so outflow is a positive total.
            var outflow = -mine.Where(f => f.AmountMinor < 0).Sum(f => f.AmountMinor);
            var from = today.AddDays(7 * i);
            // Throws OverflowException instead of wrapping on extreme totals.
            var end = checked(running + inflow - outflow);
            periods.Add(new ForecastPeriod(i, from, from.AddDays(6), running, inflow, outflow, end,
                SourceOrder.Select(src => new ForecastSourceTotal(src, mine.Where(f => f.Source == src).Sum(f => f.AmountMinor))).Where(x => x.AmountMinor != 0).ToArray()));
            running = end;
        }

        // أين يقع الأدنى، وأول يوم يصبح فيه الرصيد سالباً (المصاريف قبل المداخيل في اليوم نفسه).
        var low = balance; var at = today; DateOnly? shortOn = balance < 0 ? today : null;
        // Day-by-day scan for the low point, separate from the weekly totals.
        var c = balance;
        // Past-dated flows are grouped into today.
        foreach (var g in flows.GroupBy(f => f.Date < today ? today : f.Date).OrderBy(g => g.Key))
        {
            // Outflows are applied before inflows of the same day. With balance 100, a -150 and a
            // +200 on one day dip to -50 and mark that day as short, though the day ends at 150.
            c += g.Where(f => f.AmountMinor < 0).Sum(f => f.AmountMinor);
            if (c < low) { low = c; at = g.Key; }
            // Only the first negative day is kept.
            if (shortOn is null && c < 0) shortOn = g.Key;
            c += g.Where(f => f.AmountMinor > 0).Sum(f => f.AmountMinor);
        }
        // The late totals repeat the same sign split over late flows only, as positive amounts.
        return new CashForecast(today, o, treasury, balance, accounts, periods, flows, low, at, shortOn, averageCounterWeek,
            flows.Where(f => f.Late && f.AmountMinor > 0).Sum(f => f.AmountMinor),
            -flows.Where(f => f.Late && f.AmountMinor < 0).Sum(f => f.AmountMinor), itemsInstalled, items, notes);
    }

    /// <summary>
    /// Fixes both the tie-break order of same-day flows and the order of each week's source
    /// breakdown.
    /// </summary>
    public static readonly string[] SourceOrder = [Counter, Customers, Manual, Suppliers, Orders, Salaries, Expenses];
}
