/*
 * Checks what a poste fetches from the server over HTTP: the till page and the customer display,
 * the two Arabic ticket fonts byte for byte, and the update offer. The third test starts its own
 * server pointed at a local feed. It downloads through the signed-in API, then reads the offer,
 * the installer and the update state the poste polls. The offer and installation.json sit under
 * Installation.DefaultRoot, which is shared across runs, so their earlier contents are put back at
 * the end.
 */
extern alias server;
using System.Net;
using System.Security.Cryptography;
using Updater = server::Evsaria.Server.Updater;
using Installation = server::Evsaria.Server.Installation;
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>What the poste opens on its server: the till page at /, the customer display, the update state and offer.</summary>
[Collection(ServerCollection.Name)]
public sealed class PosteServingTests(ServerFixture fx)
{
    [Fact]
    public async Task The_till_page_and_the_customer_display_are_served_to_the_poste()
    {
        var poste = fx.Server.Client();
        var till = await poste.GetAsync("");
        var display = await poste.GetAsync("pos/afficheur.html");
        Assert.True(till.StatusCode == HttpStatusCode.OK && display.StatusCode == HttpStatusCode.OK, $"{till.StatusCode} {display.StatusCode}");
        Assert.Equal("text/html", till.Content.Headers.ContentType?.MediaType);
        // The till page leaves the basket where the display reads it, and prints through the poste's message.
        var page = await till.Content.ReadAsStringAsync();
        // The same evsaria.afficheur text must be found in both pages, not just in one.
        Assert.Contains("ticket-print", page);
        Assert.Contains("evsaria.afficheur", page);
        Assert.Contains("evsaria.afficheur", await display.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_tickets_arabic_fonts_are_served_as_the_packages_files()
    {
        // The ticket HTML loads /fonts/cairo-arabic-{400,700}-normal.woff2 (@fontsource/cairo 5.3.0); the poste's renderer fails without them.
        var poste = fx.Server.Client();
        // Each weight is paired with the SHA-256 its file must have, so a different or truncated
        // font fails even when it is served with the right type.
        foreach (var (weight, sha) in new[] { ("400", "1b36945f5f6a3d1fed3783999b887d0c56cfd66a41a04212a28aa79abbdff0e1"), ("700", "673212b4908a9a6366ad6beb8a8a58c91bc3cb7e6cc4802b315a240c2dd80eb9") })
        {
            var font = await poste.GetAsync($"fonts/cairo-arabic-{weight}-normal.woff2");
            Assert.True(font.StatusCode == HttpStatusCode.OK, weight + " " + font.StatusCode);
            Assert.Equal("font/woff2", font.Content.Headers.ContentType?.MediaType);
            // Convert.ToHexString yields uppercase hex, so it is lowered to match the expected
            // digests.
            Assert.Equal(sha, Convert.ToHexString(SHA256.HashData(await font.Content.ReadAsByteArrayAsync())).ToLowerInvariant());
        }
    }

    [Fact]
    public async Task The_download_step_publishes_the_postes_offer_and_the_installers_state_is_the_servers()
    {
        var feedDir = Wait.Temp("flux-maj");
        // 3000 random bytes give a known size and hash. The byte comparison later only passes if
        // this exact file is relayed.
        var installer = RandomNumberGenerator.GetBytes(3000);
        File.WriteAllText(Path.Combine(feedDir, "VERSION"), "0.38.0");
        File.WriteAllBytes(Path.Combine(feedDir, "EvsariaNG-Poste-0.38.0.exe"), installer);
        // The feed runs flux-maj.py over feedDir and is disposed with the test. Its Url plus
        // /manifest.json reaches the server through EVSARIA_UPDATE_FEED.
        using var feed = new StandIn("flux-maj.py", null, "--dossier", feedDir);
        await using var server = await fx.StartServerAsync(new Dictionary<string, string> { ["EVSARIA_UPDATE_FEED"] = feed.Url + "/manifest.json" });
        var m = await server.SignInAsync();
        var poste = server.Client();
        var updater = new Updater(Installation.DefaultRoot);
        var offer = Path.Combine(updater.Folder, "poste.json");
        var mark = Path.Combine(Installation.DefaultRoot, "installation.json");
        // The existing offer and mark are kept, or null when absent, so the finally block can
        // restore them or delete them.
        var (keepOffer, keepMark) = (File.Exists(offer) ? File.ReadAllText(offer) : null, File.Exists(mark) ? File.ReadAllText(mark) : null);
        try
        {
            // A vendeur session is refused with FORBIDDEN, while the default session's download
            // goes through.
            Assert.Equal("FORBIDDEN", (await (await server.SignInAsync("vendeur")).PostJson("api/mises-a-jour/telecharger", null)).Code);
            var done = await m.PostJson("api/mises-a-jour/telecharger", null);
            Assert.Equal("EvsariaNG-Poste-0.38.0.exe", done.Json.GetProperty("fichiers")[0].GetString());
            var o = await poste.GetJson("mises-a-jour/poste.json");
            // The offer repeats the VERSION text, the installer's file name, its length 3000 as
            // text and its lowercase SHA-256.
            Assert.Equal(("0.38.0", "EvsariaNG-Poste-0.38.0.exe", "3000", Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant()),
                (o.Str("version"), o.Str("nom"), o.Str("taille"), o.Str("sha256")));
            Assert.Equal(installer, await poste.GetByteArrayAsync("mises-a-jour/poste.exe"));

            // While the installer runs its modules (EN_COURS), the poste is told the server is updating; after, no longer.
            File.WriteAllText(mark, """{"status":"EN_COURS","version":"0.38.0","initsOk":"EN_COURS"}""");
            Assert.Equal("0.38.0", (await poste.GetJson("mises-a-jour/etat")).Str("enCours"));
            File.WriteAllText(mark, """{"status":"MODULES_OK","version":"0.38.0","initsOk":"OK"}""");
            Assert.Null((await poste.GetJson("mises-a-jour/etat")).Str("enCours"));
        }
        finally
        {
            // This puts back what existed before the test, or removes what it created, even after
            // a failed assertion.
            if (keepOffer is null) File.Delete(offer); else File.WriteAllText(offer, keepOffer);
            if (keepMark is null) File.Delete(mark); else File.WriteAllText(mark, keepMark);
            File.Delete(Path.Combine(updater.Folder, "EvsariaNG-Poste-0.38.0.exe"));
        }
    }
}
