/*
 * Previews a return against a point-of-sale ticket without saving anything. It checks the return
 * mode and refund method, prices the requested lines as customer credit and works out how much may
 * be refunded, minus a stamp adjustment for cash refunds. Helpers list the serial and lot
 * identities offered for the sale's products given the returns still active, check stock-tracked
 * lines when goods go back to stock, and gather the paid, credited and cash-refundable balances.
 * The entry point runs every step inside one read transaction, so all reads see the same state.
 * The file also holds JSON helpers and a lazily built dictionary of TdKind entries.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private static Task<IReadOnlyList<ReturnProductIdentity>> TicketReturnIdentityOptionsAsync(IUnitOfWork tx,
        Sale sale, IReadOnlyList<PosReturn> active, CancellationToken ct)
        => ReturnSourceIdentityOptionsAsync(tx, sale, sale.Id, "Sale", TicketSourceLines(sale),
            active.Select(r => new ReturnIdentityReceipt(r.Lines, r.Identification)).ToArray(), ct: ct);

    /// <summary>
    /// Replaces the serial and lot details in the caller's selection with the values from the
    /// options, matched by id, so the frozen selection carries option data rather than text the
    /// caller sent. A null selection stays null. Single throws when an id matches no option or more
    /// than one.
    /// </summary>
    private static ReturnIdentification? FreezeReturnIdentification(ReturnIdentification? selected,
        IReadOnlyList<ReturnProductIdentity> options)
        => selected is null ? null : selected with
        {
            Serials = selected.Serials.Select(c =>
            {
                var o = options.SelectMany(o => o.Serials).Single(n => n.Id == c.Id);
                return c with { Serial = o.Serial, Serial2 = o.Serial2 };
            }).ToArray(),
            Lots = selected.Lots.Select(c =>
            {
                // Lots are found through the product first. Nullable.Equals lets a null LotId
                // match an option whose Id is also null.
                var o = options.Single(o => o.ProductId == c.ProductId).Lots.Single(l =>
                    Nullable.Equals(l.Id, c.LotId));
                return c with { Number = o.Number, ExpiryDate = o.ExpiryDate };
            }).ToArray()
        };

    /// <summary>
    /// Paid is the sum of payments and credited is the sum of active credits. The refundable amount
    /// comes from both sums, and the cash-refundable amount from the payments and earlier refunds.
    /// </summary>
    private static async Task<RefundBalanceExpectation> TicketRefundBalanceAsync(IUnitOfWork tx, Sale sale,
        CancellationToken ct)
    {
        var payments = await tx.PaymentsAsync(sale.Id, ct);
        var refunds = await tx.CustomerRefundsAsync(sale.Id, ct);
        var paid = payments.Sum(p => p.AmountMinor);
        var credited = (await tx.ActiveCustomerCreditsAsync(sale.Id, ct)).Sum(c => c.TotalMinor);
        return new RefundBalanceExpectation(paid, credited,
            CustomerCreditRules.Refundable(sale, paid, credited),
            VoucherRules.CashRefundable(payments, refunds));
    }

    /// <summary>
    /// Checks run in a fixed order. A ticket tied to a delivery or a customer order is rejected
    /// before the mode is looked at. A credit note ("avoir") needs a customer on the ticket. A null
    /// method is accepted and is later treated as Cash.
    /// </summary>
    private static void TicketReturnMode(Sale sale, string? mode, string? method)
    {
        if (sale.CustomerDeliveryId is not null || sale.CustomerOrderId is not null)
            throw new RuleException("RETURN_REQUIRES_DELIVERY",
                "Utilisez l’avoir lié à la facture du bon de livraison. / استعمل الإشعار الدائن المرتبط بفاتورة وصل التسليم.",
                409);
        if (mode is not ("avoir" or "rembours"))
            throw new RuleException("INVALID_MODE",
                "Choisissez un avoir ou un remboursement. / اختر إشعارا دائنا أو استرجاع المبلغ.", 422);
        if (mode == "avoir" && sale.CustomerId is null)
            throw new RuleException("CREDIT_NEEDS_CUSTOMER",
                "Ticket sans client : choisissez le remboursement. / تذكرة بدون زبون: اختر استرجاع المبلغ.", 409);
        if (method is not (null or "Cash" or "Transfer" or "Cheque"))
            throw new RuleException("INVALID_METHOD", "Mode de remboursement inconnu. / طريقة استرجاع غير معروفة.",
                422);
    }

    private static async Task<IReadOnlyList<CustomerDeliveryLine>> TicketPhysicalLinesAsync(IUnitOfWork tx,
        Sale sale, IReadOnlyList<DeliveryQuantity> requested, IReadOnlyList<PosReturn> active, CancellationToken ct)
    {
        // Only requested lines whose product is stock-tracked on the sale are received. When there
        // are none, the empty result skips Receive and the product lookups.
        var stock = requested.Where(l => sale.Lines.Any(s => s.ProductId == l.ProductId && s.TrackStock))
            .ToArray();
        if (stock.Length == 0) return [];
        var lines = PosReturnRules.Receive(new ReceivePosReturn(sale.Id, "Aperçu", "Préparation retour", stock),
            sale, active);
        foreach (var line in lines.OrderBy(l => l.ProductId))
        {
            var product = await tx.ProductAsync(line.ProductId, false, ct) ??
                          throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.",
                              404);
            // A product whose unit or stock tracking differs from the received line rejects the
            // whole preview with 409.
            if (product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                throw new RuleException("ORDER_PRODUCT_CHANGED",
                    "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
        }

        return lines;
    }

    /// <summary>Computes the totals and the refund of a ticket return
    /// inside a read-only transaction, persisting nothing.</summary>
    public async Task<BoReturnPreview> PreviewBoPosReturnAsync(Scope scope, BoReturnPreviewRequest request,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.BoEkam);
        scope.Demand(Permission.PosUse);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var sale = await tx.SaleAsync(request.SaleId, false, ct) ??
                   throw new RuleException("NOT_FOUND", "Ticket introuvable. / التذكرة غير موجودة.", 404);
        TicketReturnMode(sale, request.Mode, request.Method);
        // Runs before any balance is read, so an invoiced ticket fails early.
        await RequireNotInvoicedAsync(tx, sale, "", ct);
        var credit = await TicketRefundBalanceAsync(tx, sale, ct);
        var credits = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
        var lines = CustomerCreditRules.Price(sale,
            new PostCustomerCredit(
                sale.Id,
                credit.CreditedMinor, "Aperçu", "Préparation retour", request.Lines, false, null, null), credits);
        var total = lines.Sum(l => l.TotalMinor);
        var active = PosReturnReversalRules.Active(sale, await tx.PosReturnsAsync(sale.Id, ct),
            await tx.PosReturnReversalsAsync(sale.Id, ct));
        var options = await TicketReturnIdentityOptionsAsync(tx, sale, active, ct);
        // Stays true when nothing is restocked. When goods are restocked, it turns false only if a
        // received product has identity options and no identification was sent. Validation runs
        // only while it is true.
        var complete = true;
        if (request.Restock)
        {
            var source = await tx.ContainerSourceAsync([sale.Id], ct);
            ContainerRules.Active(source);
            var lines2 = await TicketPhysicalLinesAsync(tx, sale, request.Lines, active, ct);
            complete = !options.Any(o => lines2.Any(l => l.ProductId == o.ProductId)) ||
                       request.Identification is not null;
            if (complete)
                await ValidateReturnIdentificationAsync(tx, sale, lines2, options,
                    request.Identification, false, ct);
        }
        else if (request.Identification is not null)
        {
            throw ReturnIdentityError("RETURN_SELECTION_INVALID",
                "Retirez la sélection si les articles ne sont pas remis en stock.",
                "أزل الاختيار إذا لم تعد المواد إلى المخزون.");
        }

        // The refund is the least of three amounts: what stays refundable once this return's total
        // is added to the credited sum, the return total itself, and the cash-refundable amount,
        // where null means no limit. For example, a total of 5000 with 3000 cash-refundable gives
        // at most 3000. In credit mode the refund is 0, and checked makes an overflow throw.
        var refund = request.Mode == "rembours"
            ? Math.Min(CustomerCreditRules.Refundable(sale, credit.PaidMinor,
                checked(credit.CreditedMinor + total)),
                Math.Min(total, credit.CashRefundableMinor ?? long.MaxValue))
            : 0L;
        // A stamp adjustment is previewed only for a positive cash refund, with a null method
        // counted as cash. The net amount returned is the refund minus this adjustment.
        var finance = refund > 0 && (request.Method ?? "Cash") == "Cash"
            ? await StampAdjustmentPreviewAsync(tx, sale, -refund, ct) : 0L;
        return new BoReturnPreview(total, refund, finance, checked(refund - finance), credit, options, complete);
    }

    static JsonElement J<T>(T v) => JsonSerializer.SerializeToElement(v, Wire.Json);

    /// <summary>
    /// A null result, such as a JSON null, raises INVALID_REQUEST with 422.
    /// </summary>
    static T R<T>(JsonElement e) => JsonSerializer.Deserialize<T>(e, Wire.Json)
                                    ?? throw new RuleException("INVALID_REQUEST", "Document incomplet. / وثيقة ناقصة.", 422);

    /// <summary>
    /// Built on first access and cached in _td.
    /// </summary>
    Dictionary<string, TdKind> Td => _td ??= TdBuild();

    Dictionary<string, TdKind> TdBuild()
    {
        var d = TdBase();
        // A later source overwrites an earlier one that has the same key, and every source
        // overwrites the TdBase entries.
        foreach (var (k, v) in ElKinds().Concat(SvKinds()).Concat(RsKinds()).Concat(GenKinds())) d[k] = v;
        return d;
    }
}
