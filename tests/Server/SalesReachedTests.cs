/*
 * Drives the sales operations end to end over HTTP against the fixture's running server. Each test
 * signs in a fresh client, creates its own products and customers through SalesSteps, posts
 * commands, then asserts refusal codes, totals, versions and stock levels from the replies. Money
 * is in minor units and quantities in thousandths, so 1000 is one unit. Versions are threaded by
 * hand: in these tests each accepted change to an order or repair adds one to its version, so each
 * expectedVersion below counts the changes made before it.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>The sales-side operations of shared/UNREACHED.md part A, through their routes (Routes.Sales.cs).</summary>
[Collection(ServerCollection.Name)]
public sealed class SalesReachedTests(ServerFixture fx)
{
    /// <summary>
    /// Reads the created record's id from a reply; GetProperty throws if the body is not an object
    /// holding an "id".
    /// </summary>
    static Guid Id(Reply r) => r.Json.GetProperty("id").GetGuid();
    /// <summary>
    /// Awaits the call and checks the reply with SalesSteps.Ok before returning it, so a refused
    /// setup step shows up where it happens.
    /// </summary>
    static async Task<Reply> Ok(Task<Reply> call) { var r = await call; SalesSteps.Ok(r); return r; }

    /// <summary>A customer order of <paramref name="milli"/> delivered in full (with the chosen serials); the delivery's id.</summary>
    static async Task<Guid> DeliveredAsync(HttpClient c, Guid customer, Guid product, long milli, object[]? serials = null)
    {
        // The order is created at version 1, which is why the delivery that follows sends
        // expectedVersion 1; serials is sent as null when not given.
        var orderId = Guid.NewGuid();
        await Ok(c.PostJson("api/customer-orders", SalesSteps.Cmd(new { id = orderId, customerId = customer, lines = new[] { new { productId = product, quantityMilli = milli, productVersion = 1 } } })));
        return Id(await Ok(c.PostJson("api/customer-orders/deliver", SalesSteps.Cmd(new { orderId, expectedVersion = 1, reference = "BL-1",
            lines = new[] { new { productId = product, quantityMilli = milli } }, serials }))));
    }

    /// <summary>
    /// The sale is 3 units at 1 000 000 with 19 % tax, paid 3 570 000; one unit is credited,
    /// refunded, and then a later delivery is returned and the return reversed.
    /// </summary>
    [Fact]
    public async Task Customer_credit_note_refund_and_delivery_return_follow_the_sale()
    {
        var c = await fx.Server.SignInAsync();
        var p = await SalesSteps.ProductAsync(c, "Pneu 195/65", 1_000_000);
        var customer = await SalesSteps.CustomerAsync(c, "Garage Benali");
        var saleId = Id(await SalesSteps.SellAsync(c, p, 3000, 3_570_000, customer)); // 3 × 10 000,00 + 19 %, paid in full
        // A function rather than a value, so the preview and the real credit build the same body;
        // only the real one is wrapped by SalesSteps.Cmd. expectedCreditedMinor 0 states that
        // nothing has been credited on the sale yet.
        object Credit() => new { saleId, expectedCreditedMinor = 0, reference = "R1", reason = "Pneu défectueux", lines = new[] { new { productId = p, quantityMilli = 1000 } } };
        // The preview prices one unit back at its TTC total, and what becomes refundable with it.
        var preview = (await Ok(c.PostJson("api/customer-credits/preview", Credit()))).Json;
        var totals = preview.GetProperty("totals");
        // One unit credited: net 1 000 000, total 1 000 000 + 19 % = 1 190 000. The sale was paid
        // in full, so that same 1 190 000 becomes overpaid and refundable.
        Assert.Equal((1_000_000L, 1_190_000L, 1_190_000L), (totals.SalesLong("netMinor"), totals.SalesLong("totalMinor"), preview.SalesLong("refundableAfterMinor")));
        Assert.Equal(1_190_000, (await Ok(c.PostJson("api/customer-credits", SalesSteps.Cmd(Credit())))).Json.SalesLong("totalMinor"));
        // The overpayment the credit note leaves is the most that can be refunded.
        object Refund(long amount) => SalesSteps.Cmd(new { saleId, amountMinor = amount, method = "Cash", reason = "Remboursement" });
        // One minor unit above the overpayment is refused with OVER_REFUND; the exact amount is
        // then accepted.
        Assert.Equal("OVER_REFUND", (await c.PostJson("api/customer-refunds", Refund(1_190_001))).Code);
        await Ok(c.PostJson("api/customer-refunds", Refund(1_190_000)));
        var balance = (await c.GetJson($"api/sales/{saleId}/credit-balance")).Json;
        // After the refund: paid 3 570 000 − 1 190 000 = 2 380 000, credited 1 190 000, nothing
        // left to refund.
        Assert.Equal((2_380_000L, 1_190_000L, 0L), (balance.SalesLong("paidMinor"), balance.SalesLong("creditedMinor"), balance.SalesLong("refundableMinor")));

        // A customer return on a delivery puts the goods back in stock; its reversal takes them out again.
        var deliveryId = await DeliveredAsync(c, customer, p, 4000);
        // Stock after the sale of 3000 and this delivery of 4000. The return of 1500 lifts it to
        // 4500, and its reversal brings it back to 3000.
        Assert.Equal(3000, await SalesSteps.StockAsync(c, p));
        var returned = await Ok(c.PostJson("api/customer-returns", SalesSteps.Cmd(new { deliveryId, reference = "RET-1", reason = "Taille erronée",
            lines = new[] { new { productId = p, quantityMilli = 1500 } } })));
        Assert.Equal(4500, await SalesSteps.StockAsync(c, p));
        await Ok(c.PostJson("api/reverse-customer-return", SalesSteps.Cmd(new { deliveryId, returnId = Id(returned), reason = "Saisi par erreur" })));
        Assert.Equal(3000, await SalesSteps.StockAsync(c, p));
        // The reversal is listed under its delivery as a single entry.
        Assert.Equal(1, (await c.GetJson($"api/customer-return-reversals/{deliveryId}")).Json.GetArrayLength());
    }

    /// <summary>
    /// One of two registered serials is delivered. The return must name it, which raises the stock
    /// and puts the serial back InStock, and the reversal undoes both.
    /// </summary>
    [Fact]
    public async Task Delivered_serial_comes_back_by_its_identification_and_leaves_again_on_reversal()
    {
        var c = await fx.Server.SignInAsync();
        var p = await SalesSteps.ProductAsync(c, "Téléphone X", 3_000_000, stockMilli: 2000);
        // A random prefix keeps these serials apart from other tests on the shared server; the A
        // and B suffixes make two of them.
        var sn = "IM" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();
        await Ok(c.PostJson("api/set-serial-tracking", SalesSteps.Cmd(new { productId = p, enabled = true, warrantyMonths = 12 })));
        await Ok(c.PostJson("api/register-serials", SalesSteps.Cmd(new { productId = p, serials = new[] { sn + "A", sn + "B" }, origin = "Stock initial" })));
        // Looks up serial A through the trace route and takes the serial object of the first hit;
        // it is called again after each step to read the current status.
        async Task<JsonElement> Serial() => (await c.GetJson($"api/serial-trace?serial={sn}A")).Json[0].GetProperty("serial");
        var serialId = (await Serial()).GetProperty("id").GetGuid();
        var deliveryId = await DeliveredAsync(c, await SalesSteps.CustomerAsync(c, "Téléphonie Oran"), p, 1000, [new { productId = p, serial = sn + "A", serialId }]);
        // The preview lists the delivered serials that may come back, each with its version. It
        // also gives the snapshot that the return sends back as expectedReturnSnapshot.
        var preview = (await Ok(c.PostJson("api/customer-returns/preview", new { deliveryId }))).Json;
        var option = preview.GetProperty("returnIdentities")[0].GetProperty("serials")[0];
        object Return(object? identification) => SalesSteps.Cmd(new { deliveryId, reference = "RET-S", reason = "Écran défectueux", lines = new[] { new { productId = p, quantityMilli = 1000 } },
            identification, expectedReturnSnapshot = preview.GetProperty("returnSnapshot").GetString() });
        // A return of a serial-tracked product without identification is refused.
        Assert.Equal("RETURN_IDENTIFICATION_REQUIRED", (await c.PostJson("api/customer-returns", Return(null))).Code);
        var returned = await Ok(c.PostJson("api/customer-returns", Return(new { serials = new[] { new { id = serialId, expectedVersion = option.GetProperty("version").GetInt32() } }, lots = Array.Empty<object>(), deliveryId })));
        // Stock was 2000 at the start and 1000 after the delivery; it is 2000 again after the
        // return.
        Assert.Equal((2000L, "InStock"), (await SalesSteps.StockAsync(c, p), (await Serial()).GetProperty("status").GetString()));
        await Ok(c.PostJson("api/reverse-customer-return", SalesSteps.Cmd(new { deliveryId, returnId = Id(returned), reason = "Retour annulé" })));
        Assert.Equal((1000L, "Out"), (await SalesSteps.StockAsync(c, p), (await Serial()).GetProperty("status").GetString()));
    }

    [Fact]
    public async Task Repair_is_received_diagnosed_repaired_and_delivered_with_its_invoice()
    {
        var c = await fx.Server.SignInAsync();
        var part = await SalesSteps.ProductAsync(c, "Écran A52", 1_500_000, stockMilli: 5000);
        var id = Guid.NewGuid();
        var name = "Client " + id.ToString("N")[..8];
        // The receipt creates the repair at version 1. The name is unique to this run, so the
        // board search below finds only this repair.
        await Ok(c.PostJson("api/receive-repair", SalesSteps.Cmd(new { id, customerName = name, phone = "0550123456", device = "Téléphone", brand = "Samsung",
            model = "A52", serial = "SN123", accessories = "chargeur", condition = "rayé", problem = "écran cassé", promisedDate = (string?)null })));
        object Step(int version, string step) => SalesSteps.Cmd(new { id, expectedVersion = version, step });
        // Starting before diagnosis is refused with REPAIR_STEP, and the version stays at 1.
        Assert.Equal("REPAIR_STEP", (await c.PostJson("api/repair-step", Step(1, "start"))).Code);
        var diagnosed = await Ok(c.PostJson("api/diagnose-repair", SalesSteps.Cmd(new { id, expectedVersion = 1, diagnosis = "Dalle fêlée",
            lines = new[] { new { productId = part, quantityMilli = 1000, productVersion = 1 } } })));
        // The estimate is the part at 1 500 000 plus 19 %: 1 500 000 + 285 000 = 1 785 000.
        Assert.Equal(1_785_000, diagnosed.Json.SalesLong("estimateMinor"));
        // Diagnosis took the version to 2. Approve, start and ready each add one, so the delivery
        // expects 5.
        await Ok(c.PostJson("api/repair-step", Step(2, "approve")));
        await Ok(c.PostJson("api/repair-step", Step(3, "start")));
        await Ok(c.PostJson("api/repair-step", Step(4, "ready")));
        var delivered = (await Ok(c.PostJson("api/deliver-repair", SalesSteps.Cmd(new { id, expectedVersion = 5, receivedMinor = 1_800_000, paymentMethod = "Cash" })))).Json;
        Assert.Equal("Delivered", delivered.GetProperty("status").GetString());
        // The delivery uses up the one part: 5000 becomes 4000.
        Assert.Equal(4000, await SalesSteps.StockAsync(c, part));
        var board = (await c.GetJson($"api/repairs?query={name}")).Json;
        // The sale number returned by the delivery is the one shown on the repairs board.
        Assert.Equal(delivered.GetProperty("saleNumber").GetString(), board.GetProperty("items")[0].GetProperty("saleNumber").GetString());
        Assert.Equal("Delivered", (await c.GetJson($"api/repairs/{id}")).Json.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Restaurant_order_at_a_table_is_split_then_cancelled()
    {
        var c = await fx.Server.SignInAsync();
        var dish = await SalesSteps.ProductAsync(c, "Couscous", 80_000, taxBps: 900);
        // A random five-character label keeps the table distinct on the shared server.
        var table = (await Ok(c.PostJson("api/add-restaurant-table", SalesSteps.Cmd(new { label = Guid.NewGuid().ToString("N")[..5], seats = 4 })))).Json;
        var pricing = (await c.GetJson("api/pos-pricing")).Json.GetProperty("version").GetInt32();
        Guid id = Guid.NewGuid(), line = Guid.NewGuid();
        // expectedVersion 0 creates the order; the fixed line id lets the split refer to that
        // line.
        object Order(Guid order) => SalesSteps.Cmd(new { id = order, expectedVersion = 0, mode = "table", tableId = table.GetProperty("id").GetString(), covers = 3,
            lines = new[] { new { id = line, productId = dish, productVersion = 1, quantityMilli = 3000, note = "sans piment" } }, pricingVersion = pricing });
        await Ok(c.PostJson("api/save-restaurant-order", Order(id)));
        // A second order on the same table is refused while the first one is open.
        Assert.Equal("RESTAURANT_TABLE_BUSY", (await c.PostJson("api/save-restaurant-order", Order(Guid.NewGuid()))).Code);
        Assert.Contains((await c.GetJson("api/restaurant-orders")).Json.GetProperty("orders").EnumerateArray(), o => o.GetProperty("id").GetGuid() == id);
        // A part of two of the three dishes is priced on the bill; while it is open the order cannot be cancelled.
        var split = (await Ok(c.PostJson("api/prepare-restaurant-part", SalesSteps.Cmd(new { id, expectedVersion = 1, lines = new[] { new { lineId = line, quantityMilli = 2000 } } })))).Json;
        var partId = split.GetProperty("activePart").GetProperty("id").GetGuid();
        // The preview names order version 2, which is the version after the split, and the draft
        // part at its version 1.
        var preview = (await c.GetJson($"api/restaurant-orders/{id}/part-preview?expectedVersion=2&draftId={partId}&draftVersion=1")).Json;
        Assert.Equal(174_400, preview.GetProperty("price").GetProperty("totals").SalesLong("totalMinor")); // 2 × 800,00 + 9 %
        object Action(int version, string? reason = null) => SalesSteps.Cmd(new { id, expectedVersion = version, reason });
        // While the part is open, cancelling the order is refused. Cancelling the part then moves
        // the order to version 3.
        Assert.Equal("RESTAURANT_PART_LOCKED", (await c.PostJson("api/cancel-restaurant-order", Action(2, "Client parti"))).Code);
        await Ok(c.PostJson("api/cancel-restaurant-part", Action(2)));
        // A reason of only "non" is refused with REASON_REQUIRED; a fuller reason is accepted.
        Assert.Equal("REASON_REQUIRED", (await c.PostJson("api/cancel-restaurant-order", Action(3, "non"))).Code);
        await Ok(c.PostJson("api/cancel-restaurant-order", Action(3, "Client parti")));
        Assert.Equal("Cancelled", (await c.GetJson($"api/restaurant-orders/{id}")).Json.GetProperty("order").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Edited_customer_order_is_priced_from_the_catalogue()
    {
        var c = await fx.Server.SignInAsync();
        var p = await SalesSteps.ProductAsync(c, "Jante", 500_000);
        var customer = await SalesSteps.CustomerAsync(c, "Garage Atlas");
        var id = Guid.NewGuid();
        await Ok(c.PostJson("api/customer-orders", SalesSteps.Cmd(new { id, customerId = customer, lines = new[] { new { productId = p, quantityMilli = 2000, productVersion = 1 } } })));
        // The line carries priceMinor 1, yet the total comes from the catalogue: 5 × 500 000 = 2
        // 500 000, plus 19 % gives 2 975 000, at version 2.
        var edited = (await Ok(c.PostJson("api/customer-orders/edit", SalesSteps.Cmd(new { id, expectedVersion = 1,
            lines = new[] { new { productId = p, quantityMilli = 5000, productVersion = 1, priceMinor = 1 } } })))).Json;
        Assert.Equal((2, 2_975_000L), (edited.GetProperty("version").GetInt32(), edited.GetProperty("totals").SalesLong("totalMinor")));
    }
}
