using System.Net.Http.Headers;
using Npgsql;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Job 23: move to a new PC. The old PC prepares the file (download, USB copy, keep this PC); a fresh
/// installation finds it on the key, receives it and restores it, then holds the old PC's data.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceMoveTests(ServerFixture fx)
{
    static Dictionary<string, string> Backups(string name, string usb) => new()
    {
        ["EVSARIA_BACKUP_BUILTIN"] = "1", ["EVSARIA_BACKUP_DIR"] = Wait.Temp(name), ["EVSARIA_PCCHANGE_USB"] = usb,
        ["EVSARIA_PG_BIN"] = Environment.GetEnvironmentVariable("EVSARIA_PG_BIN") ?? "",
    };

    /// <summary>The running change-of-PC job, polled as the home page does (no session, loopback), to its end.</summary>
    static Task<Reply> JobEndAsync(LabServer s) => Wait.ForAsync(() => s.Client().GetJson("changement-pc/etat"), r => r.Str("enCours") == "False", 180);

    static async Task<Reply> SendAsync(HttpClient c, string name, byte[] file)
    {
        var body = new ByteArrayContent(file);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/changement-pc/envoyer") { Content = body };
        request.Headers.Add("X-Nom", Uri.EscapeDataString(name));
        var r = await c.SendAsync(request);
        var text = await r.Content.ReadAsStringAsync();
        return new Reply(r.StatusCode, System.Text.Json.JsonDocument.Parse(text).RootElement, text);
    }

    [Fact]
    public async Task File_prepared_on_the_old_pc_is_restored_on_a_fresh_installation()
    {
        var usb = Wait.Temp("cle-usb");
        await using var old = await fx.StartServerAsync(Backups("ancien-pc", usb));
        var m = await old.SignInAsync();
        Assert.Equal("FORBIDDEN", (await (await old.SignInAsync("vendeur")).PostJson("api/changement-pc/preparer", null)).Code);
        Assert.Equal("PCCHANGE_NO_FILE", (await m.GetJson("api/changement-pc/fichier")).Code);
        var product = await SalesSteps.ProductAsync(m, "Perceuse 750 W", 1_250_000);
        SalesSteps.Ok(await m.PostJson("api/users", SalesSteps.Cmd(new { id = Guid.NewGuid(), username = "amina", displayName = "Amina", role = "Seller", password = "Caisse-2026" })));
        // This PC holds its own accounts: another PC's file is not restored here.
        Assert.Equal("PCCHANGE_NOT_FRESH", (await m.GetJson("api/changement-pc/trouver")).Code);

        // Prepare, download, copy to the USB key, then keep this PC: the file is no longer offered.
        SalesSteps.Ok(await m.PostJson("api/changement-pc/preparer", null));
        var job = await JobEndAsync(old);
        Assert.True(job.Str("erreur") is null && job.Str("resultat") is not null, job + "\n" + old.Output);
        var name = job.Json.GetProperty("resultat").GetProperty("fichier").GetString()!;
        var file = await m.GetByteArrayAsync("api/changement-pc/fichier");
        var drive = (await m.GetJson("api/changement-pc")).Json.GetProperty("disques")[0].GetProperty("id").GetString();
        Assert.Equal("PCCHANGE_NO_DRIVE", (await m.PostJson("api/changement-pc/copier", new { lecteur = "u9" })).Code);
        SalesSteps.Ok(await m.PostJson("api/changement-pc/copier", new { lecteur = drive }));
        job = await JobEndAsync(old);
        Assert.True(job.Str("erreur") is null, job.ToString());
        Assert.Equal(file, File.ReadAllBytes(Path.Combine(usb, "Evsaria-changement-PC", name)));
        SalesSteps.Ok(await m.PostJson("api/changement-pc/garder-ce-pc", null));
        Assert.Equal("PCCHANGE_NO_FILE", (await m.GetJson("api/changement-pc/fichier")).Code);

        // The new PC finds the key's file, refuses what is not such a file, receives the download and restores it.
        await using var fresh = await fx.StartServerAsync(Backups("nouveau-pc", usb));
        var n = await fresh.SignInAsync();
        var found = await n.GetJson("api/changement-pc/trouver");
        Assert.Contains(found.Json.GetProperty("sources").EnumerateArray(), s => s.GetProperty("nom").GetString() == name && s.GetProperty("erreur").ValueKind == System.Text.Json.JsonValueKind.Null);
        Assert.Equal("PCCHANGE_BAD_FILE", (await SendAsync(n, "faux.evsaria", [1, 2, 3])).Code);
        var sent = await SendAsync(n, name, file);
        Assert.True(sent.Str("id") is not null && sent.Str("lieu") == "envoyé", sent.ToString());
        Assert.Equal("PCCHANGE_NO_FILE", (await n.PostJson("api/changement-pc/restaurer", new { id = Path.Combine(usb, "autre.evsaria") })).Code);
        SalesSteps.Ok(await n.PostJson("api/changement-pc/restaurer", new { id = sent.Str("id") }));
        job = await JobEndAsync(fresh);
        Assert.True(job.Str("erreur") is null, job + "\n" + fresh.Output);

        // Everyone signs in again: the old PC's catalogue and accounts are here, and this PC is no longer fresh.
        n = await fresh.SignInAsync();
        Assert.Equal(1_250_000, (await n.GetJson($"api/product/{product}")).Json.SalesLong("priceMinor"));
        await fresh.SignInAsync("amina", "Caisse-2026");
        Assert.Equal("PCCHANGE_NOT_FRESH", (await n.PostJson("api/changement-pc/restaurer", new { id = sent.Str("id") })).Code);
    }
}

/// <summary>Job 34: scheduled work. A price change and a ticket-stamp change whose date has come are applied by the
/// server's start-up due jobs; a price change that falls due later is applied by the catalogue read (sup-prix).</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceScheduleTests(ServerFixture fx)
{
    [Fact]
    public async Task Due_prices_and_ticket_stamp_are_applied_by_the_start_and_the_catalogue_read()
    {
        await using var first = await fx.StartServerAsync();
        var m = await first.SignInAsync();
        var oil = await SalesSteps.ProductAsync(m, "Huile 1 L", 35_000);
        var sugar = await SalesSteps.ProductAsync(m, "Sucre 1 kg", 12_000);
        var today = DateOnly.Parse((await m.GetJson("api/sup-prix")).Str("today")!);
        object Change(Guid id, Guid product, long old, long next, DateOnly day) => SalesSteps.Cmd(new
        {
            id, expectedVersion = 0, effectiveDate = day, label = "Hausse", rule = "manual", lines = new[] { new { productId = product, oldMinor = old, newMinor = next } },
        });
        Assert.Equal("INVALID_DATE", (await m.PostJson("api/save-price-change", Change(Guid.NewGuid(), oil, 35_000, 38_000, today.AddDays(-1)))).Code);
        Guid atStart = Guid.NewGuid(), onRead = Guid.NewGuid();
        Assert.Equal("planifie", (await m.PostJson("api/save-price-change", Change(atStart, oil, 35_000, 38_000, today.AddDays(10)))).Str("status"));
        Assert.Equal("planifie", (await m.PostJson("api/save-price-change", Change(onRead, sugar, 12_000, 13_000, today.AddDays(10)))).Str("status"));

        // Ticket stamp on now; the IFU declared from a later day plans it off for that day.
        SalesSteps.Ok(await m.PostJson("api/fiscal/regime", SalesSteps.Cmd(new { regime = "REEL_PP", legalForm = "PP", confirmIrreversible = true })));
        SalesSteps.Ok(await m.PostJson("api/fiscal/regime", SalesSteps.Cmd(new { regime = "IFU", legalForm = "PP", effectiveFrom = today.AddDays(10) })));
        SalesSteps.Ok(await m.PostJson("api/set-ticket-stamp", SalesSteps.Cmd(new { on = true })));
        var fiscal = await m.GetJson("api/fiscal/regime");
        Assert.True(fiscal.Str("stampTickets") == "True" && fiscal.Json.GetProperty("ticketStampPlanned").GetProperty("on").GetBoolean() == false, fiscal.ToString());

        // Their day comes: the dates are moved to yesterday in the database. Reading a product applies nothing.
        async Task DueAsync(Guid change)
        {
            await using var ds = NpgsqlDataSource.Create(first.Connection);
            await using var cmd = ds.CreateCommand("UPDATE evsaria_l0.price_changes SET effective_date=@d, payload=jsonb_set(payload,'{effectiveDate}',to_jsonb(@d::text)) WHERE id=@id");
            cmd.Parameters.AddWithValue("d", today.AddDays(-1));
            cmd.Parameters.AddWithValue("id", change);
            Assert.Equal(1, await cmd.ExecuteNonQueryAsync());
        }
        await DueAsync(atStart);
        await using (var ds = NpgsqlDataSource.Create(first.Connection))
        await using (var cmd = ds.CreateCommand("UPDATE evsaria_l0.trade_docs SET payload=jsonb_set(payload,'{items,0,from}',to_jsonb(@d::text)) WHERE kind='fiscal.planned-stamps'"))
        {
            cmd.Parameters.AddWithValue("d", today.AddDays(-1));
            Assert.Equal(1, await cmd.ExecuteNonQueryAsync());
        }
        Assert.Equal(35_000, (await m.GetJson($"api/product/{oil}")).Json.SalesLong("priceMinor"));

        // A server started on this database applies both at once.
        await using var next = new LabServer(fx, first.Database, Wait.Temp("redemarrage"));
        await next.StartAsync(new Dictionary<string, string>(first.Env));
        var n = await next.SignInAsync();
        var price = await Wait.ForAsync(() => n.GetJson($"api/product/{oil}"), r => r.Json.SalesLong("priceMinor") == 38_000, 30);
        Assert.True(price.Json.SalesLong("priceMinor") == 38_000, price + "\n" + next.Output);
        fiscal = await Wait.ForAsync(() => n.GetJson("api/fiscal/regime"), r => r.Str("stampTickets") == "False", 30);
        Assert.True(fiscal.Str("stampTickets") == "False" && fiscal.Str("ticketStampPlanned") is null, fiscal + "\n" + next.Output);
        Assert.Equal(12_000, (await n.GetJson($"api/product/{sugar}")).Json.SalesLong("priceMinor"));

        // The other change falls due now: the catalogue read applies it before answering.
        await DueAsync(onRead);
        var sup = (await n.GetJson("api/sup-prix")).Json;
        Assert.Equal(13_000, sup.GetProperty("products").EnumerateArray().Single(p => p.GetProperty("id").GetGuid() == sugar).SalesLong("priceMinor"));
        Assert.Equal("applique", sup.GetProperty("changes").EnumerateArray().Single(c => c.GetProperty("id").GetGuid() == onRead).GetProperty("status").GetString());
    }
}
