/*
 * Drives catalogue, promotion, loyalty, deposit, customer-schedule, user and ERP routes through
 * signed-in HTTP clients, checking replies, error codes and optimistic version numbers. Most tests
 * share fx.Server, whose data other tests also write, so they use fresh ids and references. Tests
 * that need their own users, till or environment start a private server with StartServerAsync. Two
 * tests also read state outside the API: one queries PostgreSQL directly, and one reads the JSON
 * file of a Python ERP stub started on a free local port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Npgsql;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Catalogue side: the Commerce operations that Routes.Catalogue.cs (and /save-pc-consigne) now reach.</summary>
[Collection(ServerCollection.Name)]
public sealed class CatalogueReachedTests(ServerFixture fx)
{
    static object Cmd(object request) => SalesSteps.Cmd(request);
    /// <summary>
    /// Gives a UTC date offset by the given number of days, in the yyyy-MM-dd form the routes take
    /// for start and due dates.
    /// </summary>
    static string Day(int days) => DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd");

    [Fact]
    public async Task Product_model_is_listed_restructured_renamed_and_deleted()
    {
        var c = await fx.Server.SignInAsync();
        var id = Guid.NewGuid();
        // The reference is taken from the new id, so the later query finds only this model on the
        // shared server.
        var reference = "CL" + id.ToString("N")[..6].ToUpperInvariant();
        // Two axes of two values each give four combinations; only M / Bleu gets an opening stock.
        SalesSteps.Ok(await c.PostJson("api/create-product-model", Cmd(new
        {
            id, reference, name = "Chemise lin", unit = "pcs", priceMinor = 250_000, costMinor = 120_000, taxBps = 1900,
            axes = new[] { new { name = "Taille", values = new[] { "M", "L" } }, new { name = "Couleur", values = new[] { "Bleu", "Blanc" } } },
            seeds = new[] { new { values = new[] { "M", "Bleu" }, barcode = "", openingStockMilli = 4_000 } },
        })));
        var listed = (await c.GetJson("api/product-models?query=" + reference)).Json.EnumerateArray().Single();
        var blue = listed.GetProperty("cells").EnumerateArray().Single(x => x.GetProperty("name").GetString() == "Chemise lin M / Bleu").GetProperty("productId").GetGuid();
        Assert.Equal(id, (await c.GetJson($"api/product-model-of/{blue}")).Json.GetProperty("model").GetProperty("id").GetGuid());
        // 2 sizes × 2 colours = 4 variants tied to the model.
        Assert.Equal(4, (await c.GetJson("api/variant-index")).Json.EnumerateArray().Count(v => v.GetProperty("modelId").GetGuid() == id));
        // Restructured: Bleu renamed Marine, size L removed (its two variants, without stock, go).
        object Change(int version) => Cmd(new { id, expectedVersion = version, name = "Chemise lin", axisNames = new[] { "Taille", "Couleur" },
            renames = new[] { new { axis = 1, from = "Bleu", to = "Marine" } }, removals = new[] { new { axis = 0, from = "L" } } });
        // A seller is refused outright, before any version check.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await fx.Server.SignInAsync("vendeur")).PostJson("api/change-product-model", Change(1))).Status);
        var changed = await c.PostJson("api/change-product-model", Change(1));
        SalesSteps.Ok(changed);
        // Bleu becomes Marine in 1 rename; L / Bleu and L / Blanc are deleted (2); M / Marine and
        // M / Blanc are kept (2).
        Assert.Equal((1, 2, 2), (changed.Json.GetProperty("renamed").GetInt32(), changed.Json.GetProperty("deleted").GetInt32(), changed.Json.GetProperty("kept").GetInt32()));
        Assert.Equal("Chemise lin M / Marine", (await c.GetJson($"api/product/{blue}")).Str("name"));
        // The change moved the model to version 2, so an edit expecting 1 conflicts.
        Assert.Equal("VERSION_CONFLICT", (await c.PostJson("api/edit-product-model", Cmd(new { id, expectedVersion = 1, name = "Chemise" }))).Code);
        SalesSteps.Ok(await c.PostJson("api/edit-product-model", Cmd(new { id, expectedVersion = 2, name = "Chemise" })));
        // Renaming the model renames its variants' names too.
        Assert.Equal("Chemise M / Marine", (await c.GetJson($"api/product/{blue}")).Str("name"));
        // Deleting with its variants is refused while one holds stock; without them, the model goes and they stay.
        Assert.Equal("VARIANT_IN_STOCK", (await c.PostJson("api/delete-product-model", Cmd(new { id, expectedVersion = 3, archiveVariants = true }))).Code);
        // Without archiving, the two remaining variants are kept as products.
        Assert.Equal(2, (await c.PostJson("api/delete-product-model", Cmd(new { id, expectedVersion = 3, archiveVariants = false }))).Json.GetProperty("kept").GetInt32());
        Assert.Empty((await c.GetJson("api/product-models?query=" + reference)).Json.EnumerateArray());
        Assert.Equal(HttpStatusCode.OK, (await c.GetJson($"api/product/{blue}")).Status);
    }

    [Fact]
    public async Task Promotion_and_loyalty_card_at_the_counter()
    {
        var c = await fx.Server.SignInAsync();
        var product = await SalesSteps.ProductAsync(c, "Savon", 5_000);
        object Promotion(Guid id, string kind, int version) => Cmd(new { id, expectedVersion = version, name = "Savon " + kind, kind, productIds = new[] { product },
            startDate = Day(0), endDate = (string?)null, active = true, priceMinor = 4_000, bps = 1_000 });
        var promo = Guid.NewGuid();
        // Unlike the valid request below, this one asks a price of 6_000 against the product's
        // 5_000 and has no endDate or bps.
        Assert.Equal("INVALID_PROMOTION", (await c.PostJson("api/save-promotion", Cmd(new { id = promo, expectedVersion = 0, name = "Savon", kind = "Price", productIds = new[] { product },
            startDate = Day(0), active = true, priceMinor = 6_000 }))).Code);
        var saved = await c.PostJson("api/save-promotion", Promotion(promo, "Price", 0));
        SalesSteps.Ok(saved);
        Assert.StartsWith("PR-", saved.Str("code"));
        Assert.Contains((await c.GetJson("api/promotions?running=true")).Json.EnumerateArray(), p => p.GetProperty("id").GetGuid() == promo);
        // A second promotion on the same product from the same day overlaps the first, even though
        // its kind differs.
        Assert.Equal("PROMOTION_OVERLAP", (await c.PostJson("api/save-promotion", Promotion(Guid.NewGuid(), "Percent", 0))).Code);
        // Saving at version 0 made version 1.
        SalesSteps.Ok(await c.PostJson("api/delete-promotion", Cmd(new { id = promo, expectedVersion = 1 })));
        Assert.DoesNotContain((await c.GetJson("api/promotions")).Json.EnumerateArray(), p => p.GetProperty("id").GetGuid() == promo);

        // Loyalty: a manual credit, a debit beyond the balance refused, the card read back.
        var customer = await SalesSteps.CustomerAsync(c, "Client fidèle");
        Assert.Equal(HttpStatusCode.Forbidden, (await (await fx.Server.SignInAsync("vendeur")).PostJson("api/adjust-loyalty", Cmd(new { customerId = customer, points = 50, reason = "Bienvenue" }))).Status);
        SalesSteps.Ok(await c.PostJson("api/adjust-loyalty", Cmd(new { customerId = customer, points = 50, reason = "Bienvenue" })));
        // A debit of 60 against a balance of 50 is refused.
        Assert.Equal("LOYALTY_BALANCE", (await c.PostJson("api/adjust-loyalty", Cmd(new { customerId = customer, points = -60, reason = "Erreur" }))).Code);
        var card = (await c.GetJson($"api/loyalty-account/{customer}")).Json;
        // Only the credit is recorded as a move; the refused debit left none.
        Assert.Equal((50, 1), (card.GetProperty("points").GetInt64(), card.GetProperty("moves").GetArrayLength()));
        // The card's value is points × pointMinor.
        Assert.Equal(50 * card.GetProperty("pointMinor").GetInt64(), card.GetProperty("valueMinor").GetInt64());
    }

    [Fact]
    public async Task Container_deposit_refunded_and_an_invoice_scheduled_then_revised()
    {
        var c = await fx.Server.SignInAsync();
        var bottle = await SalesSteps.ProductAsync(c, "Limonade", 8_000);
        // The current settings version is read first because saving a deposit is checked against
        // it.
        var version = (await c.GetJson("api/deposits")).Json.GetProperty("settingsVersion").GetInt32();
        // A null productId asks for a new deposit type, which gets its own product, used for
        // refunds below.
        var deposits = await c.PostJson("api/save-deposit", Cmd(new { productId = (Guid?)null, expectedVersion = version, name = "Bouteille verre", nameAr = "قارورة", amountMinor = 2_000, productIds = new[] { bottle } }));
        SalesSteps.Ok(deposits);
        var deposit = deposits.Json.GetProperty("types").EnumerateArray().Single(t => t.GetProperty("productIds")[0].GetGuid() == bottle);
        Assert.StartsWith("CONS-", deposit.GetProperty("reference").GetString());
        // Two lines of 2 and 1 units make 3 × 2_000 = 6_000.
        var refund = await c.PostJson("api/refund-deposits", Cmd(new { lines = new[] { new { productId = deposit.GetProperty("productId").GetGuid(), quantity = 2 }, new { productId = deposit.GetProperty("productId").GetGuid(), quantity = 1 } } }));
        Assert.Equal(6_000, refund.Json.GetProperty("amountMinor").GetInt64());
        // The bottle itself is not a deposit product, so the refund finds nothing.
        Assert.Equal("NOT_FOUND", (await c.PostJson("api/refund-deposits", Cmd(new { lines = new[] { new { productId = bottle, quantity = 1 } } }))).Code);

        // An invoice of 2 × 80.00 (+19 %) partly paid: its 180.40 left is spread over two instalments, then put back in one.
        var customer = await SalesSteps.CustomerAsync(c, "Client à terme");
        var sale = (await SalesSteps.SellAsync(c, bottle, 2_000, 1_000, customer)).Json.GetProperty("id").GetGuid();
        // 2 × 8_000 = 16_000, plus 19 % (3_040), makes 19_040; the 1_000 paid leaves 18_040.
        Assert.Equal(18_040, (await c.GetJson($"api/customer-schedule-balance/{sale}?on={Day(0)}")).Json.GetProperty("unscheduledMinor").GetInt64());
        object Plan(long due, long first) => Cmd(new { saleId = sale, expectedDueMinor = due, instalments = new[] { new { dueOn = Day(10), amountMinor = first }, new { dueOn = Day(40), amountMinor = 18_040 - first } } });
        // 19_040 is the total before the payment, so it no longer matches what is due.
        Assert.Equal("BALANCE_CHANGED", (await c.PostJson("api/create-customer-schedule", Plan(19_040, 10_000))).Code);
        SalesSteps.Ok(await c.PostJson("api/create-customer-schedule", Plan(18_040, 10_000)));
        var balance = (await c.GetJson($"api/customer-schedule-balance/{sale}?on={Day(20)}")).Json;
        // On day 20 the day-10 instalment is overdue and the day-40 one is still ahead.
        Assert.Equal((10_000, 8_040), (balance.GetProperty("overdueMinor").GetInt64(), balance.GetProperty("futureMinor").GetInt64()));
        // The schedule was created as version 1; its one instalment on day 30 leaves nothing
        // overdue on day 20.
        SalesSteps.Ok(await c.PostJson("api/reschedule-customer", Cmd(new { saleId = sale, expectedVersion = 1, expectedDueMinor = 18_040, reason = "Client en difficulté",
            instalments = new[] { new { dueOn = Day(30), amountMinor = 18_040 } } })));
        var history = (await c.GetJson($"api/customer-schedule-history/{sale}")).Json;
        // Rescheduling keeps the first plan in the history as version 1.
        Assert.Equal(new[] { 1, 2 }, history.EnumerateArray().Select(r => r.GetProperty("version").GetInt32()));
        Assert.Equal(0, (await c.GetJson($"api/customer-schedule-balance/{sale}?on={Day(20)}")).Json.GetProperty("overdueMinor").GetInt64());
    }

    [Fact]
    public async Task Manager_resets_a_password_and_the_user_signs_in_with_it()
    {
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        var id = Guid.NewGuid();
        SalesSteps.Ok(await m.PostJson("api/users", Cmd(new { id, username = "yacine", displayName = "Yacine", role = "Seller", password = "Caisse-2026" })));
        object Reset(int version) => Cmd(new { id, expectedVersion = version, password = "Comptoir-77" });
        // The new user has the Seller role and cannot reset passwords, not even their own.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await server.SignInAsync("yacine", "Caisse-2026")).PostJson("api/users/password", Reset(1))).Status);
        // A new user is at version 1, so 3 conflicts.
        Assert.Equal("VERSION_CONFLICT", (await m.PostJson("api/users/password", Reset(3))).Code);
        SalesSteps.Ok(await m.PostJson("api/users/password", Reset(1)));
        // After the reset, the old password no longer signs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await LabServer.LoginAsync(server.Client(), "yacine", "Caisse-2026")).Status);
        await server.SignInAsync("yacine", "Comptoir-77");
    }

    [Fact]
    public async Task New_core_deposit_is_numbered_and_cashed_in_the_open_till()
    {
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        var session = Guid.NewGuid();
        // A cash session must be open for the deposit to be recorded as a till move.
        SalesSteps.Ok(await c.PostJson("api/open-cash-session", Cmd(new { id = session, station = "Comptoir", openingFloatMinor = 100_000 })));
        var today = (await c.GetJson("api/pc-data")).Json.GetProperty("today").GetString();
        var id = Guid.NewGuid();
        object Deposit(long amount) => Cmd(new { id, version = 0, number = "", date = today, client = "Garage Nour", phone = "0550123456", type = "bat",
            productId = (Guid?)null, amountMinor = amount, due = today, status = "due", back = (string?)null, note = (string?)null });
        // 5_000 is refused while 150_000 is accepted below.
        Assert.Equal("INVALID_AMOUNT", (await c.PostJson("api/save-pc-consigne", Deposit(5_000))).Code);
        var saved = await c.PostJson("api/save-pc-consigne", Deposit(150_000));
        SalesSteps.Ok(saved);
        Assert.Matches("^CG-[0-9]{4}$", saved.Str("number"));
        Assert.Equal("due", (await c.GetJson("api/pc-data")).Json.GetProperty("consignes").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id).GetProperty("status").GetString());
        await using var db = NpgsqlDataSource.Create(server.Connection);
        await using var q = db.CreateCommand("SELECT amount_minor FROM evsaria_l0.cash_session_moves WHERE session_id=@s AND kind='Deposit'");
        q.Parameters.AddWithValue("s", session);
        // ExecuteScalarAsync returns the value boxed as object, so the expected value must be a
        // long for Equal to match.
        Assert.Equal(150_000L, await q.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Habillement_drafts_go_to_the_erp_stand_in()
    {
        var port = ServerFixture.FreePort();
        var state = Path.Combine(Path.GetTempPath(), $"dolibarr-{Guid.NewGuid():N}.json");
        // stderr is redirected so the stub's messages do not reach the test output.
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(ServerFixture.Repo, "stubs", "dolibarr.py"), "--port", port.ToString(), "--etat", state }) psi.ArgumentList.Add(a);
        using var erp = Process.Start(psi)!;
        // The empty handler with BeginErrorReadLine keeps draining stderr so the stub never blocks
        // writing to it.
        erp.ErrorDataReceived += (_, _) => { };
        erp.BeginErrorReadLine();
        try
        {
            // Up to 100 attempts 100 ms apart, stopping once a TCP connection succeeds or the stub
            // has exited.
            for (var i = 0; i < 100 && !erp.HasExited; i++)
                try { using var t = new TcpClient(); t.Connect(IPAddress.Loopback, port); break; } catch (SocketException) { await Task.Delay(100); }
            await using var server = await fx.StartServerAsync(new Dictionary<string, string> { ["EVSARIA_DOLIBARR_URL"] = $"http://127.0.0.1:{port}" });
            var c = await server.SignInAsync();
            // The same product ref, trimmed and in another case, keeps one model line whose price follows the last save.
            var first = await c.PostJson("api/prepare-mono-model", Cmd(new { saleId = "", shopCode = "BTQ-1", productRef = " robe-12 ", unitPriceTtc = 4_500m }));
            SalesSteps.Ok(first);
            var sale = first.Str("saleId")!;
            // The trimmed, upper-cased reference finds the same line, and the same sale id comes
            // back.
            Assert.Equal(sale, (await c.PostJson("api/prepare-mono-model", Cmd(new { saleId = sale, shopCode = "BTQ-1", productRef = "ROBE-12", unitPriceTtc = 4_900m }))).Str("saleId"));
            Assert.Equal("INVALID_PRICE", (await c.PostJson("api/prepare-mono-model", Cmd(new { saleId = sale, shopCode = "BTQ-1", productRef = "ROBE-12", unitPriceTtc = 0m }))).Code);
            Assert.Equal("OTHER_SHOP", (await c.PostJson("api/prepare-mono-model", Cmd(new { saleId = sale, shopCode = "BTQ-2", productRef = "ROBE-12", unitPriceTtc = 4_900m }))).Code);
            // The stub's file holds a single line for the draft, carrying the last saved price.
            var line = JsonDocument.Parse(File.ReadAllText(state)).RootElement.GetProperty("drafts").GetProperty(sale).GetProperty("lines").EnumerateObject().Single();
            Assert.Equal(("ROBE-12", 4_900m), (line.Value.GetProperty("productRef").GetString(), line.Value.GetProperty("unitPriceTtc").GetDecimal()));
            // A delivery's order is made once per reservation; the same reservation with another token is refused.
            // The routes answer what the ERP answered.
            var order = await c.PostJson("api/reserve-delivery", Cmd(new { reservationId = "R-1", reservationToken = "t1", clientReference = "Mme Haddad" }));
            SalesSteps.Ok(order);
            Assert.Equal(("CO0001", "Mme Haddad"), (order.Str("number"), order.Str("clientReference")));
            // Repeating the same reservation with the same token succeeds again.
            SalesSteps.Ok(await c.PostJson("api/reserve-delivery", Cmd(new { reservationId = "R-1", reservationToken = "t1", clientReference = "Mme Haddad" })));
            Assert.Equal(HttpStatusCode.Conflict, (await c.PostJson("api/reserve-delivery", Cmd(new { reservationId = "R-1", reservationToken = "t2", clientReference = "Mme Haddad" }))).Status);
            // 64 characters is the length of a SHA-256 digest in hex.
            var intent = await c.PostJson("api/prepare-sale-intent", Cmd(new { saleId = sale, intentSha256 = new string('a', 64) }));
            SalesSteps.Ok(intent);
            Assert.Equal("BR0001", intent.Str("number"));
            var erpState = JsonDocument.Parse(File.ReadAllText(state)).RootElement;
            Assert.Equal(("CO0001", "BR0001"), (erpState.GetProperty("orders").GetProperty("R-1").GetProperty("number").GetString(), erpState.GetProperty("intents").GetProperty(sale).GetProperty("number").GetString()));
        }
        finally
        {
            // The stub is killed only if still running, and its state file is removed whatever the
            // test's outcome.
            if (!erp.HasExited) erp.Kill();
            File.Delete(state);
        }
    }
}
