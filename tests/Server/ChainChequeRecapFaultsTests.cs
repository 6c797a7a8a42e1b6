using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>A cheque that paid an invoice corrected twice comes back unpaid: each transfer edge of the chain is
/// undone for its own amount.</summary>
[Collection(ServerCollection.Name)]
public sealed class ChainChequeRecapFaultsTests(ServerFixture fx)
{
    [Fact]
    public async Task Rejected_cheque_is_recalled_along_each_transfer_of_a_twice_corrected_invoice()
    {
        var c = await fx.Server.SignInAsync();
        var product = await c.OpProductAsync(10_000, priceMinor: 10_000);
        var customer = await c.OpCustomerAsync();
        var order = (await c.OpOk("api/customer-orders", new { id = Guid.NewGuid(), customerId = customer,
            lines = new[] { new { productId = product, quantityMilli = 4000, productVersion = 1 } } })).Json.GetProperty("id").GetGuid();
        await c.OpOk("api/customer-orders/deliver", new { orderId = order, expectedVersion = 1, reference = "BL-1", lines = new[] { new { productId = product, quantityMilli = 4000 } } });
        await c.OpOk("api/customer-orders/invoice", new { orderId = order, expectedVersion = 2 });
        var invoice = (await c.OpGet($"api/sales-chain/{order}?kind=Order")).Json.GetProperty("invoices")[0].GetProperty("id").GetGuid();
        var cheque = (await c.OpOk("api/customer-payments", new { saleId = invoice, amountMinor = 20_000, method = "Cheque" })).Json.GetProperty("id").GetGuid();
        // Two corrections move the cheque's 20 000 from the invoice to the first replacement, then on to the second.
        async Task<Guid> CorrectAsync(Guid source, long milli)
        {
            var snapshot = (await c.OpGet($"api/sales-chain/{source}?kind=Order")).Json.OpStr("snapshot");
            var doc = new { id = Guid.NewGuid(), kind = "Order", customerId = customer, lines = new[] { new { productId = product, quantityMilli = milli, productVersion = 1 } } };
            object Edit(string? planHash) => new { kind = "Order", sourceId = source, snapshot, quoteId = (Guid?)null, document = doc, reason = "Erreur de quantité", planHash };
            var plan = await c.PostJson("api/preview-sales-chain", Edit(null));
            SalesSteps.Ok(plan);
            return (await c.OpOk("api/correct-sales-chain", Edit(plan.Json.OpStr("planHash")))).Json.GetProperty("orderId").GetGuid();
        }
        await CorrectAsync(await CorrectAsync(order, 6000), 3000);
        async Task<long> Due() => (await c.OpGet($"api/customers/{customer}/account")).Json.OpLong("dueMinor");
        Assert.Equal(35_700 - 20_000, await Due());

        var rejected = await c.OpCmd("api/reject-customer-cheque", new { payments = new[] { new { saleId = invoice, paymentId = cheque } }, reason = "Sans provision" });
        SalesSteps.Ok(rejected);
        Assert.Equal(35_700, await Due());
    }
}
