/*
 * Exercises the job 19 verticals end to end over HTTP: parts counter, fresh lots, restaurant
 * ingredients, clothing variants, dispensing and repair tickets. Each test signs in to the shared
 * server fixture and builds records from fresh GUIDs or short tags cut from them, so codes and
 * numbers do not collide with data left by other tests. Commands go through the SalesSteps
 * helpers, and replies are read back as JSON. Several verticals store their records as typed trade
 * documents through the trade-docs batch endpoint. Most tests pair a successful path with the
 * error code the server is expected to return for a refused step, and then read state back to
 * confirm it.
 */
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
        // Six upper-case hex characters from a new GUID. The vehicle code uses the first four, and
        // the OEM and brand references use all six, so each run writes its own keys.
        var tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var vehicle = Guid.NewGuid();
        // Builds a vehicle command that always carries the same four-character code, whatever id
        // it is given. A second vehicle with a new id therefore collides on the code.
        object Vehicle(Guid id) => SalesSteps.Cmd(new { id, version = 0, code = tag[..4], brand = "Renault", model = "Clio 4", engine = "1.5 dCi", y1 = 2013, y2 = 2019, fuel = "diesel", nameAr = "رونو كليو" });
        SalesSteps.Ok(await c.PostJson("api/save-pc-vehicle", Vehicle(vehicle)));
        // A different id with the same code is expected to be refused with DUPLICATE_CODE rather
        // than create a second vehicle.
        Assert.Equal("DUPLICATE_CODE", (await c.PostJson("api/save-pc-vehicle", Vehicle(Guid.NewGuid()))).Code);
        SalesSteps.Ok(await c.PostJson("api/save-pc-equiv", SalesSteps.Cmd(new { id = Guid.NewGuid(), version = 0, oem = "OEM" + tag, brand = "Bosch", @ref = "B" + tag, quality = "oe", note = "" })));
        var part = Guid.NewGuid();
        // A new article has all three expected versions at 0. Its vehicles list holds the vehicle
        // code and not its GUID, which links the part to the vehicle saved above. Random.Next's
        // upper bound is exclusive, so the reference number runs from 1000 to 9999.
        var saved = await c.PostJson("api/save-pc-article", SalesSteps.Cmd(new
        {
            id = part, expectedVersion = 0, expectedInfoVersion = 0, expectedExtraVersion = 0, reference = $"CP-{Random.Shared.Next(1000, 10000)}", oem = "OEM" + tag, brand = "Bosch",
            name = "Filtre à huile", nameAr = "مصفاة الزيت", family = "Filtration", costMinor = 60_000, priceMinor = 90_000, openingMilli = 5_000, minMilli = 1_000,
            location = "R2-04", warrantyMonths = 12, vehicles = new[] { tag[..4] },
        }));
        SalesSteps.Ok(saved);
        var data = (await c.GetJson("api/pc-data")).Json;
        // The pc-data read returns vehicles and equivalents together, so both saves are checked
        // from one response.
        Assert.Contains(data.GetProperty("vehicles").EnumerateArray(), v => v.GetProperty("id").GetGuid() == vehicle);
        Assert.Contains(data.GetProperty("equivs").EnumerateArray(), e => e.GetProperty("ref").GetString() == "B" + tag);
        // A warranty return: opened, sent to the supplier, accepted (credited at cost); accepting twice is refused.
        var today = DateOnly.Parse(data.GetProperty("today").GetString()!);
        var ret = Guid.NewGuid();
        // The number is sent empty and the server is expected to assign one (checked next). The
        // sale date is two months back, inside the part's 12-month warranty.
        var opened = await c.PostJson("api/save-pc-warranty", SalesSteps.Cmd(new { id = ret, version = 0, number = "", date = today, productId = part, client = "Client garage", phone = "", sold = today.AddMonths(-2), serial = "", reason = "Fuite au joint du filtre", status = "ouvert", note = "" }));
        SalesSteps.Ok(opened);
        Assert.StartsWith("RG", opened.Str("number"));
        // Versions step by one per accepted action: opened at 1, sent at 2, accepted at 3.
        SalesSteps.Ok(await c.PostJson("api/pc-warranty-action", SalesSteps.Cmd(new { id = ret, expectedVersion = 1, action = "send" })));
        var accepted = await c.PostJson("api/pc-warranty-action", SalesSteps.Cmd(new { id = ret, expectedVersion = 2, action = "accept" }));
        SalesSteps.Ok(accepted);
        // The credit equals the part's costMinor of 60_000, not its price of 90_000.
        Assert.Equal(60_000, accepted.Json.GetProperty("creditMinor").GetInt64());
        // Even with the current version 3, a second accept is refused with STATE and not
        // VERSION_CONFLICT.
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
        // The product starts with no stock, so the lot received below supplies all of it.
        var c = await fx.Server.SignInAsync();
        var product = await SalesSteps.ProductAsync(c, "Yaourt nature", 5_000, stockMilli: 0);
        // The sheet is read for its current version and reference, which the catalogue save below
        // must send back.
        var sheet = (await c.GetJson($"api/product/{product}")).Json;
        // Lots are switched on from the product sheet; a lot is refused before.
        var lot = Guid.NewGuid();
        // Today is taken as UTC plus one hour, so near midnight this date follows that offset
        // rather than UTC.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
        // Every call reuses the same lot id. The refused receipt and the accepted one therefore
        // target the same lot.
        object Receive(string number) => SalesSteps.Cmd(new { id = lot, productId = product, number, expiryDate = today.AddDays(5), receivedOn = today, quantityMilli = 20_000 });
        Assert.Equal("LOT_TRACKING_OFF", (await c.PostJson("api/receive-fresh-lot", Receive("LOT-1"))).Code);
        // Saves the product sheet with stock.trackLots set to true. This is what makes the second
        // receipt of LOT-1 succeed.
        SalesSteps.Ok(await c.PostJson("api/save-catalogue-gros", SalesSteps.Cmd(new
        {
            sheet = new
            {
                id = product, expectedVersion = sheet.GetProperty("version").GetInt32(), reference = sheet.GetProperty("reference").GetString(), name = "Yaourt nature",
                priceMinor = 5_000, costMinor = 2_500, taxBps = 1900, identifiers = Array.Empty<object>(), tariffs = Array.Empty<object>(),
            },
            info = new { }, infoVersion = 0, stock = new { reorderVersion = 0, trackLots = true },
        })));
        SalesSteps.Ok(await c.PostJson("api/receive-fresh-lot", Receive("LOT-1")));
        // The received lot is at version 1, and the 30 % markdown is applied to it.
        var marked = await c.PostJson("api/markdown-lot", SalesSteps.Cmd(new { lotId = lot, expectedVersion = 1, pct = 30 }));
        SalesSteps.Ok(marked);
        // The repeat sends version 1 again, yet the expected code is ALREADY_MARKED and not a
        // version conflict.
        Assert.Equal("ALREADY_MARKED", (await c.PostJson("api/markdown-lot", SalesSteps.Cmd(new { lotId = lot, expectedVersion = 1, pct = 30 }))).Code);
        var waste = Guid.NewGuid();
        SalesSteps.Ok(await c.PostJson("api/declare-waste", SalesSteps.Cmd(new { id = waste, productId = product, lotId = lot, quantityMilli = 3_000, reason = "casse", returned = false, note = "" })));
        // Reads the fresh-products view and returns the lot's remaining quantity, its markdown
        // percentage and whether the waste entry is listed. Single throws if the lot is missing or
        // duplicated.
        async Task<(long Remaining, int Pct, bool Wasted)> Read()
        {
            var frais = (await c.GetJson("api/sup-frais")).Json;
            var l = frais.GetProperty("lots").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == lot);
            return (l.GetProperty("remainingMilli").GetInt64(), l.GetProperty("markdownPct").GetInt32(),
                frais.GetProperty("waste").EnumerateArray().Any(w => w.GetProperty("id").GetGuid() == waste));
        }
        // 20_000 received minus 3_000 wasted leaves 17_000, with the markdown still 30.
        Assert.Equal((17_000L, 30, true), await Read());
        SalesSteps.Ok(await c.PostJson("api/cancel-waste", SalesSteps.Cmd(new { id = waste })));
        // Cancelling the waste puts the 3_000 back (20_000) and removes the entry. The markdown is
        // untouched.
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
        // The ingredient's own code, an "I" plus five hex characters, goes in the data. The GUID
        // is the trade document's key.
        var code = "I" + id.ToString("N")[..5].ToUpperInvariant();
        var data = JsonSerializer.SerializeToElement(new { id = code, name = "Tomates", ar = "طماطم", cat = "Légumes", unit = "kg", cost = 120, min = 5, sup = "Marché", inv0 = 10 });
        // An unknown kind is refused for the whole batch with INVALID_KIND.
        Assert.Equal("INVALID_KIND", (await c.PostJson("api/trade-docs-batch", SalesSteps.Cmd(new { ops = new[] { new { kind = "rs.inconnu", id, version = 0, data } } }))).Code);
        var batch = await c.PostJson("api/trade-docs-batch", SalesSteps.Cmd(new { ops = new[] { new { kind = "rs.ingredients", id, version = 0, data } } }));
        SalesSteps.Ok(batch);
        // Casting to a nullable element lets SingleOrDefault return null when the ingredient is
        // absent, instead of a default JsonElement. It still throws if the id appears twice.
        JsonElement? Find(Reply r) => r.Json.GetProperty("rs.ingredients").EnumerateArray().Where(x => x.GetProperty("id").GetGuid() == id).Select(x => (JsonElement?)x).SingleOrDefault();
        var read = await c.GetJson("api/trade-docs?kinds=rs.ingredients");
        // The reply text is the assertion message, so a failure shows the server's body.
        Assert.True(read.Status == HttpStatusCode.OK, read.ToString());
        // A missing document fails with the reply body rather than a bare null reference.
        var doc = Find(read) ?? throw new Xunit.Sdk.XunitException(read.ToString());
        Assert.Equal("Tomates", doc.GetProperty("data").GetProperty("name").GetString());
        // Version 7 is deliberately stale, so the delete is refused and the document stays.
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/delete-trade-doc", SalesSteps.Cmd(new { kind = "rs.ingredients", id, version = 7 }))).Code);
        // Deleting with the version read back succeeds, and the next read finds nothing.
        SalesSteps.Ok(await c.PostJson("api/delete-trade-doc", SalesSteps.Cmd(new { kind = "rs.ingredients", id, version = doc.GetProperty("version").GetInt32() })));
        Assert.Null(Find(await c.GetJson("api/trade-docs?kinds=rs.ingredients")));
    }
}

/// <summary>Job 19, clothing: a model with size × colour variants, each a product with its opening stock.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementVerticalClothingTests(ServerFixture fx)
{
    [Fact]
    public async Task Model_with_variants_and_its_grid()
    {
        var c = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        // The model always carries one seed, the M / Bleu cell with 4 units of opening stock. Only
        // the axes vary between calls.
        object Model(object[] axes) => SalesSteps.Cmd(new
        {
            id, reference = "CH" + id.ToString("N")[..6].ToUpperInvariant(), name = "Chemise", unit = "pcs", priceMinor = 250_000, costMinor = 120_000, taxBps = 1900, axes,
            seeds = new[] { new { values = new[] { "M", "Bleu" }, barcode = "", openingStockMilli = 4_000 } },
        });
        // Two axes whose names differ only in case are refused with INVALID_AXES.
        Assert.Equal("INVALID_AXES", (await c.PostJson("api/create-product-model", Model([new { name = "Taille", values = new[] { "M" } }, new { name = "taille", values = new[] { "L" } }]))).Code);
        object[] axes = [new { name = "Taille", values = new[] { "M", "L" } }, new { name = "Couleur", values = new[] { "Bleu", "Blanc" } }];
        // A session signed in as "vendeur" gets HTTP 403 for the same valid command that succeeds
        // for the default user.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await fx.Server.SignInAsync("vendeur")).PostJson("api/create-product-model", Model(axes))).Status);
        var created = await c.PostJson("api/create-product-model", Model(axes));
        SalesSteps.Ok(created);
        var grid = (await c.GetJson($"api/product-model/{id}")).Json;
        var cells = grid.GetProperty("cells").EnumerateArray().ToList();
        // Two sizes times two colours gives 4 cells, each a product.
        Assert.Equal(4, cells.Count);
        // Only the seeded cell had stock, so the model total is its 4_000 milli.
        Assert.Equal(4_000, grid.GetProperty("totalStockMilli").GetInt64());
        // Values are compared in axis order, size then colour.
        var blue = cells.Single(x => x.GetProperty("values").EnumerateArray().Select(v => v.GetString()).SequenceEqual(["M", "Bleu"]));
        // The variant product's name is the model name followed by its values joined by " / ".
        Assert.Equal("Chemise M / Bleu", (await c.GetJson($"api/product/{blue.GetProperty("productId").GetGuid()}")).Str("name"));
    }
}

/// <summary>Job 19, dispensing: a medicine and its lot kept as trade documents, dispensed against a till sale
/// (register line, lot stock lowered); the same sale is not dispensed twice.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementVerticalDispensingTests(ServerFixture fx)
{
    [Fact]
    public async Task Dispense_against_a_sale()
    {
        var c = await fx.Server.SignInAsync();
        var tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        // Codes for the medicine and the lot share the tag. The lot's med field refers to the
        // medicine by this code, not by document id.
        var (med, lot) = ("M" + tag, "L" + tag);
        // Both documents are written in one batch call, each with its own document GUID and
        // version 0.
        SalesSteps.Ok(await c.PostJson("api/trade-docs-batch", SalesSteps.Cmd(new
        {
            ops = new object[]
            {
                new { kind = "sa.meds", id = Guid.NewGuid(), version = 0, data = JsonSerializer.SerializeToElement(new { id = med, name = "Paracétamol 500" }) },
                new { kind = "sa.lots", id = Guid.NewGuid(), version = 0, data = JsonSerializer.SerializeToElement(new { id = lot, med, lot = "A12345", exp = "2099-12-31", qty = 10 }) },
            },
        })));
        var sale = await SalesSteps.SellAsync(c, await SalesSteps.ProductAsync(c, "Paracétamol boîte", 20_000), 2_000, 100_000);
        // Links the dispensing to the sale by its number. It asks for 2 of the medicine, taken
        // from the single lot.
        object Dispense() => SalesSteps.Cmd(new { patient = "Patient test", sale = sale.Str("number"), lines = new[] { new { med, qty = 2 } }, lots = new[] { new { id = lot, take = 2 } } });
        var done = await c.PostJson("api/sa-dispense", Dispense());
        SalesSteps.Ok(done);
        // The lot holds 10 and 2 are taken, so nothing is short.
        Assert.Empty(done.Json.GetProperty("shortfall").EnumerateArray());
        // The same sale number cannot be dispensed a second time.
        Assert.Equal("SALE_DISPENSED", (await c.PostJson("api/sa-dispense", Dispense())).Code);
        var docs = (await c.GetJson("api/trade-docs?kinds=sa.lots,sa.ordo")).Json;
        // The lot's qty in its data drops from 10 to 8. It is read as a decimal because the stored
        // number may not be an integer.
        Assert.Equal(8, docs.GetProperty("sa.lots").EnumerateArray().Single(x => x.GetProperty("data").GetProperty("id").GetString() == lot).GetProperty("data").GetProperty("qty").GetDecimal());
        // Dispensing writes an sa.ordo document whose vente field holds the sale number.
        Assert.Contains(docs.GetProperty("sa.ordo").EnumerateArray(), o => o.GetProperty("data").GetProperty("vente").GetString() == sale.Str("number"));
    }
}

/// <summary>Job 19, repairs: a repair ticket received (numbered SAV-…), moved on; out of warranty it cannot
/// reach the repaired state without an accepted quote.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementVerticalRepairsTests(ServerFixture fx)
{
    [Fact]
    public async Task Ticket_received_and_quote_required()
    {
        var c = await fx.Server.SignInAsync();
        var customer = await SalesSteps.CustomerAsync(c, "Client SAV");
        var id = Guid.NewGuid();
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
        // Builds a one-op batch for the ticket with a given version, status and number. war is
        // false and quote is null, so the ticket is out of warranty with no quote.
        object Ticket(int version, string status, string number = "") => SalesSteps.Cmd(new
        {
            ops = new[] { new { kind = "el.ticket", id, version, data = JsonSerializer.SerializeToElement(new
            {
                number, @in = today, cl = customer, cat = "Téléviseur", brand = "Condor", model = "LED 43", sn = "SN" + id.ToString("N")[..8], imei = "", issue = "Pas d'image",
                etat = "", acc = "", buy = today.AddYears(-3), fact = "", war = false, warM = 0, status, center = (Guid?)null, sent = (DateOnly?)null, quote = (object?)null,
                due = today.AddDays(7), tech = "Karim", obs = "", hist = Array.Empty<object>(),
            }) } },
        });
        // Created with an empty number at version 0, in the "recu" status.
        SalesSteps.Ok(await c.PostJson("api/trade-docs-batch", Ticket(0, "recu")));
        JsonElement Read(Reply r) => r.Json.GetProperty("el.ticket").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id);
        var ticket = Read(await c.GetJson("api/trade-docs?kinds=el.ticket"));
        // The number is read back so the later writes send it unchanged.
        var number = ticket.GetProperty("data").GetProperty("number").GetString()!;
        Assert.StartsWith("SAV-", number);
        // Moving straight to "repare" without an accepted quote is refused with QUOTE_REQUIRED.
        Assert.Equal("QUOTE_REQUIRED", (await c.PostJson("api/trade-docs-batch", Ticket(1, "repare", number))).Code);
        // Version 1 is accepted here, so the refused write above did not advance the ticket's
        // version.
        SalesSteps.Ok(await c.PostJson("api/trade-docs-batch", Ticket(1, "diag", number)));
        Assert.Equal("diag", Read(await c.GetJson("api/trade-docs?kinds=el.ticket")).GetProperty("data").GetProperty("status").GetString());
    }
}
