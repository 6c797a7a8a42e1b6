/*
 * Drives the server's HTTP API with signed-in clients to check superette price changes, fresh lots
 * and return slips. The two tests that compare drawn numbers each start a server of their own, so
 * those numbers come only from their own commands; the markdown test uses the shared server.
 * Versioned commands send expectedVersion 0 when they create something, then one more after each
 * accepted command.
 */
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Superette price changes, fresh lots and return slips: numbers drawn after a removal, and the markdown
/// label of an edited lot.</summary>
[Collection(ServerCollection.Name)]
public sealed class PricesReturnsDepositsFaultsTests(ServerFixture fx)
{
    /// <summary>
    /// Taken once from the UTC clock, and lot and slip dates are set from it; an expiry of
    /// Yesterday plus 10 falls nine days after today.
    /// </summary>
    static readonly DateOnly Yesterday = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-1));

    [Fact]
    public async Task Revert_after_a_purge_takes_a_number_not_yet_used()
    {
        // A server of its own, so the numbers compared below come only from this test's commands.
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var (first, second) = (await SalesSteps.ProductAsync(c, "Huile 1 L", 100_000), await SalesSteps.ProductAsync(c, "Sucre 1 kg", 100_000));
        // Five days ahead, so each saved change stays planned (status planifie) and does not fall
        // due.
        var day = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(5));
        // Saves one planned rise from 100000 to 120000 minor units for the product and returns its
        // id, now at version 1.
        async Task<Guid> Plan(Guid product)
        {
            var id = Guid.NewGuid();
            Assert.Equal("planifie", (await c.OpOk("api/save-price-change", new { id, expectedVersion = 0, effectiveDate = day, label = "Hausse", rule = "manual",
                lines = new[] { new { productId = product, oldMinor = 100_000, newMinor = 120_000 } } })).Str("status"));
            return id;
        }
        var (purged, kept) = (await Plan(first), await Plan(second));
        // Cancel at version 1, then purge at version 2, so one change has been removed before the
        // apply and the revert below draw their numbers.
        await c.OpOk("api/price-change-action", new { id = purged, expectedVersion = 1, action = "cancel" });
        await c.OpOk("api/price-change-action", new { id = purged, expectedVersion = 2, action = "purge" });
        // A new plan for the same product after the purge, also made before those numbers are
        // drawn.
        await Plan(first);
        // Applies the kept change at once, taking it from version 1 to 2, which is the version the
        // revert must then send.
        var applied = await c.OpOk("api/price-change-action", new { id = kept, expectedVersion = 1, action = "now" });
        var reverted = await c.OpOk("api/price-change-action", new { id = kept, expectedVersion = 2, action = "revert" });
        // The revert must not reuse the number the apply drew.
        Assert.NotEqual(applied.Str("number"), reverted.Str("number"));
        // After the revert, the second product is back at its price before the change, 100000.
        Assert.Equal(100_000, (await c.GetJson($"api/product/{second}")).Json.SalesLong("priceMinor"));
    }

    [Fact]
    public async Task Markdown_label_of_an_edited_lot_carries_its_new_number()
    {
        // The shared server is enough here, because lots and labels leave accounts and licence as
        // they are.
        var c = await fx.Server.SignInAsync();
        var product = await LotProductAsync(c, "Fromage frais", null);
        var lot = Guid.NewGuid();
        // Received yesterday under number LOT-A, which puts the lot at version 1 for the edit.
        await c.OpOk("api/receive-fresh-lot", new { id = lot, productId = product, number = "LOT-A", expiryDate = Yesterday.AddDays(10), receivedOn = Yesterday, quantityMilli = 8_000 });
        // Renumbers the lot, moves its expiry two days later and sets a 30 percent markdown.
        await c.OpOk("api/edit-fresh-lot", new { id = lot, expectedVersion = 1, number = "LOT-B", expiryDate = Yesterday.AddDays(12), markdownPct = 30 });
        // Single fails if the price page has no label, or more than one, for this product.
        var label = (await c.OpGet("api/sup-prix")).Json.GetProperty("labels").EnumerateArray().Single(l => l.GetProperty("productId").GetGuid() == product);
        // The label's reason must name the edited number, not LOT-A.
        Assert.Equal("DLC LOT-B", label.GetProperty("why").GetString());
    }

    [Fact]
    public async Task Returned_waste_after_a_slip_deletion_opens_a_slip_with_a_new_number()
    {
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        // Each supplier accepts returns, so a return slip can be opened for it.
        async Task<Guid> Supplier()
        {
            var s = await c.OpSupplierAsync();
            await c.OpOk("api/save-sup-supplier-policy", new { supplierId = s, acceptsReturns = true, returnPolicy = "48h" });
            return s;
        }
        var (one, two, three) = (await Supplier(), await Supplier(), await Supplier());
        var other = await c.OpProductAsync(costMinor: 2_000);
        // Saves a new slip for the supplier, with one line of 1000 milli of the other product
        // dated yesterday, and returns the reply with its id and number.
        async Task<JsonElement> Slip(Guid supplier) => (await c.OpOk("api/save-fresh-return", new { id = Guid.NewGuid(), expectedVersion = 0, supplierId = supplier,
            date = Yesterday, lines = new[] { new { productId = other, quantityMilli = 1_000 } }, driver = "", note = "" })).Json;
        var deleted = await Slip(one);
        var kept = await Slip(two);
        // Deletes the first slip at version 1, before any slip is opened through waste.
        await c.OpOk("api/fresh-return-action", new { id = deleted.GetProperty("id").GetGuid(), expectedVersion = 1, action = "delete" });
        var product = await LotProductAsync(c, "Lait caillé", three);
        await c.OpOk("api/receive-fresh-lot", new { id = Guid.NewGuid(), productId = product, number = "LOT-1", expiryDate = Yesterday.AddDays(10), receivedOn = Yesterday, quantityMilli = 5_000 });
        var waste = Guid.NewGuid();
        // Declared as returned with no lot, on a product whose main supplier is the third, so a
        // slip is expected to open for that supplier.
        await c.OpOk("api/declare-waste", new { id = waste, productId = product, lotId = (Guid?)null, quantityMilli = 2_000, reason = "invendu", returned = true, note = "" });
        var slips = (await c.OpGet("api/sup-frais")).Json.GetProperty("returns").EnumerateArray().ToArray();
        // Single requires exactly one slip for the third supplier.
        var opened = slips.Single(s => s.GetProperty("supplierId").GetGuid() == three);
        Assert.NotEqual(kept.GetProperty("number").GetString(), opened.GetProperty("number").GetString());
        // A further slip for the first supplier must draw a number different from the one the
        // waste opened.
        Assert.NotEqual(opened.GetProperty("number").GetString(), (await Slip(one)).GetProperty("number").GetString());
    }

    /// <summary>A lot-tracked article, with its main supplier when one is given.</summary>
    static async Task<Guid> LotProductAsync(HttpClient c, string name, Guid? supplier)
    {
        // Starts with no stock; the sheet read next supplies the version and reference that the
        // catalogue save must send back.
        var product = await SalesSteps.ProductAsync(c, name, 5_000, stockMilli: 0);
        var sheet = (await c.GetJson($"api/product/{product}")).Json;
        // Turns lot tracking on; info names the supplier as main only when one is given, and is
        // otherwise an empty object.
        await c.OpOk("api/save-catalogue-gros", new
        {
            sheet = new
            {
                id = product, expectedVersion = sheet.GetProperty("version").GetInt32(), reference = sheet.GetProperty("reference").GetString(), name,
                priceMinor = 5_000, costMinor = 2_500, taxBps = 1900, identifiers = Array.Empty<object>(), tariffs = Array.Empty<object>(),
            },
            info = supplier is Guid s ? (object)new { suppliers = new[] { new { supplierId = s, main = true } } } : new { }, infoVersion = 0,
            stock = new { reorderVersion = 0, trackLots = true },
        });
        return product;
    }
}
