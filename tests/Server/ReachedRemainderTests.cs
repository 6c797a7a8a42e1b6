/*
 * Covers four separate flows through the HTTP API. The first is a wholesale price tier that is
 * created with a margin, overridden, recalculated, pinned by a quantity break and deleted. The
 * others are a product model extended with a new axis value, a lot opened on stock already held,
 * and a restaurant order sent to the kitchen twice. Each flow hands the next call the version that
 * an accepted call left behind.
 */
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Wholesale price tiers, a model extended, a lot opened on held stock, the restaurant's kitchen send.</summary>
[Collection(ServerCollection.Name)]
public sealed class ReachedRemainderTests(ServerFixture fx)
{
    /// <summary>
    /// Shorthand for SalesSteps.Cmd, which wraps every request body below.
    /// </summary>
    static object Cmd(object request) => SalesSteps.Cmd(request);

    [Fact]
    public async Task Wholesale_tier_is_saved_regenerated_broken_and_deleted()
    {
        var c = await fx.Server.SignInAsync();
        var product = await SalesSteps.ProductAsync(c, "Vis 6x40", 16_000); // cost 80.00
        // A random tier name keeps this tier apart from others in the shared settings.
        var tier = "G" + Guid.NewGuid().ToString("N")[..6];
        // Reads the grid's settings and this product's row. Single fails the test if the product
        // is missing or listed twice.
        async Task<(JsonElement Settings, JsonElement Row)> Grid()
        {
            var g = (await c.GetJson("api/gros-grilles")).Json;
            return (g.GetProperty("settings"), g.GetProperty("products").EnumerateArray().Single(p => p.GetProperty("id").GetGuid() == product));
        }
        // Returns this tier's price for the row, or null when it has none; more than one would
        // throw.
        long? Price(JsonElement row) => row.GetProperty("prices").EnumerateArray().Where(p => p.GetProperty("tariff").GetString() == tier)
            .Select(p => (long?)p.GetProperty("priceMinor").GetInt64()).SingleOrDefault();
        // The settings version; each accepted settings change below adds one, hence version + 1, +
        // 2 and + 3.
        var version = (await Grid()).Settings.GetProperty("version").GetInt32();
        // Cost 80.00 at 25 % margin, rounded to 1.00: 100.00 for the whole catalogue.
        var saved = await c.PostJson("api/save-gros-tier", Cmd(new { expectedVersion = version, tariff = tier, create = true, nameAr = "جملة", description = "Revendeurs", marginBps = 2500, roundingMinor = 100, regenerate = true }));
        SalesSteps.Ok(saved);
        Assert.True(saved.Json.GetProperty("products").GetInt32() >= 1);
        var row = (await Grid()).Row;
        Assert.Equal(10_000, Price(row));
        // A manual 111.50 replaces the generated price, using the product row's own version.
        SalesSteps.Ok(await c.PostJson("api/set-gros-price", Cmd(new { productId = product, expectedVersion = row.GetProperty("version").GetInt32(), tariff = tier, priceMinor = 11_150 })));
        Assert.Equal(11_150, Price((await Grid()).Row));
        // Margin 0 and rounding 0 with no family give back 10 000, the tier's 25 % result, not the
        // bare cost. The manual 11 150 is overwritten.
        SalesSteps.Ok(await c.PostJson("api/recalc-gros-tier", Cmd(new { expectedVersion = version + 1, tariff = tier, marginBps = 0, roundingMinor = 0, family = (string?)null })));
        Assert.Equal(10_000, Price((await Grid()).Row));
        // A break on the tier holds it until the breaks no longer name it.
        object Breaks(int v, string target) => Cmd(new { expectedVersion = v, breaks = new[] { new { id = Guid.NewGuid(), minMilli = 50_000, bps = 500, label = "Carton", tariffs = new[] { target } } } });
        SalesSteps.Ok(await c.PostJson("api/save-gros-breaks", Breaks(version + 1, tier)));
        Assert.Equal(tier, (await Grid()).Settings.GetProperty("breaks")[0].GetProperty("tariffs")[0].GetString());
        // While the break names the tier, deleting the tier is refused with INVALID_BREAKS.
        Assert.Equal("INVALID_BREAKS", (await c.PostJson("api/delete-gros-tier", Cmd(new { expectedVersion = version + 2, tariff = tier }))).Code);
        // Re-saving the break with an empty tariff name frees the tier for deletion.
        SalesSteps.Ok(await c.PostJson("api/save-gros-breaks", Breaks(version + 2, "")));
        SalesSteps.Ok(await c.PostJson("api/delete-gros-tier", Cmd(new { expectedVersion = version + 3, tariff = tier })));
        var (settings, after) = await Grid();
        Assert.DoesNotContain(settings.GetProperty("coefficients").EnumerateArray(), t => t.GetProperty("tariff").GetString() == tier);
        Assert.Null(Price(after));
    }

    [Fact]
    public async Task Extended_model_keeps_its_variants_and_adds_the_new_ones()
    {
        var c = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        var reference = "PO" + id.ToString("N")[..6].ToUpperInvariant();
        // Sizes M and L with the one colour Bleu give two variants; only M/Bleu starts with 3
        // units.
        var created = await c.PostJson("api/create-product-model", Cmd(new
        {
            id, reference, name = "Polo", unit = "pcs", priceMinor = 150_000, costMinor = 90_000, taxBps = 1900,
            axes = new[] { new { name = "Taille", values = new[] { "M", "L" } }, new { name = "Couleur", values = new[] { "Bleu" } } },
            seeds = new[] { new { values = new[] { "M", "Bleu" }, barcode = "", openingStockMilli = 3_000 } },
        }));
        SalesSteps.Ok(created);
        var before = created.Json.GetProperty("cells").EnumerateArray().Select(x => x.GetProperty("productId").GetGuid()).ToArray();
        // The extension adds Blanc to the colour axis at new prices and seeds L/Blanc with 2
        // units.
        object Extend(int version) => Cmd(new { id, expectedVersion = version, axes = new[] { new { name = "Couleur", values = new[] { "Blanc" } } },
            priceMinor = 160_000, costMinor = 95_000, taxBps = 1900, seeds = new[] { new { values = new[] { "L", "Blanc" }, barcode = "", openingStockMilli = 2_000 } } });
        var extended = await c.PostJson("api/extend-product-model", Extend(1));
        SalesSteps.Ok(extended);
        var cells = extended.Json.GetProperty("cells").EnumerateArray()
            .Select(x => (Values: string.Join("/", x.GetProperty("values").EnumerateArray().Select(v => v.GetString())), Ref: x.GetProperty("reference").GetString()![^3..],
                Id: x.GetProperty("productId").GetGuid(), Price: x.GetProperty("priceMinor").GetInt64(), Stock: x.GetProperty("stockMilli").GetInt64())).ToArray();
        // The two existing cells keep price 150 000 and the two new ones take 160 000. References
        // end in 001 to 004 in that order, and only the seeded cells hold stock.
        Assert.Equal(new[] { "M/Bleu:001:150000:3000", "L/Bleu:002:150000:0", "M/Blanc:003:160000:0", "L/Blanc:004:160000:2000" },
            cells.Select(x => $"{x.Values}:{x.Ref}:{x.Price}:{x.Stock}"));
        // Extension keeps the product ids of the first two variants.
        Assert.Equal(before, cells.Take(2).Select(x => x.Id));
        Assert.Equal(4, (await c.GetJson("api/variant-index")).Json.EnumerateArray().Count(v => v.GetProperty("modelId").GetGuid() == id));
        // The extension moved the model past version 1, so repeating it is refused.
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/extend-product-model", Extend(1))).Code);
    }

    [Fact]
    public async Task Lot_is_opened_on_stock_already_held_and_traced()
    {
        var c = await fx.Server.SignInAsync();
        var product = await SalesSteps.ProductAsync(c, "Lait UHT", 1_200, stockMilli: 10_000);
        var lot = Guid.NewGuid();
        object Assign(Guid id, string number, long milli) => Cmd(new { id, productId = product, number, expiryDate = "2027-03-31", quantityMilli = milli, note = "Stock d'avant" });
        Assert.Equal("LOT_TRACKING_OFF", (await c.PostJson("api/assign-lot", Assign(lot, "l-26a", 4_000))).Code);
        SalesSteps.Ok(await c.PostJson("api/set-lot-tracking", Cmd(new { productId = product, enabled = true })));
        SalesSteps.Ok(await c.PostJson("api/assign-lot", Assign(lot, "l-26a", 4_000)));
        // 10 held, 4 in the lot: 6 left to assign.
        Assert.Equal("INSUFFICIENT_UNASSIGNED", (await c.PostJson("api/assign-lot", Assign(Guid.NewGuid(), "L-26B", 6_001))).Code);
        var trace = (await c.GetJson($"api/lot-trace/{lot}")).Json;
        // The number given as l-26a is read back as L-26A.
        Assert.Equal(("L-26A", 4_000L), (trace.GetProperty("lot").GetProperty("number").GetString(), trace.GetProperty("lot").GetProperty("remainingMilli").GetInt64()));
        Assert.Equal(new[] { "Assign:4000" }, trace.GetProperty("movements").EnumerateArray().Select(m => m.GetProperty("kind").GetString() + ":" + m.GetProperty("quantityMilli").GetInt64()));
        // Opening the lot moves no stock: the 10 000 held is unchanged.
        Assert.Equal(10_000, await SalesSteps.StockAsync(c, product));
    }

    [Fact]
    public async Task Kitchen_send_carries_only_what_was_added_since_the_last()
    {
        var c = await fx.Server.SignInAsync();
        var (dish, tea) = (await SalesSteps.ProductAsync(c, "Couscous", 80_000, taxBps: 900), await SalesSteps.ProductAsync(c, "Thé", 15_000, taxBps: 900));
        var table = (await c.PostJson("api/add-restaurant-table", Cmd(new { label = Guid.NewGuid().ToString("N")[..5], seats = 4 }))).Json.GetProperty("id").GetString();
        var pricing = (await c.GetJson("api/pos-pricing")).Json.GetProperty("version").GetInt32();
        // Fixed ids let the second save update the same couscous line and add the tea.
        Guid id = Guid.NewGuid(), line = Guid.NewGuid(), added = Guid.NewGuid();
        object Order(int version, params object[] lines) => Cmd(new { id, expectedVersion = version, mode = "table", tableId = table, covers = 2, lines, pricingVersion = pricing });
        SalesSteps.Ok(await c.PostJson("api/save-restaurant-order", Order(0, new { id = line, productId = dish, productVersion = 1, quantityMilli = 2000, note = "sans piment" })));
        // Sends at the given version and returns each kitchen batch as name:quantity strings.
        async Task<string[][]> Send(int version)
        {
            var r = await c.PostJson("api/send-restaurant-kitchen", Cmd(new { id, expectedVersion = version }));
            SalesSteps.Ok(r);
            return r.Json.GetProperty("kitchen").EnumerateArray().Select(b => b.GetProperty("lines").EnumerateArray()
                .Select(l => l.GetProperty("name").GetString() + ":" + l.GetProperty("quantityMilli").GetInt64()).ToArray()).ToArray();
        }
        // The first send carries the 2 000 couscous and moves the order to version 2.
        Assert.Equal(new[] { new[] { "Couscous:2000" } }, await Send(1));
        SalesSteps.Ok(await c.PostJson("api/save-restaurant-order", Order(2, new { id = line, productId = dish, productVersion = 1, quantityMilli = 3000, note = "sans piment" },
            new { id = added, productId = tea, productVersion = 1, quantityMilli = 2000, note = "" })));
        // The reply lists every batch so far. The second batch carries only the 1 000 couscous
        // added and the 2 000 tea.
        Assert.Equal(new[] { new[] { "Couscous:2000" }, new[] { "Couscous:1000", "Thé:2000" } }, await Send(3));
        // Nothing has been added since the last send, so a third send at version 4 is refused.
        Assert.Equal("RESTAURANT_NOTHING_TO_SEND", (await c.PostJson("api/send-restaurant-kitchen", Cmd(new { id, expectedVersion = 4 }))).Code);
    }
}
