/*
 * Three trade-document rules are driven through the shared server. A dispense that names one lot
 * twice draws it only down to its stock and reports the rest as a shortfall. A carnet update that
 * would shrink its used sessions is refused. A contract number can be reused only by the contract
 * that already holds it. Generic documents go in through api/trade-docs-batch, each built by Doc.
 */
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>A lot named twice in one dispense, a used carnet session taken back, a contract number reused.</summary>
[Collection(ServerCollection.Name)]
public sealed class LotsSessionsContractsFaultsTests(ServerFixture fx)
{
    /// <summary>
    /// Wraps a document for the batch as kind, id, expected version and data, serializing the
    /// anonymous data object to a JsonElement so it travels as plain JSON.
    /// </summary>
    static object Doc(string kind, Guid id, int version, object data) =>
        new { kind, id, version, data = JsonSerializer.SerializeToElement(data) };

    [Fact]
    public async Task A_lot_named_twice_is_drawn_only_down_to_its_stock()
    {
        var c = await fx.Server.SignInAsync();
        // Six uppercase hexadecimal characters from a new Guid keep the medicine and lot ids
        // different on each run against the shared server.
        var tag = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var (med, lot) = ("M" + tag, "L" + tag);
        SalesSteps.Ok(await c.PostJson("api/trade-docs-batch", SalesSteps.Cmd(new
        {
            ops = new[]
            {
                Doc("sa.meds", Guid.NewGuid(), 0, new { id = med, name = "Amoxicilline 1 g" }),
                Doc("sa.lots", Guid.NewGuid(), 0, new { id = lot, med, lot = "B" + tag, exp = "2099-12-31", qty = 10 }),
            },
        })));
        var sale = await SalesSteps.SellAsync(c, await SalesSteps.ProductAsync(c, "Amoxicilline boîte", 20_000), 2_000, 100_000);
        var done = await c.PostJson("api/sa-dispense", SalesSteps.Cmd(new
        {
            patient = "Patient test", sale = sale.Str("number"), lines = new[] { new { med, qty = 12 } },
            lots = new[] { new { id = lot, take = 6 }, new { id = lot, take = 6 } },
        }));
        SalesSteps.Ok(done);
        // 10 in the lot: 6, then the 4 left; 2 are short.
        Assert.Single(done.Json.GetProperty("shortfall").EnumerateArray());
        var docs = (await c.GetJson("api/trade-docs?kinds=sa.lots")).Json;
        // The lot's stored quantity is read back from its data: the two takes together left it at
        // exactly 0.
        Assert.Equal(0, docs.GetProperty("sa.lots").EnumerateArray().Single(x => x.GetProperty("data").GetProperty("id").GetString() == lot).GetProperty("data").GetProperty("qty").GetDecimal());
    }

    [Fact]
    public async Task A_used_carnet_session_cannot_be_taken_back()
    {
        var c = await fx.Server.SignInAsync();
        var (service, package, staff, carnet) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The day is two days back, so the used session recorded below lies in the past.
        var day = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-2);
        string[] shift = ["09:00", "17:00"];
        SalesSteps.Ok(await c.PostJson("api/trade-docs-batch", SalesSteps.Cmd(new
        {
            ops = new[]
            {
                Doc("sv.service", service, 0, new { name = "Soin visage", ar = "", cat = "soin", dur = 60, price = 2000m }),
                Doc("sv.package", package, 0, new { name = "Cure 5", ar = "", service, n = 5, price = 8000m, days = 90 }),
                Doc("sv.staff", staff, 0, new { code = "", name = "Samia", ar = "", role = "Esthéticienne", roleAr = "", phone = "0550123456", hire = day.AddYears(-1), contract = "CDI", cnas = "", fixe = 30000m, cats = new[] { "soin" }, hours = new[] { null, shift, shift, shift, shift, null, shift } }),
            },
        })));
        // Builds the one-document batch that writes the carnet at the given expected version with
        // the given list of used sessions. Only version and used change between calls, apart from
        // cl, which gets a new Guid each time.
        object Carnet(int version, object[] used) => SalesSteps.Cmd(new
        {
            ops = new[] { Doc("sv.carnet", carnet, version, new { number = "", cl = Guid.NewGuid(), pkg = package, buy = day, exp = day.AddDays(90), total = 5, used, price = 8000m, paid = 8000m, mode = "cib", note = "", ext = false, log = Array.Empty<object>() }) },
        });
        // Version 0 creates the carnet with no used session; version 1 records one session on that
        // day by the staff member.
        SalesSteps.Ok(await c.PostJson("api/trade-docs-batch", Carnet(0, [])));
        SalesSteps.Ok(await c.PostJson("api/trade-docs-batch", Carnet(1, [new { d = day, s = staff }])));
        // Dropping the session just used would give it back.
        Assert.Equal("INVALID_REQUEST", (await c.PostJson("api/trade-docs-batch", Carnet(2, []))).Code);
    }

    [Fact]
    public async Task A_contract_number_already_held_is_refused_on_create()
    {
        var c = await fx.Server.SignInAsync();
        // Creates an employee and returns its id; its code takes seven hexadecimal characters of
        // that id, so codes differ between calls.
        async Task<Guid> Employee()
        {
            var id = Guid.NewGuid();
            await c.OpOk("api/change-employee", new { id, expectedVersion = 0, action = "Create", code = "N" + id.ToString("N")[..7].ToUpperInvariant(), firstName = "Nadia", lastName = "Brahimi", hireDate = new DateOnly(2026, 1, 1), annualLeaveDays = 30 });
            return id;
        }
        // Builds a change-contract request; expectedNumber is null on the first create and
        // otherwise names the number the request claims.
        object Contract(Guid id, int version, string action, Guid employee, string? expectedNumber) => new { id, expectedVersion = version, action, employeeId = employee, kind = "CDD", position = "Vendeuse", startDate = new DateOnly(2026, 1, 1), endDate = new DateOnly(2026, 12, 31), monthlyBaseMinor = 4_000_000, expectedNumber };
        var (first, second) = (await Employee(), await Employee());
        var held = Guid.NewGuid();
        var number = (await c.OpOk("api/change-contract", Contract(held, 0, "Create", first, null))).Json.OpStr("number");
        // A new contract for the second employee that names the number already taken is refused,
        // even though its expected version 0 is valid for a create.
        Assert.Equal("CONTRACT_NUMBER_CLAIMED", (await c.OpCmd("api/change-contract", Contract(Guid.NewGuid(), 0, "Create", second, number))).Code);
        // The contract that holds the number keeps it on an update.
        await c.OpOk("api/change-contract", Contract(held, 1, "Update", first, number));
    }
}
