/*
 * Supplies the data for printed commerce documents and runs the local-stock shortage approval flow
 * for the clothing point of sale. Each print or lookup method demands CommerceRead, opens a read
 * unit of work, and returns what the document needs, or throws a RuleException with a 404 or 409
 * code. The local-stock flow checks a clothing checkout with HaLocalInput, locks HaLinksGate and
 * "users", then the catalogue keys and the draft, and rebuilds a review of local availability.
 * From that review it either returns the review, stores a grant that expires after two minutes, or
 * posts the sale under ExecuteAsync with an optional grant. A grant is tied to a review by its
 * Sha256, which the caller must send back unchanged.
 */
using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Passes the ids straight to the unit of work and returns its map as is. The read unit of work
    /// is disposed only after the awaited lookup has finished.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, (Guid Id, string Number)>> TicketInvoiceLinksAsync(
        Scope scope, IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.TicketInvoiceLinksAsync(ids, ct);
    }

    /// <summary>
    /// Numéro du récapitulatif qui reprend ce bon de livraison client, ou null s’il n’y en a pas.
    /// </summary>
    public async Task<string?> RecapNumberOfDeliveryAsync(
        Scope scope, Guid orderId, Guid deliveryId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        // The link map is fetched for this one order and is keyed by delivery id. A delivery with
        // no entry returns null before any recap is read.
        if (!(await tx.RecapDeliveryLinksAsync([orderId], ct)).TryGetValue(deliveryId, out Guid documentId))
            return null;
        // If the linked recap document no longer exists, the result is also null rather than an
        // error.
        return (await tx.RecapAsync(documentId, ct))?.Number;
    }

    /// <summary>
    /// Le transfert entre dépôts et ses points de départ/arrivée pour le bon de transfert imprimé. Les prix
    /// reprennent l’état courant de chaque article actif.
    /// </summary>
    public async Task<(WarehouseDocument Document, Warehouse? From, Warehouse? To,
        IReadOnlyDictionary<Guid, long> Prices)> TransferPrintAsync(
        Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        WarehouseDocument doc = await tx.WarehouseDocumentAsync(id, ct) ??
            throw new RuleException(
                "NOT_FOUND",
                "Bon de transfert introuvable. / وصل التحويل غير موجود.",
                404);
        // The kind is matched as the exact string "Transfer". Any other warehouse document gets a
        // 409, so a caller can tell "wrong kind" apart from "not found".
        if (doc.Kind != "Transfer")
            throw new RuleException(
                "NOT_A_TRANSFER",
                "Ce document n’est pas un transfert entre dépôts. / هذه الوثيقة ليست تحويلا بين المستودعات.",
                409);
        // All warehouses are loaded once and matched in memory below. A From or To id with no
        // match gives a null endpoint, not an error.
        IReadOnlyList<Warehouse> warehouses = await tx.WarehousesAsync(ct);
        Dictionary<Guid, long> prices = new();
        foreach (WarehouseDocumentLine line in doc.Lines)
        {
            // Lines whose product is not found are skipped, so Prices can lack keys for some
            // lines. Repeated products write the same key again.
            Product? product = await tx.ProductAsync(line.ProductId, false, ct);
            if (product != null)
                prices[line.ProductId] = product.PriceMinor;
        }
        return (doc,
            warehouses.FirstOrDefault(w => w.Id == doc.FromWarehouseId),
            warehouses.FirstOrDefault(w => w.Id == doc.ToWarehouseId),
            prices);
    }

    public async Task<(CustomerDelivery Delivery, CustomerOrder Order)> DeliveryPrintAsync(
        Scope scope, Guid deliveryId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        // The delivery is read first and its OrderId chooses the order. Each miss has its own
        // error code, so the caller knows which record is absent.
        CustomerDelivery delivery = await tx.CustomerDeliveryAsync(deliveryId, ct) ??
            throw new RuleException(
                "CUSTOMER_DELIVERY_NOT_FOUND",
                "Bon de livraison introuvable. / وصل التسليم غير موجود.",
                404);
        CustomerOrder order = await tx.CustomerOrderAsync(delivery.OrderId, false, ct) ??
            throw new RuleException(
                "CUSTOMER_ORDER_NOT_FOUND",
                "Commande client introuvable. / طلبية الزبون غير موجودة.",
                404);
        return (delivery, order);
    }

    /// <summary>
    /// Impression d’un avoir de la facture donnée, sans permettre d’en lire un d’une autre facture depuis l’URL.
    /// طباعة إشعار دائن للفاتورة المحددة دون السماح بقراءة إشعار لفاتورة أخرى عبر الرابط.
    /// </summary>
    public async Task<(Sale Sale, CustomerCredit Credit, CustomerCreditReversal? Reversal)> CreditPrintAsync(
        Scope scope, Guid saleId, Guid creditId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        Sale sale = await tx.SaleAsync(saleId, false, ct) ??
            throw new RuleException(
                "NOT_FOUND",
                "Vente introuvable. / البيع غير موجود.",
                404);
        // The credit is searched only among this sale's credits. A creditId that belongs to
        // another sale therefore ends in CREDIT_NOT_FOUND rather than leaking that credit.
        CustomerCredit credit = (await tx.CustomerCreditsAsync(saleId, ct)).SingleOrDefault(x => x.Id == creditId) ??
            throw new RuleException(
                "CREDIT_NOT_FOUND",
                "Avoir introuvable pour cette facture. / الإشعار الدائن غير موجود لهذه الفاتورة.",
                404);
        IReadOnlyList<CustomerCreditReversal> reversals = await tx.CustomerCreditReversalsAsync(saleId, ct);
        // Only the first reversal for this credit is returned. The value is null when the credit
        // was never reversed.
        return (sale, credit, reversals.FirstOrDefault(x => x.CreditId == creditId));
    }

    /// <summary>
    /// Single read by id; an absent quote gives QUOTE_NOT_FOUND with status 404.
    /// </summary>
    public async Task<Quote> QuotePrintAsync(
        Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.QuoteAsync(id, false, ct) ??
            throw new RuleException(
                "QUOTE_NOT_FOUND",
                "Devis introuvable. / عرض السعر غير موجود.",
                404);
    }

    /// <summary>Qui a encaissé une vente, d’après le journal d’audit. / من قام بتحصيل البيع؟</summary>
    public async Task<string?> SaleCashierAsync(
        Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceRead);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        // The user id comes from the "sale.posted" audit entry for this sale. With no such entry
        // the result is null.
        if (await tx.AuditUserAsync("sale.posted", saleId, ct) is not { } id) return null;
        Dictionary<Guid, string> names = await OverrideUserNamesAsync(tx, ct);
        // An audited user missing from the name map also yields null.
        return names.GetValueOrDefault(id);
    }


    // Habillement / الملابس

    private static string HaLocalDossier() =>
        DossierContext.Current.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Clears the four stock-approval fields on the inner checkout and copies Models and Lines into
    /// arrays. The copy no longer shares its lists with the caller's request and holds no PIN or
    /// approval values.
    /// </summary>
    private static CheckoutHabillement HaLocalNormalize(CheckoutHabillement q) =>
        q with
        {
            Checkout = q.Checkout with { StockPin = null, StockConfirm = false, StockApproval = null, ApprovalPin = null },
            Models = q.Models.ToArray(),
            Lines = q.Lines.ToArray()
        };

    private static void HaLocalInput(CheckoutHabillement q, Guid target)
    {
        // All structural rules are folded into one flag, so any failure gives the same 422
        // HA_POS_INVALID. The flag needs non-empty ids and positive versions, 1 to HaLinksMax
        // models with distinct DocumentId, and 1 to 100 lines with distinct LineId. Each line
        // needs a non-blank size, a ColorIndex of zero or more, and a quantity from 1 to
        // 1,000,000.
        bool ok = q is not null && q.Checkout is not null && target != Guid.Empty &&
            q.Checkout.DraftId != Guid.Empty && q.Checkout.ExpectedVersion > 0 &&
            q.ShopDocumentId != Guid.Empty && q.ExpectedConfigurationVersion > 0 &&
            q.Models is not null && q.Models.Count is > 0 and <= HaLinksMax &&
            q.Models.All(x => x is not null && x.DocumentId != Guid.Empty && x.Version > 0) &&
            q.Models.Select(x => x.DocumentId).Distinct().Count() == q.Models.Count &&
            q.Lines is not null && q.Lines.Count is > 0 and <= 100 &&
            q.Lines.All(x => x is not null && x.LineId != Guid.Empty && x.ModelDocumentId != Guid.Empty &&
                x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size) && x.Quantity > 0 && x.Quantity <= 1_000_000) &&
            q.Lines.Select(x => x.LineId).Distinct().Count() == q.Lines.Count;
        HaPosRequire(ok, "Rechargez le panier et ses variantes avant de préparer l'accord local.",
            "أعد تحميل السلة ومتغيراتها قبل إعداد الموافقة المحلية.", "HA_POS_INVALID", 422);
        // Checked apart from the rule above so that leftover main-warehouse approvals get their
        // own 409 code.
        HaPosRequire(string.IsNullOrEmpty(q.Checkout.StockPin) && !q.Checkout.StockConfirm &&
            string.IsNullOrEmpty(q.Checkout.StockApproval),
            "Les anciens accords du dépôt principal ne sont pas acceptés par ce protocole local.",
            "لا يقبل هذا البروتوكول المحلي موافقات المستودع الرئيسي القديمة.", "HA_LOCAL_STOCK_LEGACY_APPROVAL", 409);
    }






    /// <summary>
    /// The caller must return the Sha256 of the review they were shown. Any other value means the
    /// review was rebuilt from changed data.
    /// </summary>
    private static void HaLocalReviewMatches(HabillementLocalStockReview review, string expected) =>
        HaPosRequire(review.Sha256 == expected, "Le disponible local ou le panier a changé. Rechargez le relevé et redemandez l'accord.",
            "تغير المتوفر المحلي أو السلة. أعد تحميل الكشف واطلب الموافقة مجددا.", "HA_LOCAL_STOCK_REVIEW_CHANGED", 409);

    /// <summary>
    /// Passes unless the mode is "Forbid" and some line is both short and not Free. For example, in
    /// Forbid mode a line missing 2000 milli that is not Free is rejected, but the same line marked
    /// Free passes.
    /// </summary>
    private static void HaLocalPolicy(HabillementLocalStockReview review) =>
        HaPosRequire(review.OverrideMode != "Forbid" || !review.Lines.Any(x => x.MissingMilli > 0 && !x.Free),
            "La vente avec manque est interdite pour ces articles. Les articles autorisés sans stock restent exemptés.",
            "البيع مع نقص ممنوع لهذه المواد. تبقى المواد المسموح بها دون مخزون مستثناة.", "STOCK_INSUFFICIENT", 409);


    private async Task<HaLocalReviewPlan> HaLocalPrepareReviewAsync(
        IUnitOfWork tx, Scope scope, Guid cashier, Guid target, CheckoutHabillement q, CancellationToken ct)
    {
        // Validation comes before any lock. The catalogue keys are locked before the draft, then
        // the draft is read.
        HaLocalInput(q, target);
        await TdLocksAsync(tx, new[] { "ha.grids", "ha.models", "ha.shops" }, ct);
        await tx.LockAsync("draft:" + q.Checkout.DraftId, ct);
        Draft? draft = await tx.DraftAsync(q.Checkout.DraftId, true, ct);
        // The draft must still be in status "Draft" and at exactly the version the client loaded.
        // Otherwise the request fails with VERSION_CONFLICT.
        HaPosRequire(draft is not null && draft.Status == "Draft" && draft.Version == q.Checkout.ExpectedVersion,
            "Le panier a changé ou a déjà été encaissé.", "تغيرت السلة أو حصلت مسبقا.", "VERSION_CONFLICT", 409);
        // Wraps q in a V2 request so the shared checkout preparation runs with a local context and
        // fills ha.Origin.
        HaPosContext ha = new(tx, scope, target, q, null) { Local = new HaLocalContext(new CheckoutHabillementV2(q, ""), null) };
        await HaPosPrepareCheckoutAsync(tx, scope, draft!, ha, ct);
        // Visits each distinct product in ascending id order with the true flag, and discards the
        // result. A missing product is treated as corrupt data.
        foreach (Guid productId in draft!.Lines.Select(x => x.ProductId).Distinct().OrderBy(x => x))
            _ = (await tx.ProductAsync(productId, true, ct) ?? throw HaPosCorrupt()).TrackStock;
        List<(Guid ProductId, long Milli)> physical = new();
        // Only stock-tracked lines count as physical. Their quantities are kept in thousandths.
        foreach (BasketLine line in draft.Lines)
            if ((await tx.ProductAsync(line.ProductId, false, ct) ?? throw HaPosCorrupt()).TrackStock)
                physical.Add((line.ProductId, line.QuantityMilli));
        HaPosCheck(ha.Origin is not null);
        // The counts must be equal, and every physical line must be a positive whole number of
        // units that matches an Origin line with the same product. For example, Origin quantity 3
        // needs 3000 milli, while 2500 fails the modulo check.
        HaPosRequire(physical.Count == ha.Origin!.Lines.Count && physical.All(x => x.Milli > 0 && x.Milli % 1000 == 0 &&
            ha.Origin.Lines.Any(l => l.ProductId == x.ProductId && l.Quantity * 1000L == x.Milli)),
            "Les lignes physiques doivent correspondre exactement aux variantes du panier.",
            "يجب أن تطابق الأسطر المادية متغيرات السلة تماما.", "HA_POS_INCOMPATIBLE", 409);
        // The cashier passed in may differ from the scope user, as in the manager-approved path.
        return await HaLocalBuildReviewAsync(tx, scope, cashier, target, q, ha.Origin, ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):240
    private async Task<HabillementLocalStockGrant> HaLocalIssueGrantAsync(
        IUnitOfWork tx, Scope scope, HaLocalReviewPlan plan, string expected, Guid approver, string mode,
        CancellationToken ct)
    {
        // Checked in order: the hash first, then the Forbid policy, then that the mode is
        // "Approval" with a real shortage that is not Free. A grant is only issued when a manual
        // override is actually needed.
        HaLocalReviewMatches(plan.Review, expected);
        HaLocalPolicy(plan.Review);
        HaPosRequire(plan.Review.OverrideMode == "Approval" && plan.Review.Lines.Any(x => x.MissingMilli > 0 && !x.Free),
            "Ce relevé ne demande pas d'accord manuel.", "لا يتطلب هذا الكشف موافقة يدوية.", "HA_LOCAL_STOCK_GRANT_UNNECESSARY", 409);
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // The grant expires two minutes after it is issued. It keeps the full review and plan
        // material, so the checkout can be compared with them later.
        HaLocalGrant value = new(2, Guid.NewGuid(), plan.Review, plan.Material,
            approver, mode, now, now.AddMinutes(2), null, null);
        // The grant is saved as version 1, audited, and committed in this same transaction.
        // Callers therefore do not commit themselves.
        await HaLocalSaveDocAsync(tx, HaLocalGrantKind, value.Id, 1, J(value), 0, ct);
        await tx.AuditAsync("stock.shortage.local-grant.issued", value.Id, ct);
        await tx.CommitAsync(ct);
        // The returned grant carries the review hash so that the later checkout can be tied to
        // that same review.
        return new HabillementLocalStockGrant(value.Id, value.ExpiresAt, value.ApproverId, value.Mode, value.Review.Sha256);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):220
    internal async Task<HabillementLocalStockGrant> IssueHabillementLocalStockPinGrantInternallyAsync(
        Scope scope, IssueHabillementLocalStockPinGrant request, CancellationToken ct = default)
    {
        // PIN variant: the caller is the cashier, and the approver is whoever VerifyStockPinAsync
        // resolves from the PIN.
        scope.Demand(Permission.CommerceSell);
        HaPosRequire(request is not null && !string.IsNullOrEmpty(request!.Pin), "Le code saisi par le responsable est requis.",
            "رمز المسؤول المدخل مطلوب.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, request.TargetCommandId);
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, false);
        await RequireTradeDocsAsync(tx, ct);
        // HaLinksGate is locked before "users", the same order used by the review and checkout
        // paths.
        await tx.LockAsync(HaLinksGate, ct);
        await tx.LockAsync("users", ct);
        Guid approver = await VerifyStockPinAsync(tx, scope, request.Pin, ct);
        HaLocalReviewPlan plan = await HaLocalPrepareReviewAsync(
            tx, scope, scope.UserId, request.TargetCommandId, request.Checkout, ct);
        return await HaLocalIssueGrantAsync(tx, scope, plan, request.ExpectedReviewSha256, approver, "Pin", ct);
    }

    // from dead code: nothing calls it; the habillement POS/local-stock internal flows no route starts (needs HaPosContext ctor, HaPosAppendAsync):199
    internal async Task<HabillementLocalStockGrant> IssueHabillementLocalStockGrantInternallyAsync(
        Scope scope, IssueHabillementLocalStockGrant request, CancellationToken ct = default)
    {
        // Manager variant: the caller needs StockManage and becomes the approver, and the request
        // names the cashier.
        scope.Demand(Permission.StockManage);
        HaPosRequire(request is not null && request!.CashierId != Guid.Empty, "Caissier et relevé requis.",
            "الصراف والكشف مطلوبان.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, request.TargetCommandId);
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, false);
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync(HaLinksGate, ct);
        await tx.LockAsync("users", ct);
        // Rechecked under the "users" lock, so a right removed before this point blocks the grant.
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
        // Builds and returns the review only. No grant document is written.
        scope.Demand(Permission.CommerceSell);
        HaPosRequire(request is not null, "Demande de relevé requise.", "طلب كشف مطلوب.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, request.TargetCommandId);
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, false);
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync(HaLinksGate, ct);
        await tx.LockAsync("users", ct);
        HaLocalReviewPlan plan = await HaLocalPrepareReviewAsync(
            tx, scope, scope.UserId, request.TargetCommandId, request.Checkout, ct);
        return plan.Review;
    }

    internal Task<HabillementPosResult<Sale>> CheckoutHabillementV2InternallyAsync(
        Scope scope, Guid commandId, CheckoutHabillementV2 request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceSell);
        HaPosRequire(request is not null, "Demande locale requise.", "طلب محلي مطلوب.", "HA_POS_INVALID", 422);
        HaLocalInput(request!.Checkout, commandId);
        // Copies the lists so later steps do not share them with the caller's request.
        CheckoutHabillementV2 q = request with
        {
            Checkout = request.Checkout with
            {
                Models = request.Checkout.Models.ToArray(),
                Lines = request.Checkout.Lines.ToArray()
            }
        };
        // ExecuteAsync receives the normalized request for the "sale.posted" command, while the
        // code inside works on q.
        CheckoutHabillementV2 normalized = q with { Checkout = HaLocalNormalize(q.Checkout) };
        return ExecuteAsync(scope, Permission.CommerceSell, commandId, "sale.posted", normalized, async tx =>
        {
            using IDisposable td = TdBegin(scope, includeSuppliers: false);
            await RequireTradeDocsAsync(tx, ct);
            await tx.LockAsync(HaLinksGate, ct);
            await tx.LockAsync("users", ct);
            // Approvals carried on the scope are refused as well as approvals in the payload.
            HaPosRequire(string.IsNullOrEmpty(scope.StockApproval) && !scope.StockConfirm,
                "Un accord principal ne peut pas autoriser cette vente locale.",
                "لا يمكن لموافقة المستودع الرئيسي أن تجيز هذا البيع المحلي.", "HA_LOCAL_STOCK_LEGACY_APPROVAL", 409);
            HaLocalContext local = new(q, null);
            if (q.GrantId is { } grantId)
            {
                (HaLocalGrant grant, int version) = await HaLocalReadGrantAsync(tx, grantId, true, ct);
                local.Grant = grant;
                local.GrantVersion = version;
                HaPosRequire(await CanHoldPinAsync(tx, grant.ApproverId, ct),
                    "L'auteur de l'accord n'est plus autorisé à gérer le stock.",
                    "لم يعد صاحب الموافقة مخولا بإدارة المخزون.", "HA_LOCAL_STOCK_GRANT_INVALID", 409);
            }
            await TdLocksAsync(tx, new[] { "ha.grids", "ha.models", "ha.shops" }, ct);
            // The command id is treated as used if it matches any existing sale, trade document of
            // either kind, or stock movement.
            bool adopt = await tx.SaleAsync(commandId, false, ct) is not null ||
                await tx.TradeDocAsync(HaPosKind, commandId, false, ct) is not null ||
                await tx.TradeDocAsync(HaLocalKind, commandId, false, ct) is not null ||
                (await tx.MovementsAsync(commandId, ct)).Count > 0;
            // Any such match is rejected with HA_POS_STALE instead of returning or adopting the
            // earlier result.
            HaPosRequire(!adopt, "Ce numéro de demande est déjà utilisé. Aucun ancien ticket n'est adopté.",
                "رقم الطلب هذا مستخدم مسبقا. لا تعتمد تذكرة قديمة.", "HA_POS_STALE", 409);
            HaPosContext ha = new(tx, scope, commandId, q.Checkout, null) { Local = local };
            // Posts the sale with the clothing context attached, then records the result under the
            // "checkout" step. The sale id is returned alongside it.
            Sale sale = await CheckoutInTxAsync(tx, scope, q.Checkout.Checkout, ct, ha);
            HabillementPosResult<Sale> posted = await HaPosAppendAsync(
                tx, scope, ha, "checkout", sale, sale.Id, "Sale", ct);
            return (posted, sale.Id);
        }, ct);
    }
}
