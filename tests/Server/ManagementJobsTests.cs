/*
 * Six groups of management tests drive the server through its HTTP API: treasury accounts,
 * forecast and cash-day close; the fiscal regime, parameters and declarations; a wholesale order
 * carried through preparation and a delivery tour; demo data against reports and the production
 * start; drafts and the recycle bin; and the multi-company cabinet. Many write requests are
 * wrapped by ManagementTreasuryTests.Cmd. Each step sends the version returned by the step before
 * it, so the order of calls matters. Several tests start a private server through
 * fx.StartServerAsync, which is disposed when the test ends.
 */
extern alias server;
using LabAccounts = server::LabAccounts;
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
        // The UTC clock moved one hour forward gives the day used for the opening date, the
        // operation and the journal period.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
        // Six uppercase hexadecimal characters make the account code differ from one run to the
        // next.
        var code = "BQ" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var id = Guid.NewGuid();
        // Builds the account command: version 0 means Create and any other version means Update.
        // It always uses the same id and code, with a 500 000 opening balance dated ten days back.
        object Account(int version, string name) => Cmd(new { id, expectedVersion = version, action = version == 0 ? "Create" : "Update", code, name, kind = "Bank", openingBalanceMinor = 500_000, openingDate = today.AddDays(-10) });
        var created = await c.PostJson("api/change-treasury-account", Account(0, "Banque test"));
        Assert.True(created.Status == HttpStatusCode.OK, created.ToString());
        // A second create at version 0 on the same id is a version conflict, not a duplicate code.
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/change-treasury-account", Account(0, "Banque bis"))).Code);
        // A new id that reuses the code hits the duplicate-code rule instead.
        Assert.Equal("DUPLICATE_ACCOUNT_CODE", (await c.PostJson("api/change-treasury-account", Cmd(new { id = Guid.NewGuid(), expectedVersion = 0, action = "Create", code, name = "Doublon", kind = "Cash", openingBalanceMinor = 0, openingDate = today }))).Code);
        var op = await c.PostJson("api/add-treasury-operation", Cmd(new { id = Guid.NewGuid(), accountId = id, date = today, category = "FraisBancaires", label = "Frais de tenue", amountMinor = -12_000 }));
        Assert.True(op.Status == HttpStatusCode.OK, op.ToString());
        var overview = await c.GetJson("api/treasury");
        var mine = overview.Json.GetProperty("accounts").EnumerateArray().Single(a => a.GetProperty("account").GetProperty("code").GetString() == code);
        // The 500 000 opening balance minus the 12 000 fee gives 488 000.
        Assert.Equal(488_000, mine.GetProperty("balanceMinor").GetInt64());
        var journal = await c.GetJson($"api/account-journal/{id}?from={today.AddDays(-1):yyyy-MM-dd}&to={today:yyyy-MM-dd}");
        // The journal starts yesterday, after the opening date and before the fee dated today, so
        // the balance carried into it is the untouched 500 000.
        Assert.Equal(500_000, journal.Json.GetProperty("balanceBeforeMinor").GetInt64());

        // Cash forecast: a hand-kept outgoing item appears among the flows; a stale version is refused.
        var item = Guid.NewGuid();
        // Builds the forecast item, a single outgoing 70 000 three days ahead; its action is
        // always Create, so a repeat at version 0 must conflict.
        object Item(int version) => Cmd(new { id = item, expectedVersion = version, action = "Create", label = "Loyer prévu", direction = "Out", amountMinor = 70_000, firstDate = today.AddDays(3), recurrence = "Once" });
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/change-cash-forecast-item", Item(0))).Status);
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/change-cash-forecast-item", Item(0))).Code);
        var forecast = await c.GetJson("api/cash-forecast?weeks=4");
        Assert.True(forecast.Status == HttpStatusCode.OK, forecast.ToString());
        // The outgoing 70 000 shows among the flows as a negative amount, −70 000.
        Assert.Contains(forecast.Json.GetProperty("flows").EnumerateArray(), f => f.GetProperty("label").GetString()!.Contains("Loyer prévu") && f.GetProperty("amountMinor").GetInt64() == -70_000);

        // Cash-day close (Z) of a past day: numbered, once only; a reopening needs the current version.
        var day = new DateOnly(2021, 3, 15);
        // The counted cash equals the float, and the close of this 2021 day gets the number
        // Z-2021-0001.
        var z = await c.PostJson("api/close-cash-day", new { id = Guid.NewGuid(), day, floatMinor = 10_000, countedMinor = 10_000 });
        Assert.True(z.Status == HttpStatusCode.OK, z.ToString());
        Assert.Equal("Z-2021-0001", z.Str("number"));
        // A second close of the same day is refused whatever its float, and a day two days ahead
        // is refused as a future day.
        Assert.Equal("DAY_ALREADY_CLOSED", (await c.PostJson("api/close-cash-day", new { id = Guid.NewGuid(), day, floatMinor = 0 })).Code);
        Assert.Equal("FUTURE_DAY", (await c.PostJson("api/close-cash-day", new { id = Guid.NewGuid(), day = today.AddDays(2), floatMinor = 0 })).Code);
        // The close is at version 1, so naming version 2 conflicts; the reopening at version 1
        // succeeds, and the 2021 listing then holds that single close as Reopened.
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/reopen-cash-day", new { id = Guid.Parse(z.Str("id")!), expectedVersion = 2, reason = "Erreur de comptage" })).Code);
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/reopen-cash-day", new { id = Guid.Parse(z.Str("id")!), expectedVersion = 1, reason = "Erreur de comptage" })).Status);
        var list = await c.GetJson("api/cash-closings?year=2021");
        Assert.Equal("Reopened", list.Json.EnumerateArray().Single().GetProperty("status").GetString());
        // Treasury report over a period; an inverted period is refused.
        var report = await c.GetJson($"api/treasury-report?from={today.AddDays(-30):yyyy-MM-dd}&to={today.AddDays(1):yyyy-MM-dd}");
        Assert.True(report.Status == HttpStatusCode.OK, report.ToString());
        // A period whose end is one day before its start is refused.
        Assert.Equal("INVALID_PERIOD", (await c.GetJson($"api/treasury-report?from={today:yyyy-MM-dd}&to={today.AddDays(-1):yyyy-MM-dd}")).Code);
    }

    /// <summary>
    /// Wraps a request with a new commandId on every call; the other test classes in this file
    /// reuse it.
    /// </summary>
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
        // A private server keeps the regime, the parameter import and the acknowledgement made
        // here off the shared server.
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
        // Declaring the same regime and legal form again is refused as FISCAL_SAME_REGIME, and the
        // front context then reports REEL_PP.
        Assert.Equal("FISCAL_SAME_REGIME", (await c.PostJson("api/fiscal/regime", ManagementTreasuryTests.Cmd(new { regime = "REEL_PP", legalForm = "PP", confirmIrreversible = true }))).Code);
        Assert.Equal("REEL_PP", (await c.GetJson("api/fiscal-front-context")).Str("regime"));
        // Parameters: a file is checked (nothing written), then imported; an out-of-range rate is refused.
        var file = new { document = new { effectiveFrom = "2020-01-01", source = "LF test", @params = new Dictionary<string, object> { ["TVA.normal"] = 21 } } };
        // The check counts one changed parameter, the TVA.normal value of 21; a value of 150 for
        // the same key is refused.
        var check = await c.PostJson("api/check-fiscal-import", file);
        Assert.True(check.Status == HttpStatusCode.OK && check.Str("changed") == "1", check.ToString());
        Assert.Equal("FISCAL_PARAM", (await c.PostJson("api/check-fiscal-import", new { document = new { @params = new Dictionary<string, object> { ["TVA.normal"] = 150 } } })).Code);
        // The is var pattern always matches, so the import gets the same document wrapped in a
        // Cmd; after the import, the same check reports 0 changes.
        Assert.Equal("1", (await c.PostJson("api/import-fiscal-params", ManagementTreasuryTests.Cmd(file.document is var d ? new { document = d } : null))).Str("changed"));
        Assert.Equal("0", (await c.PostJson("api/check-fiscal-import", file)).Str("changed"));
        // Stamp duty, deadlines, IFU tile, clock acknowledgement, declarations and journals answer.
        foreach (var path in new[] { "api/stamp-scale", "api/fiscal-echeances", "api/ifu-tile", "api/fiscal-badge",
                     $"api/fiscal/g50?month=1&year={DateTime.UtcNow.Year}", $"api/fiscal/tva?year={DateTime.UtcNow.Year}",
                     $"api/fiscal/sales-journal?from={DateTime.UtcNow.Year}-01-01&to={DateTime.UtcNow:yyyy-MM-dd}" })
        {
            // Each path must answer 200; on failure the message carries the reply and at most the
            // last 3 000 characters of the server's output.
            var r = await c.GetJson(path);
            Assert.True(r.Status == HttpStatusCode.OK, path + " : " + r + "\n" + server.Output[^Math.Min(3000, server.Output.Length)..]);
        }
        // Month 13 fails the period check.
        Assert.Equal("INVALID_PERIOD", (await c.GetJson("api/fiscal/g50?month=13&year=2025")).Code);
        var stamp = await c.PostJson("api/stamp-preview", new { totalMinor = 1_000_000, cashMinor = 1_000_000 });
        Assert.True(stamp.Status == HttpStatusCode.OK, stamp.ToString());
        // The clock agrees with the last document: there is nothing to acknowledge.
        Assert.Equal("CB09_NOTHING", (await c.PostJson("api/ack-clock", ManagementTreasuryTests.Cmd(new { reason = "Heure vérifiée avec le comptable" }))).Code);
    }
}

/// <summary>Job 18: wholesale orders, logistics (zones, trucks, drivers), preparation and delivery tours.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementWholesaleTests(ServerFixture fx)
{
    [Fact]
    public async Task Order_is_prepared_and_delivered_on_a_tour()
    {
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var product = Guid.NewGuid();
        // The product starts with 100 000 milli of stock, priced at 80 000 with 1900 basis points
        // of tax; its version 1 is the one the order lines name.
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/create-product", ManagementTreasuryTests.Cmd(new { id = product, reference = "GR-1", name = "Sac de ciment", unit = "sac", trackStock = true, priceMinor = 80_000, costMinor = 60_000, taxBps = 1900, openingStockMilli = 100_000, identifiers = Array.Empty<object>() }))).Status);
        var customer = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/customers", ManagementTreasuryTests.Cmd(new { id = customer, code = "GR-C1", name = "Quincaillerie Gros" }))).Status);
        var data = await c.GetJson("api/gros-logistics");
        // The wholesale module must report itself installed, and the test takes the server's own
        // today from the same reply.
        Assert.True(data.Status == HttpStatusCode.OK && data.Str("installed") == "True", data.ToString());
        var today = DateOnly.Parse(data.Str("today")!);
        var (zone, truck, driver) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Builds the logistics setup at the given version: one zone listing days 0 to 6, one
        // truck, one driver and one picker, with dates counted from the server's today.
        object Logistics(int version) => ManagementTreasuryTests.Cmd(new
        {
            expectedVersion = version,
            zones = new[] { new { id = zone, name = "Centre", nameAr = "الوسط", communes = new[] { "Alger" }, days = new[] { 0, 1, 2, 3, 4, 5, 6 } } },
            trucks = new[] { new { id = truck, name = "Camion 1", plate = "12345-116-16", body = "Fourgon", payloadKg = 3500, volumeDm3 = 20000, inspectionDue = today.AddYears(1), active = true } },
            drivers = new[] { new { id = driver, name = "Karim", phone = "0550000000", licenceCategory = "C", licenceNumber = "12345678", licenceExpiry = today.AddYears(2), active = true } },
            pickers = new[] { new { id = Guid.NewGuid(), name = "Samir", phone = "0660000000", shift = "matin", aisles = "A", capacityLines = 50, active = true } },
        });
        var saved = await c.PostJson("api/save-logistics", Logistics(0));
        Assert.True(saved.Status == HttpStatusCode.OK, saved.ToString());
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/save-logistics", Logistics(0))).Code);
        // The order: cash on delivery, one line; a past delivery date is refused.
        var order = Guid.NewGuid();
        // Builds the order for the given day: 10 000 milli of the product, cash on delivery, with
        // an expected logistics version of 0.
        object Order(DateOnly day) => ManagementTreasuryTests.Cmd(new { id = order, customerId = customer, deliveryDate = day, pay = "cod", lines = new[] { new { productId = product, quantityMilli = 10_000, productVersion = 1 } }, note = "", expectedLogisticsVersion = 0 });
        Assert.Equal("INVALID_DATE", (await c.PostJson("api/save-gros-order", Order(today.AddDays(-1)))).Code);
        var row = await c.PostJson("api/save-gros-order", Order(today));
        Assert.True(row.Status == HttpStatusCode.OK, row.ToString());
        // Preparation (picked quantities), a tour that takes the order, loading, departure, delivery paid in cash.
        var orderVersion = row.Json.GetProperty("logistics").GetProperty("version").GetInt32();
        // Sends a preparation action at the tracked order version and keeps the version the reply
        // returns, so consecutive steps chain.
        async Task Prep(string action, object? picks = null)
        {
            var prep = await c.PostJson("api/gros-prep", ManagementTreasuryTests.Cmd(new { orderId = order, expectedVersion = orderVersion, action, picks }));
            Assert.True(prep.Status == HttpStatusCode.OK, action + " : " + prep);
            orderVersion = prep.Json.GetProperty("version").GetInt32();
        }
        await Prep("start");
        // Marking ready without picked quantities is refused with PICK_MISSING, and the tracked
        // version is not advanced.
        Assert.Equal("PICK_MISSING", (await c.PostJson("api/gros-prep", ManagementTreasuryTests.Cmd(new { orderId = order, expectedVersion = orderVersion, action = "ready" }))).Code);
        await Prep("ready", new[] { new { productId = product, pickedMilli = 10_000 } });
        var tour = Guid.NewGuid();
        var planned = await c.PostJson("api/save-gros-tour", ManagementTreasuryTests.Cmd(new { id = tour, expectedVersion = 0, date = today, zoneId = zone, truckId = truck, driverId = driver, helper = "", start = "08:00", note = "" }));
        Assert.True(planned.Status == HttpStatusCode.OK, planned.ToString());
        // The tour's version is tracked like the order's, and Tour updates it after each action.
        var version = planned.Json.GetProperty("version").GetInt32();
        async Task Tour(string action, Guid[]? stops = null)
        {
            var step = await c.PostJson("api/gros-tour-action", ManagementTreasuryTests.Cmd(new { tourId = tour, expectedVersion = version, action, stops }));
            Assert.True(step.Status == HttpStatusCode.OK, action + " : " + step);
            version = step.Json.GetProperty("version").GetInt32();
        }
        await Tour("add", [order]);
        // Departure is refused while the order is not yet loaded.
        Assert.Equal("TOUR_NOT_LOADED", (await c.PostJson("api/gros-tour-action", ManagementTreasuryTests.Cmd(new { tourId = tour, expectedVersion = version, action = "depart" }))).Code);
        orderVersion++; // joining the tour moved the order on
        await Prep("load");
        await Tour("depart");
        // Ten sacks at 80 000 make 800 000, and 1900 basis points add 152 000, so 952 000 pays the
        // order in full.
        var delivered = await c.PostJson("api/gros-stop-delivered", ManagementTreasuryTests.Cmd(new { tourId = tour, orderId = order, expectedVersion = orderVersion, paidMinor = 952_000, method = "Cash" }));
        Assert.True(delivered.Status == HttpStatusCode.OK, delivered.ToString());
        Assert.NotEqual("wait", delivered.Str("delivery"));
        // A delivered order can no longer be cancelled.
        Assert.Equal("ORDER_NOT_CANCELLABLE", (await c.PostJson("api/cancel-gros-order", ManagementTreasuryTests.Cmd(new { orderId = order, expectedVersion = delivered.Json.GetProperty("version").GetInt32(), action = "cancel" }))).Code);
    }
}

/// <summary>Job 30 (demo data and production start) and job 35 (reports: commercial statistics, stock value, net sales).</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementDemoAndReportsTests(ServerFixture fx)
{
    [Fact]
    public async Task Demo_data_feeds_the_reports_and_production_start_erases_it()
    {
        // The reset backup folder is set to a new temporary directory for this server only.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string> { ["EVSARIA_RESET_BACKUP_DIR"] = Path.Combine(Path.GetTempPath(), "evsaria-tests-reset-" + Guid.NewGuid().ToString("N")[..8]) });
        var c = await server.SignInAsync();
        var seller = await server.SignInAsync("vendeur");
        // The seller's call to load the demo data is forbidden, while the manager's call below
        // succeeds.
        Assert.Equal(HttpStatusCode.Forbidden, (await seller.PostJson("api/demo/charger", null)).Status);
        var seeded = await c.PostJson("api/demo/charger", null);
        Assert.True(seeded.Status == HttpStatusCode.OK, seeded + "\n" + server.Output[^Math.Min(3000, server.Output.Length)..]);
        var (from, to) = (DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd"), DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd"));
        // Reads the three reports over the same window of two days either side of now, and returns
        // the sales count, the total stock value and the net revenue.
        async Task<(long Sales, long Stock, long Net)> Reports()
        {
            var stats = await c.GetJson($"api/commercial-statistics?from={from}&to={to}");
            var stock = await c.GetJson("api/stock-value");
            var net = await c.GetJson($"api/net-report?from={from}&to={to}");
            foreach (var r in new[] { stats, stock, net }) Assert.True(r.Status == HttpStatusCode.OK, r.ToString());
            return (stats.Json.GetProperty("sales").GetProperty("count").GetInt64(), stock.Json.GetProperty("totalValueMinor").GetInt64(),
                net.Json.GetProperty("totals").GetProperty("netRevenueMinor").GetInt64());
        }
        var before = await Reports();
        // The demo data gives four sales inside the window, and a stock value and net revenue
        // above zero.
        Assert.Equal(4, before.Sales);
        Assert.True(before.Stock > 0 && before.Net > 0, before.ToString());
        // Production start: the password is checked, then a copy is taken and the sample data is erased.
        Assert.Equal("BAD_PASSWORD", (await c.PostJson("api/production/demarrer", new { motDePasse = "faux" })).Code);
        // With the default manager password and the confirmation word, the start goes through; it
        // must list at least one copy and bring all three figures to 0.
        var start = await c.PostJson("api/production/demarrer", new { motDePasse = LabAccounts.DefaultManager, confirmation = "EFFACER" });
        Assert.True(start.Status == HttpStatusCode.OK, start + "\n" + server.Output[^Math.Min(3000, server.Output.Length)..]);
        Assert.NotEmpty(start.Json.GetProperty("copies").EnumerateArray());
        Assert.Equal((0L, 0L, 0L), await Reports());
    }
}

/// <summary>Job 21: document drafts kept in sync between postes; job 24: the recycle bin of drafts.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementDraftsTests(ServerFixture fx)
{
    [Fact]
    public async Task Draft_is_saved_versioned_and_retired()
    {
        var c = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        // The form is raw JSON whose localId is the draft id; its customerId is empty and it has
        // no lines, which later keeps it from being issued.
        var form = JsonDocument.Parse($$"""{"localId":"{{id}}","kind":"create","customerId":"","lines":[]}""").RootElement;
        var saved = await c.PostJson("api/document-drafts/save", ManagementTreasuryTests.Cmd(new { id, expectedVersion = 0, title = "Devis en cours", form }));
        Assert.True(saved.Status == HttpStatusCode.OK, saved.ToString());
        // A first save at version 0 yields version 1.
        Assert.Equal("1", saved.Str("version"));
        // Another poste still holding version 0 does not overwrite it.
        var stale = await c.PostJson("api/document-drafts/save", ManagementTreasuryTests.Cmd(new { id, expectedVersion = 0, title = "Autre poste", form }));
        // The stale save is not asserted directly: the title still reads "Devis en cours", and its
        // reply is printed only if retiring fails.
        Assert.Equal("Devis en cours", (await c.GetJson($"api/document-drafts/{id}")).Str("title"));
        Assert.Contains((await c.GetJson("api/document-drafts")).Json.EnumerateArray(), d => d.GetProperty("id").GetGuid() == id);
        // Issuing needs a customer: the rejection is kept.
        Assert.Equal("INVALID_REQUEST", (await c.PostJson("api/document-drafts/issue", new { id, expectedVersion = 1 })).Code);
        // Retiring at version 1 succeeds, which also shows that the stale save left the version
        // unchanged.
        var retired = await c.PostJson("api/document-drafts/retire", ManagementTreasuryTests.Cmd(new { id, expectedVersion = 1 }));
        Assert.True(retired.Status == HttpStatusCode.OK, retired.ToString() + " / " + stale);
        // The draft may still be listed, but only as deleted.
        Assert.DoesNotContain((await c.GetJson("api/document-drafts")).Json.EnumerateArray(), d => d.GetProperty("id").GetGuid() == id && !d.GetProperty("deleted").GetBoolean());
    }

    [Fact]
    public async Task Recycle_bin_keeps_restores_and_deletes_drafts()
    {
        var c = await fx.Server.SignInAsync();
        var (kept, dropped) = (Guid.NewGuid(), Guid.NewGuid());
        // Builds a recycle-bin entry of the given type with one line of data, wrapped by Cmd; the
        // two entries differ only in id and type.
        object Put(Guid id, string type) => ManagementTreasuryTests.Cmd(new { id, space = "ventes", type, label = "Brouillon " + type, tiers = "Client A", totalMinor = 12_500, lines = 1, data = new { lignes = new[] { new { code = "A1", qty = 2 } } } });
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/corbeille", Put(kept, "devis"))).Status);
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/corbeille", Put(dropped, "commande"))).Status);
        Assert.Equal("INVALID_KIND", (await c.PostJson("api/corbeille", ManagementTreasuryTests.Cmd(new { id = Guid.NewGuid(), space = "ventes", type = "inconnu", totalMinor = 0, lines = 0, data = new { } }))).Code);
        var items = (await c.GetJson("api/corbeille")).Json.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(kept, items);
        var restored = await c.PostJson("api/corbeille/restaurer", ManagementTreasuryTests.Cmd(new { id = kept }));
        Assert.True(restored.Status == HttpStatusCode.OK, restored.ToString());
        // Restoring returns the saved data, so the first line's code A1 is read back, and the
        // restored entry is no longer listed in the bin.
        Assert.Equal("A1", restored.Json.GetProperty("data").GetProperty("lignes")[0].GetProperty("code").GetString());
        // Deleting removes the other entry from the listing.
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/corbeille/supprimer", ManagementTreasuryTests.Cmd(new { id = dropped }))).Status);
        items = (await c.GetJson("api/corbeille")).Json.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetGuid()).ToList();
        Assert.DoesNotContain(kept, items);
        Assert.DoesNotContain(dropped, items);
    }
}

/// <summary>Job 25: the multi-company cabinet (activate, create, open, modify, dashboard, close, access).</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementCabinetTests(ServerFixture fx)
{
    [Fact]
    public async Task Cabinet_creates_opens_and_archives_a_dossier()
    {
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var seller = await server.SignInAsync("vendeur");
        // On a new private server the cabinet starts disabled, and opening a dossier is refused
        // with CABINET_OFF until it is activated.
        Assert.Equal("False", (await c.GetJson("api/dossiers")).Str("enabled"));
        Assert.Equal(HttpStatusCode.Forbidden, (await seller.PostJson("api/dossiers/activer", new { nom = "Magasin" })).Status);
        Assert.Equal("CABINET_OFF", (await c.PostJson("api/dossiers/ouvrir", new { numero = 1 })).Code);
        var on = await c.PostJson("api/dossiers/activer", new { nom = "Cabinet Central", nif = "000016001234567", ville = "Alger" });
        Assert.True(on.Status == HttpStatusCode.OK, on + "\n" + server.Output[^Math.Min(3000, server.Output.Length)..]);
        // A second dossier: created in the background (a database of its own), then opened.
        var created = await c.PostJson("api/dossiers/creer", new { nom = "Client Oran", ville = "Oran" });
        Assert.True(created.Status == HttpStatusCode.OK, created.ToString());
        // The reply gives the new dossier's number, which is used to open it, to edit it and to
        // name its databases at the end.
        var numero = int.Parse(created.Str("numero")!);
        // Creation runs in the background. The loop polls every half second until enCours is no
        // longer True or four minutes pass, and the assert then requires no error.
        var until = DateTime.UtcNow.AddMinutes(4);
        Reply progress;
        do { await Task.Delay(500); progress = await c.GetJson("api/dossiers/creation"); }
        while (progress.Str("enCours") == "True" && DateTime.UtcNow < until);
        Assert.True(progress.Str("erreur") is null && progress.Str("enCours") == "False", progress + "\n" + server.Output[^Math.Min(3000, server.Output.Length)..]);
        var opened = await c.PostJson("api/dossiers/ouvrir", new { numero });
        Assert.True(opened.Status == HttpStatusCode.OK, opened.ToString());
        // Data stays in its dossier: a customer made in the new one is not seen in dossier 1.
        var customer = Guid.NewGuid();
        // With the new dossier open, the customer is created and listed there.
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/customers", ManagementTreasuryTests.Cmd(new { id = customer, code = "OR-1", name = "Client d’Oran" }))).Status);
        Assert.Contains(customer.ToString(), (await c.GetJson("api/customers")).Json.GetRawText());
        Assert.Equal(HttpStatusCode.OK, (await c.GetJson("api/dossiers/tableau")).Status);
        // Closing returns to the first dossier, whose customer list does not hold the customer
        // made in the new one.
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/dossiers/fermer", null)).Status);
        Assert.DoesNotContain(customer.ToString(), (await c.GetJson("api/customers")).Json.GetRawText());
        // Renamed then archived: an archived dossier does not open.
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson($"api/dossiers/{numero}/modifier", new { nom = "Client Oran SARL" })).Status);
        // Each modify call sends only the field it changes: first the name, then the archive flag.
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson($"api/dossiers/{numero}/modifier", new { archive = true })).Status);
        var list = await c.GetJson("api/dossiers");
        var mine = list.Json.GetProperty("dossiers").EnumerateArray().Single(d => d.GetProperty("numero").GetInt32() == numero);
        Assert.Equal(("Client Oran SARL", true), (mine.GetProperty("nom").GetString(), mine.GetProperty("archive").GetBoolean()));
        Assert.Equal("DOSSIER_ARCHIVED", (await c.PostJson("api/dossiers/ouvrir", new { numero })).Code);
        // The dossier's own databases go with the test server.
        await using var admin = new Npgsql.NpgsqlConnection(fx.AdminConnection);
        await admin.OpenAsync();
        // Drops the dossier's two databases, named after the server database plus _d, the number
        // on four digits and an optional _docs; for example, dossier 2 gives _d0002 and
        // _d0002_docs. WITH (FORCE) closes any open connections first.
        foreach (var db in new[] { $"{server.Database}_d{numero:0000}", $"{server.Database}_d{numero:0000}_docs" })
            await new Npgsql.NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)", admin).ExecuteNonQueryAsync();
    }
}
