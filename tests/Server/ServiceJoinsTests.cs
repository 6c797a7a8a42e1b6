/*
 * Integration tests that each start a lab server from the shared fixture, sign in and drive its
 * HTTP API to check how features connect: the recovery secret sent with online activation, a
 * remembered device's cookie, the trial count, incident forwarding, production start and the data
 * reset. Each server is declared with await using, so it is disposed when its test ends. Relayed
 * makes a loopback request look relayed, which the server-PC-only endpoints refuse. Installed
 * supplies the backup settings for the two tests that erase data and check the copies listed in
 * the reply.
 */
extern alias server;
using LabAccounts = server::LabAccounts;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Recovery, remembered devices, the trial, incidents, production start and the
/// data reset, joined where their names and callers say.</summary>
[Collection(ServerCollection.Name)]
public sealed class ServiceJoinsTests(ServerFixture fx)
{
    /// <summary>What run.sh sets, as an installed server has: the built-in backup and its folder.</summary>
    static Dictionary<string, string> Installed() => new()
    {
        ["EVSARIA_BACKUP_BUILTIN"] = "1", ["EVSARIA_BACKUP_DIR"] = Wait.Temp("sauvegardes"),
        ["EVSARIA_PG_BIN"] = Environment.GetEnvironmentVariable("EVSARIA_PG_BIN") ?? "",
    };

    static async Task<Reply> Relayed(HttpClient c, HttpMethod method, string path, object? body)
    {
        // A null body leaves Content null, as the GET on the reset counts needs.
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Forwarded-For", "203.0.113.9");
        using var r = await c.SendAsync(request);
        var text = await r.Content.ReadAsStringAsync();
        // An empty reply gives a default JsonElement, because JsonDocument.Parse throws on empty
        // text.
        return new Reply(r.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement : default, text);
    }

    [Fact]
    public async Task Recovery_secret_goes_with_the_online_activation_and_no_code_recovery_stays_on_the_server_pc()
    {
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        var installation = (await m.GetJson("api/licence")).Str("installationCode");
        // The key is refused, but the editor still records the request, and that request is all
        // the test reads.
        Assert.Equal("LICENCE_REFUSED", (await m.PostJson("api/licence/activer-en-ligne", new { key = "DLS-ESSAI-0001" })).Code);
        // The fixture's editor records calls from every server it serves, so this takes the last
        // activation whose installation code is this server's.
        var sent = fx.EditorReceived("/activation").Select(j => j.GetProperty("corps")).Last(b => b.GetProperty("installation").GetString() == installation);
        // The secret sent must equal the trimmed content of recuperation.key in the server's key
        // directory.
        Assert.Equal(File.ReadAllText(Path.Combine(server.KeyDirectory, "recuperation.key")).Trim(), sent.GetProperty("recovery_secret").GetString());

        // A loopback request that a relay brought (X-Forwarded-For) is not the server PC.
        var c = server.Client();
        // A CSRF token is fetched before the reset POSTs; no one is signed in, and sansCode asks
        // for a reset without a recovery code.
        await LabServer.CsrfAsync(c);
        var reset = new { nouveau = "Oublie-2026", confirmation = "Oublie-2026", sansCode = true };
        // The same body is refused when relayed and accepted when it comes straight from loopback.
        Assert.Equal("RECOVERY_CODE_REQUIRED", (await Relayed(c, HttpMethod.Post, "api/recovery/reset", reset)).Code);
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/recovery/reset", reset)).Status);
    }

    [Fact]
    public async Task Remembered_device_signs_in_again_until_its_logout()
    {
        await using var server = await fx.StartServerAsync();
        var jar = new CookieContainer();
        // A cookie container is used so the cookie that the remember flag sets can be read back
        // after login.
        var browser = new HttpClient(new HttpClientHandler { CookieContainer = jar }) { BaseAddress = server.BaseAddress };
        await LabServer.CsrfAsync(browser);
        Assert.Equal(HttpStatusCode.OK, (await browser.PostJson("api/login", new { username = "responsable", password = LabAccounts.DefaultManager, remember = true })).Status);
        var token = jar.GetCookies(server.BaseAddress)["EvsariaNG.Poste"]?.Value;
        Assert.False(string.IsNullOrEmpty(token));
        // Each call builds a new client holding only the device cookie and no session cookie, so
        // it acts as a returning device.
        HttpClient Device()
        {
            var only = new CookieContainer();
            only.Add(server.BaseAddress, new Cookie("EvsariaNG.Poste", token));
            return new HttpClient(new HttpClientHandler { CookieContainer = only }) { BaseAddress = server.BaseAddress };
        }
        // No session, only the device's cookie (a closed browser, a restarted server): signed in again.
        var again = Device();
        Assert.Equal("responsable", (await again.GetJson("api/me")).Str("user"));
        // Exactly one device is listed, and it is marked as the one making the request.
        var device = Assert.Single((await again.GetJson("api/trusted-devices")).Json.GetProperty("devices").EnumerateArray());
        Assert.True(device.GetProperty("current").GetBoolean());
        await LabServer.CsrfAsync(again);
        Assert.Equal(HttpStatusCode.OK, (await again.PostJson("api/logout", null)).Status);
        // A new client with the same token is refused after logout, so logout revokes the device
        // token itself and not only the session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Device().GetAsync("api/me")).StatusCode);
    }

    [Fact]
    public async Task Trial_counts_from_the_end_of_the_first_run_setup()
    {
        // Before the server starts, the trial start is moved five days back.
        await using var server = await fx.StartServerAsync(prepare: async db =>
            await db.CreateCommand("UPDATE evsaria_l0.licence_state SET trial_started_at=now()-interval '5 days'").ExecuteNonQueryAsync());
        var c = await server.SignInAsync();
        // Two days are left with the trial start five days back, and seven after the first-run
        // setup, so the setup restarts the count.
        Assert.Equal("2", (await c.GetJson("api/licence")).Str("trialDaysLeft"));
        var setup = new { commandId = Guid.NewGuid(), request = new { username = "karim", displayName = "Karim", password = "Magasin-2026", confirmation = "Magasin-2026" } };
        SalesSteps.Ok(await c.PostJson("api/premier-lancement", setup));
        Assert.Equal("7", (await c.GetJson("api/licence")).Str("trialDaysLeft"));
    }

    [Fact]
    public async Task Incidents_reach_the_editor_from_the_running_server()
    {
        // Incident reports are pointed at the fixture's editor endpoint.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string> { ["EVSARIA_INCIDENTS_URL"] = fx.EditorUrl });
        var m = await server.SignInAsync();
        // A random suffix makes the text unique among everything the shared editor has recorded.
        var text = "Écran figé " + Guid.NewGuid().ToString("N")[..8];
        Assert.Equal(HttpStatusCode.NoContent, (await m.PostAsJsonAsync("api/incidents", new { texte = text, telephone = "0550", ecran = "caisse", langue = "fr" })).StatusCode);
        // The server forwards incidents without making the POST wait, so this polls the editor's
        // record, with 30 as the limit passed to Wait.ForAsync.
        var received = await Wait.ForAsync(() => Task.FromResult(fx.EditorReceived("/incidents")), l => l.Any(j => j.ToString().Contains(text)), 30);
        var sent = received.Last(j => j.ToString().Contains(text)).GetProperty("corps");
        Assert.Equal((await m.GetJson("api/licence")).Str("installationCode"), sent.GetProperty("contexte").GetProperty("installation").GetString());
        // This also waits until the server's own list marks the incident as sent.
        var listed = await Wait.ForAsync(() => m.GetJson("api/incidents"), r => r.Json.GetProperty("incidents").EnumerateArray()
            .Any(i => i.GetProperty("message").GetString() == text && i.GetProperty("sent").GetBoolean()), 10);
        Assert.Contains(listed.Json.GetProperty("incidents").EnumerateArray(), i => i.GetProperty("message").GetString() == text && i.GetProperty("sent").GetBoolean());
    }

    [Fact]
    public async Task Production_start_keeps_the_configuration_and_the_setup_manager()
    {
        await using var server = await fx.StartServerAsync(Installed());
        var c = await server.SignInAsync();
        SalesSteps.Ok(await c.PostJson("api/premier-lancement", new { commandId = Guid.NewGuid(), request = new { username = "karim", displayName = "Karim", password = "Magasin-2026", confirmation = "Magasin-2026" } }));
        var m = await server.SignInAsync("karim", "Magasin-2026");
        SalesSteps.Ok(await m.PostJson("api/company", SalesSteps.Profile(0)));
        SalesSteps.Ok(await m.PostJson("api/demo/charger", null));
        // The demo data holds at least one product that matches Filtre, which later shows whether
        // the data was erased.
        Assert.NotEmpty((await m.GetJson("api/search?q=Filtre")).Json.EnumerateArray());
        // Mode « garder » keeps the trial's data; erasing needs the typed word, erasing the configuration its own confirmation.
        Assert.Equal("0", (await m.PostJson("api/production/demarrer", new { motDePasse = "Magasin-2026", mode = "garder" })).Str("tables"));
        Assert.Equal("CONFIRM_ERASE", (await m.PostJson("api/production/demarrer", new { motDePasse = "Magasin-2026", confirmation = "oui" })).Code);
        // The word passes here, but erasing the settings needs its own confirmation. EFFACER and
        // effacer both pass the word check across these tests.
        Assert.Equal("CONFIRM_ADDITIONS", (await m.PostJson("api/production/demarrer", new { motDePasse = "Magasin-2026", confirmation = "EFFACER", reglages = "effacer" })).Code);
        // Neither refused attempt erased anything.
        Assert.NotEmpty((await m.GetJson("api/search?q=Filtre")).Json.EnumerateArray());
        var start = await m.PostJson("api/production/demarrer", new { motDePasse = "Magasin-2026", confirmation = "effacer", mode = "effacer" });
        SalesSteps.Ok(start);
        // Every copy made before erasing has avant-production in its name.
        Assert.All(start.Json.GetProperty("copies").EnumerateArray(), f => Assert.Contains("avant-production", f.GetString()));
        m = await server.SignInAsync("karim", "Magasin-2026");
        Assert.Empty((await m.GetJson("api/search?q=Filtre")).Json.EnumerateArray());
        // The company profile survives the erase, and first-run setup is not pending again.
        Assert.Equal("True", (await m.GetJson("api/company")).Json.GetProperty("company").GetProperty("isSet").ToString());
        Assert.Equal("False", (await m.GetJson("api/premier-lancement")).Str("pending"));
    }

    [Fact]
    public async Task Data_reset_on_the_server_pc_copies_then_erases_keeping_the_configuration()
    {
        await using var server = await fx.StartServerAsync(Installed());
        var m = await server.SignInAsync();
        SalesSteps.Ok(await m.PostJson("api/company", SalesSteps.Profile(0)));
        SalesSteps.Ok(await m.PostJson("api/demo/charger", null));
        // A seller is refused outright; a manager is refused only when the request is relayed.
        Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).GetJson("api/reinitialisation")).Code);
        Assert.Equal("SERVER_PC_ONLY", (await Relayed(m, HttpMethod.Get, "api/reinitialisation", null)).Code);
        var counts = await m.GetJson("api/reinitialisation");
        // These are the counts of articles and sales that the demo load leaves.
        Assert.Equal(("6", "4"), (counts.Str("articles"), counts.Str("ventes")));
        // A wrong password is rejected even with the right word.
        Assert.Equal("BAD_PASSWORD", (await m.PostJson("api/reinitialisation", new { confirmation = "EFFACER", motDePasse = "faux" })).Code);
        Assert.Equal("CONFIRM_ERASE", (await m.PostJson("api/reinitialisation", new { confirmation = "oui", motDePasse = LabAccounts.DefaultManager })).Code);
        var done = await m.PostJson("api/reinitialisation", new { confirmation = "EFFACER", motDePasse = LabAccounts.DefaultManager });
        SalesSteps.Ok(done);
        Assert.All(done.Json.GetProperty("copies").EnumerateArray(), f => Assert.Contains("avant-reinitialisation", f.GetString()));
        // Assert.All passes on an empty array, so this also checks that at least one copy was
        // made.
        Assert.NotEmpty(done.Json.GetProperty("copies").EnumerateArray());
        // The reply reports zero articles, sales and clients left.
        Assert.Equal(("0", "0", "0"), (done.Json.GetProperty("restes").GetProperty("articles").ToString(), done.Json.GetProperty("restes").GetProperty("ventes").ToString(),
            done.Json.GetProperty("restes").GetProperty("clients").ToString()));
        // The company profile is kept after the data is erased.
        Assert.Equal("True", (await m.GetJson("api/company")).Json.GetProperty("company").GetProperty("isSet").ToString());
    }
}
