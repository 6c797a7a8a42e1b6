/*
 * Issues, checks and prices sales data for the Commerce handlers. StockApprovalAsync checks a
 * stock pin inside a read transaction. It then stores a two-minute approval in a static,
 * process-wide dictionary and returns only the token, its expiry and the approver's name.
 * SettingsAsync reads the company profile and an optional customer and returns their missing
 * mentions and identifier format problems as an anonymous object. PriceDocumentAsync loads each
 * product on the draft, passes the product map through pricing and fiscal adjustments, prices the
 * draft, and runs checks on the priced lines before returning them.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Domain B handlers: sales, reversals, quotes, partners, settlement, i18n, items, serial numbers,
/// labels, DocRef (import/export), accounting rules.
/// </summary>
public sealed partial class Commerce
{
    // ---- Session-bound stock approvals (kept in memory, never sent to client) ----
    private static readonly ConcurrentDictionary<string, (Guid site, Guid user, string accord, Guid refId, DateTimeOffset expires)> Approvals =
        new ConcurrentDictionary<string, (Guid, Guid, string, Guid, DateTimeOffset)>(StringComparer.Ordinal);

    // ---- StockApproval ----
    // Verifies the responsible's stock-pin and returns a session-bound token (2 min).
    // The pin-verified user is bound to the token.
    public async Task<StockApprovalToken?> StockApprovalAsync(Scope scope, StockApprovalRequest request, CancellationToken ct)
    {
        scope.Demand(Permission.SALES_WRITE);
        var accord = request?.Fingerprint ?? "";
        // A null request gives an empty accord, which fails this length test, so the later
        // request.Pin access only runs on a non-null request. The accord must be exactly 32 ASCII
        // hex characters.
        if (accord.Length != 32 || !accord.All(char.IsAsciiHexDigit))
            throw new Evsaria.Core.RuleException("INVALID_REQUEST", "Accord incomplet : recommencez la vente. / الموافقة ناقصة: أعد البيع.", 400);
        // A null or empty pin is rejected before any transaction is opened.
        if (string.IsNullOrEmpty(request.Pin))
            throw new Evsaria.Core.RuleException("STOCK_PIN_INVALID", "Tapez le code. / اكتب الرمز.", 409);

        await using (var tx = await _dataStore.BeginReadAsync(scope, ct))
        {
            var approver = await VerifyStockPinAsync(tx, scope, request.Pin, ct);
            // Expired entries are pruned only when a new token is issued; an entry expiring
            // exactly at now counts as expired.
            var now = _clock.GetUtcNow();
            // Prune expired.
            foreach (var key in Approvals.Where(x => x.Value.expires <= now).Select(x => x.Key).ToArray())
                Approvals.TryRemove(key, out _);
            // 24 random bytes encode to 32 Base64 characters with no padding, because 24 is a
            // multiple of 3. Replacing '+' and '/' with '-' and '_' makes the token URL-safe.
            var tokenValue = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
            var expires = now.AddMinutes(2);
            // The key is DossierContext.Current, then '|', then the token. The entry binds the
            // caller's site and user, the accord, the pin-verified approver and the expiry.
            Approvals[DossierContext.Current + "|" + tokenValue] = (scope.SiteId, scope.UserId, accord, approver, expires);
            var names = await OverrideUserNamesAsync(tx, ct);
            // If the approver has no entry in the override name map, the name falls back to
            // "Responsable".
            return new StockApprovalToken(tokenValue, expires, names.GetValueOrDefault(approver, "Responsable"));
        }
    }

    // ---- Settings.Load ----
    // Seller and customer mention checks: missing identifiers and identifier format problems.
    public async Task<object> SettingsAsync(Scope scope, Guid? customerId, CancellationToken ct)
    {
        scope.Demand(Permission.DASH);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var ready = await tx.CompanyReadyAsync(ct);
        // If the company is not ready, a blank profile is used, so the mention and format checks
        // run against empty fields.
        var company = ready ? await tx.CompanyAsync(ct)
            : new CompanyProfile("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", true, null, null, 0, null, null, true, 0, null, null, false, null);
        // Without a customerId, details stays null.
        var customer = customerId is { } id ? await tx.CustomerAsync(id, ct) : null;
        var details = customer?.Details;
        // These lists keep only identifier mentions, while sellerMissing and customerMissing
        // further down keep the full lists.
        var sellerMisses = MentionRules.SellerMissing(company).Where(x => IdentifierMention(x));
        var buyerMisses = MentionRules.CustomerMissing(details).Where(x => IdentifierMention(x));
        // With no customer, customerProblems is an empty list.
        return new
        {
            ok = true,
            sellerIdMissing = sellerMisses,
            customerIdMissing = buyerMisses,
            trialMode = company.TrialMode,
            sellerMissing = MentionRules.SellerMissing(company),
            sellerProblems = IdFormats.Problems(company.Rc, company.Nif, company.Nis, company.Ai, null, company.Rib),
            professional = MentionRules.Professional(details),
            customerMissing = MentionRules.CustomerMissing(details),
            customerProblems = details is null
                ? new List<string>()
                : IdFormats.Problems(details.RegistrationNumber, details.TaxId, details.StatisticalId, details.ArticleId, details.Nin, details.Rib),
        };
    }

    // ---- DocumentPricing ----
    internal async Task<(IReadOnlyList<SaleLine> Lines, Totals Totals)> PriceDocumentAsync(
        Draft draft, IUnitOfWork tx, bool forUpdate, DateTimeOffset? documentAt, CancellationToken ct)
    {
        var stockById = new Dictionary<Guid, Product>();
        // Products are read in ascending id order. A repeated id is fetched again and overwrites
        // the same entry. Any missing product aborts with ARTICLE_NOT_FOUND (404).
        foreach (var id in draft.Lines.Select(l => l.ProductId).Order())
            stockById[id] = await tx.ProductAsync(id, forUpdate, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var pricing = await DocPricingAsync(tx, ct);
        // Each adjustment returns a new map that replaces stockById, and the pricing step runs
        // before the fiscal one.
        stockById = DocProducts(pricing, stockById);
        // The fiscal context uses the document date, or the clock's current time when no date is
        // given.
        var fiscal = await FiscalContextAsync(tx, documentAt ?? _clock.GetUtcNow(), draft.CustomerId, ct);
        stockById = ApplyFiscal(stockById, fiscal, draft.CustomerId);
        var registration = NoReg;
        // The record copy replaces only Lines, so the caller's draft keeps its original lines.
        var draftCopy = draft with { Lines = await DocumentLinesAsync(tx, draft.Lines, stockById, registration, ct) };
        var priced = Rules.Price(draftCopy, stockById, 0, 0, false, registration, pricing.FinalPrice, perRate: true, fiscal);
        RequireNoVat(fiscal, priced.Lines);
        await CheckCeilingsAsync(tx, priced.Lines, ct);
        return priced;
    }

}
