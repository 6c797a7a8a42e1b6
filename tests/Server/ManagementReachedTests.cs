/*
 * Integration tests that drive the management HTTP routes end to end through a signed-in client
 * and check each effect through later reads. The areas covered are payroll built from contracts
 * and absences, recipes and work orders moving stock, till sessions with scale barcodes, expense
 * attachments, and treasury reconciliation. Each test sends commands through the Op helpers, then
 * checks state through GET routes or through the error code of a refused command. Versioned
 * commands carry expectedVersion, which goes up by one after each accepted change, so calls within
 * a test must stay in order. Tests that rely on exact counts start their own server, and the
 * others share fx.Server and pick out their rows by id.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Management side: the Commerce operations reached by Routes.Management.cs, one test per area.</summary>
[Collection(ServerCollection.Name)]
public sealed class ManagementReachedTests(ServerFixture fx)
{
    /// <summary>
    /// Reads the "id" property of a row as a Guid. JsonElement.GetProperty throws when the property
    /// is absent, so a row without an id fails the test at this point.
    /// </summary>
    static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

    [Fact]
    public async Task Contract_and_absences_entered_by_route_feed_the_payroll()
    {
        // The hr-overview and payroll calls below use Single(), so this test needs a server of its
        // own that holds only this one employee.
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var employee = Guid.NewGuid();
        await c.OpOk("api/change-employee", new { id = employee, expectedVersion = 0, action = "Create", code = "R001", firstName = "Lina", lastName = "Amrani", hireDate = new DateOnly(2026, 1, 1), annualLeaveDays = 30 });
        object Contract(Guid id, DateOnly start) => new { id, expectedVersion = 0, action = "Create", employeeId = employee, kind = "CDD", position = "Caissière", startDate = start, endDate = new DateOnly(2026, 12, 31), monthlyBaseMinor = 4_500_000 };
        var contract = (await c.OpOk("api/change-contract", Contract(Guid.NewGuid(), new DateOnly(2026, 1, 1)))).Json;
        Assert.StartsWith("CTR-", contract.OpStr("number"));
        Assert.Equal("OVERLAPPING_CONTRACT", (await c.OpCmd("api/change-contract", Contract(Guid.NewGuid(), new DateOnly(2026, 2, 1)))).Code);
        // Unpaid leave from Sunday 8 to Tuesday 10 March (3 working days); a second one, cancelled, no longer counts.
        object Absence(Guid id, int version, string action, int from) => new { id, expectedVersion = version, action, employeeId = employee, kind = "SansSolde", startDate = new DateOnly(2026, 3, from), endDate = new DateOnly(2026, 3, from + 2), reason = "Motif" };
        await c.OpOk("api/change-absence", Absence(Guid.NewGuid(), 0, "Create", 8));
        var cancelled = Guid.NewGuid();
        await c.OpOk("api/change-absence", Absence(cancelled, 0, "Create", 22));
        await c.OpOk("api/change-absence", Absence(cancelled, 1, "Cancel", 22));
        var hr = (await c.OpGet("api/hr-overview?year=2026")).Json;
        Assert.Equal(Id(contract), Id(hr.GetProperty("employees").EnumerateArray().Single().GetProperty("currentContract")));
        // The March 2026 run holds a single payslip. Its baseMinor repeats the contract's
        // monthlyBaseMinor, and unpaidDays counts only the first absence.
        var slip = (await c.OpOk("api/start-payroll", new { id = Guid.NewGuid(), year = 2026, month = 3 })).Json.GetProperty("payslips").EnumerateArray().Single();
        Assert.Equal((4_500_000L, 3), (slip.OpLong("baseMinor"), slip.OpInt("unpaidDays")));
    }

    [Fact]
    public async Task Recipe_batch_post_and_partial_reversal_move_the_stock()
    {
        // This test runs on the shared server, so recipes and batches are looked up by their own
        // id and not taken as the only row.
        var c = await fx.Server.SignInAsync();
        var flour = await c.OpProductAsync(10_000);
        var sugar = await c.OpProductAsync(5_000);
        var cake = await c.OpProductAsync();
        async Task<(long, long, long)> Stock() => (await c.OpStockAsync(flour), await c.OpStockAsync(sugar), await c.OpStockAsync(cake));
        var recipe = Guid.NewGuid();
        await c.OpOk("api/create-production-recipe", new { id = recipe, productId = cake, name = "Gâteau", components = new[] { new { productId = flour, quantityPerUnitMilli = 400L } } });
        await c.OpOk("api/edit-production-recipe", new { id = recipe, expectedVersion = 1, name = "Gâteau", components = new[] { new { productId = flour, quantityPerUnitMilli = 500L }, new { productId = sugar, quantityPerUnitMilli = 200L } } });
        Assert.Equal(2, (await c.OpGet("api/production-recipes")).Json.EnumerateArray().Single(r => Id(r) == recipe).OpInt("version"));
        var batch = Guid.NewGuid();
        await c.OpOk("api/create-production-batch", new { id = batch, recipeId = recipe, recipeVersion = 2, producedMilli = 4_000 });
        Assert.Equal("Posted", (await c.OpOk("api/post-production-batch", new { batchId = batch })).Json.OpStr("status"));
        // A batch of 4,000 milli (4 units) consumes 4 × 500 = 2,000 flour (10,000 down to 8,000)
        // and 4 × 200 = 800 sugar (5,000 down to 4,200). It adds 4,000 cake.
        Assert.Equal((8_000L, 4_200L, 4_000L), await Stock());
        await c.OpOk("api/reverse-production-batch", new { batchId = batch, quantityMilli = 1_000, reason = "Lot raté" });
        // Reversing 1,000 milli (1 unit) gives back 500 flour and 200 sugar and removes 1,000
        // cake. That yields 8,500, 4,400 and 3,000.
        Assert.Equal((8_500L, 4_400L, 3_000L), await Stock());
        Assert.Equal(1_000, (await c.OpGet($"api/production-batch-reversals/{batch}")).Json.EnumerateArray().Single().OpLong("quantityMilli"));
        Assert.Equal("PartiallyReversed", (await c.OpGet("api/production-batches")).Json.EnumerateArray().Single(b => Id(b) == batch).OpStr("status"));
        await c.OpOk("api/archive-production-recipe", new { id = recipe, expectedVersion = 2, archived = true });
        // Archiving at version 2 brought the recipe to version 3. A new batch against version 3 is
        // still refused with RECIPE_ARCHIVED.
        Assert.Equal("RECIPE_ARCHIVED", (await c.OpCmd("api/create-production-batch", new { id = Guid.NewGuid(), recipeId = recipe, recipeVersion = 3, producedMilli = 1_000 })).Code);
    }

    [Fact]
    public async Task Work_order_costed_from_its_routing_then_completed_into_stock()
    {
        var c = await fx.Server.SignInAsync();
        var flour = await c.OpProductAsync(5_000);
        var bread = await c.OpProductAsync();
        var recipe = Guid.NewGuid();
        await c.OpOk("api/create-production-recipe", new { id = recipe, productId = bread, name = "Pain", components = new[] { new { productId = flour, quantityPerUnitMilli = 600L } } });
        // Routing figures: 10 minutes of setup, 5 minutes per unit (5,000 milli) at 600.00 an
        // hour, and 1000 bps of overhead on top of the cost.
        await c.OpOk("api/save-workshop-routing", new { recipeId = recipe, expectedVersion = 0, overheadBps = 1000,
            operations = new[] { new { name = "Pétrissage", station = "P1", setupMinutes = 10, minutesPerUnitMilli = 5_000L, hourlyRateMinor = 60_000L } } });
        Assert.Equal(1, (await c.OpGet("api/workshop-recipes")).Json.EnumerateArray().Single(r => Id(r.GetProperty("recipe")) == recipe).GetProperty("routing").OpInt("version"));
        var order = Guid.NewGuid();
        // For 2 units (2,000 milli), flour is 2 × 600 = 1,200 milli, costing 36,000. Labour is 10
        // + 2 × 5 = 20 minutes, costing 20,000. The sum of 56,000 plus 5,600 of overhead gives
        // 61,600.
        var planned = (await c.OpOk("api/plan-work-order", new { id = order, recipeId = recipe, recipeVersion = 1, quantityMilli = 2_000, dueDate = (DateOnly?)null, customer = "", note = "" })).Json;
        // 1.2 flour at 300.00 + 20 minutes at 600.00/h, plus 10 % overhead.
        Assert.Equal(61_600, planned.GetProperty("standard").OpLong("totalMinor"));
        // Planning made version 1; start moves the order to 2, done to 3, and completion is sent
        // at 3.
        await c.OpOk("api/work-order-step", new { id = order, expectedVersion = 1, index = 0, action = "start" });
        await c.OpOk("api/work-order-step", new { id = order, expectedVersion = 2, index = 0, action = "done", actualMinutesMilli = 30_000L });
        // Good and scrap add up to the planned 2,000. Stock uses the consumed 1,300 and not the
        // standard 1,200, so flour goes from 5,000 to 3,700 and bread gains only the 1,800 good.
        await c.OpOk("api/complete-work-order", new { id = order, expectedVersion = 3, goodMilli = 1_800L, scrapMilli = 200L, consumed = new[] { new { productId = flour, consumedMilli = 1_300L } } });
        Assert.Equal((3_700L, 1_800L), (await c.OpStockAsync(flour), await c.OpStockAsync(bread)));
        Assert.Equal("Done", (await c.OpGet($"api/work-order/{order}")).Json.OpStr("status"));
        Assert.Contains((await c.OpGet("api/work-orders")).Json.GetProperty("items").EnumerateArray(), o => Id(o) == order);
    }

    [Fact]
    public async Task Till_session_drawer_close_and_scale_label()
    {
        // Runs on its own server, since the drawer-opening and cash-session lists and the scale
        // article count below are read with Single() or compared to 1.
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var session = Guid.NewGuid();
        await c.OpOk("api/open-cash-session", new { id = session, openingFloatMinor = 500_000 });
        await c.PostJson("api/cash-session-move", new { id = Guid.NewGuid(), sessionId = session, kind = "Withdrawal", method = "Cash", amountMinor = 120_000, at = DateTimeOffset.UtcNow, reason = "Dépôt banque" });
        await c.OpOk("api/open-drawer", new { reason = "Monnaie", physical = true });
        // The drawer opening is recorded against the session that was open at the time.
        Assert.Equal(session, (await c.OpGet("api/drawer-openings")).Json.EnumerateArray().Single().GetProperty("sessionId").GetGuid());
        Assert.Equal(session, Id((await c.OpGet("api/cash-session-state")).Json.GetProperty("current").GetProperty("session")));
        var day = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
        Assert.Equal(session, Id((await c.OpGet($"api/cash-sessions?day={day:yyyy-MM-dd}")).Json.EnumerateArray().Single().GetProperty("session")));
        Assert.Equal(380_000, (await c.OpGet($"api/cash-session/{session}")).Json.GetProperty("summary").OpLong("expectedCashMinor"));
        var closed = await c.PostJson("api/close-cash-session", new { sessionId = session, expectedVersion = 1, countedMinor = 379_000, nextFloatMinor = 300_000 });
        Assert.True(closed.Status == HttpStatusCode.OK, closed.ToString());
        Assert.Equal(("Closed", -1_000L), (closed.Json.GetProperty("session").OpStr("status"), closed.Json.GetProperty("session").OpLong("differenceMinor")));
        // Once the session is closed, no session is current, and current is a JSON null.
        Assert.Equal(JsonValueKind.Null, (await c.OpGet("api/cash-session-state")).Json.GetProperty("current").ValueKind);
        Assert.Equal(300_000, (await c.OpGet("api/bo-cash")).Json.OpLong("suggestedFloatMinor"));

        // A weighed article (PLU 4321, 800.00/kg before 9 % tax): a 1.250 kg label rings up 1000.00.
        await c.OpOk("api/create-product", new { id = Guid.NewGuid(), reference = "VIA-1", name = "Viande", unit = "kg", trackStock = true, priceMinor = 80_000, costMinor = 60_000, taxBps = 900,
            openingStockMilli = 5_000, identifiers = new[] { new { kind = "scale", value = "4321" } } });
        var digits = "200432101250";
        // Appends an EAN-13 check digit by weighting the digits 1, 3, 1, 3 and so on from the
        // left. Here the sum is 36, so (10 - 6) % 10 = 4. The outer % 10 turns a sum already
        // divisible by 10 into 0 and not 10.
        var code = digits + (10 - digits.Select((d, i) => (d - '0') * (i % 2 == 0 ? 1 : 3)).Sum() % 10) % 10;
        var scan = (await c.OpGet($"api/scan-scale?code={code}")).Json;
        // The line total is 1,250 × 80,000 / 1,000 = 100,000, the price before tax.
        Assert.Equal((1_250L, 100_000L), (scan.OpLong("quantityMilli"), scan.OpLong("lineTotalMinor")));
        // The export carries the price with tax: 800.00 × 1.09 = 872.00.
        Assert.Contains("4321;VIA-1;Viande;872.00;kg", (await c.GetJson("api/scale-export")).Text);
        Assert.Equal(1, (await c.OpGet("api/scale-aclas")).Json.GetProperty("summary").OpInt("count"));
    }

    [Fact]
    public async Task Expense_file_joined_listed_and_read_back()
    {
        var c = await fx.Server.SignInAsync();
        var expense = Guid.NewGuid();
        await c.OpOk("api/change-expense", new { id = expense, expectedVersion = 0, action = "Create", description = "Ampoules", category = "Entretien", amountMinor = 45_000 });
        var bytes = "%PDF-1.4 facture"u8.ToArray();
        object Upload(string type) => new { expenseId = expense, name = "facture.pdf", contentType = type, base64 = Convert.ToBase64String(bytes) };
        // The same bytes are refused with INVALID_FILE when declared as image/png and accepted on
        // the next call as application/pdf.
        Assert.Equal("INVALID_FILE", (await c.PostJson("api/add-expense-file", Upload("image/png"))).Code);
        var added = await c.PostJson("api/add-expense-file", Upload("application/pdf"));
        Assert.True(added.Status == HttpStatusCode.OK, added.ToString());
        Assert.Equal(bytes.Length, (await c.OpGet($"api/expense-files/{expense}")).Json.EnumerateArray().Single().OpInt("size"));
        // Takes the id of the stored file from the upload response and reads the raw content back,
        // checking both its media type and its text.
        var read = await c.GetAsync($"api/expense-file/{added.Str("id")}");
        Assert.Equal(("application/pdf", "%PDF-1.4 facture"), (read.Content.Headers.ContentType?.MediaType, await read.Content.ReadAsStringAsync()));
        // The files map is keyed by the expense Guid written in its default hyphenated form.
        Assert.Equal(1, (await c.OpGet("api/bo-expenses")).Json.GetProperty("files").OpInt(expense.ToString()));
    }

    [Fact]
    public async Task Transfer_reconciliation_and_method_mapping()
    {
        var c = await fx.Server.SignInAsync();
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1));
        var (bank, cash) = (Guid.NewGuid(), Guid.NewGuid());
        // Each account code is the first two letters of the kind plus six hex characters of its
        // id, upper-cased, so codes differ across runs on the shared server.
        foreach (var (id, kind, opening) in new[] { (bank, "Bank", 1_000_000L), (cash, "Cash", 200_000L) })
            await c.OpOk("api/change-treasury-account", new { id, expectedVersion = 0, action = "Create", code = (kind[..2] + id.ToString("N")[..6]).ToUpperInvariant(), name = kind, kind, openingBalanceMinor = opening, openingDate = today.AddDays(-20) });
        await c.OpOk("api/add-treasury-operation", new { id = Guid.NewGuid(), accountId = bank, date = today.AddDays(-15), category = "FraisBancaires", label = "Frais", amountMinor = -5_000 });
        var transfer = Guid.NewGuid();
        // The transfer from cash to bank answers with two entries.
        Assert.Equal(2, (await c.OpOk("api/treasury/transfers", new { id = transfer, fromAccountId = cash, toAccountId = bank, date = today.AddDays(-14), label = "Versement", amountMinor = 150_000 })).Json.GetArrayLength());
        var statement = today.AddDays(-10);
        // Collects the keys of every bank line up to the statement date, which are the fee and the
        // transfer, and closes with all of them.
        var keys = (await c.OpGet($"api/reconciliation-candidates/{bank}?statementDate={statement:yyyy-MM-dd}")).Json.GetProperty("lines").EnumerateArray().Select(l => l.OpStr("key")).ToArray();
        object Close(long balance) => new { id = Guid.NewGuid(), accountId = bank, statementDate = statement, statementBalanceMinor = balance, keys };
        // The expected balance is 1,000,000 - 5,000 + 150,000 = 1,145,000, so a statement of
        // 1,145,050 leaves a gap of 50 and is refused.
        Assert.Equal("RECONCILIATION_GAP", (await c.OpCmd("api/close-reconciliation", Close(1_145_050))).Code);
        Assert.StartsWith("RB-", (await c.OpOk("api/close-reconciliation", Close(1_145_000))).Json.OpStr("number"));
        // After the close, 1,145,000 carries over as the previous balance and no unreconciled
        // lines remain up to today.
        var after = (await c.OpGet($"api/reconciliation-candidates/{bank}?statementDate={today:yyyy-MM-dd}")).Json;
        Assert.Equal((1_145_000L, 0), (after.OpLong("previousBalanceMinor"), after.GetProperty("lines").GetArrayLength()));
        Assert.Equal("TRANSFER_RECONCILED", (await c.OpCmd("api/cancel-treasury-entry", new { id = transfer, reason = "Erreur" })).Code);
        object Mapping(DateOnly from) => new { effectiveFrom = from, cashAccountId = cash, transferAccountId = bank, chequeAccountId = bank };
        // A mapping effective from the reconciled statement date is refused, while one from today
        // is accepted. The accepted call returns three entries, matching the three account fields
        // sent.
        Assert.Equal("MAPPING_LOCKED", (await c.OpCmd("api/set-method-mapping", Mapping(statement))).Code);
        Assert.Equal(3, (await c.OpOk("api/set-method-mapping", Mapping(today))).Json.GetArrayLength());
    }
}
