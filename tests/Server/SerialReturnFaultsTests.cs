/*
 * Checks that a credit note with restock on an invoiced delivery takes back the serial the caller
 * chooses. A serial-tracked product is delivered against a customer order and the delivery is
 * invoiced into a sale. The credit's preview then supplies the serial option, and the credit names
 * that serial by its id and version.
 */
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Identified returns of serial-tracked devices on an invoiced delivery.</summary>
[Collection(ServerCollection.Name)]
public sealed class SerialReturnFaultsTests(ServerFixture fx)
{
    /// <summary>
    /// Awaits the call and checks the reply with SalesSteps.Ok before returning it.
    /// </summary>
    static async Task<Reply> Ok(Task<Reply> call) { var r = await call; SalesSteps.Ok(r); return r; }

    [Fact]
    public async Task Credit_with_restock_takes_back_the_chosen_serial_of_an_invoiced_delivery()
    {
        var c = await fx.Server.SignInAsync();
        var p = await SalesSteps.ProductAsync(c, "Téléphone Y", 3_000_000, stockMilli: 2000);
        // A random prefix makes serials A and B unique to this run.
        var sn = "IM" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();
        await Ok(c.PostJson("api/set-serial-tracking", SalesSteps.Cmd(new { productId = p, enabled = true, warrantyMonths = 12 })));
        await Ok(c.PostJson("api/register-serials", SalesSteps.Cmd(new { productId = p, serials = new[] { sn + "A", sn + "B" }, origin = "Stock initial" })));
        async Task<JsonElement> Serial() => (await c.GetJson($"api/serial-trace?serial={sn}A")).Json[0].GetProperty("serial");
        var serialId = (await Serial()).GetProperty("id").GetGuid();
        var customer = await SalesSteps.CustomerAsync(c, "Téléphonie Blida");
        var orderId = Guid.NewGuid();
        await Ok(c.PostJson("api/customer-orders", SalesSteps.Cmd(new { id = orderId, customerId = customer, lines = new[] { new { productId = p, quantityMilli = 1000, productVersion = 1 } } })));
        var deliveryId = (await Ok(c.PostJson("api/customer-orders/deliver", SalesSteps.Cmd(new { orderId, expectedVersion = 1, reference = "BL-Y",
            lines = new[] { new { productId = p, quantityMilli = 1000 } }, serials = new[] { new { productId = p, serial = sn + "A", serialId } } })))).Json.GetProperty("id").GetGuid();
        // Invoicing the delivery yields the sale that the credit refers to.
        var saleId = (await Ok(c.PostJson("api/customer-deliveries/invoice", SalesSteps.Cmd(new { deliveryId })))).Json.GetProperty("id").GetGuid();
        object Credit(object? identification) => new { saleId, expectedCreditedMinor = 0, reference = "AV-Y", reason = "Écran défectueux",
            lines = new[] { new { productId = p, quantityMilli = 1000 } }, restock = true, identification };
        // The preview runs without identification, only to list the serials that may come back.
        var preview = (await Ok(c.PostJson("api/customer-credits/preview", Credit(null)))).Json;
        var option = preview.GetProperty("returnIdentities")[0].GetProperty("serials")[0];
        // The chosen serial is named with the version from the preview; no lots are returned.
        await Ok(c.PostJson("api/customer-credits", SalesSteps.Cmd(Credit(new { saleId,
            serials = new[] { new { id = option.GetProperty("id").GetGuid(), expectedVersion = option.GetProperty("version").GetInt32() } }, lots = Array.Empty<object>() }))));
        // Stock went from 2000 to 1000 on delivery and is back at 2000, with serial A InStock.
        Assert.Equal((2000L, "InStock"), (await SalesSteps.StockAsync(c, p), (await Serial()).GetProperty("status").GetString()));
    }
}
