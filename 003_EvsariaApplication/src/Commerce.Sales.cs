/*
 * Covers several sales operations: pricing part of a restaurant bill, running return documents
 * under a lock on their origin, undoing the serial and lot effects of a return, and checking a
 * customer's credit before an invoice. The restaurant preview locks the orders and checks the
 * order, part and draft against the caller's versions. It then prices the part with
 * RestaurantPartPrice, which slices the stored bill line by line, and adds a cash stamp estimate.
 * The return and credit paths all work inside one IUnitOfWork, reading stored sales, deliveries,
 * payments and returns and writing serials and lots back through it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Builds a price for a partial settlement by scaling each bill line to the requested quantity.
    /// Bill lines are matched to order lines by index, so bill.Price.Lines must line up with
    /// order.Lines. Order lines with no requested quantity, or a requested zero, are skipped; if
    /// nothing is requested the result has empty lines and zero totals.
    /// </summary>
    static CaissePriced RestaurantPartPrice(RestaurantOrder order, IReadOnlyList<RestaurantPartQuantity> quantities, long received = 0)
    {
        RestaurantBill? bill = order.Bill ?? throw RestaurantPartLocked();
        var lines = new List<SaleLine>();
        long discount = 0;
        for (int i = 0; i < order.Lines.Count; i++)
        {
            RestaurantLine original = order.Lines[i];
            SaleLine price = bill.Price.Lines[i];
            long before = original.InvoicedMilli;
            // Only the first request for a line id counts; any later duplicate for the same line
            // is ignored.
            long requested = quantities.FirstOrDefault(x => x.LineId == original.Id)?.QuantityMilli ?? 0;
            if (requested == 0) continue;
            // The cap is what is still unbilled. Example: ordered 3000, already invoiced 1000, so
            // at most 2000 may be requested.
            if (requested < 0 || requested > original.QuantityMilli - before) throw new RuleException("RESTAURANT_PART_QUANTITY", "Une quantité dépasse le reste à régler. / كمية تتجاوز الباقي للتسديد.", 409);
            // Scales a bill amount by requested over ordered quantity, rounding half away from zero.
            // Example: requesting 1000 of a 4000 line whose net is 8000 gives 2000.
            long Proportional(long value) => Scale(value, requested, original.QuantityMilli);
            long net = Proportional(price.NetMinor), tax = Proportional(price.TaxMinor);
            // A basket discount with no per-line split cannot be divided fairly, so the part is
            // refused. This check is reached only once at least one line is requested.
            if (bill.LineDiscounts is null && bill.Price.Totals.DiscountMinor != 0) throw RestaurantPartLocked();
            discount = checked(discount + Proportional(bill.LineDiscounts?[i] ?? 0));
            // The total is recomputed from the rounded net and tax rather than scaled itself, so
            // net plus tax always equals total on each line.
            lines.Add(price with { QuantityMilli = requested, NetMinor = net, TaxMinor = tax, TotalMinor = checked(net + tax), DiscountMinor = Proportional(price.DiscountMinor), BasketDiscountMinor = Proportional(price.BasketDiscountMinor) });
        }
        // Lines are merged by product only after scaling, so rounding happens per original order
        // line. Fields other than the summed amounts come from the first line of each product.
        lines = lines.GroupBy(x => x.ProductId).Select(g => g.First() with { QuantityMilli = g.Sum(x => x.QuantityMilli), NetMinor = g.Sum(x => x.NetMinor), TaxMinor = g.Sum(x => x.TaxMinor), TotalMinor = g.Sum(x => x.TotalMinor), DiscountMinor = g.Sum(x => x.DiscountMinor), BasketDiscountMinor = g.Sum(x => x.BasketDiscountMinor) }).ToList();
        // Only as much as the total is applied from the amount received. Example: total 5000 and
        // received 7000 give 5000 applied, 2000 over and 0 left to pay. With received 0, the
        // left-to-pay figure is the whole total.
        long net2 = lines.Sum(x => x.NetMinor), tax2 = lines.Sum(x => x.TaxMinor), total = checked(net2 + tax2); long returned = Math.Min(total, received);
        // Builds one tax breakdown row per distinct rate and code pair, in ascending rate order.
        var rates = lines.GroupBy(x => (x.TaxBps, x.TaxCode)).Select(g => new TaxRateTotal(g.Key.TaxBps, g.Key.TaxCode, g.Sum(x => x.NetMinor), g.Sum(x => x.TaxMinor), g.Sum(x => x.TotalMinor))).OrderBy(x => x.TaxBps).ToArray();
        return new CaissePriced(lines, new Totals(net2, tax2, total, received, returned, received - returned, total - returned, discount, rates), 0, bill.Price.Regime, bill.Price.FiscalNote);
    }


    /// <summary>
    /// Prices the prepared part with nothing received and checks the fiscal context at the current
    /// UTC time. It then estimates stamp duty as if the part were paid in cash.
    /// </summary>
    private async Task<CaissePriced> RestaurantPartPriceInTxAsync(IUnitOfWork tx, RestaurantOrder order, RestaurantPart part, CancellationToken ct)
    {
        CaissePriced price = RestaurantPartPrice(order, part.Lines);
        var context = await FiscalContextAsync(tx, _timeProvider.GetUtcNow(), order.CustomerId, ct);
        RequireNoVat(context, price.Lines);
        // A posted sale built only in memory, carrying the part id, is what StampApplies judges.
        // Its result sets whether stamp duty applies to the part total, or 0 is used.
        long preview = StampApplies(await StampPolicyAsync(tx, ct), new Sale(default, part.Id, "", default, null, "Posted", price.Lines, price.Totals), "Cash") ? StampDutyRules.Compute(price.Totals.TotalMinor, context.Stamp) : 0;
        return price with { StampIfCashMinor = preview };
    }

    /// <summary>
    /// Prices the active prepared part of a restaurant order without saving anything.
    /// </summary>
    public async Task<RestaurantPartPreview> PreviewRestaurantPartAsync(Scope scope, Guid orderId, int expectedVersion, Guid draftId, int draftVersion, CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesWrite);
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        await RequireTradeDocsAsync(tx, ct);
        // One lock name covers every restaurant order, so previews and other work that takes this
        // lock run one at a time.
        await tx.LockAsync("restaurant-orders", ct);
        RestaurantOrder order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, orderId, false, ct) ?? throw RestaurantPartLocked();
        RestaurantVersion(order, expectedVersion);
        RestaurantPart part = await DocAsync<RestaurantPart>(tx, RestaurantPartKind, draftId, false, ct) ?? throw RestaurantPartLocked();
        Draft draft = await tx.DraftAsync(draftId, false, ct) ?? throw RestaurantPartLocked();
        // Every link must still hold: the part is the order's active part, it belongs to this
        // order, it is still prepared, and its draft is still open at the version the caller saw.
        // Any mismatch reports the part as locked rather than pricing stale data.
        if (order.ActivePartId != draftId || part.OrderId != orderId || part.Status != "Prepared" || draft.Status != "Draft" || part.DraftVersion != draftVersion || draft.Version != draftVersion)
            throw RestaurantPartLocked();
        // Arguments are evaluated left to right, so the pricing call has already thrown if the
        // bill is null before Bill! is read.
        return new(orderId, order.Version, draftId, draftVersion, await RestaurantPartPriceInTxAsync(tx, order, part, ct), order.Bill!.PricingMode);
    }

    /// <summary>
    /// Loads a return and its origin, a POS sale or a customer delivery, then runs the issue
    /// callback inside the same transaction and lock. The callback also receives whether that
    /// return is still active, that is, not reversed.
    /// </summary>
    public async Task<T> WithReturnDocumentScopeAsync<T>(Scope scope, string kind, Guid originId, Guid returnId, Func<ReturnDocumentSource, bool, Task<T>> issue, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReturnsWrite);
        if (kind is not ("Pos" or "Delivery") || originId == Guid.Empty || returnId == Guid.Empty) throw new RuleException("DOCUMENT_INVALID", "Origine et retour obligatoires. / الأصل والإرجاع إلزاميان.", 422);
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        // The lock key is per origin, so work on returns of one sale or delivery is serialized,
        // while different origins do not block each other.
        await tx.LockAsync((kind == "Pos" ? "sale:" : "customer-delivery-return:") + originId, ct);
        if (kind == "Pos")
        {
            Sale sale = await tx.SaleAsync(originId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
            IReadOnlyList<PosReturn> history = await tx.PosReturnsAsync(originId, ct);
            IReadOnlyList<PosReturnReversal> undos = await tx.PosReturnReversalsAsync(originId, ct);
            IReadOnlyList<PosReturn> active = PosReturnReversalRules.Active(sale, history, undos);
            // The receipt is looked up in the full history, not the active list, so a reversed
            // return is still found and reaches the callback with false.
            PosReturn receipt = history.SingleOrDefault(x => x.Id == returnId) ?? throw new RuleException("POS_RETURN_NOT_FOUND", "Retour introuvable. / الإرجاع غير موجود.", 404);
            return await issue(new(sale, null, receipt, null), active.Any(x => x.Id == receipt.Id));
        }
        CustomerDelivery delivery = await tx.CustomerDeliveryAsync(originId, ct) ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Livraison introuvable. / التسليم غير موجود.", 404);
        IReadOnlyList<CustomerReturn> returns = await tx.CustomerReturnsAsync(originId, ct);
        IReadOnlyList<CustomerReturnReversal> undoes = await tx.CustomerReturnReversalsAsync(originId, ct);
        IReadOnlyList<CustomerReturn> alive = CustomerReturnReversalRules.Active(delivery, returns, undoes);
        CustomerReturn target = returns.SingleOrDefault(x => x.Id == returnId) ?? throw new RuleException("CUSTOMER_RETURN_NOT_FOUND", "Retour introuvable. / الإرجاع غير موجود.", 404);
        return await issue(new(null, delivery, null, target), alive.Any(x => x.Id == target.Id));
    }

    /// <summary>
    /// Joins the French and Arabic texts with a slash and always uses status 409.
    /// </summary>
    static RuleException ReturnIdentityError(string code, string fr, string ar) => new(code, $"{fr} / {ar}", 409);
    static RuleException StrictTicketReturnRequired() => ReturnIdentityError("SERIAL_TICKET_RETURN_REQUIRED", "Ce ticket contient des appareils identifiés. Ce formulaire ne choisit pas leurs numéros. Utilisez « Retour d’articles » de la caisse. Aucun changement enregistré.", "تحتوي هذه التذكرة على أجهزة محددة. هذا النموذج لا يختار أرقامها. استعمل « إرجاع مواد » من الصندوق. لم يسجل أي تغيير.");
    /// <summary>
    /// Each active return counts only by its lines and recorded identification when the options are
    /// built.
    /// </summary>
    static Task<IReadOnlyList<ReturnProductIdentity>> ReturnIdentityOptionsAsync(IUnitOfWork tx, Sale? sale, CustomerDelivery delivery, IReadOnlyList<CustomerReturn> active, CancellationToken ct) => ReturnSourceIdentityOptionsAsync(tx, sale, delivery.Id, "CustomerDelivery", delivery.Lines, [.. active.Select(r => new ReturnIdentityReceipt(r.Lines, r.Identification))], delivery, ct);
    /// <summary>
    /// Reloads the delivery named by the return; if it no longer exists, the serial data is treated
    /// as changed.
    /// </summary>
    async Task ApplyReturnIdentificationAsync(IUnitOfWork tx, Scope scope, CustomerReturn ret, CancellationToken ct) =>
        await ApplySourceReturnIdentificationAsync(tx, scope, new(ret.Id, ret.Number, ret.Reason, ret.At, ret.Lines, ret.Identification), "CustomerReturn", await tx.CustomerDeliveryAsync(ret.DeliveryId, ct) ?? throw DeliverySerialChanged(), ct);
    async Task ReverseReturnIdentificationAsync(IUnitOfWork tx, Scope scope, CustomerReturn target, CustomerReturnReversal reversal, CancellationToken ct) =>
        await ReverseReturnIdentitiesAsync(tx, scope, await tx.CustomerDeliveryAsync(target.DeliveryId, ct) ?? throw DeliverySerialChanged(), target, reversal, "CustomerReturnReversal", ct);

    // The serial/lot identity of returns, on Core's ReturnIdentification (the built copies of .187, .197, .151).
    static Task<IReadOnlyList<ReturnProductIdentity>> ReturnSourceIdentityOptionsAsync(IUnitOfWork tx, Sale? sale, Guid sourceId, string sourceKind, IReadOnlyList<CustomerDeliveryLine> sourceLines, IReadOnlyList<ReturnIdentityReceipt> active, CustomerDelivery? delivery = null, CancellationToken ct = default) =>
        CustomerReturnProductsAsync(delivery, sale, sourceId, sourceKind, sourceLines, active, tx, ct);
    /// <summary>
    /// Forwards to ValidateReturnIdentityAsync, passing the optional source delivery and sale
    /// through in a different order.
    /// </summary>
    static Task ValidateReturnIdentificationAsync(IUnitOfWork tx, Sale? sale, IReadOnlyList<CustomerDeliveryLine> lines, IReadOnlyList<ReturnProductIdentity> options, ReturnIdentification? selected, bool lockSerials, CancellationToken ct, CustomerDelivery? sourceDelivery = null) =>
        ValidateReturnIdentityAsync(tx, lines, options, selected, sourceDelivery, sale, lockSerials, ct);
    Task ApplySourceReturnIdentificationAsync(IUnitOfWork tx, Scope scope, ReturnIdentityWrite ret, string sourceKind, CustomerDelivery? delivery, CancellationToken ct) =>
        ApplyReturnIdentitiesAsync(tx, scope, ret, delivery, sourceKind, ct);
    /// <summary>Undoes what ApplyReturnIdentitiesAsync wrote for a return: each serial goes back to the state
    /// it left (sold, or out on its delivery) and each lot gives the returned quantity back.</summary>
    async Task ReverseSourceReturnIdentificationAsync(IUnitOfWork tx, Scope scope, ReturnIdentityWrite target, ReturnIdentityUndo reversal, string sourceKind, CustomerDelivery? delivery, CancellationToken ct)
    {
        var ids = target.Identification;
        // A return saved with no identification changed no serials or lots, so there is nothing to
        // undo.
        if (ids is null) return;
        foreach (var choice in ids.Serials.OrderBy(x => x.Id))
        {
            var s = await tx.SerialNumberAsync(choice.Id, ct);
            var last = s?.History.LastOrDefault();
            // A serial counts as untouched only if its last history event is the one this return
            // wrote. For a delivery return the event detail must equal the return id. For a sale
            // return the serial must also still belong to the sale, with a version exactly one
            // past the recorded one, and a detail starting with the return number. A missing
            // serial also fails this test.
            bool untouched = ids.DeliveryId is not null
                ? s is { Status: "InStock" } && last?.Action == "ReturnDelivery" && last.Detail == target.Id.ToString("D")
                : s is { Status: "InStock" } && s.SaleId == ids.SaleId && s.Version == choice.ExpectedVersion + 1 && last?.Action == "Return" && last.Detail?.StartsWith(target.Number + " · ", StringComparison.Ordinal) == true;
            if (!untouched) throw ReturnIdentityError("RETURN_IDENTITY_IN_USE", "Un appareil rendu a été revendu ou modifié. Ce retour ne peut plus être annulé automatiquement.", "جهاز مرجع أعيد بيعه أو تعديله. لا يمكن إلغاء هذا الإرجاع آليا.");
            // If the delivery lists this serial, its delivery link and version are restored from
            // that entry. Otherwise the serial's own delivery fields are kept.
            var outOn = delivery?.Serials?.SingleOrDefault(x => x.SerialId == s!.Id);
            var back = ids.DeliveryId is not null
                ? s! with { Status = "Out", DeliveryId = delivery?.Id, DeliveryNumber = delivery?.Number, DeliveryVersion = NextDeliverySerialVersion(s.Version), Version = NextDeliverySerialVersion(s.Version) }
                : s! with { Status = "Sold", DeliveryId = outOn is null ? s.DeliveryId : delivery!.Id, DeliveryNumber = outOn is null ? s.DeliveryNumber : delivery!.Number, DeliveryVersion = outOn?.Version ?? s.DeliveryVersion, Version = checked(s.Version + 1) };
            // Appends a ReturnReversal event carrying the reversal number, so a later check of the
            // last event will no longer match this return.
            await tx.SaveSerialNumbersAsync([back with { History = [.. s.History, SerialRules.Event("ReturnReversal", scope.UserId, reversal.At, reversal.Number)] }], ct);
        }
        // Only lot choices with a lot id and a positive quantity change stock; others are skipped.
        foreach (var choice in ids.Lots.Where(x => x.LotId is not null && x.QuantityMilli > 0).OrderBy(x => x.LotId))
        {
            var lot = await tx.LotAsync(choice.LotId!.Value, ct) ?? throw ReturnIdentityError("RETURN_LOT_CHANGED", "Lot introuvable.", "الحصة غير موجودة.");
            // The returned quantity must still be on hand to take back. Example: remaining 5000
            // and returned 2000 leave 3000, but remaining 1500 is refused.
            if (lot.RemainingMilli < choice.QuantityMilli) throw ReturnIdentityError("RETURN_IDENTITY_IN_USE", "La quantité rendue de ce lot n’est plus disponible. Annulation automatique refusée.", "الكمية المرجعة من هذه الحصة لم تعد متاحة. رفض الإلغاء الآلي.");
            await tx.SaveLotAsync(lot with { RemainingMilli = lot.RemainingMilli - choice.QuantityMilli, Version = checked(lot.Version + 1), History = [.. lot.History, new(sourceKind, scope.UserId, reversal.At, reversal.Number)] }, ct);
            // Records the removal as a negative movement tied to the reversal's id.
            await tx.AddLotMovementAsync(new(Guid.NewGuid(), lot.Id, lot.ProductId, reversal.Id, sourceKind, -choice.QuantityMilli, reversal.At), ct);
        }
    }
    /// <summary>Creates a sales document in the caller's transaction: the shared checkout path.</summary>
    Task<SalesDocumentResult> CreateSalesDocumentCoreAsync(IUnitOfWork tx, Scope scope, NewSalesDocument request, CancellationToken ct, bool checkCredit = true, Guid? containerSource = null) =>
        CheckoutCoreAsync(tx, scope, request, containerSource, checkCredit, ct);

    public Task<SalesContinuationPreview> PreviewSalesContinuationAsync(Scope scope, SalesContinuationPreviewRequest request, CancellationToken ct = default) =>
        SalesContinuationPreviewAsync(scope, request, ct);
    /// <summary>
    /// Runs the work through ExecuteAsync with the documents permission, the caller's command id
    /// and the event name "sales.document.created". The work is given as a callback on its
    /// transaction.
    /// </summary>
    public Task<SalesDocumentResult> CreateSalesDocumentAsync(Scope scope, Guid commandId, NewSalesDocument request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SalesDocumentsWrite, commandId, "sales.document.created", request, tx => CreateSalesDocumentInTxAsync(tx, scope, request, ct), ct);
    /// <summary>
    /// Refuses an invoice that would leave a customer owing more than allowed.
    /// </summary>
    private async Task RequireCreditLimitAsync(IUnitOfWork tx, Scope scope, Guid customerId, Sale invoice, bool overrideAsked,
        CancellationToken ct)
    {
        #pragma warning disable CS0618
        // A walk-in customer may owe nothing on this invoice. Example: total 10000 with 6000 paid
        // leaves 4000, which is refused.
        if (await WalkInAsync(tx, customerId, ct))
        {
            long amount = invoice.Totals.TotalMinor;
            IReadOnlyList<Payment> payments = await tx.PaymentsAsync(invoice.Id, ct);
            if (amount - payments.Sum(p => p.AmountMinor) > 0)
                throw WalkInRules.CreditRefused();
            return;
        }
        #pragma warning restore CS0618
        // Limits are enforced only once wholesale is ready and the customer has a limit set;
        // otherwise the invoice passes.
        if (!await tx.WholesaleReadyAsync(ct)) return;
        if ((await tx.CreditLimitAsync(customerId, ct))?.LimitMinor is not long limit) return;
        if (invoice.Totals.TotalMinor - (await tx.PaymentsAsync(invoice.Id, ct)).Sum(p => p.AmountMinor) <= 0)
            return; // the candidate itself cannot add due
        long due = 0;
        foreach (Sale s in await tx.CustomerSalesAsync(customerId, ct))
        {
            // The invoice being checked is used as given instead of its stored copy, so its
            // current totals count toward what is due. Every other sale is read fresh in this
            // transaction.
            Sale sale = s.Id == invoice.Id ? invoice : await tx.SaleAsync(s.Id, false, ct);
            IReadOnlyList<Payment> payments = await tx.PaymentsAsync(sale.Id, ct);
            long paid = payments.Sum(p => p.AmountMinor);
            // Active customer credits on a sale reduce what it still owes, together with the
            // payments.
            long returned = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
            due = checked(due + CustomerCreditRules.Due(sale, paid, returned));
        }
        // Compares the summed due against the limit; whether an over-limit invoice may pass is
        // decided from the override flag and the caller's scope.
        WholesaleRules.RequireWithinLimit(limit, due,
            overrideAsked, scope);
    }
}
