/*
 * Builds a preview of a customer credit note against a posted sale inside a read unit of work. It
 * checks permissions and the sale's state, sums payments and active credits, and prices the
 * selected lines. When no lines are given it prices them in batches of 100 products, feeding each
 * priced batch back as a prior credit. It then totals the result and the balances before and after
 * the credit. When the sale has a delivery it links active returns to credits, gathers return
 * identities and, on a restock request, simulates receipt of the goods; stamp adjustments for
 * existing refunds and a suggested reference complete the preview.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<CustomerCreditPreview> PreviewCreditAsync(OperationScope scope, PostCustomerCredit request, CancellationToken ct)
    {
        scope.Demand(Permission.CreditsWrite);
        // Restocking needs the returns permission on top of the credit permission, and both
        // demands run before any data is read.
        if (request.Restock) scope.Demand(Permission.CustomerReturnsWrite);
        await using IUnitOfWork work = await uow.BeginReadAsync(scope, ct);
        // A missing sale gives 404, and a sale whose status is not Posted gives 409.
        Sale sale = await work.SaleAsync(request.SaleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        if (sale.Status != "Posted") throw new RuleException("SALE_CLOSED", "Facture annulée. / الفاتورة ملغاة.", 409);
        await RequireNotInvoicedAsync(work, sale, "", ct);
        IReadOnlyList<CustomerCredit> credits = await work.ActiveCustomerCreditsAsync(sale.Id, ct);
        IReadOnlyList<Payment> payments = await work.PaymentsAsync(sale.Id, ct);
        IReadOnlyList<CustomerRefund> refunds = await work.CustomerRefundsAsync(sale.Id, ct);
        // paid sums every payment and creditRefunds sums the TTC totals of the active credits,
        // both in minor units.
        long paid = payments.Sum(item => item.AmountMinor), creditRefunds = credits.Sum(item => item.TotalMinor);
        long refundable = CustomerCreditRules.Refundable(sale, paid, creditRefunds);
        long? refundableCash = VoucherRules.CashRefundable(payments, refunds);
        // available holds, for each product, the quantity sold minus what active credits already
        // took back. For example, lines of 3000 and 2000 milli with 1500 already credited leave
        // 3500. It also flags products sold at more than one price, tax or discount.
        CreditAvailable[] available = sale.Lines.GroupBy(line => line.ProductId).Select(CreditAvailable).ToArray();
        // Without explicit lines, the preview takes everything still creditable: each product with
        // a positive remaining quantity, at that full quantity.
        IReadOnlyList<DeliveryQuantity> selected = request.Lines ?? available.Where(item => item.QuantityMilli > 0)
            .Select(item => new DeliveryQuantity(item.ProductId, item.QuantityMilli)).ToArray();
        List<SaleLine> full;
        if (request.Lines == null)
        {
            full = [];
            List<CustomerCredit> prior = [.. credits];
            long cumulated = creditRefunds;
            // Keys come from available, which is grouped by product, so ToDictionary meets no
            // duplicate IDs here.
            Dictionary<Guid, long> remainingBySale = selected.ToDictionary(line => line.ProductId, line => line.QuantityMilli);
            while (remainingBySale.Count > 0)
            {
                // Each pass takes up to 100 products at their whole remaining quantity, so each of
                // them leaves the dictionary after the pass. For 250 products the loop runs three
                // times: 100, 100, then 50.
                DeliveryQuantity[] batch = [.. remainingBySale.Take(100).Select(item => new DeliveryQuantity(item.Key, item.Value))];
                IReadOnlyList<SaleLine> priced = CustomerCreditRules.Price(sale, new PostCustomerCredit(sale.Id, cumulated, "Aperçu",
                    "Préparation avoir", batch, false), prior);
                full.AddRange(priced);
                long totalTtcCents = priced.Sum(item => item.TotalMinor);
                // The priced batch is added as a synthetic prior credit and cumulated grows by its
                // TTC total, so the next batch is priced against the existing credits plus every
                // batch before it; checked makes an overflowing total throw instead of wrapping.
                prior.Add(new CustomerCredit(Guid.NewGuid(), sale.Id, sale.CustomerId, "APERÇU", "APERÇU", "Préparation",
                    clock.GetUtcNow(), scope.UserId, priced, totalTtcCents));
                cumulated = checked(cumulated + totalTtcCents);
                foreach (DeliveryQuantity item in batch)
                {
                    remainingBySale[item.ProductId] -= item.QuantityMilli;
                    if (remainingBySale[item.ProductId] == 0) remainingBySale.Remove(item.ProductId);
                }
            }
        }
        else
        {
            // Explicit lines are priced in one call against the active credits, starting from the
            // existing credit total.
            full = [.. CustomerCreditRules.Price(sale, new PostCustomerCredit(sale.Id, creditRefunds, "Aperçu",
                "Préparation avoir", selected, false), credits)];
        }
        long creditTotal = full.Sum(item => item.NetMinor);
        long creditTotalTtc = full.Sum(item => item.TotalMinor);
        long creditTaxTotal = full.Sum(item => item.TaxMinor);
        // Earlier credits count at their TTC total (line 22), and so does this one.
        long refundableAfter = CustomerCreditRules.Refundable(sale, paid, checked(creditRefunds + creditTotalTtc));
        bool restockRequested = sale.CustomerDeliveryId != null && scope.Can(Permission.CustomerReturnsWrite);
        IReadOnlyList<CustomerDeliveryLine> stock = [];
        List<CreditReturnLink> returnLinks = [];
        IReadOnlyList<ReturnProductIdentity> identities = [];
        bool identityComplete = true;
        // The delivery-related steps apply only when the sale carries a delivery ID; otherwise a
        // restock request fails with 422.
        if (sale.CustomerDeliveryId is Guid deliveryId)
        {
            CustomerDelivery delivery = await work.CustomerDeliveryAsync(deliveryId, ct) ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
            IReadOnlyList<CustomerReturn> priorReturns = await work.CustomerReturnsAsync(deliveryId, ct);
            IReadOnlyList<CustomerReturnReversal> reversals = await work.CustomerReturnReversalsAsync(deliveryId, ct);
            // Active filters the delivery's returns using the reversals, and its result drives the
            // links, the identity options and the receipt simulation.
            IReadOnlyList<CustomerReturn> active = CustomerReturnReversalRules.Active(delivery, priorReturns, reversals);
            // A return is linked to a credit when the return's Reference equals the credit's
            // Number, so one credit may get several links.
            foreach (CustomerCredit entry in credits)
                foreach (CustomerReturn ret in active.Where(item => item.Reference == entry.Number))
                    returnLinks.Add(new CreditReturnLink(entry.Id, ret.Number, ret.Lines, ret.Identification));
            if (scope.Can(Permission.CustomerReturnsWrite))
            {
                identities = await ReturnIdentityOptionsAsync(work, sale, delivery, active, ct);
            }
            if (request.Restock)
            {
                // A restock is refused when the delivery has a sales cancellation.
                if (await work.SalesCancellationAsync("Delivery", deliveryId, ct) != null) throw SalesCancellationRules.Cancelled(delivery.Number);
                // Quantities are merged per product, since explicit lines may repeat a product,
                // and non-positive totals are dropped; two lines of 500 milli for one product
                // become one line of 1000.
                DeliveryQuantity[] requested = [.. selected.GroupBy(item => item.ProductId).Select(group => new DeliveryQuantity(group.Key, group.Sum(item => item.QuantityMilli)))
                    .Where(requested => requested.QuantityMilli > 0)];
                if (requested.Length > 0)
                {
                    stock = CustomerReturnRules.Receive(new ReceiveCustomerReturn(deliveryId, "Aperçu", "Préparation retour", requested), delivery, active);
                    foreach (CustomerDeliveryLine item in stock)
                    {
                        Product product = await work.ProductAsync(item.ProductId, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                        // Each received line must still match its product's unit and stock
                        // tracking, otherwise the preview fails with 409.
                        if (product.Unit != item.Unit || product.TrackStock != item.TrackStock) throw new RuleException("ORDER_PRODUCT_CHANGED", "Nature ou unité modifiée. / تغيرت طبيعة المادة أو وحدتها.", 409);
                    }
                }
                bool traceable = identities.Any(value => value.LegacyReturn || value.SerialTracked || value.LotTracked);
                // Identification is required only when some option is legacy, serial-tracked or
                // lot-tracked. If it is required but missing, validation is skipped and the
                // preview reports the identification as incomplete.
                identityComplete = !traceable || request.Identification != null;
                if (identityComplete) await ValidateReturnIdentificationAsync(work, sale, stock, identities, request.Identification, false, ct);
            }
        }
        else if (request.Restock) throw new RuleException("RESTOCK_NO_DELIVERY", "Pas de livraison unique pour remettre en stock. / لا يوجد تسليم واحد للإرجاع إلى المخزون.", 422);
        // Stamp rows are loaded only when StampTableAsync returns true; otherwise no refund
        // adjustments appear.
        IReadOnlyList<StampDuty> originalStamps = await work.StampTableAsync(ct)
            ? await CorrectionStampRowsAsync(work, sale.Id, ct)
            : [];
        HashSet<Guid> refundIds = refunds.Select(item => item.Id).ToHashSet();
        // For each refund of this sale, the physical reversal and correction stamp rows are
        // summed. The refund is the DocumentId on debit rows and the ReferenceId on credit rows;
        // debits add and credits subtract, so a debit of 500 and a credit of 200 give 300.
        Dictionary<Guid, long> refundDeficits = originalStamps.Where(row =>
                (row.Source == StampDutySource.CustomerRefundPhysicalReversal ||
                 row.Source == StampDutySource.CustomerRefundPhysicalCorrection) &&
                (row.Debit ? row.DocumentId : row.ReferenceId) is Guid refundId && refundIds.Contains(refundId))
            .GroupBy(row => row.Debit ? row.DocumentId!.Value : row.ReferenceId!.Value)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Debit ? row.AmountMinor : -row.AmountMinor));
        // Due is computed twice, before and after this credit, and the totals record carries zeros
        // in its other slots.
        CustomerCreditPreview preview = new(sale.Id, sale.Number, sale.CustomerId, sale.CustomerName, sale.PricingMode ?? "ht", available, full,
            new(creditTotal, creditTaxTotal, creditTotalTtc, 0, 0, 0, creditTotalTtc, 0),
            paid, creditRefunds, CustomerCreditRules.Due(sale, paid, creditRefunds), CustomerCreditRules.Due(sale, paid, checked(creditRefunds + creditTotalTtc)), refundableAfter, refundableCash, restockRequested, stock, credits, refunds, returnLinks,
            new RefundBalanceExpectation(paid, creditRefunds, refundable, refundableCash))
        { ReturnIdentities = identities, ReturnIdentificationComplete = identityComplete, RefundStampAdjustments = refundDeficits };
        // The sale number is cut to 60 characters and the count covers every credit of the sale,
        // not only the active ones; sale F-12 with two credits gives "F-12 / avoir 3".
        string reference = $"{sale.Number[..Math.Min(60, sale.Number.Length)]} / avoir {(await work.CustomerCreditsAsync(sale.Id, ct)).Count + 1}";
        preview = preview with { SuggestedReference = reference };
        return preview;

        // One product of the sale: what it sold less what the active credits already took back,
        // and whether its lines were sold at more than one price.
        CreditAvailable CreditAvailable(IGrouping<Guid, SaleLine> group) => new(group.Key, group.First().Reference,
            group.First().Name, group.First().Unit,
            group.Sum(line => line.QuantityMilli) - credits.SelectMany(credit => credit.Lines).Where(line => line.ProductId == group.Key).Sum(line => line.QuantityMilli),
            group.First().TrackStock, group.Select(line => (line.PriceMinor, line.TaxBps, line.DiscountBps)).Distinct().Count() > 1);
    }
}
