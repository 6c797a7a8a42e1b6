using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// A delivery note invoiced on its own: the customer receives exactly what was delivered.
    /// </summary>
    private async Task<Sale> InvoiceDeliveryCoreAsync(IUnitOfWork tx, Scope scope,
        InvoiceCustomerDelivery request, CancellationToken ct, DocumentIssue issue = null)
    {
        CustomerDelivery delivery = await tx.CustomerDeliveryAsync(request.DeliveryId, ct)
            ?? throw new RuleException("CUSTOMER_DELIVERY_NOT_FOUND", "Bon de livraison introuvable. / وصل التسليم غير موجود.", 404);
        CustomerOrder order = await tx.CustomerOrderAsync(delivery.OrderId, true, ct)
            ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        // A note that has a sales cancellation recorded against it is never invoiced.
        if (await tx.SalesCancellationAsync("Delivery", delivery.Id, ct) is not null)
            throw SalesCancellationRules.Cancelled(delivery.Number);
        IReadOnlyList<CustomerDelivery> deliveries = await tx.CustomerDeliveriesAsync(order.Id, ct);
        CustomerOrderRules.Delivered(order, deliveries);
        // A complete invoice already accounts for every delivery of the order: never invoice the note
        // on top of it (that would bill the same quantities twice).
        IReadOnlyList<Sale> issued = await AsIssuedAsync(tx, await tx.CustomerOrderInvoicesAsync(order.Id, ct), ct);
        // This runs before any invoice is priced, so an order with recapped notes is refused
        // whatever else holds.
        await RequireNoRecapAsync(tx, order, ct);
        // The invoice with no delivery id is the one that covers the whole order.
        Sale complete = issued.FirstOrDefault(s => !s.CustomerDeliveryId.HasValue);
        if (complete is not null) throw new RuleException("ORDER_ALREADY_INVOICED", $"Cette commande est déjà facturée en totalité (facture {complete.Number}) : ses bons de livraison n’ont pas à être facturés. / هذه الطلبية مفوترة بالكامل مسبقا (الفاتورة {complete.Number}): لا داعي لفوترة وصولات تسليمها.", 409);
        // A partial invoice may only cover a note of its own order whose lines it reproduces exactly.
        foreach (Sale sale in issued)
        {
            // A whole-order invoice has no delivery id and so binds to nothing here. Any such
            // invoice has already been refused above.
            CustomerDelivery bound = deliveries.SingleOrDefault(
                d => sale.CustomerDeliveryId.HasValue && d.Id == sale.CustomerDeliveryId.Value);
            // Both the line counts and each delivery line's product and quantity must match. With
            // the count check, a differing line in the invoice cannot be hidden behind a matching
            // one.
            if (bound is null || bound.Lines.Count != sale.Lines.Count || bound.Lines.Any(
                l => !sale.Lines.Any(x => x.ProductId == l.ProductId && x.QuantityMilli == l.QuantityMilli)))
                throw new RuleException("INVOICE_INTEGRITY", "Une facture ne correspond pas à son bon de livraison. / فاتورة لا تطابق وصل التسليم الخاص بها.", 409);
        }
        // A return against this note that has not been invoiced blocks invoicing the note.
        await RequireNoUninvoicedReturnAsync(tx, delivery, ct);
        var priced = CustomerInvoiceRules.Price(order, delivery,
            issued, request.ReceivedMinor);
        // The note's serial flag goes with the posting, and the note's serials are then moved onto
        // the new invoice.
        Sale invoice = await PostInvoiceAsync(tx, scope, order, delivery.Id, priced.Lines, priced.Totals, request.ReceivedMinor, ct, request.PaymentMode, issue, HasDeliverySerials(delivery));
        await InvoiceDeliverySerialsAsync(tx, scope, invoice, delivery, ct);
        return invoice;
    }

    public Task<Sale> InvoiceCustomerOrderAsync(Scope scope, Guid commandId,
        InvoiceCustomerOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Sell, commandId, "customer.order.invoiced", request,
            async tx =>
            {
                Sale invoice = await InvoiceOrderCoreAsync(tx, scope, request, ct);
                // The credit check runs after the invoice is posted, so it is made against the
                // invoice that was just created. The request can ask to override the limit.
                await CreditCheckAsync(tx, scope, invoice, request.OverrideCreditLimit, ct);
                return (invoice, invoice.Id);
            }, ct);

    private async Task<Sale> InvoiceOrderCoreAsync(IUnitOfWork tx, Scope scope,
        InvoiceCustomerOrder request, CancellationToken ct, DocumentIssue issue = null)
    {
        // The refusal covers a base where the schema migration has not run yet.
        if (!await tx.SalesDocumentsReadyAsync(ct))
            throw new RuleException("SALES_DOCUMENTS_NOT_INSTALLED",
                "Facture avant livraison non installée sur cette base : lancer le serveur une fois avec --init-sales-documents après sauvegarde. / الفاتورة قبل التسليم غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-sales-documents بعد النسخ الاحتياطي.", 409);
        CustomerOrder order = await tx.CustomerOrderAsync(request.OrderId, true, ct)
            ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        // Earlier invoices of the order are passed to the pricing, so that it can take them into
        // account.
        IReadOnlyList<Sale> prior = await tx.CustomerOrderInvoicesAsync(order.Id, ct);
        await RequireNoRecapAsync(tx, order, ct);
        // Every note of the order is checked, because a whole-order invoice covers all of them.
        foreach (CustomerDelivery note in await tx.CustomerDeliveriesAsync(order.Id, ct))
            await RequireNoUninvoicedReturnAsync(tx, note, ct);
        // Serial-tracked notes keep their own path: the whole-command route is refused.
        if ((await tx.CustomerDeliveriesAsync(order.Id, ct)).Any(HasDeliverySerials))
            throw DeliverySerialPath();
        // The expected version is passed with the order, so the pricing can compare it with the
        // order's current version.
        var priced = CustomerInvoiceRules.PriceOrder(order, request.ExpectedVersion,
            prior, request.ReceivedMinor);
        return await PostInvoiceAsync(tx, scope, order, null, priced.Lines, priced.Totals, request.ReceivedMinor, ct, request.PaymentMode, issue);
    }

    public async Task<IReadOnlyList<Sale>> CustomerOrderInvoicesAsync(Scope scope, Guid orderId,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.Read);
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        // Existence check: an unknown order is an error, not an empty history.
        if (await tx.CustomerOrderAsync(orderId, false, ct) is null)
            throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        return await tx.CustomerOrderInvoicesAsync(orderId, ct);
    }

    /// <summary>
    /// A recapitulative claims delivery notes permanently (a recapped note is never invoiced on its
    /// own): issuing the order's whole value on top of its recaps double-invoices.
    /// </summary>
    private static async Task RequireNoRecapAsync(IUnitOfWork tx, CustomerOrder order, CancellationToken ct)
    {
        // Any link at all, even to a single note, refuses the call.
        if ((await tx.RecapDeliveryLinksAsync([order.Id], ct)).Count > 0)
            throw new RuleException("ORDER_IN_RECAP", $"Des BL de la commande {order.Number} sont déjà dans une facture récapitulative : facturez ses autres BL dans une récapitulative. / بعض وصولات التسليم للطلبية {order.Number} موجودة مسبقا في فاتورة إجمالية: فوتر وصولاتها الأخرى في فاتورة إجمالية.", 409);
    }

    public Task<CustomerOrder> CreateCustomerOrderAsync(Scope scope, Guid commandId,
        NewCustomerOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Sell, commandId, "customer.order.created", request,
            async tx =>
            {
                CustomerOrder order = await CreateOrderCoreAsync(tx, scope, request, ct);
                return (order, order.Id);
            }, ct);

    private async Task<CustomerOrder> CreateOrderCoreAsync(IUnitOfWork tx, Scope scope,
        NewCustomerOrder request, CancellationToken ct, string? reuseNumber = null)
    {
        Customer customer = await tx.CustomerAsync(request.CustomerId, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        // An archived customer cannot receive a new order.
        ArchivingRules.RequireActive(customer);
        // A walk-in order is named for its own document: the guest's name when given;
        // a counter name never enters the customer registry.
        string docName = WalkInRules.Is(customer)
            ? WalkInRules.DocumentName(request.WalkInName, request.WalkInPhone) : customer.Name;
        // The draft is built from scratch with no existing document, at version 0.
        Draft draft = Rules.Draft(new SaveDraft(request.Id, 0, docName, request.Lines,
            customer.Id),
            previous: null);
        // Manual prices and discounts are authorised against the caller's scope before anything is
        // priced or written.
        DiscountRules.AuthorizePrice(scope, draft.Lines);
        var priced = await OrderPriceAsync(tx, draft, forUpdate: true, ct, IssueDate(request.Issue));
        IReadOnlyList<SaleLine> lines = priced.Lines;
        Totals total = priced.Totals;
        DateTimeOffset at = IssueDate(request.Issue);
        // A supplied number is reused as is, and no new "CC" number is drawn.
        string number = reuseNumber ?? await IssueNumberAsync(tx, "CC", request.Issue,
            () => CustomerNumberAsync(tx, "CC", at, ct), ct);
        CustomerOrder order = new(request.Id, number, customer.Id, docName,
            at, "Ordered", 1, lines,
            new QuoteTotals(total.NetMinor, total.TaxMinor, total.TotalMinor, total.Rates),
            PricingMode: DocMode(await DocPricingAsync(tx, ct)), PaymentMode: PaymentModes.Check(request.PaymentMode));
        await tx.AddCustomerOrderAsync(order, ct);
        // The idempotency record is journalled by the same transaction — a crash
        // after the insert replays this result instead of creating a second order.
        _faults.Hit("after-customer-order");
        // The same below-average confirmation as sales, on the customer side of the chain.
        await BelowCostAsync(tx, scope, lines, order.Number, order.CustomerName, false, ct: ct);
        return order;
    }

    public Task<CustomerOrder> CreateCustomerOrderFromQuoteAsync(Scope scope, Guid commandId,
        OrderFromQuote request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Sell, commandId, "customer.order.from-quote", request,
            async tx =>
            {
                CustomerOrder order = await OrderFromQuoteCoreAsync(tx, scope, request, ct);
                // A walk-in customer never ships goods, so the pair (walk-in + order) is refused here.
                if (await WalkInAsync(tx, order.CustomerId, ct))
                    throw WalkInRules.DeliveryRefused();
                return (order, order.Id);
            }, ct);

    /// <summary>The quote-to-order core: the quote seals itself toward its order and keeps its own
    /// price conditions.</summary>
    private async Task<CustomerOrder> OrderFromQuoteCoreAsync(IUnitOfWork tx, Scope scope,
        OrderFromQuote request, CancellationToken ct)
    {
        // The order id comes from the caller, so an empty id is refused before anything is read.
        if (request.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Identifiant de commande requis. / معرف الطلبية مطلوب.", 422);
        Quote quote = await tx.QuoteAsync(request.QuoteId, true, ct)
            ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404);
        // The quote must be issued and still at the version the caller saw.
        QuoteRules.RequireIssued(quote, request.ExpectedQuoteVersion);
        DateTimeOffset now = _timeProvider.GetUtcNow();
        // The expiry is checked against the clock reading taken just above, and the same instant
        // becomes the order's date.
        QuoteRules.RequireValid(quote.ValidUntil, now);
        ArchivingRules.RequireActive(await tx.CustomerAsync(quote.CustomerId, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404));
        // A frozen-price line carries a ceiling; an order opened past an expired ceiling is refused here.
        await CheckFrozenCeilingsAsync(tx, quote.Lines, ct);
        string number = await CustomerNumberAsync(tx, "CC", now, ct);
        // The order copies the quote's lines, totals and price conditions as they are, with no
        // repricing.
        CustomerOrder order = new(request.Id, number, quote.CustomerId, quote.CustomerName,
            now, "Ordered", 1, [.. quote.Lines], quote.Totals, quote.Id,
            PricingMode: quote.PricingMode, PaymentMode: quote.PaymentMode);
        await tx.AddCustomerOrderAsync(order, ct);
        // The quote is sealed under its own expected version. A second conversion of the same
        // quote then fails instead of producing two orders.
        await tx.UpdateQuoteAsync(quote with { Status = "Ordered",
            Version = quote.Version + 1, OrderId = order.Id }, quote.Version, ct);
        // After the two rows above (order and quote seal) — a fault here must
        // produce 'command committed → replay returns the same order'.
        _faults.Hit("after-customer-order");
        return order;
    }

    public Task<CustomerDelivery> DeliverCustomerOrderAsync(Scope scope, Guid commandId,
        DeliverCustomerOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Sell, commandId, "customer.order.delivered", request,
            async tx =>
            {
                CustomerDelivery delivery = await DeliverCoreAsync(tx, scope, request, ct);
                // A delivery note against an anonymous guest is refused at issue.
                if (await WalkInAsync(tx, delivery.CustomerId, ct))
                    throw WalkInRules.DeliveryRefused();
                return (delivery, delivery.Id);
            }, ct);

    private async Task<CustomerDelivery> DeliverCoreAsync(IUnitOfWork tx, Scope scope,
        DeliverCustomerOrder request, CancellationToken ct, bool driver = false, DocumentIssue issue = null, Guid? containerSource = null, IReadOnlyList<SaleSerial> serials = null, string reuseNumber = null)
    {
        // Serials passed in by an internal caller take precedence over those in the request.
        serials ??= request.Serials;
        // A replacement for a source delivery cannot also carry its own container preferences.
        if (containerSource is not null && request.ContainerPreferences is { Count: > 0 }) throw ContainerRules.PreferenceInvalid();
        CustomerOrder order = await tx.CustomerOrderAsync(request.OrderId, true, ct)
            ?? throw new RuleException("CUSTOMER_ORDER_NOT_FOUND", "Commande client introuvable. / طلبية الزبون غير موجودة.", 404);
        IReadOnlyList<CustomerDelivery> delivered0 = await tx.CustomerDeliveriesAsync(order.Id, ct);
        Dictionary<Guid, long> delivered = CustomerOrderRules.Delivered(order, delivered0);
        // Once a note of the order carries serials, a further note without serials is refused.
        bool serialized = serials is null &&
            (await tx.CustomerDeliveriesAsync(order.Id, ct)).Any(HasDeliverySerials);
        if (serialized)
            throw DeliverySerialPath();
        IReadOnlyList<CustomerDeliveryLine> lines = CustomerOrderRules.Delivery(request, order, delivered);
        // The delivery's own reality check — a product changed since the order changes what would
        // ship, so it refuses here instead.
        foreach (CustomerDeliveryLine line in lines.OrderBy(l => l.ProductId))
        {
            Product product = await tx.ProductAsync(line.ProductId, true, ct)
                ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            if (product.Unit != line.Unit || product.TrackStock != line.TrackStock)
                throw new RuleException("ORDER_PRODUCT_CHANGED", "La nature ou l’unité de l’article a changé. / تغيرت طبيعة المادة أو وحدتها.", 409);
        }
        IReadOnlyList<SerialNumber>? selected = serials is null ? null
            : await SelectDeliverySerialsAsync(tx, scope, lines, serials, ct);
        // The check runs only when serials were actually selected. An empty selection skips it.
        if (selected is { Count: > 0 } && (await tx.CustomerOrderInvoicesAsync(order.Id, ct))
                .Any(s => !s.CustomerDeliveryId.HasValue))
            // An already-issued whole invoice leaves nothing to deliver with serials.
            throw DeliverySerialPath();
        DateTimeOffset at = IssueDate(issue);
        string number = reuseNumber ?? await IssueNumberAsync(tx, "BL", issue, () => CustomerNumberAsync(tx, "BL", at, ct), ct);
        // The delivery id is generated here, not taken from the request.
        Guid deliveryId = Guid.NewGuid();
        CustomerDelivery delivery = new(deliveryId, order.Id, order.CustomerId,
            order.CustomerName, number,
            string.IsNullOrWhiteSpace(request.Reference) ? number : Rules.Text(request.Reference, "Référence de livraison", 80),
            at, lines, selected?.Select(s => new DeliverySerial(s.ProductId, s.Id, s.Serial, s.Serial2, NextDeliverySerialVersion(s.Version))).ToArray());
        if (request.ContainerPreferences is { Count: > 0 })
            await tx.PrepareContainerPreferencesAsync(delivery.Id, "CustomerDelivery",
                request.ContainerPreferences,
                lines.Where(l => l.TrackStock).Select(l => new DeliveryQuantity(l.ProductId, l.QuantityMilli)).ToArray(), ct);
        await tx.AddCustomerDeliveryAsync(delivery, ct);
        // The containers replacing a source delivery's containers re-point their references here.
        if (containerSource is { } sourceBl) tx.BindContainerReplacement(sourceBl, delivery.Id);
        // Shortages are approved before any stock movement is written, so a refusal leaves stock
        // untouched.
        await ApproveShortagesAsync(tx, scope,
            lines.Where(l => l.TrackStock).Select(l => (l.ProductId, l.QuantityMilli)).ToArray(),
            "Delivery", delivery.Id, delivery.Number, at, scope.StockApproval, scope.StockConfirm, ct, driver: driver);
        // Only stock-tracked lines move stock. The negative quantity takes the delivered amount
        // out of stock, and the loop keeps the same product-id order as the check above.
        foreach (CustomerDeliveryLine line in lines.Where(l => l.TrackStock).OrderBy(l => l.ProductId))
        {
            // Whole loop, not one line: a delivery's lines spanning two products must de-stock both.
            await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), line.ProductId,
                delivery.Id, "CustomerDelivery", -line.QuantityMilli,
                at, null), ct);
            _faults.Hit("after-customer-delivery-line");
        }
        _faults.Hit("after-customer-delivery-stock");
        // Serials are marked only after the stock movements, and only when a selection was made.
        if (selected is not null) await MarkDeliverySerialsAsync(tx, scope, delivery, selected, ct);
        // The new note's quantities are added to the earlier totals before the status is decided.
        // This step needs every delivered product to already be a key in the dictionary.
        foreach (CustomerDeliveryLine line in lines) delivered[line.ProductId] += line.QuantityMilli;
        // Complete only when every order line's delivered total equals its ordered quantity
        // exactly. For example, an order line of 5000 milli delivered as 2000 then 3000 becomes
        // "Delivered", while 2000 alone leaves the order "PartiallyDelivered". The indexer
        // requires that Delivered returned a key for each product on the order.
        bool complete = order.Lines.All(l => delivered[l.ProductId] == l.QuantityMilli);
        // The version read with the order is passed as the expected version, so a concurrent
        // change to the order between that read and this write makes the update fail instead of
        // overwriting it.
        await tx.UpdateCustomerOrderAsync(order with
        {
            Status = complete ? "Delivered" : "PartiallyDelivered",
            Version = order.Version + 1
        }, order.Version, ct);
        return delivery;
    }
}
