// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere (see 003-left-out.md):288
    internal Task<HabillementPosResult<Sale>> CheckoutHabillementV2InternallyAsync(
        Scope scope, Guid commandId, CheckoutHabillementV2 request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceSell);
        HaPosRequire(request is not null, "Demande locale requise.", "طلب محلي مطلوب.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, commandId);
        CheckoutHabillementV2 q = request with
        {
            Checkout = request.Checkout with
            {
                Models = request.Checkout.Models.ToArray(),
                Lines = request.Checkout.Lines.ToArray()
            }
        };
        CheckoutHabillementV2 normalized = q with { Checkout = HaLocalNormalize(q.Checkout) };
        // The normalized copy is handed to ExecuteAsync, with approval fields cleared. Inside the
        // transaction, the un-normalized q is used, whose arrays were already copied above. A
        // later change to the caller's lists cannot alter what is checked or posted.
        return ExecuteAsync(scope, Permission.CommerceSell, commandId, "sale.posted", normalized, async tx =>
        {
            using IDisposable td = TdBegin(scope, includeSuppliers: false);
            await RequireTradeDocsAsync(tx, ct);
            await tx.LockAsync(HaLinksGate, ct);
            await tx.LockAsync("users", ct);
            // The main-warehouse approval is checked on the scope too, not only on the request
            // body, since the normalized body no longer carries those fields.
            HaPosRequire(string.IsNullOrEmpty(scope.StockApproval) && !scope.StockConfirm,
                "Un accord principal ne peut pas autoriser cette vente locale.",
                "لا يمكن لموافقة المستودع الرئيسي أن تجيز هذا البيع المحلي.", "HA_LOCAL_STOCK_LEGACY_APPROVAL", 409);
            HaLocalContext local = new(q, null);
            if (q.GrantId is { } grantId)
            {
                (HaLocalGrant grant, int version) = await HaLocalReadGrantAsync(tx, grantId, true, ct);
                local.Grant = grant;
                local.GrantVersion = version;
                // The approver's stock rights are checked again at checkout, so a grant from an
                // account that has since lost them is refused even before expiry.
                HaPosRequire(await CanHoldPinAsync(tx, grant.ApproverId, ct),
                    "L'auteur de l'accord n'est plus autorisé à gérer le stock.",
                    "لم يعد صاحب الموافقة مخولا بإدارة المخزون.", "HA_LOCAL_STOCK_GRANT_INVALID", 409);
            }
            await TdLocksAsync(tx, new[] { "ha.grids", "ha.models", "ha.shops" }, ct);
            // The command id must be unused everywhere a checkout could have left a trace: a sale,
            // either habillement trade document, or a stock movement. Any hit is refused as stale
            // rather than returned as an earlier result, so a reused id never adopts an old
            // ticket.
            bool adopt = await tx.SaleAsync(commandId, false, ct) is not null ||
                await tx.TradeDocAsync(HaPosKind, commandId, false, ct) is not null ||
                await tx.TradeDocAsync(HaLocalKind, commandId, false, ct) is not null ||
                (await tx.MovementsAsync(commandId, ct)).Count > 0;
            HaPosRequire(!adopt, "Ce numéro de demande est déjà utilisé. Aucun ancien ticket n'est adopté.",
                "رقم الطلب هذا مستخدم مسبقا. لا تعتمد تذكرة قديمة.", "HA_POS_STALE", 409);
            HaPosContext ha = new(tx, scope, commandId, q.Checkout, null) { Local = local };
            Sale sale = await CheckoutInTxAsync(tx, scope, q.Checkout.Checkout, ct, ha);
            HabillementPosResult<Sale> posted = await HaPosAppendAsync(
                tx, scope, ha, "checkout", sale, sale.Id, "Sale", ct);
            return (posted, sale.Id);
        }, ct);
    }

    // from dead code: nothing calls it; needs names that exist nowhere (see 003-left-out.md):135
    public async Task<Product> FreeLineProductAsync(
        Scope scope, NewFreeLine request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceSell);
        Require(request.ProductId != Guid.Empty, "InvalidId",
            "Article requis. / المادة مطلوبة.");
        await using IUnitOfWork tx = await coj.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, includeSuppliers: false);
        await RequireTradeDocsAsync(tx, ct);
        Product product = await tx.ProductAsync(request.ProductId, false, ct) ??
            throw new RuleException(
                "NOT_FOUND",
                "Article introuvable. / المادة غير موجودة.",
                404);
        // Clothing articles cannot be sold as a free line, since they need a chosen variant.
        if (product.ProductKind == "articleHabillement") throw new RuleException("HA_PRODUCT_VARIANT_REQUIRED", "Choisissez une variante habillement. / اختر متغير ملابس.");
        await tx.AttachOwnerAsync(scope, $"product:{request.ProductId}", ct);
        await TdResolveAsync(tx, "salesTaxRates", product.TaxRateId, null, "TAX_RATE", ct);
        await TdRevenueAsync(tx, product.RevenueAccountId, product.RevenueSubsidiaryId, ct);
        return product;
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):281
    private static async Task<HaLocalReviewPlan> HaLocalPrepareReviewAsync(
        IUnitOfWork tx, Scope scope, Guid cashier, Guid target, CheckoutHabillement q, CancellationToken ct)
    {
        HaLocalInput(q, target);
        await TdLocksAsync(tx, new[] { "ha.grids", "ha.models", "ha.shops" }, ct);
        // The draft is locked by name before it is read, so two reviews or checkouts of the same
        // basket run one after the other. The version must equal ExpectedVersion and the status
        // must still be Draft.
        await tx.LockAsync("draft:" + q.Checkout.DraftId, ct);
        Draft? draft = await tx.DraftAsync(q.Checkout.DraftId, true, ct);
        HaPosRequire(draft is not null && draft.Status == "Draft" && draft.Version == q.Checkout.ExpectedVersion,
            "Le panier a changé ou a déjà été encaissé.", "تغيرت السلة أو حصلت مسبقا.", "VERSION_CONFLICT", 409);
        HaPosContext ha = new(tx, scope, target, q, null) { Local = new HaLocalContext(new CheckoutHabillementV2(q, ""), null) };
        await HaPosPrepareCheckoutAsync(tx, scope, draft!, ha, ct);
        // Products are read in Guid order with the second argument set to true before any other
        // product read. Locking rows in a fixed order keeps two concurrent reviews from waiting on
        // each other in opposite orders.
        foreach (Guid productId in draft!.Lines.Select(x => x.ProductId).Distinct().OrderBy(x => x))
            _ = (await tx.ProductAsync(productId, true, ct) ?? throw HaPosCorrupt()).TrackStock;
        List<(Guid ProductId, long Milli)> physical = new();
        foreach (BasketLine line in draft.Lines)
            if ((await tx.ProductAsync(line.ProductId, false, ct) ?? throw HaPosCorrupt()).TrackStock)
                physical.Add((line.ProductId, line.QuantityMilli));
        HaPosCheck(ha.Origin is not null);
        // Every stock-tracked basket line must match one variant line of the origin exactly, and
        // there must be the same number of each. Quantities are kept in thousandths, so a variant
        // quantity of 3 has to appear as 3000 milli. A fractional or zero milli quantity is
        // rejected as incompatible.
        HaPosRequire(physical.Count == ha.Origin!.Lines.Count && physical.All(x => x.Milli > 0 && x.Milli % 1000 == 0 &&
            ha.Origin.Lines.Any(l => l.ProductId == x.ProductId && l.Quantity * 1000L == x.Milli)),
            "Les lignes physiques doivent correspondre exactement aux variantes du panier.",
            "يجب أن تطابق الأسطر المادية متغيرات السلة تماما.", "HA_POS_INCOMPATIBLE", 409);
        return await HaLocalBuildReviewAsync(tx, scope, cashier, target, q, ha.Origin, ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):240
    private async Task<HabillementLocalStockGrant> HaLocalIssueGrantAsync(
        IUnitOfWork tx, Scope scope, HaLocalReviewPlan plan, string expected, Guid approver, string mode,
        CancellationToken ct)
    {
        // Order matters here. The review hash the approver saw must match the freshly built one
        // before policy is checked, so approval is never given to a basket or stock level that has
        // since changed.
        HaLocalReviewMatches(plan.Review, expected);
        HaLocalPolicy(plan.Review);
        // A grant is issued only in Approval mode, and only when at least one non-free line is
        // short. A review with no shortage, or one handled by another mode, gets a 409 instead of
        // an unused grant.
        HaPosRequire(plan.Review.OverrideMode == "Approval" && plan.Review.Lines.Any(x => x.MissingMilli > 0 && !x.Free),
            "Ce relevé ne demande pas d'accord manuel.", "لا يتطلب هذا الكشف موافقة يدوية.", "HA_LOCAL_STOCK_GRANT_UNNECESSARY", 409);
        DateTimeOffset now = cok.GetUtcNow();
        // The grant lives for two minutes from issue and carries the full review and material it
        // was checked against.
        HaLocalGrant value = new(2, Guid.NewGuid(), plan.Review, plan.Material,
            approver, mode, now, now.AddMinutes(2), null, null);
        // The grant is saved with version 1 and audited in the same transaction before commit.
        // Either both exist afterwards or neither does.
        await HaLocalSaveDocAsync(tx, HaLocalGrantKind, value.Id, 1, J(value), 0, ct);
        await tx.AuditAsync("stock.shortage.local-grant.issued", value.Id, ct);
        await tx.CommitAsync(ct);
        return new HabillementLocalStockGrant(value.Id, value.ExpiresAt, value.ApproverId, value.Mode, value.Review.Sha256);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):220
    internal async Task<HabillementLocalStockGrant> IssueHabillementLocalStockPinGrantInternallyAsync(
        Scope scope, IssueHabillementLocalStockPinGrant request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceSell);
        HaPosRequire(request is not null && !string.IsNullOrEmpty(request!.Pin), "Le code saisi par le responsable est requis.",
            "رمز المسؤول المدخل مطلوب.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, request.TargetCommandId);
        await using IUnitOfWork tx = await coj.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, false);
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync(HaLinksGate, ct);
        await tx.LockAsync("users", ct);
        // The PIN decides the approver, not the caller. The caller only needs CommerceSell, and
        // the grant is recorded under the PIN owner.
        Guid approver = await VerifyStockPinAsync(tx, scope, request.Pin, ct);
        HaLocalReviewPlan plan = await HaLocalPrepareReviewAsync(
            tx, scope, scope.UserId, request.TargetCommandId, request.Checkout, ct);
        return await HaLocalIssueGrantAsync(tx, scope, plan, request.ExpectedReviewSha256, approver, "Pin", ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):199
    internal async Task<HabillementLocalStockGrant> IssueHabillementLocalStockGrantInternallyAsync(
        Scope scope, IssueHabillementLocalStockGrant request, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockManage);
        HaPosRequire(request is not null && request!.CashierId != Guid.Empty, "Caissier et relevé requis.",
            "الصراف والكشف مطلوبان.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, request.TargetCommandId);
        await using IUnitOfWork tx = await coj.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, false);
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync(HaLinksGate, ct);
        await tx.LockAsync("users", ct);
        // The granting account must still be allowed to hold a PIN at the moment of issue, checked
        // after the users lock so the rights cannot change mid-request.
        HaPosRequire(await CanHoldPinAsync(tx, scope.UserId, ct), "Le compte qui accorde n'a plus le droit de gérer le stock.",
            "لم يعد للحساب الموافق حق إدارة المخزون.", "FORBIDDEN", 403);
        HaLocalReviewPlan plan = await HaLocalPrepareReviewAsync(
            tx, scope, request.CashierId, request.TargetCommandId, request.Checkout, ct);
        return await HaLocalIssueGrantAsync(tx, scope, plan, request.ExpectedReviewSha256, scope.UserId, "Manager", ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):181
    internal async Task<HabillementLocalStockReview> ReviewHabillementLocalStockInternallyAsync(
        Scope scope, ReviewHabillementLocalStock request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceSell);
        HaPosRequire(request is not null, "Demande de relevé requise.", "طلب كشف مطلوب.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, request.TargetCommandId);
        await using IUnitOfWork tx = await coj.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, false);
        await RequireTradeDocsAsync(tx, ct);
        // HaLinksGate is taken before users. The other entry points here take the same two locks
        // in the same order.
        await tx.LockAsync(HaLinksGate, ct);
        await tx.LockAsync("users", ct);
        HaLocalReviewPlan plan = await HaLocalPrepareReviewAsync(
            tx, scope, scope.UserId, request.TargetCommandId, request.Checkout, ct);
        return plan.Review;
    }
}
