namespace Evsaria.Core;

/// <summary>The buyer's rules for the comparison row: auditable, and the event being the quote itself.</summary>
public static class SupplierQuoteRules
{
    public const string Requested = "Requested", Received = "Received", Declined = "Declined";
    /// <summary>The most suppliers one request may be compared across.</summary>
    public const int MaxSuppliers = 10;

    /// <summary>The comparison opens while the request is live; a delivered one is history.</summary>
    public static void Open(PurchaseRequest r)
    {
        // Only Draft and Approved requests accept quotes; any other status, including an unknown
        // one, is refused with 409.
        if (r.Status != "Draft" && r.Status != "Approved")
            throw new RuleException("REQUEST_TRANSITION",
                "Cette demande est terminée : plus de devis possible. / هذا الطلب منتهٍ: لا يمكن إضافة عرض سعر.", 409);
    }

    /// <summary>A decline carries no lines; an answer carries a price on at least one of them, and only for this request's articles.</summary>
    public static IReadOnlyList<QuoteLine> Lines(PurchaseRequest r, IReadOnlyList<QuoteLine>? lines)
    {
        // A null list or any null entry is refused before the later checks read ProductId.
        if (lines is null || lines.Any(l => l is null))
            throw new RuleException("INVALID_LINES", "Prix du devis requis. / سعر عرض السعر مطلوب.", 422);
        // Each article may be priced at most once per answer.
        if (lines.Select(l => l.ProductId).Distinct().Count() != lines.Count)
            throw new RuleException("DUPLICATE_LINE", "Un article est répété. / مادة مكررة.", 422);
        HashSet<Guid> known = r.Lines.Select(l => l.ProductId).ToHashSet();
        if (lines.Any(l => !known.Contains(l.ProductId)))
            throw new RuleException("INVALID_LINE", "Article absent de la demande. / المادة غير موجودة في الطلب.", 422);
        foreach (QuoteLine l in lines)
        {
            // Only priced lines are checked as money; a null cost means no price for that article.
            if (l.UnitCostMinor is long unit) Rules.Money(unit);
            // The tax rate is checked on every line, priced or not, and must be exactly 0, 900 or
            // 1900 basis points.
            if (l.TaxBps is not (0 or 900 or 1900))
                throw new RuleException("INVALID_TAX", "Choisissez 0 %, 9 % ou 19 %. / اختر 0 % أو 9 % أو 19 %.", 422);
        }
        // An answer with no price at all is refused; a supplier that does not answer is recorded
        // as a decline instead.
        if (!lines.Any(l => l.UnitCostMinor is not null))
            throw new RuleException("EMPTY_QUOTE",
                "Saisissez au moins un prix, ou indiquez que le fournisseur ne répond pas. / أدخل سعرا واحدا على الأقل، أو اذكر أن المورد لا يرد.", 422);
        // The result has one line per request line, in request order. Articles the supplier left
        // out get a null cost and the request's own tax rate.
        return r.Lines.Select(d => lines.FirstOrDefault(l => l.ProductId == d.ProductId) ?? new QuoteLine(d.ProductId, null, d.TaxBps)).ToArray();
    }

    /// <summary>Quantity (in thousandths) times unit cost, rounded half away from zero.</summary>
    public static long LineTotal(long quantityMilli, long unitCostMinor) =>
        (long)decimal.Round((decimal)quantityMilli * unitCostMinor / 1000m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The automatic best choice per article — lowest cost among the answers on file, ties to the quickest,
    /// then to the one that answered first — as the buyer's input to <see cref="Split"/>. The declared delivery
    /// delay may break a tie but never outweighs price. The buyer overrides either way.
    /// </summary>
    public static IReadOnlyList<LineChoice> Best(PurchaseRequest r)
    {
        // A null quote list counts as empty. Only received quotes with lines take part, so
        // declined ones never win.
        SupplierQuote[] received = (r.Quotes ?? []).Where(q => q.Status == Received && q.Lines is not null).ToArray();
        List<LineChoice> choices = [];
        foreach (NewPurchaseOrderLine d in r.Lines)
        {
            (SupplierQuote Q, QuoteLine L) best = received
                .Select(q => (Q: q, L: q.Lines!.FirstOrDefault(l => l.ProductId == d.ProductId)))
                .Where(x => x.L?.UnitCostMinor is not null)
                .OrderBy(x => x.L!.UnitCostMinor)
                .ThenBy(x => x.Q.DelayDays ?? int.MaxValue)
                .ThenBy(x => x.Q.AnsweredAt)
                .FirstOrDefault();
            // An article nobody priced gets no choice, so passing this result to Split unchanged
            // fails with CHOICE_MISSING.
            if (best.Q is not null) choices.Add(new LineChoice(d.ProductId, best.Q.SupplierId));
        }
        return choices;
    }

    /// <summary>
    /// Split the covered lines by chosen supplier: one group — hence one purchase order — per distinct supplier,
    /// in the order the suppliers first appear among the choices. Every demand line must be
    /// chosen exactly once, each supplier must have answered the request with a price for each of its articles
    /// (decline is terminal), and duplicates or unknown lines are refused.
    /// </summary>
    public static IReadOnlyList<(Guid SupplierId, IReadOnlyList<NewPurchaseOrderLine> Lines)> Split(
        PurchaseRequest r, IReadOnlyList<LineChoice>? choices)
    {
        if (choices is null || choices.Any(c => c is null))
            throw new RuleException("INVALID_LINES", "Choix des fournisseurs requis. / اختيار الموردين مطلوب.", 422);
        if (choices.Select(c => c.ProductId).Distinct().Count() != choices.Count)
            throw new RuleException("DUPLICATE_LINE", "Un article est choisi deux fois. / مادة مختارة مرتين.", 422);
        // Every request line needs a choice; a partial selection is refused rather than split.
        if (r.Lines.Where(d => !choices.Any(c => c.ProductId == d.ProductId)).ToArray() is { Length: > 0 })
            throw new RuleException("CHOICE_MISSING",
                "Choisissez un fournisseur pour chaque ligne de la demande. / اختر موردا لكل سطر من الطلب.", 422);
        if (choices.Any(c => !r.Lines.Any(d => d.ProductId == c.ProductId)))
            throw new RuleException("INVALID_LINE", "Article absent de la demande. / المادة غير موجودة في الطلب.", 422);

        List<(Guid, IReadOnlyList<NewPurchaseOrderLine>)> groups = [];
        foreach (IGrouping<Guid, LineChoice> g in choices.GroupBy(c => c.SupplierId))
        {
            // Only the first quote on file for the supplier is checked. If it is declined or has
            // no lines, the whole split fails with 409.
            SupplierQuote q = (r.Quotes ?? []).FirstOrDefault(x => x.SupplierId == g.Key) is { Status: Received } v
                && v.Lines is not null
                    ? v
                    : throw new RuleException("NO_QUOTE",
                        "Ce fournisseur n’a pas de devis reçu pour cette demande. / هذا المورد ليس له عرض سعر مستلم لهذا الطلب.", 409);
            List<NewPurchaseOrderLine> priced = [];
            foreach (LineChoice c in g)
            {
                NewPurchaseOrderLine d = r.Lines.First(x => x.ProductId == c.ProductId);
                QuoteLine? line = q.Lines!.FirstOrDefault(x => x.ProductId == c.ProductId);
                // The chosen supplier must have priced this exact article; a null cost here is
                // refused, not defaulted.
                long unit = line?.UnitCostMinor is long u ? u
                    : throw new RuleException("NO_PRICE",
                        $"{q.SupplierName} n’a pas proposé de prix pour un des articles choisis. / {q.SupplierName} لم يقترح سعرا لإحدى المواد المختارة.", 409);
                // The quantity comes from the request, while the unit cost and tax rate come from
                // the supplier's quote line.
                priced.Add(new NewPurchaseOrderLine(d.ProductId, d.QuantityMilli, unit, line!.TaxBps));
            }
            groups.Add((g.Key, priced));
        }
        return groups;
    }
}
