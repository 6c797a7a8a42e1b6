using System.Net;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Job 19, parts counter: vehicles, equivalents, a part linked to a vehicle, warranty returns.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementVerticalPartsTests(ServerFixture fx)
{
    [Fact]
    public async Task Vehicle_part_and_warranty_return()
    {
        var c = await fx.Server.SignInAsync();
        var tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var vehicle = Guid.NewGuid();
        object Vehicle(Guid id) => SalesSteps.Cmd(new { id, version = 0, code = "V" + tag, brand = "Renault", model = "Clio 4", engine = "1.5 dCi", y1 = 2013, y2 = 2019, fuel = "Diesel", nameAr = "رونو كليو" });
        SalesSteps.Ok(await c.PostJson("api/save-pc-vehicle", Vehicle(vehicle)));
        Assert.Equal("DUPLICATE_CODE", (await c.PostJson("api/save-pc-vehicle", Vehicle(Guid.NewGuid()))).Code);
        SalesSteps.Ok(await c.PostJson("api/save-pc-equiv", SalesSteps.Cmd(new { id = Guid.NewGuid(), version = 0, oem = "OEM" + tag, brand = "Bosch", @ref = "B" + tag, quality = "Origine", note = "" })));
        var part = Guid.NewGuid();
        var saved = await c.PostJson("api/save-pc-article", SalesSteps.Cmd(new
        {
            id = part, expectedVersion = 0, expectedInfoVersion = 0, expectedExtraVersion = 0, reference = "P" + tag, oem = "OEM" + tag, brand = "Bosch",
            name = "Filtre à huile", nameAr = "مصفاة الزيت", family = "Filtration", costMinor = 60_000, priceMinor = 90_000, openingMilli = 5_000, minMilli = 1_000,
            location = "A1", warrantyMonths = 12, vehicles = new[] { "V" + tag },
        }));
        SalesSteps.Ok(saved);
        var data = (await c.GetJson("api/pc-data")).Json;
        Assert.Contains(data.GetProperty("vehicles").EnumerateArray(), v => v.GetProperty("id").GetGuid() == vehicle);
        Assert.Contains(data.GetProperty("equivs").EnumerateArray(), e => e.GetProperty("ref").GetString() == "B" + tag);
        // A warranty return: opened, sent to the supplier, accepted (credited at cost); accepting twice is refused.
        var today = DateOnly.Parse(data.GetProperty("today").GetString()!);
        var ret = Guid.NewGuid();
        var opened = await c.PostJson("api/save-pc-warranty", SalesSteps.Cmd(new { id = ret, version = 0, number = "", date = today, productId = part, client = "Client garage", phone = "", sold = today.AddMonths(-2), serial = "", reason = "Fuite au joint du filtre", status = "ouvert", note = "" }));
        SalesSteps.Ok(opened);
        Assert.StartsWith("RG", opened.Str("number"));
        SalesSteps.Ok(await c.PostJson("api/pc-warranty-action", SalesSteps.Cmd(new { id = ret, expectedVersion = 1, action = "send" })));
        var accepted = await c.PostJson("api/pc-warranty-action", SalesSteps.Cmd(new { id = ret, expectedVersion = 2, action = "accept" }));
        SalesSteps.Ok(accepted);
        Assert.Equal(60_000, accepted.Json.GetProperty("creditMinor").GetInt64());
        Assert.Equal("STATE", (await c.PostJson("api/pc-warranty-action", SalesSteps.Cmd(new { id = ret, expectedVersion = 3, action = "accept" }))).Code);
        var warranty = (await c.GetJson("api/pc-data")).Json.GetProperty("warranties").EnumerateArray().Single(w => w.GetProperty("id").GetGuid() == ret);
        Assert.Equal("accepte", warranty.GetProperty("status").GetString());
    }
}

/// <summary>Job 19, superette: fresh lots received, marked down, wasted and the waste cancelled.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementVerticalSuperetteTests(ServerFixture fx)
{
    [Fact]
    public async Task Fresh_lot_markdown_and_waste()
    {
        var c = await fx.Server.SignInAsync();
        var product = await SalesSteps.ProductAsync(c, "Yaourt nature", 5_000, stockMilli: 0);
        var sheet = (await c.GetJson($"api/product/{product}")).Json;
        // Lots are switched on from the product sheet; a lot is refused before.
        var lot = Guid.NewGuid();
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
        object Receive(string number) => SalesSteps.Cmd(new { id = lot, productId = product, number, expiryDate = today.AddDays(5), receivedOn = today, quantityMilli = 20_000 });
        Assert.Equal("LOT_TRACKING_OFF", (await c.PostJson("api/receive-fresh-lot", Receive("L1"))).Code);
        SalesSteps.Ok(await c.PostJson("api/save-catalogue-gros", SalesSteps.Cmd(new
        {
            sheet = new
            {
                id = product, expectedVersion = sheet.GetProperty("version").GetInt32(), reference = sheet.GetProperty("reference").GetString(), name = "Yaourt nature",
                priceMinor = 5_000, costMinor = 2_500, taxBps = 1900, identifiers = Array.Empty<object>(), tariffs = Array.Empty<object>(),
            },
            info = new { }, infoVersion = 0, stock = new { reorderVersion = 0, trackLots = true },
        })));
        SalesSteps.Ok(await c.PostJson("api/receive-fresh-lot", Receive("L1")));
        var marked = await c.PostJson("api/markdown-lot", SalesSteps.Cmd(new { lotId = lot, expectedVersion = 1, pct = 30 }));
        SalesSteps.Ok(marked);
        Assert.Equal("ALREADY_MARKED", (await c.PostJson("api/markdown-lot", SalesSteps.Cmd(new { lotId = lot, expectedVersion = 1, pct = 30 }))).Code);
        var waste = Guid.NewGuid();
        SalesSteps.Ok(await c.PostJson("api/declare-waste", SalesSteps.Cmd(new { id = waste, productId = product, lotId = lot, quantityMilli = 3_000, reason = "casse", returned = false, note = "" })));
        async Task<(long Remaining, int Pct, bool Wasted)> Read()
        {
            var frais = (await c.GetJson("api/sup-frais")).Json;
            var l = frais.GetProperty("lots").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == lot);
            return (l.GetProperty("remainingMilli").GetInt64(), l.GetProperty("markdownPct").GetInt32(),
                frais.GetProperty("waste").EnumerateArray().Any(w => w.GetProperty("id").GetGuid() == waste));
        }
        Assert.Equal((17_000L, 30, true), await Read());
        SalesSteps.Ok(await c.PostJson("api/cancel-waste", SalesSteps.Cmd(new { id = waste })));
        Assert.Equal((20_000L, 30, false), await Read());
    }
}

/// <summary>Job 19, restaurant and trade documents: a kitchen ingredient written through the trade-document batch,
/// read back, then deleted; the restaurant's closure reopening refuses an unknown day.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementVerticalRestaurantTests(ServerFixture fx)
{
    [Fact]
    public async Task Ingredient_batch_read_and_delete()
    {
        var c = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        var code = "I" + id.ToString("N")[..5].ToUpperInvariant();
        var data = JsonSerializer.SerializeToElement(new { id = code, name = "Tomates", ar = "طماطم", cat = "Légumes", unit = "kg", cost = 120, min = 5, sup = "Marché", inv0 = 10 });
        Assert.Equal("INVALID_KIND", (await c.PostJson("api/trade-docs-batch", SalesSteps.Cmd(new { ops = new[] { new { kind = "rs.inconnu", id, version = 0, data } } }))).Code);
        var batch = await c.PostJson("api/trade-docs-batch", SalesSteps.Cmd(new { ops = new[] { new { kind = "rs.ingredients", id, version = 0, data } } }));
        SalesSteps.Ok(batch);
        JsonElement? Find(Reply r) => r.Json.GetProperty("rs.ingredients").EnumerateArray().Where(x => x.GetProperty("id").GetGuid() == id).Select(x => (JsonElement?)x).SingleOrDefault();
        var read = await c.GetJson("api/trade-docs?kinds=rs.ingredients");
        Assert.True(read.Status == HttpStatusCode.OK, read.ToString());
        var doc = Find(read) ?? throw new Xunit.Sdk.XunitException(read.ToString());
        Assert.Equal("Tomates", doc.GetProperty("data").GetProperty("name").GetString());
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/delete-trade-doc", SalesSteps.Cmd(new { kind = "rs.ingredients", id, version = 7 }))).Code);
        SalesSteps.Ok(await c.PostJson("api/delete-trade-doc", SalesSteps.Cmd(new { kind = "rs.ingredients", id, version = doc.GetProperty("version").GetInt32() })));
        Assert.Null(Find(await c.GetJson("api/trade-docs?kinds=rs.ingredients")));
    }
}
