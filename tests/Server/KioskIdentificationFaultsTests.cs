/*
 * Runs on servers that each test starts for itself. A manager account creates named accounts, and
 * each account sets its own till code. A client that holds only a CSRF token stands for the kiosk,
 * which signs in with api/login/pin. The tests check three things: a code stops working once its
 * account is deactivated, a manager's code stops approving discounts, and repeated wrong codes
 * lock the kiosk even against the right code.
 */
using System.Net;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>A kiosk with no session signs a cashier in by the till code alone (api/login/pin).</summary>
[Collection(ServerCollection.Name)]
public sealed class KioskIdentificationFaultsTests(ServerFixture fx)
{
    /// <summary>
    /// The kiosk client signs no one in. It only fetches the CSRF token that every write needs.
    /// </summary>
    static async Task<HttpClient> KioskAsync(LabServer server)
    {
        var kiosk = server.Client();
        await LabServer.CsrfAsync(kiosk);
        return kiosk;
    }

    /// <summary>A named account, created by the manager, that sets its own till code.</summary>
    static async Task<Guid> AccountWithCodeAsync(LabServer server, HttpClient m, string username, string role, string password, string pin)
    {
        var id = Guid.NewGuid();
        SalesSteps.Ok(await m.PostJson("api/users", SalesSteps.Cmd(new { id, username, displayName = username, role, password })));
        // The code is set from the new account's own session, not from the manager's.
        SalesSteps.Ok(await (await server.SignInAsync(username, password)).PostJson("api/set-stock-pin", new { pin }));
        return id;
    }

    /// <summary>
    /// The account is created at version 1, which is what this edit quotes. The edit resends name
    /// and role with active set to false and an empty permission list.
    /// </summary>
    static async Task DeactivateAsync(HttpClient m, Guid id, string username, string role) =>
        SalesSteps.Ok(await m.PostJson("api/edit-user", SalesSteps.Cmd(new { id, expectedVersion = 1, displayName = username, role, active = false, permissions = Array.Empty<string>() })));

    [Fact]
    public async Task Named_account_code_signs_in_that_account_until_it_is_deactivated()
    {
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        var id = await AccountWithCodeAsync(server, m, "samia", "Seller", "Caisse-2026", "2468");
        // On failure, the assertion message carries the whole reply.
        var signed = await (await KioskAsync(server)).PostJson("api/login/pin", new { pin = "2468" });
        Assert.True(signed.Status == HttpStatusCode.OK, signed.ToString());
        Assert.Equal("samia", signed.Str("username"));
        await DeactivateAsync(m, id, "samia", "Seller");
        Assert.Equal("PIN_INVALID", (await (await KioskAsync(server)).PostJson("api/login/pin", new { pin = "2468" })).Code);
    }

    [Fact]
    public async Task Deactivated_manager_code_no_longer_approves_a_seller_discount()
    {
        await using var server = await fx.StartServerAsync();
        var m = await server.SignInAsync();
        var id = await AccountWithCodeAsync(server, m, "karim", "Manager", "Gerant-2026", "975310");
        var seller = await server.SignInAsync("vendeur");
        var lines = new[] { new { productId = await SalesSteps.ProductAsync(m, "Câble 3 m", 50_000), quantityMilli = 1_000, productVersion = 1, discountBps = 1000, discountReason = "Fidèle" } };
        // The seller gives a 10 % discount (1 000 bps), and the manager's code approves it.
        SalesSteps.Ok(await seller.PostJson("api/save-draft", SalesSteps.Cmd(new { id = Guid.NewGuid(), expectedVersion = 0, customerName = "", lines, approvalPin = "975310" })));
        await DeactivateAsync(m, id, "karim", "Manager");
        // The same draft with the same code is refused once the manager is deactivated.
        Assert.Equal("APPROVAL_PIN_INVALID", (await seller.PostJson("api/save-draft", SalesSteps.Cmd(new { id = Guid.NewGuid(), expectedVersion = 0, customerName = "", lines, approvalPin = "975310" }))).Code);
    }

    [Fact]
    public async Task Repeated_wrong_codes_lock_the_kiosk()
    {
        await using var server = await fx.StartServerAsync();
        SalesSteps.Ok(await (await server.SignInAsync()).PostJson("api/set-stock-pin", new { pin = "135792" }));
        var kiosk = await KioskAsync(server);
        // Five wrong codes in a row, 246810 to 246814.
        for (var i = 0; i < 5; i++)
            Assert.Equal("PIN_INVALID", (await kiosk.PostJson("api/login/pin", new { pin = "24681" + i })).Code);
        // The lock holds for the right code too: the server answers 429 PIN_LOCKED.
        var locked = await kiosk.PostJson("api/login/pin", new { pin = "135792" });
        Assert.Equal(((HttpStatusCode)429, "PIN_LOCKED"), (locked.Status, locked.Code));
    }
}
