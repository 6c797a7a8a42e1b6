/*
 * Refunds returned deposit packaging as a withdrawal from the user's open cash session, and
 * provides the read, preview and commit entry points for correcting a chain of linked sales
 * documents. Refunds and corrections run inside ExecuteAsync under a command id, while reads and
 * previews open a read transaction. Each chain entry point first tries the recap graph and falls
 * back to the ordinary chain graph. The helpers hash values, build basket lines with scaled
 * discounts, refuse sales whose ledgers need special handling, and check that a cheque's account
 * mapping has not changed since it was received.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public Task<DepositRefundResult> RefundDepositsAsync(
        Scope scope, Guid commandId, DepositRefund request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SalesCreate, commandId, "deposit.refunded",
            request, async (tx) =>
            {
                RequireSuperette(await tx.SuperetteReadyAsync(ct));
                var ids = DepositRules.Ids(await tx.SuperetteSettingsAsync(ct));
                // The line count is checked on the raw lines before grouping. Lines for the same
                // product are then summed, so lines of 3 and 4 become one line of 7, and the 1 to
                // 10000 limit applies to that sum.
                if (request.Lines is null || request.Lines.Count is < 1 or > ArchivePageSize)
                    throw new RuleException("INVALID_LINES",
                        "Indiquez les consignes rendues. / حدد الرهون المرجعة.", 422);
                long amount = 0;
                List<string> parts = [];
                foreach (var l in request.Lines.GroupBy(x => x.ProductId)
                    .Select(g => new DepositRefundLine(g.Key, g.Sum(x => x.Quantity))))
                {
                    if (l.Quantity is < 1 or > 10000) throw new RuleException(
                        "INVALID_QUANTITY",
                        "Consigne : un nombre entier d’emballages. / رهن: عدد صحيح من العبوات.",
                        422);
                    // A product missing from the configured deposit ids is never loaded. That case
                    // and a loaded product failing IsDeposit both surface as NOT_FOUND.
                    var p = ids.Contains(l.ProductId)
                        ? await tx.ProductAsync(l.ProductId, false, ct) : null;
                    if (p is null || !DepositRules.IsDeposit(p))
                        throw new RuleException("NOT_FOUND",
                            "Consigne introuvable. / رهن غير موجود.", 404);
                    // checked makes an overflow throw instead of wrapping. For example, a price of
                    // 50 minor times 7 adds 350 to the total.
                    amount = checked(amount + p.PriceMinor * l.Quantity);
                    parts.Add($"{l.Quantity} × {p.Name}");
                }
                var reason = "Remboursement de consigne : " + string.Join(", ", parts);
                // The full joined text is built first and then cut to its first 160 characters.
                if (reason.Length > 160) reason = reason[..160];
                var session = await tx.OpenCashSessionForAsync(scope.UserId, true, ct);
                // Settings are read again here. With no session and no requirement, the refund is
                // still returned but no cash move is written, and the result reports false for the
                // session flag.
                if (session is null && (await tx.SuperetteSettingsAsync(ct)).RequireCashSession)
                    throw new RuleException("CASH_SESSION_REQUIRED",
                        "Ouvrez d’abord votre caisse (fond de caisse) : menu Ventes › Ma caisse. / افتح صندوقك أولا (رصيد الافتتاح): قائمة المبيعات › صندوقي.",
                        409);
                if (session is not null)
                {
                    var summary = CashSessionRules.Summarize(session.OpeningFloatMinor,
                        await tx.CashSessionMovesAsync(session.Id, ct));
                    // Expected cash is derived from the opening float plus the session's recorded
                    // moves, so a refund can never take the drawer below zero.
                    if (amount > summary.ExpectedCashMinor)
                        throw new RuleException("WITHDRAWAL_TOO_LARGE",
                            $"Remboursement supérieur aux espèces attendues dans le tiroir ({Money(summary.ExpectedCashMinor)}). / المبلغ المسترد أكبر من النقود المنتظرة في الدرج ({Money(summary.ExpectedCashMinor)}).",
                            409);
                    await tx.AddCashSessionMoveAsync(new CashSessionMove(Guid.NewGuid(),
                        session.Id, "Withdrawal", null, "Cash", amount, _timeProvider.GetUtcNow(),
                        reason, scope.UserId), ct);
                }
                // The site id is returned with the result as the second element of the tuple
                // handed back to ExecuteAsync.
                return (new DepositRefundResult(amount, session is not null, reason), scope.SiteId);
            }, ct);

    /// <summary>
    /// Serializes with Wire.Json options, then SHA-256, giving a 64-character uppercase hex string.
    /// Values that serialize identically hash identically.
    /// </summary>
    private static string ChainHash(object value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Wire.Json))));

    /// <summary>
    /// Used both for a null request and for a product that can no longer be loaded, so callers
    /// reload and preview again.
    /// </summary>
    private static RuleException ChainChanged() => new("DOCUMENT_CHAIN_CHANGED",
        "Un document lié a changé. Rechargez la correction et vérifiez le nouvel aperçu. Aucun changement enregistré. / تغيرت وثيقة مرتبطة. أعد تحميل التصحيح وتحقق من المعاينة الجديدة. لم يسجل أي تغيير.", 409);

    /// <summary>
    /// French and Arabic texts are joined with " / ", matching the other bilingual messages.
    /// </summary>
    private static RuleException ChainRefused(string fr, string ar) => new(
        "DOCUMENT_CHAIN_REVIEW",
        fr + " / " + ar, 409);

    /// <summary>
    /// The four read and edit rights are demanded every time. SalesQuote is demanded only when a
    /// quote id is present.
    /// </summary>
    private static void ChainRights(Scope scope, Guid? quote)
    {
        scope.Demand(Permission.ArchiveRead);
        scope.Demand(Permission.SalesEdit);
        scope.Demand(Permission.CatalogRead);
        scope.Demand(Permission.CustomersRead);
        if (quote is not null) scope.Demand(Permission.SalesQuote);
    }

    /// <summary>
    /// Any container preference on the document is rejected outright, and linked quotes also
    /// require SalesQuote.
    /// </summary>
    private static void ChainRights(Scope scope, SalesChainEdit request)
    {
        ChainRights(scope, request.QuoteId);
        if (request.Document?.ContainerPreferences is { Count: > 0 })
            throw ContainerRules.PreferenceInvalid();
        if (request.LinkedQuoteIds?.Count > 0) scope.Demand(Permission.SalesQuote);
    }

    /// <summary>
    /// Runs the guards in order, loads the sale's payment, reversal, credit, refund and schedule
    /// records, and validates the payment ledger. It returns an anonymous snapshot of those records
    /// plus the document transfers and their reversals.
    /// </summary>
    private async Task<object?> ChainSaleEvidenceAsync(IUnitOfWork tx, Scope scope,
        Sale s, Guid customerId, CancellationToken ct)
    {
        await RequireLegacyCorrectionPathAsync(tx, s, ct);
        await HaPosGuardNativeMutationAsync(tx, s.Id, ct);
        await RequireNotInvoicedAsync(tx, s, "", ct);
        var payments = await tx.PaymentsAsync(s.Id, ct);
        var paymentReversals = await tx.CustomerPaymentReversalsAsync(s.Id, ct);
        var credits = await tx.CustomerCreditsAsync(s.Id, ct);
        var refunds = await tx.CustomerRefundsAsync(s.Id, ct);
        var schedule = await tx.CustomerScheduleAsync(s.Id, ct);
        PaymentReversalRules.ValidateLedger(s, payments, paymentReversals);
        // The sale must be Posted and belong to the given customer. Any credit, refund, schedule,
        // refund or advance payment, or advance settlement part refuses the chain.
        if (s.Status != "Posted" || s.CustomerId != customerId || credits.Count > 0 ||
            refunds.Count > 0 || schedule is not null ||
            payments.Any(p => p.Kind is "Refund" or "CreditRefund" or "Advance") ||
            payments.Any(p => p.SettlementParts?.Any(a => a.Kind == "Advance") == true))
            throw ChainRefused(
                "Cette chaîne comporte un avoir, un remboursement, une avance ou un échéancier à reprendre spécifiquement.",
                "تحتوي هذه السلسلة على إشعار دائن أو استرداد أو تسبيق أو جدول دفع يحتاج معالجة خاصة.");
        // Because && binds tighter than ||, sale serials are queried only when serials are ready.
        // A line with zero or negative quantity also refuses.
        if (s.FabOrderNumber is not null || s.DepositMinor != 0 || s.LoyaltyEarned != 0 ||
            s.LoyaltyRedeemed != 0 || s.LoyaltyRedeemMinor != 0 ||
            s.Lines.Any(l => l.QuantityMilli <= 0) ||
            await tx.SerialsReadyAsync(ct) && (await tx.SaleSerialsAsync(s.Id, ct)).Count > 0)
            throw ChainRefused(
                "Cette facture comporte une fabrication, une consigne, une série ou une fidélité à reprendre spécifiquement.",
                "تحتوي هذه الفاتورة على تصنيع أو وديعة أو سلسلة أو وفاء يحتاج معالجة خاصة.");
        return new
        {
            sale = s.Id,
            payments,
            paymentReversals,
            credits,
            refunds,
            schedule,
            transfers = await tx.DocumentTransfersAsync(s.Id, ct),
            transferReversals = await tx.DocumentTransferReversalsAsync(s.Id, ct),
        };
    }

    /// <summary>
    /// Needs only ArchiveRead. A recap graph, when found, produces its own view and the ordinary
    /// graph is not read.
    /// </summary>
    public async Task<SalesChainView> SalesChainAsync(Scope scope, string kind,
        Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.ArchiveRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var recapGraph = await RecapChainGraphAsync(tx, scope, kind, id, ct);
        if (recapGraph is not null) return RecapChainView(recapGraph);
        var g = await ChainGraphAsync(tx, scope, kind, id, ct);
        return new SalesChainView(kind, id, g.Snapshot, g.Quote, g.Order, g.Deliveries, g.Invoices);
    }

    /// <summary>
    /// Rebuilds a sale line as a basket line at a new quantity, using the product's current
    /// version. The fixed discount is scaled only when there is no percentage discount, and the tax
    /// code is carried only when tax was forced.
    /// </summary>
    private async Task<BasketLine> ChainBasketAsync(IUnitOfWork tx,
        SaleLine line, long quantity, CancellationToken ct)
    {
        var p = await tx.ProductAsync(line.ProductId, false, ct) ?? throw ChainChanged();
        return new(line.ProductId, quantity, p.Version, line.TariffName, line.DiscountBps,
            line.DiscountReason, line.DiscountBps == 0 ? Scale(line.DiscountMinor, quantity, line.QuantityMilli) : 0,
            line.PriceMinor, line.TaxForced is null ? null : line.TaxCode, line.TaxForced);
    }

    /// <summary>
    /// Pro-rates amount by quantity over basis and rounds halves away from zero. For example, 1000
    /// × 500 / 1500 is 333.33, giving 333, and 5 × 1 / 2 is 2.5, giving 3. The basis must be
    /// nonzero.
    /// </summary>
    private static long Scale(long amount, long quantity, long basis) =>
        (long)decimal.Round((decimal)amount * quantity / basis, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Goes through the same rights and graph choice as the commit path, but only inside a read
    /// transaction, so the plan is returned without writing anything.
    /// </summary>
    public async Task<SalesChainPlan> PreviewSalesChainAsync(Scope scope,
        SalesChainEdit request, CancellationToken ct = default)
    {
        if (request is null) throw ChainChanged();
        ChainRights(scope, request);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var recapGraph = await RecapChainGraphAsync(tx, scope, request.Kind, request.SourceId, ct);
        if (recapGraph is not null)
        {
            var build = await BuildRecapChainAsync(tx, scope, recapGraph, request, ct);
            return build.Plan;
        }
        var g = await ChainGraphAsync(tx, scope, request.Kind, request.SourceId, ct);
        return await ChainPlanAsync(tx, scope, g, request, ct);
    }

    public Task<SalesChainCorrection> CorrectSalesChainAsync(Scope scope,
        Guid commandId, SalesChainEdit request, CancellationToken ct = default)
    {
        if (request is null) throw ChainChanged();
        // Rights are checked before ExecuteAsync, which itself is given only ArchiveRead.
        ChainRights(scope, request);
        return ExecuteAsync(scope, Permission.ArchiveRead, commandId,
            "sales.chain.corrected", request, async tx =>
        {
            var recapGraph = await RecapChainGraphAsync(tx, scope, request.Kind, request.SourceId, ct);
            // Keeping numbers is refused for any recap chain before any correction work starts.
            if (recapGraph is not null && request.KeepNumbers == true) throw KeepNumbersInvoiced();
            var result = recapGraph is null
                ? await CorrectSalesChainCoreAsync(tx, scope, commandId, request, ct)
                : await CorrectRecapChainCoreAsync(tx, scope, commandId, request, recapGraph, ct);
            return (result, commandId);
        }, ct);
    }

    /// <summary>
    /// When treasury is not ready, this returns null, unless a specific account was expected, in
    /// which case it throws.
    /// </summary>
    private async Task<Guid?> RequireStableChequeAccountAsync(IUnitOfWork tx,
        Payment payment, Guid? expected, CancellationToken ct)
    {
        if (!await tx.TreasuryReadyAsync(ct))
        {
            if (expected is not null) throw ChequeAccountChanged();
            return null;
        }
        // The treasury lock is taken before the mappings are read, so the comparison and the
        // account opening below see the same mappings.
        await tx.LockAsync("treasury", ct);
        var mappings = await tx.MethodMappingsAsync(ct);
        var original = ChequeAccountFor(CashDayRules.Day(payment.At), mappings);
        var current = ChequeAccountFor(CashDayRules.Day(_timeProvider.GetUtcNow()), mappings);
        // The account mapped on the payment's cash day must equal today's mapping and, when given,
        // the expected account.
        if (original != current || expected is { } wanted && original != wanted)
            throw ChequeAccountChanged();
        // When an account is found, it is opened for an entry dated today's cash day before being
        // returned.
        if (original is { } account)
            await OpenAccountForEntryAsync(tx, account, CashDayRules.Day(_timeProvider.GetUtcNow()), ct);
        return original;
    }

    private static RuleException ChequeAccountChanged() => new("CHEQUE_ACCOUNT_CHANGED",
        "L’affectation du compte de chèques a changé depuis la réception. Ce cas n’est pas encore automatisé ; aucun règlement ni compte n’a été modifié. / تغير تخصيص حساب الصكوك منذ الاستلام. هذه الحالة غير مؤتمتة بعد؛ لم يتغير أي تسديد أو حساب.", 409);
}
