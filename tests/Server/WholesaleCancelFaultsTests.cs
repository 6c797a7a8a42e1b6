/*
 * Creates a wholesale order on a private server through api/save-gros-order, cancels it with
 * api/cancel-gros-order, and checks that the order in the cancel reply is Closed and has the same
 * version as the order read back from api/customer-orders. The delivery date comes from the
 * server's api/gros-logistics answer, and the cancel passes back the logistics version from the
 * save reply.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Cancelling a wholesale order answers with the order as it was closed.</summary>
[Collection(ServerCollection.Name)]
public sealed class WholesaleCancelFaultsTests(ServerFixture fx)
{
    [Fact]
    public async Task Cancelled_order_row_carries_the_closed_customer_order()
    {
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var product = await SalesSteps.ProductAsync(c, "Sac de ciment", 80_000);
        var customer = await SalesSteps.CustomerAsync(c, "Quincaillerie Gros");
        // Today is read from the server rather than the local clock, so the delivery date is one
        // the server counts as today.
        var today = DateOnly.Parse((await c.GetJson("api/gros-logistics")).Str("today")!);
        var order = Guid.NewGuid();
        var row = await c.PostJson("api/save-gros-order", SalesSteps.Cmd(new { id = order, customerId = customer, deliveryDate = today, pay = "cod",
            lines = new[] { new { productId = product, quantityMilli = 1_000, productVersion = 1 } }, note = "", expectedLogisticsVersion = 0 }));
        Assert.True(row.Status == HttpStatusCode.OK, row.ToString());
        var cancelled = await c.PostJson("api/cancel-gros-order", SalesSteps.Cmd(new { orderId = order,
            expectedVersion = row.Json.GetProperty("logistics").GetProperty("version").GetInt32(), action = "cancel" }));
        Assert.True(cancelled.Status == HttpStatusCode.OK, cancelled.ToString());
        var answered = cancelled.Json.GetProperty("order");
        var stored = (await c.GetJson($"api/customer-orders/{answered.GetProperty("id").GetGuid()}")).Json.GetProperty("order");
        Assert.Equal("Closed", answered.GetProperty("status").GetString());
        // Equal versions mean the reply shows the order as stored after closing.
        Assert.Equal(stored.GetProperty("version").GetInt32(), answered.GetProperty("version").GetInt32());
    }
}
