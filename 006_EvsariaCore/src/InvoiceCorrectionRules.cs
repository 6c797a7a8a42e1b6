/*
 * Validates and rebuilds the parts of a posted sale that may be corrected: the reason, the
 * free-text mentions, the payment mode, the date and the lines. The date checks chain Deadline,
 * PeriodLocked, DateRange and DateError, so the allowed window depends on the regime (monthly
 * filing when Monthly is true, yearly otherwise), the configured filing day and today. Edit copies
 * the lines and applies only changed names, units, prices or discount rates. Reprice then rebuilds
 * the amounts through Rules.Price, and Repricable runs Reprice on the stored lines to check that
 * the stored lines and totals come back unchanged. Refusals are RuleException values that carry a
 * code, a French and Arabic message and a status.
 */
namespace Evsaria.Core;

// الفاتورة كما هي في فصل البيع. التصحيح خاضع لنفس قواعد الفصل: الرقم الجبائي محفوظ،
// ثبات إسطر الفاتورة، قفل السطر والفترة، والمبالغ تعاد معالجتها بقواعد trunk لا منطقها.
public static class InvoiceCorrectionRules
{
    /// <summary>
    /// Counted on the joined text, so the newline separators between kept lines count toward the
    /// 300.
    /// </summary>
    public const int MentionsMax = 300;
    public const int MentionsLines = 4;

    public static RuleException NotInstalled() => new("MODULE_NOT_INSTALLED",
        "Correction des factures non installée sur cette base : lancez le serveur une fois avec --init-fiscal-controls après sauvegarde. / تصحيح الفواتير غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-fiscal-controls بعد النسخ الاحتياطي.", 409);
    public static RuleException Forbidden() => new("CORRECTION_FORBIDDEN",
        "Corriger une facture validée est réservé au responsable. / تصحيح فاتورة مؤكدة مخصص للمسؤول.", 403);
    /// <summary>
    /// Joins the French and Arabic texts with " / ", the same format as the other messages here;
    /// the status defaults to 409.
    /// </summary>
    public static RuleException Refused(string code, string fr, string ar, int status = 409) => new(code, $"{fr} / {ar}", status);

    // سبب التصحيح: 5 إلى 240 حرفا، بدون حروف تحكم.
    public static string Reason(string? reason)
    {
        // Null becomes empty and then fails the minimum, and the length is measured after
        // trimming, so "  abc  " counts as 3 and is refused; the trimmed text is what gets
        // returned.
        var r = (reason ?? "").Trim();
        if (r.Length < 5 || r.Length > 240 || r.Any(char.IsControl))
        {
            throw new RuleException("REASON_REQUIRED", "Indiquez le motif de la correction (5 à 240 caractères). / اذكر سبب التصحيح (من 5 إلى 240 حرفا).", 422);
        }
        return r;
    }

    // البيانات: 300 حرف و4 أسطر كحد أقصى، بدون حروف تحكم.
    public static string? Mentions(string? value)
    {
        // Turns CRLF and lone CR into LF, trims each line and drops blank ones, so "a\r\n\r\n b "
        // becomes "a\nb"; if nothing is left, the mentions are stored as null, not as an empty
        // string.
        var lines = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        if (lines.Length == 0) return null;
        var text = string.Join("\n", lines);
        // Blank lines were already removed, so they never count toward the 4-line limit; four
        // lines of 75 characters give 300 + 3 separators = 303 and are refused.
        if (text.Length > MentionsMax || lines.Length > MentionsLines || lines.Any(l => l.Any(char.IsControl)))
            throw new RuleException("INVALID_TEXT", $"Mentions : {MentionsLines} lignes et {MentionsMax} caractères au plus, sans caractère de contrôle. / البيانات: {MentionsLines} أسطر و{MentionsMax} حرف على الأكثر، بدون حروف تحكم.", 422);
        return text;
    }

    // اسم القيمة الأول إذا وُجد قبل أول نقطتين؛ وإلا السطر كما هو.
    public static IReadOnlyList<(string? Label, string Value)> MentionLines(string? mentions)
    {
        var rows = new List<(string? Label, string Value)>();
        foreach (var raw in (mentions ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var i = line.IndexOf(':');
            // A label is taken only when the first colon is at index 1 to 30 and both sides are
            // non-empty after trimming: "Note: x" gives ("Note", "x"), while ":x", "Note:" or a
            // late colon keep the whole line with a null label; "RC: 12:34" keeps "12:34" as the
            // value.
            if (i > 0 && i <= 30 && line[..i].Trim() is { Length: > 0 } label && line[(i + 1)..].Trim() is { Length: > 0 } value)
                rows.Add((label, value));
            else
                rows.Add((null, line));
        }
        return rows;
    }

    public static readonly string[] Modes = ["Cash", "Cheque", "Transfer", "Card", "Credit"];
    public static string Mode(string? mode)
    {
        // Refuses both a null result from PaymentModes.Check and any mode outside Modes, compared
        // case-sensitively.
        var m = PaymentModes.Check(mode);
        if (m == null || !Modes.Contains(m))
            throw new RuleException("PAYMENT_MODE", "Mode de paiement prévu : espèces, chèque, virement, carte ou à terme. / طريقة الدفع المقررة: نقدا أو صك أو تحويل أو بطاقة أو لأجل.", 422);
        return m;
    }

    // G50 كل شهر، و G12 bis كل سنة.
    public static bool Monthly(string? regime) => regime is null || FiscalRules.IsReal(regime);
    /// <summary>
    /// Monthly: the filing day in the month after the invoice, clamped to 1..28, so day 2024-01-31
    /// with g50Day 20 gives 2024-02-20. Yearly: the given day and month of the next year, with the
    /// day capped at the month length, so (31, 4) for a 2024 invoice gives 2025-04-30.
    /// </summary>
    public static DateOnly Deadline(string? regime, DateOnly day, int g50Day, (int Day, int Month) g12bis)
    {
        if (Monthly(regime))
        {
            var next = new DateOnly(day.Year, day.Month, 1).AddMonths(1);
            return new DateOnly(next.Year, next.Month, Math.Min(Math.Clamp(g50Day, 1, 28), DateTime.DaysInMonth(next.Year, next.Month)));
        }
        var y = day.Year + 1;
        var month = Math.Clamp(g12bis.Month, 1, 12);
        return new DateOnly(y, month, Math.Min(Math.Max(g12bis.Day, 1), DateTime.DaysInMonth(y, month)));
    }
    /// <summary>
    /// Strictly after the deadline, so the deadline day itself is still open.
    /// </summary>
    public static bool PeriodLocked(string? regime, DateOnly day, DateOnly today, int g50Day, (int Day, int Month) g12bis)
        => today > Deadline(regime, day, g50Day, g12bis);

    // النطاق الممكن: الفترة المفتوحة لهذه الفاتورة ومنها من اليوم إلى آخر الفترة.
    public static (DateOnly From, DateOnly To) DateRange(string? regime, DateOnly day, DateOnly today, int g50Day, (int Day, int Month) g12bis)
    {
        var year = new DateOnly(day.Year, 1, 1);
        var yearEnd = new DateOnly(day.Year, 12, 31);
        // The range never goes past today or past the invoice's year, matching the future and year
        // checks in DateError.
        var cap = today < yearEnd ? today : yearEnd;
        var first = new DateOnly(day.Year, day.Month, 1);
        var lastOfMonth = first.AddMonths(1).AddDays(-1);
        // Once the invoice's own period is locked, its date may move only inside its own month,
        // even under the yearly regime.
        if (PeriodLocked(regime, day, today, g50Day, g12bis))
            return (first, (lastOfMonth < cap ? lastOfMonth : cap));
        if (!Monthly(regime))
            return (year, cap);
        // Skips locked months from January up to the invoice's month. With an invoice on
        // 2024-05-10, today 2024-06-10 and g50Day 20, January to April are past their deadlines
        // and May is not, so the range is 2024-05-01 to 2024-06-10.
        var from = year;
        while (from < first && PeriodLocked(regime, from, today, g50Day, g12bis))
            from = from.AddMonths(1);
        return (from, cap);
    }

    // سبب الرفض على الموعد المختار توضع الفاتورة فيه.
    public static RuleException? DateError(string? regime, DateOnly day, DateOnly wanted, DateOnly today, int g50Day, (int Day, int Month) g12bis)
    {
        // Returns the exception instead of throwing it, and null when the date is accepted; the
        // future and year checks come first, so the range messages only ever see a date in the
        // invoice's year and not after today.
        if (wanted > today)
            return Refused("CORRECTION_DATE_FUTURE", "La date d’une facture ne peut pas être dans le futur.", "لا يمكن أن يكون تاريخ الفاتورة في المستقبل.", 400);
        if (wanted.Year != day.Year)
            return Refused("CORRECTION_DATE_YEAR", $"La date doit rester dans l’année {day.Year} : le numéro de la facture porte cette année. Pour une autre année : un avoir, puis une nouvelle facture.", $"يجب أن يبقى التاريخ في سنة {day.Year}: رقم الفاتورة يحمل هذه السنة. لسنة أخرى: إشعار دائن ثم فاتورة جديدة.", 409);
        var (from, to) = DateRange(regime, day, today, g50Day, g12bis);
        if (wanted < from || wanted > to)
        {
            // With the invoice's period still open, a refused date can only lie before from, in a
            // month already past its deadline, so the message names the wanted month.
            if (!PeriodLocked(regime, day, today, g50Day, g12bis))
                return Refused("CORRECTION_PERIOD", $"Le mois de {wanted:MM/yyyy} est déjà déclaré (G50) : choisissez une date du {from:dd/MM/yyyy} au {to:dd/MM/yyyy}.", $"شهر {wanted:MM/yyyy} مصرح به (G50): اختر تاريخا من {from:dd/MM/yyyy} إلى {to:dd/MM/yyyy}.", 409);
            return Monthly(regime)
                ? Refused("CORRECTION_PERIOD", $"Le mois de cette facture ({day:MM/yyyy}) est déjà déclaré (G50) : sa date ne peut changer qu’à l’intérieur de ce mois, du {from:dd/MM/yyyy} au {to:dd/MM/yyyy}.", $"شهر هذه الفاتورة ({day:MM/yyyy}) مصرح به (G50): لا يتغير تاريخها إلا داخل هذا الشهر، من {from:dd/MM/yyyy} إلى {to:dd/MM/yyyy}.", 409)
                : Refused("CORRECTION_PERIOD", $"L’année {day.Year} de cette facture est déjà déclarée (G12 bis) : sa date ne peut changer qu’à l’intérieur de son mois, du {from:dd/MM/yyyy} au {to:dd/MM/yyyy}.", $"سنة {day.Year} لهذه الفاتورة مصرح بها (G12 مكرر): لا يتغير تاريخها إلا داخل شهرها، من {from:dd/MM/yyyy} إلى {to:dd/MM/yyyy}.", 409);
        }
        return null;
    }

    // الوقت المحفوظ يبقى، واليوم والشهر والسنة يتبدلون.
    public static DateTimeOffset NewPostedAt(DateTimeOffset old, DateOnly day, DateTimeOffset now)
    {
        // Keeps the old posting's time of day as read at the Algiers offset, moves it to the new
        // day, converts it to UTC and caps it at now, so a correction to today cannot post into
        // the future.
        var local = old.ToOffset(CashDayRules.Algiers);
        var at = new DateTimeOffset(day.Year, day.Month, day.Day, local.Hour, local.Minute, local.Second, CashDayRules.Algiers).ToUniversalTime();
        return at > now ? now : at;
    }

    /// <summary>
    /// Lines with an amount discount (their own or from the basket), or with a quantity that is not
    /// positive, cannot have their price or discount rate corrected.
    /// </summary>
    public static bool LineLocked(SaleLine l) => l.DiscountMinor != 0 || l.BasketDiscountMinor != 0 || l.QuantityMilli <= 0;
    private static RuleException LineError(string fr, string ar) => Refused("CORRECTION_LINE", fr, ar, 400);

    // كل سطر يُنسخ كما هو إلا ما يُعدَّل، وكل تعديل يمر بنفس قواعد البيع.
    public static (IReadOnlyList<SaleLine> Lines, bool Edited, bool Priced) Edit(Sale sale, IReadOnlyList<CorrectInvoiceLine>? edits, string? discountReason)
    {
        if (edits == null || edits.Count == 0) return (sale.Lines, false, false);
        // At most one edit per product, no null entries, and no more edits than the sale has
        // lines.
        if (edits.Count > sale.Lines.Count || edits.Any(e => e == null) || edits.Select(e => e.ProductId).Distinct().Count() != edits.Count)
            throw LineError("Lignes à corriger invalides : une seule fois par article de la facture.", "أسطر التصحيح غير صالحة: مرة واحدة لكل مادة في الفاتورة.");
        var editedName = false;
        var editedPrice = false;
        // Works on a copy so sale.Lines is left as it was; each edited line is replaced at its
        // index.
        var result = sale.Lines.ToArray();
        foreach (var e in edits!)
        {
            // The product must appear exactly once in the sale, otherwise the index would be
            // ambiguous.
            var ix = Enumerable.Range(0, result.Length).Where(i => result[i].ProductId == e.ProductId).ToArray();
            if (ix.Length != 1) throw LineError("Un article à corriger n’est pas dans cette facture (ou y figure plusieurs fois).", "مادة للتصحيح غير موجودة في هذه الفاتورة (أو مكررة فيها).");
            var cur = result[ix[0]];
            var line = cur;
            // A null Name or Unit means no change; a value is validated by Rules.Text and counts
            // as an edit only if it differs. A changed unit also sets editedName.
            if (e.Name is not null) { var n = Rules.Text(e.Name, "Désignation", 180); if (n != cur.Name) { line = line with { Name = n }; editedName = true; } }
            if (e.Unit is not null) { var u = Rules.Text(e.Unit, "Unité", 20); if (u != cur.Unit) { line = line with { Unit = u }; editedName = true; } }
            // A price or rate counts only when it is given and differs from the current one.
            var price = e.PriceMinor is long p && p != cur.PriceMinor;
            var disc = e.DiscountBps is int d && d != cur.DiscountBps;
            if (price || disc)
            {
                if (LineLocked(cur)) throw LineError($"Le prix et la remise de la ligne {cur.Reference} ne se corrigent pas ici (remise en montant d’un conditionnement ou d’un palier) : faites un avoir.", $"سعر وتخفيض السطر {cur.Reference} لا يصححان هنا (تخفيض بالمبلغ): أنشئ إشعارا دائنا.");
                if (price)
                {
                    var value = e.PriceMinor!.Value;
                    Rules.Money(value);
                    // ListPriceMinor keeps the first reference price: with no list price and a
                    // price of 1000, an edit to 900 stores a list price of 1000, and a later edit
                    // back to 1000 clears it to null.
                    var basic = cur.ListPriceMinor ?? cur.PriceMinor;
                    line = line with { PriceMinor = value, ListPriceMinor = value == basic ? null : basic };
                }
                if (disc)
                {
                    var bps = e.DiscountBps!.Value;
                    DiscountRules.Rate(bps);
                    // Keeps the line's existing discount reason, otherwise uses the one supplied;
                    // a rate of 0 clears the reason.
                    line = line with { DiscountBps = bps, DiscountReason = bps != 0 ? (!string.IsNullOrEmpty(cur.DiscountReason) ? cur.DiscountReason : discountReason) : null };
                }
                editedPrice = true;
            }
            result[ix[0]] = line;
        }
        // Priced is set only for price or rate changes, so callers can tell when the amounts must
        // be recomputed.
        return (result, editedName || editedPrice, editedPrice);
    }

    // المبالغ تعاد معالجتها بقواعد trunk وعروض الأسعار الموجودة نفسها: لا منطق مبالغ هنا.
    public static (IReadOnlyList<SaleLine> Lines, Totals Totals) Reprice(Sale sale, IReadOnlyList<SaleLine> lines)
    {
        // Empty line lists, repeated products and non-positive quantities cannot be repriced here.
        if (lines.Count == 0 || lines.Select(l => l.ProductId).Distinct().Count() != lines.Count || lines.Any(l => l.QuantityMilli <= 0))
            throw Refused("CORRECTION_MONEY_LOCKED", "Les montants de cette facture ne se recalculent pas ici.", "مبالغ هذه الفاتورة لا يعاد حسابها هنا.", 409);
        // The catalogue given to Rules.Price is built from each line's own stored price, tax rate
        // and tax codes, not from other product data.
        var products = lines.ToDictionary(l => l.ProductId, l => new Product(l.ProductId, l.Reference, l.Name, l.Unit, l.TrackStock, l.PriceMinor, 0, l.TaxBps, 1, [])
        {
            TaxCode = l.TaxCode, TaxRef = l.TaxRef
        });
        // An amount discount is passed only when the rate is 0; otherwise the rate alone carries
        // the discount.
        var basket = lines.Select(l => new BasketLine(l.ProductId, l.QuantityMilli, 1, null, l.DiscountBps,
            l.DiscountBps != 0 || l.DiscountMinor > 0 ? l.DiscountReason : null, l.DiscountBps == 0 ? l.DiscountMinor : 0)).ToArray();
        var draft = new Draft(sale.DraftId, 1, "Posted", sale.CustomerName, basket, sale.CustomerId);
        var (priced, _) = Rules.Price(draft, products, 0, 0, false, null, sale.PricingMode == "final", sale.Totals.Rates != null);
        // Copies back the tariff name, list price, forced tax and fiscal nature from the matching
        // old line, by product, so they match the stored lines.
        var corrected = priced.Select(l =>
        {
            var old = lines.Single(x => x.ProductId == l.ProductId);
            return l with { TariffName = old.TariffName, ListPriceMinor = old.ListPriceMinor, TaxForced = old.TaxForced, FiscalNature = old.FiscalNature };
        }).ToArray();
        var net = corrected.Sum(l => l.NetMinor);
        var tax = corrected.Sum(l => l.TaxMinor);
        // Checked, so an overflowing total throws OverflowException; Repricable turns that into
        // false.
        var total = checked(net + tax);
        Rules.Money(total);
        // A rates summary is rebuilt only when the stored sale had one.
        return (corrected, new Totals(net, tax, total, 0, 0, 0, total, 0, sale.Totals.Rates != null ? TaxSummary.Rates(corrected) : null));
    }

    /// <summary>
    /// Every amount must match, and the rates must both be null or hold equal sequences.
    /// </summary>
    public static bool SameTotals(Totals a, Totals b)
        => a.NetMinor == b.NetMinor && a.TaxMinor == b.TaxMinor && a.TotalMinor == b.TotalMinor
        && a.ReceivedMinor == b.ReceivedMinor && a.AppliedMinor == b.AppliedMinor && a.ChangeMinor == b.ChangeMinor
        && a.DueMinor == b.DueMinor && a.DiscountMinor == b.DiscountMinor
        && (a.Rates == null) == (b.Rates == null) && (a.Rates == null || a.Rates.SequenceEqual(b.Rates!));

    // الفاتورة كما وُضعت تُعاد معالجتها ويُقارن الناتج بها.
    public static bool Repricable(Sale sale)
    {
        // Any RuleException or overflow means the sale cannot be repriced; otherwise the lines are
        // compared element by element with SaleLine equality, and the totals with SameTotals.
        try
        {
            var (priced, totals) = Reprice(sale, sale.Lines);
            return priced.SequenceEqual(sale.Lines) && SameTotals(totals, sale.Totals);
        }
        catch (RuleException) { return false; }
        catch (OverflowException) { return false; }
    }
}
