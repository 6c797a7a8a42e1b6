using System.Net;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Job 4: licence and trial. No key is made: the stand-in licence server refuses every key, and the only
/// codes tried are wrong ones. The 7-day trial is where a fresh installation begins.</summary>
[Collection(ServerCollection.Name)]
public sealed class LicenceTests(ServerFixture fx)
{
    [Fact]
    public async Task Fresh_installation_runs_its_7_day_trial()
    {
        var c = await fx.Server.SignInAsync();
        var st = await c.GetJson("api/licence");
        Assert.Equal(HttpStatusCode.OK, st.Status);
        Assert.Equal(("Trial", "7", "True", "False"), (st.Str("state"), st.Str("trialDaysLeft"), st.Str("enforced"), st.Str("readOnly")));
        Assert.Matches("^[0-9A-Z]{5}-[0-9A-Z]{5}-[0-9A-Z]{5}$", st.Str("installationCode"));
    }

    [Fact]
    public async Task Activation_code_that_is_not_for_this_server_is_refused()
    {
        var manager = await fx.Server.SignInAsync();
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "LICENCE_INVALID"),
            Of(await manager.PostJson("api/licence/activer", new { code = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF" })));
        Assert.Equal("LICENCE_CODE", (await manager.PostJson("api/licence/activer", new { code = "AAAAA-BBBBB" })).Code);
        var seller = await fx.Server.SignInAsync("vendeur");
        Assert.Equal("FORBIDDEN", (await seller.PostJson("api/licence/activer", new { code = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF" })).Code);
        Assert.Equal("Trial", (await manager.GetJson("api/licence")).Str("state"));
    }

    [Fact]
    public async Task Online_activation_refused_by_the_licence_server_keeps_the_trial()
    {
        var manager = await fx.Server.SignInAsync();
        Assert.Equal("LICENCE_KEY", (await manager.PostJson("api/licence/activer-en-ligne", new { key = "" })).Code);
        var before = fx.EditorReceived("/activation").Count;
        var refused = await manager.PostJson("api/licence/activer-en-ligne", new { key = "DLS-TEST-0001" });
        Assert.Equal((HttpStatusCode.Conflict, "LICENCE_REFUSED"), Of(refused));
        Assert.Contains("ne délivre aucune clé", refused.Str("message"));
        var asked = fx.EditorReceived("/activation").Skip(before).Single().GetProperty("corps");
        Assert.Equal("DLS-TEST-0001", asked.GetProperty("licence_key").GetString());
        var st = await manager.GetJson("api/licence");
        Assert.Equal(("Trial", null), (st.Str("state"), st.Str("onlineKey"))); // a refused key is not kept
        // Only https, or plain http to this machine, may be the licence server's address.
        Assert.Equal("LICENCE_URL", (await manager.PostJson("api/licence/url", new { url = "http://licences.example.com" })).Code);
    }

    [Fact]
    public async Task Trial_registration_is_sent_to_the_editor()
    {
        var manager = await fx.Server.SignInAsync();
        Assert.Equal("CONSENT_REQUIRED", (await manager.PostJson("api/essai", new { magasin = "Épicerie Test", telephone = "0550123456" })).Code);
        var saved = await manager.PostJson("api/essai", new { magasin = "Épicerie Test", telephone = "0550123456", activite = "superette", consentement = true });
        Assert.True(saved.Status == HttpStatusCode.OK, saved.ToString());
        Reply reg = saved;
        for (var i = 0; i < 50 && reg.Str("lastOkAt") is null; i++) { await Task.Delay(200); reg = await manager.GetJson("api/essai"); }
        Assert.Equal("essai", reg.Str("lastStatus"));
        var sent = fx.EditorReceived("/essai").Last().GetProperty("corps");
        Assert.Equal(("debut", "Épicerie Test", "essai"), (sent.GetProperty("evenement").GetString(), sent.GetProperty("boutique").GetString(), sent.GetProperty("statut").GetString()));
    }

    [Fact]
    public async Task Trial_over_leaves_the_data_readable_but_refuses_writes()
    {
        // An installation whose trial began 8 days ago (the date its --init-licence row holds).
        await using var server = await fx.StartServerAsync(prepare: async db =>
            await db.CreateCommand("UPDATE evsaria_l0.licence_state SET trial_started_at=now()-interval '8 days', trial_pending=false").ExecuteNonQueryAsync());
        var manager = await server.SignInAsync(); // login stays open
        var st = await manager.GetJson("api/licence");
        Assert.Equal(("TrialExpired", "True"), (st.Str("state"), st.Str("readOnly")));
        Assert.Equal(HttpStatusCode.OK, (await manager.GetJson("api/users")).Status); // reads go on
        var write = await manager.PostJson("api/set-stock-pin", new { pin = "135792" });
        Assert.Equal(((HttpStatusCode)402, "LICENCE_REQUIRED"), Of(write));
        // Still open: activation (here refused for the wrong code, not by the barrier), the starting accounts,
        // the setup paths, sign-out.
        Assert.Equal("LICENCE_INVALID", (await manager.PostJson("api/licence/activer", new { code = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF" })).Code);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostJson("api/comptes-de-depart", new { password = "caisse42" })).Status);
        Assert.NotEqual((HttpStatusCode)402, (await manager.PostJson("api/pos-layout", new { })).Status);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostJson("api/logout", null)).Status);
        // A forgotten password is still reset on the server PC: the barrier must not lock the manager out.
        var c = server.Client();
        await LabServer.CsrfAsync(c);
        var reset = await c.PostJson("api/recovery/reset", new { nouveau = "Oublie-2026", confirmation = "Oublie-2026", sansCode = true });
        Assert.True(reset.Status == HttpStatusCode.OK, reset.ToString());
        await server.SignInAsync("responsable", "Oublie-2026");
    }

    static (HttpStatusCode, string?) Of(Reply r) => (r.Status, r.Code);
}
