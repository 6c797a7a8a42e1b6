/*
 * Builds and stores an issued quote inside the caller's unit of work. It first checks the id, the
 * validity date and the customer, and finds any quote being replaced. The lines then go through
 * the draft, product, fiscal and pricing steps, followed by the VAT and ceiling checks. The number
 * is either taken over from the replaced quote, whose record moves to a slot from the ANN series,
 * or drawn fresh from the DV series. After the new quote is stored, a replaced quote that lost its
 * number is cancelled, and below-cost checks run last.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Basket-to-document flows.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>
    /// DEVIS — the quote. Same pricing path, but a quote is not a sale: the number
    /// comes from its own quote series (DV), and a VALID UNTIL date is part of what
    /// is binding.
    /// </summary>
    async Task<Quote> CreateQuoteAsync(IUnitOfWork tx, Scope scope, NewQuote request, CancellationToken ct, Quote? authorizedPrevious = null)
    {
        if (request.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Identifiant du devis requis. / معرف عرض السعر مطلوب.", 422);
        var at = IssueDate(request.Issue);
        QuoteRules.RequireValid(request.ValidUntil, at);
        var customer = await tx.CustomerAsync(request.CustomerId, ct)
                       ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        ArchivingRules.RequireActive(customer);
        // A caller-supplied previous quote skips the lookup.
        var previous = authorizedPrevious ?? await ReplacedQuoteAsync(tx, scope, request, customer, ct);
        var name = WalkInRules.Is(customer) ? WalkInRules.DocumentName(request.WalkInName, request.WalkInPhone) : customer.Name;
        var draft = Rules.Draft(new SaveDraft(request.Id, 0, name, request.Lines, customer.Id), null);
        DiscountRules.AuthorizePrice(scope, draft.Lines);
        var prods = new Dictionary<Guid, Product>();
        // Products load in sorted id order; any missing id aborts with a 404.
        foreach (var id in draft.Lines.Select(x => x.ProductId).Order())
            prods[id] = await tx.ProductAsync(id, true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var pos = await DocPricingAsync(tx, ct);
        prods = DocProducts(pos, prods);
        var tax = await FiscalContextAsync(tx, at, customer.Id, ct);
        prods = ApplyFiscal(prods, tax, customer.Id);
        draft = draft with { Lines = await DocumentLinesAsync(tx, draft.Lines, prods, NoReg, ct) };
        var (lines, totals) = Rules.Price(draft, prods, 0, 0, false, NoReg, pos.FinalPrice, true, tax);
        RequireNoVat(tax, lines);
        await CheckCeilingsAsync(tx, lines, ct);
        // Keeping needs both a replaced quote and KeepNumber explicitly true; null counts as
        // false.
        var keep = previous is not null && request.KeepNumber == true;
        Quote? freed = null;
        // Keep-number authorization is checked here only when the previous quote came from the
        // caller.
        if (keep && authorizedPrevious is not null)
            await RequireKeepNumberAsync(tx, scope, previous!, request, ct);
        string number;
        if (keep)
        {
            var reason = (request.KeepNumberReason ?? "").Trim();
            // The DV series lock is held before the ANN slot is taken and the old quote is
            // rewritten.
            await tx.LockAsync("commercial-number:DV", ct);
            var slot = await CustomerNumberAsync(tx, "ANN", at, ct);
            freed = QuoteReplace.Freed(previous!, slot, request.Id, reason, at, scope.UserId);
            number = previous!.Number;
            // Passes the version read earlier, so the old quote gives up its number under the
            // expected version.
            await tx.UpdateQuoteAsync(freed, previous!.Version, ct);
            await tx.AuditAsync($"document.number.freed:DV:{previous!.Number}->{slot} | {reason}", request.Id, ct);
        }
        else number = await IssueNumberAsync(tx, "DV", request.Issue, async () => DocumentNumbers.Format("DV", AlgYear(at), await tx.NextQuoteNumberAsync(AlgYear(at), ct)), ct);
        // Records the replaced quote's id and its former number; revision stays 0 unless the
        // number was kept.
        var quote = new Quote(
            request.Id, number, 1, "Issued", customer.Id, name, at, request.ValidUntil,
            draft.Lines, lines,
            new QuoteTotals(totals.NetMinor, totals.TaxMinor, totals.TotalMinor, totals.Rates),
            null, null, null, null,
            DocMode(pos), tax.Regime,
            PaymentModes.Check(request.PaymentMode),
            previous?.Id, freed?.Number ?? previous?.Number,
            NumberRevision: keep ? QuoteReplace.NextRevision(previous) : 0);
        await tx.AddQuoteAsync(quote, ct);
        _faults.Hit("after-quote-created");
        // Cancellation comes after the new quote is added because it references that quote.
        if (previous is not null && !keep)
            await tx.UpdateQuoteAsync(QuoteReplace.Cancelled(previous!, quote), previous.Version, ct);
        await BelowCostAsync(tx, scope, lines, quote.Number, quote.CustomerName, false, ct);
        return quote;
    }
}
