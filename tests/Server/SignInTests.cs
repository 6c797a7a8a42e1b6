/*
 * Drives sign-in over HTTP against the test server: each test posts logins, password changes,
 * first-run setup or PIN requests through a client whose session carries over to its later calls,
 * then reads api/me or the reply code to check the result. Only the first test uses the shared
 * fx.Server; every other test starts its own server with StartServerAsync and disposes it at the
 * end, so failed logins, new passwords and finished setup do not reach other tests. Replies are
 * checked by status, by Code, or by string fields where booleans read "True" or "False".
 */
extern alias server;
using LabAccounts = server::LabAccounts;
using System.Net;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Job 2: sign-in (built-in and named accounts, backoff, logout, api/me, PIN, first-run setup, passwords).</summary>
[Collection(ServerCollection.Name)]
public sealed class SignInTests(ServerFixture fx)
{
    [Fact]
    public async Task Manager_signs_in_sees_who_he_is_and_signs_out()
    {
        // The session from the login stays on this client, so the api/me and logout calls below
        // run as the manager.
        var c = fx.Server.Client();
        var login = await LabServer.LoginAsync(c, "responsable", LabAccounts.DefaultManager);
        Assert.Equal(HttpStatusCode.OK, login.Status);
        var me = await c.GetJson("api/me");
        Assert.Equal(HttpStatusCode.OK, me.Status);
        Assert.Equal("responsable", me.Str("user"));
        // stillDefault stays "True" until the built-in password is changed, as the password test
        // checks at its end.
        Assert.Equal("True", me.Str("builtIn"));
        Assert.Equal("True", me.Str("stillDefault"));
        Assert.Equal("manager", me.Str("role"));
        // Logout posts no body; api/me then answers 401, so this client's session is gone.
        Assert.Equal(HttpStatusCode.OK, (await c.PostJson("api/logout", null)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("api/me")).StatusCode);
    }

    [Fact]
    public async Task Wrong_password_is_refused_and_the_fifth_failure_imposes_a_wait()
    {
        // A private server keeps these failures from holding back the manager in other tests.
        await using var server = await fx.StartServerAsync();
        var c = server.Client();
        // Five distinct wrong passwords all answer 401 with BAD_LOGIN, so no wait is imposed
        // before the sixth attempt.
        for (var i = 1; i <= 5; i++)
        {
            var r = await LabServer.LoginAsync(c, "responsable", "faux" + i);
            Assert.True(r.Code == "BAD_LOGIN" && r.Status == HttpStatusCode.Unauthorized, r.ToString());
        }
        // Even the right password waits now, for this account from this address only.
        var wait = await LabServer.LoginAsync(c, "responsable", LabAccounts.DefaultManager);
        Assert.Equal((HttpStatusCode)429, wait.Status);
        Assert.Equal("LOGIN_WAIT", wait.Code);
        // retryAfter arrives as text; any value from 1 to 30 is accepted.
        Assert.InRange(int.Parse(wait.Str("retryAfter")!), 1, 30);
        // A fresh client signing in as the seller still gets 200 while the manager is held back.
        Assert.Equal(HttpStatusCode.OK, (await LabServer.LoginAsync(server.Client(), "vendeur", LabAccounts.DefaultSeller)).Status);
    }

    [Fact]
    public async Task Seller_and_own_passwords_are_changed_by_the_built_in_accounts()
    {
        await using var server = await fx.StartServerAsync();
        // Two clients with separate sessions, one for the manager and one for the seller.
        var manager = await server.SignInAsync();
        var seller = await server.SignInAsync("vendeur"); // 0000 still works during its grace days
        // Starting accounts (comptes-de-depart): the manager chooses the seller's password; the seller may not.
        Assert.Equal((HttpStatusCode.Forbidden, "FORBIDDEN"), Of(await seller.PostJson("api/comptes-de-depart", new { password = "caisse42" })));
        // Each of the next two requests breaks one rule: 0000 is refused as INVALID_PASSWORD, and
        // a differing confirmation gives PASSWORD_MISMATCH before the valid request succeeds.
        Assert.Equal("INVALID_PASSWORD", (await manager.PostJson("api/comptes-de-depart", new { password = "0000" })).Code);
        Assert.Equal("PASSWORD_MISMATCH", (await manager.PostJson("api/comptes-de-depart", new { password = "caisse42", confirmation = "caisse43" })).Code);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostJson("api/comptes-de-depart", new { password = "caisse42" })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await seller.GetAsync("api/me")).StatusCode); // the seller's sessions end
        // On fresh clients 0000 is refused and caisse42 works, so the change took effect at once.
        Assert.Equal("BAD_LOGIN", (await LabServer.LoginAsync(server.Client(), "vendeur", "0000")).Code);
        Assert.Equal(HttpStatusCode.OK, (await LabServer.LoginAsync(server.Client(), "vendeur", "caisse42")).Status);
        // Own password: current one checked, the starting one refused, then the new one signs in and the old one no more.
        Assert.Equal("BAD_PASSWORD", (await manager.PostJson("api/me/password", new { current = "9999", next = "Gerant-2026" })).Code);
        // Reusing 1234, the current password, as the next one is refused as WEAK_PASSWORD.
        Assert.Equal("WEAK_PASSWORD", (await manager.PostJson("api/me/password", new { current = "1234", next = "1234" })).Code);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostJson("api/me/password", new { current = "1234", next = "Gerant-2026" })).Status);
        Assert.Equal("BAD_LOGIN", (await LabServer.LoginAsync(server.Client(), "responsable", "1234")).Code);
        var again = await server.SignInAsync("responsable", "Gerant-2026");
        // stillDefault turns "False" once the manager has chosen a password.
        Assert.Equal("False", (await again.GetJson("api/me")).Str("stillDefault"));
    }

    [Fact]
    public async Task First_run_setup_creates_the_named_manager_once()
    {
        // A private server is needed because setup can complete only once.
        await using var server = await fx.StartServerAsync();
        var c = await server.SignInAsync();
        Assert.Equal("True", (await c.GetJson("api/premier-lancement")).Str("pending"));
        // Every call builds a fresh commandId, so each post is a separate command.
        object Setup(string password, string confirmation) => new
        {
            commandId = Guid.NewGuid(),
            request = new { username = "karim", displayName = "Karim", password, confirmation, vendeurPassword = "caisse42" },
        };
        // 1234 matches its confirmation but is weak, while the next pair is strong but differs, so
        // each code is reached on its own.
        Assert.Equal("WEAK_PASSWORD", (await c.PostJson("api/premier-lancement", Setup("1234", "1234"))).Code);
        Assert.Equal("PASSWORD_MISMATCH", (await c.PostJson("api/premier-lancement", Setup("Magasin-2026", "Magasin-2027"))).Code);
        var done = await c.PostJson("api/premier-lancement", Setup("Magasin-2026", "Magasin-2026"));
        Assert.True(done.Status == HttpStatusCode.OK, done.ToString());
        Assert.Equal("karim", done.Str("username"));
        Assert.Equal("True", done.Str("seller"));
        Assert.Equal("False", (await c.GetJson("api/premier-lancement")).Str("pending"));
        // After success pending reads "False", and a second valid setup answers SETUP_DONE instead
        // of running again.
        Assert.Equal("SETUP_DONE", (await c.PostJson("api/premier-lancement", Setup("Magasin-2026", "Magasin-2026"))).Code);
        // The named manager signs in; the built-in manager now has the same password, the seller the chosen one.
        var karim = await server.SignInAsync("karim", "Magasin-2026");
        var me = await karim.GetJson("api/me");
        // Compares display name and the named flag in one tuple.
        Assert.Equal(("Karim", "True"), (me.Str("displayName"), me.Str("named")));
        Assert.Equal("BAD_LOGIN", (await LabServer.LoginAsync(server.Client(), "responsable", "1234")).Code);
        await server.SignInAsync("responsable", "Magasin-2026");
        await server.SignInAsync("vendeur", "caisse42");
    }

    [Fact]
    public async Task Till_code_signs_in_its_holder()
    {
        // A private server keeps the PIN set here away from other tests.
        await using var server = await fx.StartServerAsync();
        var manager = await server.SignInAsync();
        // Four digits give PIN_TOO_SHORT while six are accepted; lengths in between are not
        // probed.
        Assert.Equal("PIN_TOO_SHORT", (await manager.PostJson("api/set-stock-pin", new { pin = "1357" })).Code);
        var set = await manager.PostJson("api/set-stock-pin", new { pin = "135792" });
        Assert.True(set.Status == HttpStatusCode.OK, set.ToString());
        // On a till where the seller is signed in, the manager's code switches the session to him.
        var till = await server.SignInAsync("vendeur");
        // A six-digit PIN that was never set is refused with PIN_INVALID.
        Assert.Equal("PIN_INVALID", (await till.PostJson("api/login/pin", new { pin = "246810" })).Code);
        var pin = await till.PostJson("api/login/pin", new { pin = "135792" });
        Assert.True(pin.Status == HttpStatusCode.OK, pin.ToString());
        // The same client now reads role manager, so the session changed holder.
        Assert.Equal("manager", (await till.GetJson("api/me")).Str("role"));
        // A kiosk with no session signs in by the code alone.
        var kiosk = server.Client();
        // This client never signed in, so CsrfAsync prepares it before the PIN post.
        await LabServer.CsrfAsync(kiosk);
        var alone = await kiosk.PostJson("api/login/pin", new { pin = "135792" });
        Assert.True(alone.Status == HttpStatusCode.OK, alone.ToString());
    }

    /// <summary>
    /// Pairs status and code so one Assert.Equal checks both.
    /// </summary>
    static (HttpStatusCode, string?) Of(Reply r) => (r.Status, r.Code);
}
