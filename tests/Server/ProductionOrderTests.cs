/*
 * Drives one production order through its life over HTTP. A lot-tracked bread and flour are set
 * up, along with an oven work centre and a bill of materials: 10 breads from 2 of flour and one
 * oven hour. The order is then planned, launched, fed, declared and finished. Every action goes
 * through Act with the order's expected version, which grows by one per accepted action; a refused
 * action leaves it unchanged. Planning, stock and archive reads then check what the declaration
 * produced.
 */
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>A production order (prod.of) made from a bill of materials, planned, launched, fed, declared
/// and finished through /api/production-order, then shown by the planning and the archive.</summary>
[Collection(ServerCollection.Name)]
public sealed class ProductionOrderTests(ServerFixture fx)
{
    [Fact]
    public async Task Order_from_a_bill_is_planned_launched_fed_declared_and_finished()
    {
        var c = await fx.Server.SignInAsync();
        // The date is the UTC day one hour ahead, as yyyy-MM-dd, and serves as both start and end
        // of the plan.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1)).ToString("yyyy-MM-dd");
        var bread = await SalesSteps.ProductAsync(c, "Pain", 3_000, stockMilli: 0);
        var flour = await SalesSteps.ProductAsync(c, "Farine", 10_000);
        var sheet = (await c.GetJson($"api/product/{bread}")).Json;
        // The bread is re-saved with trackLots = true, reusing its current version and reference,
        // so the declaration can name a lot.
        SalesSteps.Ok(await c.PostJson("api/save-catalogue-gros", SalesSteps.Cmd(new
        {
            sheet = new
            {
                id = bread, expectedVersion = sheet.GetProperty("version").GetInt32(), reference = sheet.GetProperty("reference").GetString(), name = "Pain",
                priceMinor = 3_000, costMinor = 1_500, taxBps = 1900, identifiers = Array.Empty<object>(), tariffs = Array.Empty<object>(),
            },
            info = new { }, infoVersion = 0, stock = new { reorderVersion = 0, trackLots = true },
        })));
        var oven = Guid.NewGuid();
        var bom = Guid.NewGuid();
        SalesSteps.Ok(await c.PostJson("api/save-trade-doc", SalesSteps.Cmd(new { kind = "prod.postes", id = oven, version = 0, data = new { name = "Four", hours = 8, cost = 600 } })));
        SalesSteps.Ok(await c.PostJson("api/save-trade-doc", SalesSteps.Cmd(new
        {
            kind = "prod.bom", id = bom, version = 0,
            data = new { art = bread, label = "Pain x10", @out = 10, lines = new[] { new { art = flour, qty = 2, loss = 0 } }, ops = new[] { new { label = "Cuisson", wc = oven, min = 60 } } },
        })));

        var of = Guid.NewGuid();
        Task<Reply> Act(string action, int version, object? data = null) => c.PostJson("api/production-order", SalesSteps.Cmd(new { action, id = of, expectedVersion = version, data = data ?? new { } }));
        // Planning 20 against a bill for 10 sets the flour need at 2 × 20 / 10 = 4, and the order
        // moves to version 1.
        var planned = await Act("plan", 0, new { bom, qty = 20, start = today, end = today, prio = "haute" });
        SalesSteps.Ok(planned);
        Assert.StartsWith("OF-", planned.Json.GetProperty("data").GetProperty("num").GetString());
        SalesSteps.Ok(await Act("launch", 1));
        // The need is 2 kg per 10 for 20: issuing more than 4 kg is refused, 4 kg is taken from stock.
        Assert.Equal("OVER_CONSUMPTION", (await Act("consume", 2, new { lines = new[] { new { art = flour, qty = 4.5 } } })).Code);
        SalesSteps.Ok(await Act("consume", 2, new { lines = new[] { new { art = flour, qty = 4 } } }));
        // The 18 good and 2 scrap account for the 20 planned.
        var declared = await Act("declare", 3, new { good = 18, scrap = 2, lot = "PAIN-TEST" });
        SalesSteps.Ok(declared);
        // Book cost per bread: (2 kg × 50.00 issued + 1 h × 600 at the oven) / 10 = 70.
        Assert.Equal(70m, declared.Json.GetProperty("data").GetProperty("decl")[0].GetProperty("cost").GetDecimal());
        var planning = await c.GetJson($"api/production-planning?mode=week&art={bread}");
        var row = planning.Json.GetProperty("rows").EnumerateArray().Single();
        // While the order is in progress, the planning counts only the good quantity as produced.
        Assert.Equal(("encours", 18m), (row.GetProperty("status").GetString(), row.GetProperty("produced").GetDecimal()));
        SalesSteps.Ok(await Act("finish", 4));

        // Bread rises from 0 to 18 000 milli, the 18 good ones. Flour ends at 6 000, the 4 000
        // issued having been taken from it.
        Assert.Equal((18_000, 6_000), (await SalesSteps.StockAsync(c, bread), await SalesSteps.StockAsync(c, flour)));
        var archive = await c.GetJson($"api/production-archive?view=trace&art={bread}");
        var lot = archive.Json.GetProperty("lots").EnumerateArray().Single();
        Assert.Equal(("PAIN-TEST", 18m, "termine"), (lot.GetProperty("lot").GetString(), lot.GetProperty("qty").GetDecimal(), lot.GetProperty("o").GetProperty("status").GetString()));
        var route = await c.GetJson($"api/production-archive/route?art={bread}&lot=PAIN-TEST&kind=produced");
        // The produced lot still holds all 18 000 milli, since nothing has drawn on it.
        Assert.Equal(18_000, route.Json.GetProperty("traces").EnumerateArray().Single().GetProperty("lot").GetProperty("remainingMilli").GetInt64());
    }
}
