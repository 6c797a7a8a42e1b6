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
        var (product, customer, order) = await ChainPurchaseFaultsTests.InvoicedOrderAsync(c);
        var invoice = (await c.OpGet($"api/sales-chain/{order}?kind=Order")).Json.GetProperty("invoices")[0].GetProperty("id").GetGuid();
        var cheque = (await c.OpOk("api/customer-payments", new { saleId = invoice, amountMinor = 20_000, method = "Cheque" })).Json.GetProperty("id").GetGuid();
        // Two corrections move the cheque's 20 000 from the invoice to the first replacement, then on to the second.
        async Task<Guid> CorrectAsync(Guid source, long milli) => (await ChainPurchaseFaultsTests.CorrectOrderAsync(c, customer, product, source, milli)).Next;
        await CorrectAsync(await CorrectAsync(order, 6000), 3000);
        async Task<long> Due() => (await c.OpGet($"api/customers/{customer}/account")).Json.OpLong("dueMinor");
        Assert.Equal(35_700 - 20_000, await Due());

        var rejected = await c.OpCmd("api/reject-customer-cheque", new { payments = new[] { new { saleId = invoice, paymentId = cheque } }, reason = "Sans provision" });
        SalesSteps.Ok(rejected);
        Assert.Equal(35_700, await Due());
    }
}
