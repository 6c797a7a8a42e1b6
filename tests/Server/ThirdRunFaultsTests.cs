/*
 * Reproduces several faults through the HTTP API and checks the results now expected: a voucher's
 * balance after a credit note and a partial voucher payment, the till price preview against
 * checkout under a promotion, validation when editing a core deposit, templates after a production
 * start that erases settings, demo loading refused during a data reset, and the credit note
 * reported when an order is corrected. The two tests that erase data start their own server with
 * Installed settings; the rest share fx.Server and make their own products and customers. Money is
 * in minor units and quantities in thousandths, so quantityMilli 1000 is one unit.
 */
extern alias server;
using LabAccounts = server::LabAccounts;
using System.Text.Json;
using Npgsql;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Faults seen when the jobs were run (vouchers, till price, core deposits, ERP answers, erase and reset joins, correction's credit).</summary>
[Collection(ServerCollection.Name)]
public sealed class ThirdRunFaultsTests(ServerFixture fx)
{
    /// <summary>
    /// Calendar date at UTC plus one hour as yyyy-MM-dd, used for promotion and deposit dates.
    /// </summary>
    static string Today() => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(1)).ToString("yyyy-MM-dd");
    /// <summary>
    /// Server settings: built-in backup on, a temporary backup folder, and EVSARIA_PG_BIN copied
    /// from the test process, or empty when unset.
    /// </summary>
    static Dictionary<string, string> Installed() => new()
    {
        ["EVSARIA_BACKUP_BUILTIN"] = "1", ["EVSARIA_BACKUP_DIR"] = Wait.Temp("sauvegardes"),
        ["EVSARIA_PG_BIN"] = Environment.GetEnvironmentVariable("EVSARIA_PG_BIN") ?? "",
    };

    /// <summary>
    /// Saves a new draft at version 0 with one unit of the product, then checks it out passing the
    /// version from the save reply; without a voucher, voucherNumber stays null and voucherMinor 0.
    /// </summary>
    static async Task<Reply> BasketAsync(HttpClient c, Guid product, Guid? customerId, long receivedMinor, string? voucherNumber = null, long voucherMinor = 0)
    {
        var draft = Guid.NewGuid();
        var saved = await c.OpOk("api/save-draft", new { id = draft, expectedVersion = 0, customerName = "Client", customerId,
            lines = new[] { new { productId = product, quantityMilli = 1000, productVersion = 1 } } });
        return await c.OpOk("api/checkout", new { draftId = draft, expectedVersion = saved.Json.OpInt("version"), receivedMinor, voucherNumber, voucherMinor });
    }

    [Fact]
    public async Task Purchase_voucher_keeps_its_balance_and_pays_at_checkout()
    {
        var c = await fx.Server.SignInAsync();
        var (p, customer) = (await SalesSteps.ProductAsync(c, "Perceuse", 100_000), await SalesSteps.CustomerAsync(c, "Client bon"));
        // Two units of a 100_000 product are sold with 238_000 received.
        var saleId = (await SalesSteps.SellAsync(c, p, 2000, 238_000, customer)).Json.GetProperty("id").GetGuid();
        // Returning one of the two units issues a credit whose number is then read as a voucher.
        var number = (await c.OpOk("api/customer-credits", new { saleId, expectedCreditedMinor = 0, reference = "R1", reason = "Retour",
            lines = new[] { new { productId = p, quantityMilli = 1000 } } })).Json.OpStr("number");
        var voucher = (await c.OpGet($"api/voucher/{number}")).Json;
        // The open voucher holds 119_000, half of the 238_000 paid for two units, with nothing
        // used.
        Assert.Equal((0L, 119_000L, "ouvert"), (voucher.OpLong("usedMinor"), voucher.OpLong("balanceMinor"), voucher.OpStr("status")));
        // One more unit is paid with 99_000 in cash and 20_000 from the voucher, 119_000 in all.
        await BasketAsync(c, p, customer, 99_000, number, 20_000);
        // Used rises to 20_000 and the balance falls from 119_000 to 99_000; the voucher is read
        // once per field.
        Assert.Equal((20_000L, 99_000L), ((await c.OpGet($"api/voucher/{number}")).Json.OpLong("usedMinor"), (await c.OpGet($"api/voucher/{number}")).Json.OpLong("balanceMinor")));
    }

    [Fact]
    public async Task Till_preview_applies_the_promotions_as_checkout_does()
    {
        var c = await fx.Server.SignInAsync();
        var p = await SalesSteps.ProductAsync(c, "Savon promo", 100_000);
        // bps 1_000 is 10 %, taking the unit price from 100_000 to 90_000, from today with no end
        // date.
        await c.OpOk("api/save-promotion", new { id = Guid.NewGuid(), expectedVersion = 0, name = "Savon -10 %", kind = "Percent", productIds = new[] { p },
            startDate = Today(), endDate = (string?)null, active = true, bps = 1_000 });
        // The preview is taken before the sale with the same single line.
        var preview = (await c.PostJson("api/caisse-price", new { lines = new[] { new { productId = p, quantityMilli = 1000, productVersion = 1 } } })).Json;
        var sold = (await BasketAsync(c, p, null, 200_000)).Json;
        // 107_100 is 90_000 times 1.19, the same ratio as 238_000 to 200_000 in the voucher test;
        // preview and checkout must both give it.
        Assert.Equal(107_100L, sold.GetProperty("totals").OpLong("totalMinor"));
        Assert.Equal(107_100L, preview.GetProperty("totals").OpLong("totalMinor"));
    }

    [Fact]
    public async Task Core_deposit_edit_is_checked()
    {
        var c = await fx.Server.SignInAsync();
        var (id, today) = (Guid.NewGuid(), Today());
        // Every call reuses the same id and date, so version 0 creates the deposit and version 1
        // edits it; only type and status vary.
        object Deposit(int version, string type, string status) => new { id, version, number = "", date = today, client = "Garage Nour", phone = "0550123456", type,
            productId = (Guid?)null, amountMinor = 150_000, due = today, status, back = (string?)null, note = (string?)null };
        await c.OpOk("api/save-pc-consigne", Deposit(0, "bat", "due"));
        // An unknown type zzz gives INVALID_TYPE.
        Assert.Equal("INVALID_TYPE", (await c.OpCmd("api/save-pc-consigne", Deposit(1, "zzz", "due"))).Code);
        // Moving the status straight to rendue through a save gives STATUS_BY_ACTION.
        Assert.Equal("STATUS_BY_ACTION", (await c.OpCmd("api/save-pc-consigne", Deposit(1, "bat", "rendue"))).Code);
    }

    [Fact]
    public async Task Production_start_erasing_the_settings_lays_the_templates_again()
    {
        await using var server = await fx.StartServerAsync(Installed());
        var m = await server.SignInAsync();
        // Templates exist before the production start.
        Assert.NotEqual(0, (await m.OpGet("api/list-templates")).Json.GetArrayLength());
        // The start needs the manager password and the EFFACER confirmation; reglages set to
        // effacer erases the settings too.
        SalesSteps.Ok(await m.PostJson("api/production/demarrer", new { motDePasse = LabAccounts.DefaultManager, confirmation = "EFFACER", reglages = "effacer", confirmationAjouts = true }));
        // A new sign-in is taken before reading the templates again.
        m = await server.SignInAsync();
        // At least one template with ticket80 paper must be present again after the erase.
        Assert.Contains((await m.OpGet("api/list-templates")).Json.EnumerateArray(), t => t.GetProperty("layout").OpStr("paper") == "ticket80");
    }

    [Fact]
    public async Task Sample_data_are_refused_while_a_data_reset_runs()
    {
        await using var server = await fx.StartServerAsync(Installed());
        var m = await server.SignInAsync();
        SalesSteps.Ok(await m.PostJson("api/company", SalesSteps.Profile(0)));
        // The erase waits behind a read lock held here, so the demo load is asked while the reset is surely running.
        await using var hold = new NpgsqlConnection(server.Connection);
        await hold.OpenAsync();
        await using var tx = await hold.BeginTransactionAsync();
        // In PostgreSQL ACCESS SHARE conflicts only with ACCESS EXCLUSIVE, so a request that needs
        // that lock on products queues as an ungranted lock.
        await new NpgsqlCommand("LOCK TABLE evsaria_l0.products IN ACCESS SHARE MODE", hold, tx).ExecuteNonQueryAsync();
        // The reset is started but not awaited, so it runs while the test goes on.
        var reset = m.PostJson("api/reinitialisation", new { confirmation = "EFFACER", motDePasse = LabAccounts.DefaultManager });
        // Polls pg_locks on the held transaction until a lock on products is waiting or the reset
        // has already ended, with 120 as the limit.
        await Wait.ForAsync(async () => await new NpgsqlCommand("SELECT count(*) FROM pg_locks WHERE NOT granted AND relation = 'evsaria_l0.products'::regclass", hold, tx).ExecuteScalarAsync(),
            waiting => (long)waiting! > 0 || reset.IsCompleted, 120);
        // While the reset is blocked, loading demo data answers DEMO_SEEDING.
        Assert.Equal("DEMO_SEEDING", (await m.PostJson("api/demo/charger", null)).Code);
        // Rolling back frees the lock so the reset can finish and be checked.
        await tx.RollbackAsync();
        SalesSteps.Ok(await reset);
    }

    [Fact]
    public async Task Correcting_an_order_reports_the_credit_note_of_its_invoice()
    {
        var c = await fx.Server.SignInAsync();
        var (p, customer) = (await SalesSteps.ProductAsync(c, "Vis", 100_000), await SalesSteps.CustomerAsync(c, "Client avoir"));
        // Each call makes a new id, so the corrected document is distinct; quantity defaults to
        // one unit.
        object Document(long quantityMilli = 1000) => new { id = Guid.NewGuid(), kind = "Invoice", customerId = customer, deliver = true, lines = new[] { new { productId = p, quantityMilli, productVersion = 1 } } };
        var sold = (await c.OpOk("api/sales-documents", Document())).Json;
        // The one-unit invoice of 119_000 is paid in full by transfer.
        await c.OpOk("api/customer-payments", new { saleId = sold.OpStr("invoiceId"), amountMinor = 119_000, method = "Transfer" });
        // The correction checks the order's current version, so it is read first.
        var version = (await c.OpGet($"api/customer-orders/{sold.OpStr("orderId")}")).Json.GetProperty("order").OpInt("version");
        // Correcting to 500 milli, half a unit, gives a new invoice of 59_500.
        var corrected = await c.OpOk("api/sales-documents/correct", new { sourceId = sold.OpStr("orderId"), kind = "Order", expectedVersion = version, reason = "Erreur", document = Document(500) });
        var credits = (await c.OpGet($"api/customer-credits/{sold.OpStr("invoiceId")}")).Json;
        Assert.StartsWith("AC-", corrected.Str("creditNumber"));
        // The credits listed for the original invoice include the reported credit by both number
        // and id.
        Assert.Contains(credits.EnumerateArray(), x => x.OpStr("number") == corrected.Str("creditNumber") && x.OpStr("id") == corrected.Str("creditId"));
        // The paid 1 190.00 goes to the new invoice of 595.00; what remains stays as credit.
        Assert.Equal(("59500", "59500"), (corrected.Str("reallocatedMinor"), corrected.Str("remainingCreditMinor")));
    }
}
