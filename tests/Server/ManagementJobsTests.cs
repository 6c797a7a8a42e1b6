using System.Net;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Job 16: treasury accounts and journal, cash forecast, cash-day close (Z) and the treasury report.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementTreasuryTests(ServerFixture fx)
{
    [Fact]
    public async Task Accounts_operations_forecast_and_cash_day_close()
    {
        var c = await fx.Server.SignInAsync();
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
        var code = "BQ" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var id = Guid.NewGuid();
        object Account(int version, string name) => Cmd(new { id, expectedVersion = version, action = version == 0 ? "Create" : "Update", code, name, kind = "Bank", openingBalanceMinor = 500_000, openingDate = today.AddDays(-10) });
        var created = await c.PostJson("api/change-treasury-account", Account(0, "Banque test"));
        Assert.True(created.Status == HttpStatusCode.OK, created.ToString());
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/change-treasury-account", Account(0, "Banque bis"))).Code);
        Assert.Equal("DUPLICATE_ACCOUNT_CODE", (await c.PostJson("api/change-treasury-account", Cmd(new { id = Guid.NewGuid(), expectedVersion = 0, action = "Create", code, name = "Doublon", kind = "Cash", openingBalanceMinor = 0, openingDate = today }))).Code);
        var op = await c.PostJson("api/add-treasury-operation", Cmd(new { id = Guid.NewGuid(), accountId = id, date = today, category = "FraisBancaires", label = "Frais de tenue", amountMinor = -12_000 }));
        Assert.True(op.Status == HttpStatusCode.OK, op.ToString());
        var overview = await c.GetJson("api/treasury");
        var mine = overview.Json.GetProperty("accounts").EnumerateArray().Single(a => a.GetProperty("account").GetProperty("code").GetString() == code);
        Assert.Equal(488_000, mine.GetProperty("balanceMinor").GetInt64());
        var journal = await c.GetJson($"api/account-journal/{id}?from={today.AddDays(-1):yyyy-MM-dd}&to={today:yyyy-MM-dd}");
        Assert.Equal(500_000, journal.Json.GetProperty("balanceBeforeMinor").GetInt64());

        // Cash forecast: a hand-kept outgoing item appears among the flows; a stale version is refused.
        var item = Guid.NewGuid();
        object Item(int version) => Cmd(new { id = item, expectedVersion = version, action = "Create", label = "Loyer prévu", direction = "Out", amountMinor = 70_000, firstDate = today.AddDays(3), recurrence = "Once" });
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/change-cash-forecast-item", Item(0))).Status);
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/change-cash-forecast-item", Item(0))).Code);
        var forecast = await c.GetJson("api/cash-forecast?weeks=4");
        Assert.True(forecast.Status == HttpStatusCode.OK, forecast.ToString());
        Assert.Contains(forecast.Json.GetProperty("flows").EnumerateArray(), f => f.GetProperty("label").GetString()!.Contains("Loyer prévu") && f.GetProperty("amountMinor").GetInt64() == -70_000);

        // Cash-day close (Z) of a past day: numbered, once only; a reopening needs the current version.
        var day = new DateOnly(2021, 3, 15);
        var z = await c.PostJson("api/close-cash-day", new { id = Guid.NewGuid(), day, floatMinor = 10_000, countedMinor = 10_000 });
        Assert.True(z.Status == HttpStatusCode.OK, z.ToString());
        Assert.Equal("Z-2021-0001", z.Str("number"));
        Assert.Equal("DAY_ALREADY_CLOSED", (await c.PostJson("api/close-cash-day", new { id = Guid.NewGuid(), day, floatMinor = 0 })).Code);
        Assert.Equal("FUTURE_DAY", (await c.PostJson("api/close-cash-day", new { id = Guid.NewGuid(), day = today.AddDays(2), floatMinor = 0 })).Code);
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/reopen-cash-day", new { id = Guid.Parse(z.Str("id")!), expectedVersion = 2, reason = "Erreur de comptage" })).Code);
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/reopen-cash-day", new { id = Guid.Parse(z.Str("id")!), expectedVersion = 1, reason = "Erreur de comptage" })).Status);
        var list = await c.GetJson("api/cash-closings?year=2021");
        Assert.Equal("Reopened", list.Json.EnumerateArray().Single().GetProperty("status").GetString());
        // Treasury report over a period; an inverted period is refused.
        var report = await c.GetJson($"api/treasury-report?from={today.AddDays(-30):yyyy-MM-dd}&to={today.AddDays(1):yyyy-MM-dd}");
        Assert.True(report.Status == HttpStatusCode.OK, report.ToString());
        Assert.Equal("INVALID_PERIOD", (await c.GetJson($"api/treasury-report?from={today:yyyy-MM-dd}&to={today.AddDays(-1):yyyy-MM-dd}")).Code);
    }

    internal static object Cmd(object request) => new { commandId = Guid.NewGuid(), request };
}

/// <summary>Job 17: fiscal regime, parameters (check, import), stamp duty, deadlines, IFU, declarations and journals,
/// clock acknowledgement.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementFiscalTests(ServerFixture fx)
{
    [Fact]
    public async Task Regime_parameters_stamp_deadlines_and_declarations()
    {
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var seller = await server.SignInAsync("vendeur");
        var first = await c.GetJson("api/fiscal/regime");
        Assert.True(first.Status == HttpStatusCode.OK && first.Str("installed") == "True", first.ToString());
        // Regime: the seller may not change it; the manager declares the real regime, and the same one again adds nothing.
        var reel = ManagementTreasuryTests.Cmd(new { regime = "REEL_PP", legalForm = "PP", confirmIrreversible = true });
        Assert.Equal(HttpStatusCode.Forbidden, (await seller.PostJson("api/fiscal/regime", reel)).Status);
        var set = await c.PostJson("api/fiscal/regime", reel);
        Assert.True(set.Status == HttpStatusCode.OK, set.ToString());
        Assert.Equal("FISCAL_SAME_REGIME", (await c.PostJson("api/fiscal/regime", ManagementTreasuryTests.Cmd(new { regime = "REEL_PP", legalForm = "PP", confirmIrreversible = true }))).Code);
        Assert.Equal("REEL_PP", (await c.GetJson("api/fiscal-front-context")).Str("regime"));
        // Parameters: a file is checked (nothing written), then imported; an out-of-range rate is refused.
        var file = new { document = new { effectiveFrom = "2020-01-01", source = "LF test", @params = new Dictionary<string, object> { ["TVA.normal"] = 21 } } };
        var check = await c.PostJson("api/check-fiscal-import", file);
        Assert.True(check.Status == HttpStatusCode.OK && check.Str("changed") == "1", check.ToString());
        Assert.Equal("FISCAL_PARAM", (await c.PostJson("api/check-fiscal-import", new { document = new { @params = new Dictionary<string, object> { ["TVA.normal"] = 150 } } })).Code);
        Assert.Equal("1", (await c.PostJson("api/import-fiscal-params", ManagementTreasuryTests.Cmd(file.document is var d ? new { document = d } : null))).Str("changed"));
        Assert.Equal("0", (await c.PostJson("api/check-fiscal-import", file)).Str("changed"));
        // Stamp duty, deadlines, IFU tile, clock acknowledgement, declarations and journals answer.
        foreach (var path in new[] { "api/stamp-scale", "api/fiscal-echeances", "api/ifu-tile", "api/fiscal-badge",
                     $"api/fiscal/g50?month=1&year={DateTime.UtcNow.Year}", $"api/fiscal/tva?year={DateTime.UtcNow.Year}",
                     $"api/fiscal/sales-journal?from={DateTime.UtcNow.Year}-01-01&to={DateTime.UtcNow:yyyy-MM-dd}" })
        {
            var r = await c.GetJson(path);
            Assert.True(r.Status == HttpStatusCode.OK, path + " : " + r + "\n" + server.Output[^Math.Min(3000, server.Output.Length)..]);
        }
        Assert.Equal("INVALID_PERIOD", (await c.GetJson("api/fiscal/g50?month=13&year=2025")).Code);
        var stamp = await c.PostJson("api/stamp-preview", new { totalMinor = 1_000_000, cashMinor = 1_000_000 });
        Assert.True(stamp.Status == HttpStatusCode.OK, stamp.ToString());
        var ack = await c.PostJson("api/ack-clock", ManagementTreasuryTests.Cmd(new { reason = "Heure vérifiée avec le comptable" }));
        Assert.True(ack.Status == HttpStatusCode.OK, ack.ToString());
    }
}
