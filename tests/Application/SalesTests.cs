/*
 * Sales tests drive catalogue, till, returns, customer accounts, quotes, orders, idempotent
 * commands, permissions and versions through the shared LabCommerce fixture. Because the database
 * is shared across the class, each test makes its own product or customer, and day totals are
 * compared as before/after differences. Money is in minor units and quantities in thousandths, so
 * a line total is price × quantity / 1000: 3000 thousandths at 1500 gives 4500. Refusals are
 * checked by their RuleException code (and status where it matters), then by a stock read showing
 * nothing moved.
 */
using Evsaria.Core;
using Xunit;

namespace Evsaria.Application.Tests;

/// <summary>Catalogue, till, customers and receivables, quotes, orders, and the command rules they rest on.</summary>
public class SalesTests(LabCommerce lab) : IClassFixture<LabCommerce>
{
    readonly Commerce svc = lab.Commerce;

    [Fact]
    public async Task Catalogue_a_created_product_is_found_by_search_with_its_opening_stock()
    {
        // Price 12500 minor, opening stock 24000 thousandths; both must come back unchanged from
        // search.
        var p = await lab.ProductAsync(12500, 24000);
        var found = Assert.Single(await svc.SearchAsync(lab.Manager, p.Reference));
        Assert.Equal((p.Id, 12500L, 24000L), (found.Id, found.PriceMinor, found.StockMilli));
        Assert.Empty(await svc.SearchAsync(lab.Manager, "AUCUN-ARTICLE-DE-CE-NOM"));
        // A 101-character query is refused with QUERY_TOO_LONG instead of returning nothing.
        Assert.Equal("QUERY_TOO_LONG", (await Assert.ThrowsAsync<RuleException>(() => svc.SearchAsync(lab.Manager, new string('x', 101)))).Code);
    }

    [Fact]
    public async Task Till_checkout_posts_the_sale_takes_the_stock_and_counts_in_the_day_view()
    {
        var p = await lab.ProductAsync(1500, 10000);
        // The day view is read first because other tests in the class may already have posted
        // tickets.
        var before = await svc.CaisseDayAsync(lab.Manager, true);
        // 3000 thousandths at 1500 is 4500; receiving exactly 4500 leaves 0 due, and stock falls
        // from 10000 to 7000.
        var sale = await lab.CheckoutAsync(await lab.DraftAsync(p, 3000), 4500);
        Assert.Equal(("Posted", 4500L, 0L), (sale.Status, sale.Totals.TotalMinor, sale.Totals.DueMinor));
        Assert.Equal(7000, await lab.StockAsync(p.Id));
        var after = await svc.CaisseDayAsync(lab.Manager, true);
        // The checkout adds exactly one ticket and 4500 to the day, whatever was there before.
        Assert.Equal((before.Tickets + 1, before.TotalMinor + 4500), (after.Tickets, after.TotalMinor));
        // A walk-in basket cannot leave a balance.
        var e = await Assert.ThrowsAsync<RuleException>(async () => await lab.CheckoutAsync(await lab.DraftAsync(p, 1000), 0));
        Assert.Equal("CUSTOMER_ACCOUNT_REQUIRED", e.Code);
        Assert.Equal(7000, await lab.StockAsync(p.Id));
    }

    [Fact]
    public async Task Till_a_pos_return_puts_stock_back_and_its_reversal_takes_it_out_again()
    {
        var p = await lab.ProductAsync(2000, 5000);
        // Selling 3000 of 5000 leaves 2000; returning 4000 would exceed the 3000 sold.
        var sale = await lab.CheckoutAsync(await lab.DraftAsync(p, 3000), 6000);
        var e = await Assert.ThrowsAsync<RuleException>(() => svc.ReceivePosReturnAsync(lab.Manager, Guid.NewGuid(),
            new ReceivePosReturn(sale.Id, "RET-TROP", "Trop rendu", [new DeliveryQuantity(p.Id, 4000)])));
        Assert.Equal("OVER_RETURN", e.Code);
        Assert.Equal(2000, await lab.StockAsync(p.Id));
        var ret = await svc.ReceivePosReturnAsync(lab.Manager, Guid.NewGuid(),
            new ReceivePosReturn(sale.Id, "RET-1", "Article défectueux", [new DeliveryQuantity(p.Id, 1000)]));
        Assert.Equal(1000, Assert.Single(ret.Lines).QuantityMilli);
        // Returning 1000 raises stock from 2000 to 3000.
        Assert.Equal(3000, await lab.StockAsync(p.Id));
        Assert.Equal(ret.Id, Assert.Single(await svc.PosReturnsAsync(lab.Manager, sale.Id)).Id);
        var reversal = await svc.ReversePosReturnAsync(lab.Manager, Guid.NewGuid(), new ReversePosReturn(sale.Id, ret.Id, "Erreur de saisie"));
        Assert.Equal(ret.Id, reversal.ReturnId);
        // Reversing the return takes the 1000 out again, back to 2000.
        Assert.Equal(2000, await lab.StockAsync(p.Id));
        // A second reversal of the same return is refused with POS_RETURN_REVERSED.
        var twice = await Assert.ThrowsAsync<RuleException>(() => svc.ReversePosReturnAsync(lab.Manager, Guid.NewGuid(), new ReversePosReturn(sale.Id, ret.Id, "Encore")));
        Assert.Equal("POS_RETURN_REVERSED", twice.Code);
    }

    [Fact]
    public async Task Customers_a_credit_sale_is_due_on_the_account_until_paid_and_the_statement_agrees()
    {
        var c = await lab.CustomerAsync();
        Assert.Contains(await svc.CustomersAsync(lab.Manager), x => x.Id == c.Id);
        var p = await lab.ProductAsync(10000, 5000);
        // With a customer attached, receiving 0 is allowed: 2000 thousandths at 10000 leaves 20000
        // due on the account.
        var sale = await lab.CheckoutAsync(await lab.DraftAsync(p, 2000, c.Id), 0);
        Assert.Equal((c.Id, 20000L), (sale.CustomerId, sale.Totals.DueMinor));
        Assert.Equal(20000, (await svc.CustomerAccountAsync(lab.Manager, c.Id)).DueMinor);

        var paid = await svc.ReceiveCustomerPaymentAsync(lab.Manager, Guid.NewGuid(), new ReceiveCustomerPayment(sale.Id, 15000, "Transfer"));
        Assert.Equal(15000, paid.AmountMinor);
        // After 15000 paid, 5000 remains; 5001 is one over and is refused.
        var over = await Assert.ThrowsAsync<RuleException>(() =>
            svc.ReceiveCustomerPaymentAsync(lab.Manager, Guid.NewGuid(), new ReceiveCustomerPayment(sale.Id, 5001, "Transfer")));
        Assert.Equal("OVERPAYMENT", over.Code);

        var account = await svc.CustomerAccountAsync(lab.Manager, c.Id);
        Assert.Equal((5000L, 15000L), (account.DueMinor, Assert.Single(account.Sales).PaidMinor));
        var statement = await svc.CustomerStatementAsync(lab.Manager, c.Id);
        // The statement agrees with the account: 20000 invoiced − 15000 paid = 5000 due.
        Assert.Equal((20000L, 15000L, 5000L), (statement.InvoicedMinor, statement.PaidMinor, statement.DueMinor));
    }

    [Fact]
    public async Task Quotes_an_accepted_quote_opens_its_basket_once_and_checks_out_as_its_sale()
    {
        var c = await lab.CustomerAsync();
        var p = await lab.ProductAsync(3000, 10000);
        // 4000 thousandths at 3000 gives a 12000 total; the validity date is set 15 days ahead.
        var quote = await svc.CreateQuoteAsync(lab.Manager, Guid.NewGuid(),
            new NewQuote(Guid.NewGuid(), c.Id, DateTimeOffset.UtcNow.AddDays(15), [new BasketLine(p.Id, 4000, p.Version)]));
        Assert.Equal(("Issued", 1, 12000L), (quote.Status, quote.Version, quote.Totals.TotalMinor));
        Assert.False(string.IsNullOrEmpty(quote.Number));

        // Accepting returns a draft linked back by QuoteId and moves the quote from version 1 to
        // 2.
        var draft = await svc.AcceptQuoteAsync(lab.Manager, Guid.NewGuid(), new AcceptQuote(quote.Id, quote.Version));
        Assert.Equal(quote.Id, draft.QuoteId);
        var accepted = await svc.QuoteAsync(lab.Manager, quote.Id);
        Assert.Equal(("Accepted", 2, (Guid?)draft.Id), (accepted.Status, accepted.Version, accepted.DraftId));
        // Accepting again from the version first read is refused.
        var again = await Assert.ThrowsAsync<RuleException>(() => svc.AcceptQuoteAsync(lab.Manager, Guid.NewGuid(), new AcceptQuote(quote.Id, quote.Version)));
        Assert.Equal("VERSION_CONFLICT", again.Code);

        var sale = await lab.CheckoutAsync(draft, 12000);
        Assert.Equal((quote.Id, 12000L), (sale.QuoteId, sale.Totals.TotalMinor));
        // Checking out the quote's draft takes 4000 from 10000, leaving 6000.
        Assert.Equal(6000, await lab.StockAsync(p.Id));
    }

    [Fact]
    public async Task Orders_deliveries_take_stock_until_the_order_is_delivered_then_it_is_invoiced()
    {
        var c = await lab.CustomerAsync();
        var p = await lab.ProductAsync(2500, 10000);
        // 5000 thousandths at 2500 gives 12500.
        var order = await svc.CreateCustomerOrderAsync(lab.Manager, Guid.NewGuid(),
            new NewCustomerOrder(Guid.NewGuid(), c.Id, [new BasketLine(p.Id, 5000, p.Version)]));
        Assert.Equal(("Ordered", 12500L), (order.Status, order.Totals.TotalMinor));

        // Delivering 2000 of 5000 leaves 3000 remaining, marks the order PartiallyDelivered and
        // lowers stock to 8000.
        await svc.DeliverCustomerOrderAsync(lab.Manager, Guid.NewGuid(), new DeliverCustomerOrder(order.Id, order.Version, "", [new DeliveryQuantity(p.Id, 2000)]));
        var progress = await svc.CustomerOrderProgressAsync(lab.Manager, order.Id);
        Assert.Equal("PartiallyDelivered", progress.Order.Status);
        Assert.Equal(3000, Assert.Single(progress.Remaining, r => r.ProductId == p.Id).QuantityMilli);
        Assert.Equal(8000, await lab.StockAsync(p.Id));
        // More than what remains to deliver is refused, and moves nothing.
        var over = await Assert.ThrowsAsync<RuleException>(() => svc.DeliverCustomerOrderAsync(lab.Manager, Guid.NewGuid(),
            new DeliverCustomerOrder(order.Id, progress.Order.Version, "", [new DeliveryQuantity(p.Id, 3001)])));
        Assert.Equal("OVER_DELIVERY", over.Code);
        Assert.Equal(8000, await lab.StockAsync(p.Id));
        // The version read after the first delivery is still accepted, because the refused
        // delivery did not bump it.
        var last = await svc.DeliverCustomerOrderAsync(lab.Manager, Guid.NewGuid(),
            new DeliverCustomerOrder(order.Id, progress.Order.Version, "BL client", [new DeliveryQuantity(p.Id, 3000)]));
        Assert.Equal(3000, Assert.Single(last.Lines).QuantityMilli);
        Assert.Equal(5000, await lab.StockAsync(p.Id));
        var delivered = (await svc.CustomerOrderProgressAsync(lab.Manager, order.Id)).Order;
        Assert.Equal("Delivered", delivered.Status);

        // Invoicing needs the version read after delivery; invoice total and due are the full
        // 12500, which the fresh customer's account then owes.
        var invoice = await svc.InvoiceCustomerOrderAsync(lab.Manager, Guid.NewGuid(), new InvoiceCustomerOrder(order.Id, delivered.Version));
        Assert.Equal(((Guid?)order.Id, 12500L, 12500L), (invoice.CustomerOrderId, invoice.Totals.TotalMinor, invoice.Totals.DueMinor));
        Assert.Equal(invoice.Id, Assert.Single(await svc.CustomerOrderInvoicesAsync(lab.Manager, order.Id)).Id);
        Assert.Equal(12500, (await svc.CustomerAccountAsync(lab.Manager, c.Id)).DueMinor);
    }

    [Fact]
    public async Task Commands_the_same_command_id_has_one_effect_and_with_another_payload_is_refused()
    {
        var command = Guid.NewGuid();
        var id = Guid.NewGuid();
        var request = new NewProduct(id, "IDEM-" + id.ToString("N")[..6], "Article rejoué", "pièce", true, 900, 400, 0, 3000, []);
        var first = await svc.CreateProductAsync(lab.Manager, command, request);
        // Replaying the same command id with the same payload returns the same result without a
        // second product.
        var again = await svc.CreateProductAsync(lab.Manager, command, request);
        Assert.Equal(first, again);
        Assert.Single(await svc.SearchAsync(lab.Manager, request.Reference));
        // Opening stock is 3000, not 6000: the replay had no effect.
        Assert.Equal(3000, await lab.StockAsync(id));
        // The same command id with a different price is refused with 409, and the stored price
        // stays 900.
        var e = await Assert.ThrowsAsync<RuleException>(() => svc.CreateProductAsync(lab.Manager, command, request with { PriceMinor = 901 }));
        Assert.Equal(("IDEMPOTENCY_CONFLICT", 409), (e.Code, e.Status));
        Assert.Equal(900, (await svc.ProductAsync(lab.Manager, id)).PriceMinor);
    }

    [Fact]
    public async Task Permissions_a_seller_sells_but_is_refused_the_manager_only_and_ungranted_operations()
    {
        var p = await lab.ProductAsync(1000, 2000);
        // A plain seller can build a basket and check it out.
        var draft = await svc.SaveDraftAsync(lab.Seller, Guid.NewGuid(),
            new SaveDraft(Guid.NewGuid(), 0, "Client comptoir", [new BasketLine(p.Id, 1000, p.Version)], PricingVersion: (await svc.PosPricingAsync(lab.Seller)).Version));
        var sale = await svc.CheckoutAsync(lab.Seller, Guid.NewGuid(), new Checkout(draft.Id, draft.Version, 1000, "Transfer"));
        Assert.Equal("Posted", sale.Status);

        var supplier = await Assert.ThrowsAsync<RuleException>(() => svc.CreateSupplierAsync(lab.Seller, Guid.NewGuid(),
            new NewSupplier(Guid.NewGuid(), "F-VEND", "Fournisseur du vendeur", "", "", null)));
        // Creating a supplier is refused to the seller with 403.
        Assert.Equal(("FORBIDDEN", 403), (supplier.Code, supplier.Status));
        var product = new NewProduct(Guid.NewGuid(), "VEND-" + Guid.NewGuid().ToString("N")[..6], "Article du vendeur", "pièce", true, 100, 50, 0, 0, []);
        Assert.Equal("FORBIDDEN", (await Assert.ThrowsAsync<RuleException>(() => svc.CreateProductAsync(lab.Seller, Guid.NewGuid(), product))).Code);
        // The refused product creation left nothing searchable.
        Assert.Empty(await svc.SearchAsync(lab.Manager, product.Reference));
        // The manager's grant opens the catalogue to that seller.
        await svc.CreateProductAsync(lab.Seller with { Grants = [Permission.ManageCatalog] }, Guid.NewGuid(), product);
        Assert.Single(await svc.SearchAsync(lab.Manager, product.Reference));
    }

    [Fact]
    public async Task Versions_a_stale_basket_or_product_version_is_refused()
    {
        var p = await lab.ProductAsync(1000, 5000);
        var draft = await lab.DraftAsync(p, 1000);
        var version = (await svc.PosPricingAsync(lab.Manager)).Version;
        // Saving over the basket from the version before it was created.
        var stale = await Assert.ThrowsAsync<RuleException>(() => svc.SaveDraftAsync(lab.Manager, Guid.NewGuid(),
            new SaveDraft(draft.Id, draft.Version - 1, "Client comptoir", [new BasketLine(p.Id, 2000, p.Version)], PricingVersion: version)));
        Assert.Equal("VERSION_CONFLICT", stale.Code);
        var checkout = await Assert.ThrowsAsync<RuleException>(() =>
            svc.CheckoutAsync(lab.Manager, Guid.NewGuid(), new Checkout(draft.Id, draft.Version + 1, 1000, "Transfer")));
        Assert.Equal("VERSION_CONFLICT", checkout.Code);
        var price = await Assert.ThrowsAsync<RuleException>(() => svc.SaveDraftAsync(lab.Manager, Guid.NewGuid(),
            new SaveDraft(Guid.NewGuid(), 0, "Client comptoir", [new BasketLine(p.Id, 1000, p.Version + 1)], PricingVersion: version)));
        Assert.Equal("PRICE_CHANGED", price.Code);
        // None of the refused calls moved stock, and the untouched draft still checks out: 1000
        // thousandths at 1000 is 1000 received.
        Assert.Equal(5000, await lab.StockAsync(p.Id));
        Assert.Equal("Posted", (await lab.CheckoutAsync(draft, 1000)).Status);
    }
}
