/*
 * Drives the server's HTTP API from a signed-in client to check two flows. In the first, a
 * delivered and invoiced order is corrected twice. Each correction is previewed, and then applied
 * with the preview's plan hash and the chain's snapshot. Each step returns a replacement order,
 * which the next correction takes as its source. In the second, a supplier payment, its invoice
 * and a warehouse transfer are cancelled through one endpoint, and a repeat or a reversal is
 * refused. InvoicedOrderAsync and CorrectOrderAsync are internal static so
 * ChainChequeRecapFaultsTests can build the same chain.
 */
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>The sales chain preview and a quantity correction of a delivered and
/// invoiced chain; the cancellation of a supplier payment and of a plain transfer.</summary>
[Collection(ServerCollection.Name)]
public sealed class ChainPurchaseFaultsTests(ServerFixture fx)
{
    [Fact]
    public async Task Delivered_invoiced_chain_is_previewed_then_corrected_up_and_down()
    {
        var c = await fx.Server.SignInAsync();
        var (product, customer, order) = await InvoicedOrderAsync(c);
        // Preview (read-only), then the correction that carries its plan hash; the replacement chain is corrected again.
        async Task<Guid> CorrectAsync(Guid source, long milli, long total)
        {
            var (plan, next) = await CorrectOrderAsync(c, customer, product, source, milli);
            // Pairing the kind with each amount makes a failing assertion name the change that
            // differs. Every change must land on the new invoice total.
            Assert.All(plan.Json.GetProperty("changes").EnumerateArray(), x => Assert.Equal((x.OpStr("kind"), total), (x.OpStr("kind"), x.OpLong("afterMinor"))));
            var chain = (await c.OpGet($"api/sales-chain/{next}?kind=Order")).Json;
            Assert.Equal(milli, chain.GetProperty("deliveries").EnumerateArray().Single().GetProperty("lines")[0].OpLong("quantityMilli"));
            var invoice = chain.GetProperty("invoices").EnumerateArray().Single();
            Assert.Equal((milli, total), (invoice.GetProperty("lines")[0].OpLong("quantityMilli"), invoice.GetProperty("totals").OpLong("totalMinor")));
            // The product starts with 10 000 milli in stock. After a correction only the corrected
            // quantity is out, so 6 000 leaves 4 000 and 3 000 leaves 7 000.
            Assert.Equal(10_000 - milli, await c.OpStockAsync(product));
            return next;
        }
        // The order is corrected up from 4 to 6 units: 6 × 10 000 plus 19 % is 71 400. The
        // replacement is then corrected down to 3 units, which gives 35 700.
        await CorrectAsync(await CorrectAsync(order, 6000, 71_400), 3000, 35_700);
    }

    /// <summary>A customer order of 4 units at 10 000 (VAT 19 %), delivered and invoiced.</summary>
    internal static async Task<(Guid Product, Guid Customer, Guid Order)> InvoicedOrderAsync(HttpClient c)
    {
        var product = await c.OpProductAsync(10_000, priceMinor: 10_000);
        var customer = await c.OpCustomerAsync();
        var order = (await c.OpOk("api/customer-orders", new { id = Guid.NewGuid(), customerId = customer,
            lines = new[] { new { productId = product, quantityMilli = 4000, productVersion = 1 } } })).Json.GetProperty("id").GetGuid();
        // The order is created at version 1, and delivering it brings it to version 2, which the
        // invoice call must quote.
        await c.OpOk("api/customer-orders/deliver", new { orderId = order, expectedVersion = 1, reference = "BL-1", lines = new[] { new { productId = product, quantityMilli = 4000 } } });
        await c.OpOk("api/customer-orders/invoice", new { orderId = order, expectedVersion = 2 });
        return (product, customer, order);
    }

    /// <summary>Previews the order chain's quantity correction, then runs it with the plan hash; returns the preview and the
    /// replacement order.</summary>
    internal static async Task<(Reply Plan, Guid Next)> CorrectOrderAsync(HttpClient c, Guid customer, Guid product, Guid source, long milli)
    {
        // The snapshot read from the chain goes into both requests, along with one shared document
        // object, so the preview and the correction describe the same edit.
        var snapshot = (await c.OpGet($"api/sales-chain/{source}?kind=Order")).Json.OpStr("snapshot");
        var doc = new { id = Guid.NewGuid(), kind = "Order", customerId = customer, lines = new[] { new { productId = product, quantityMilli = milli, productVersion = 1 } } };
        // A null plan hash marks the preview request. The correction sends the hash that the
        // preview returned.
        object Edit(string? planHash) => new { kind = "Order", sourceId = source, snapshot, quoteId = (Guid?)null, document = doc, reason = "Erreur de quantité", planHash };
        var plan = await c.PostJson("api/preview-sales-chain", Edit(null));
        SalesSteps.Ok(plan);
        return (plan, (await c.OpOk("api/correct-sales-chain", Edit(plan.Json.OpStr("planHash")))).Json.GetProperty("orderId").GetGuid());
    }

    [Fact]
    public async Task Supplier_payment_then_its_invoice_and_a_plain_transfer_are_cancelled()
    {
        var c = await fx.Server.SignInAsync();
        var supplier = await c.OpSupplierAsync();
        var product = await c.OpProductAsync(5000);
        // The invoice number gets a random suffix so that runs on the shared server don't reuse
        // it. Two units at 5 000 with no tax make a 10 000 invoice, which the payment covers in
        // full.
        var invoice = (await c.OpOk("api/purchase-documents", new { id = Guid.NewGuid(), kind = "Receipt", supplierId = supplier, reference = "BL-9",
            invoiceNumber = "FA-" + Guid.NewGuid().ToString("N")[..6], lines = new[] { new { productId = product, quantityMilli = 2000, unitCostMinor = 5000, taxBps = 0 } } })).Json.GetProperty("invoiceId").GetGuid();
        var payment = (await c.OpOk("api/supplier-payments", new { id = Guid.NewGuid(), invoiceId = invoice, amountMinor = 10_000, method = "Transfer", reference = "VIR-9" })).Json.GetProperty("id").GetGuid();
        Task<Reply> Cancel(string kind, Guid id) => c.OpCmd("api/annulations-achats", new { kind, id, reason = "Erreur de saisie" });
        SalesSteps.Ok(await Cancel("SupplierPayment", payment));
        // Cancelling a second time is refused, not repeated.
        Assert.Equal("ALREADY_CANCELLED", (await Cancel("SupplierPayment", payment)).Code);
        // With its payment cancelled, the invoice is back to Unpaid. Only then is the invoice
        // itself cancelled.
        Assert.Equal("Unpaid", (await c.OpGet($"api/suppliers/{supplier}")).Json.GetProperty("invoices")[0].OpStr("status"));
        SalesSteps.Ok(await Cancel("SupplierInvoice", invoice));

        // A plain transfer (no identities) goes back to its departure depot by a linked transfer.
        var depot = Guid.NewGuid();
        // The depot code is taken from the new id so that each run creates a distinct code.
        await c.OpOk("api/warehouses", new { id = depot, expectedVersion = 0, action = "Create", code = "D" + depot.ToString("N")[..6].ToUpperInvariant(), name = "Dépôt annulation" });
        var transfer = (await c.OpOk("api/warehouses/transfer", new { id = Guid.NewGuid(), fromWarehouseId = Guid.Empty, toWarehouseId = depot, reason = "Réassort",
            lines = new[] { new { productId = product, quantityMilli = 2000 } } })).Json.GetProperty("id").GetGuid();
        // The transfer moved both units out of the Guid.Empty warehouse into the new depot. Its
        // cancellation must bring the depot's stock of the product back to 0.
        var cancelled = await Cancel("Transfer", transfer);
        SalesSteps.Ok(cancelled);
        Assert.StartsWith("TR-", cancelled.Json.GetProperty("cancel").OpStr("reversalNumber"));
        Assert.Equal(0, (await c.OpGet($"api/warehouses/{depot}/stock")).Json.EnumerateArray().Where(l => l.GetProperty("productId").GetGuid() == product).Sum(l => l.OpLong("quantityMilli")));
        Assert.Equal("ALREADY_CANCELLED", (await Cancel("Transfer", transfer)).Code);
        // The reversal transfer can't be cancelled in its turn.
        Assert.Equal("IS_REVERSAL", (await Cancel("Transfer", cancelled.Json.GetProperty("cancel").GetProperty("reversalId").GetGuid())).Code);
    }
}
