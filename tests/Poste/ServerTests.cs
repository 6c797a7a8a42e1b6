/*
 * Covers how the station finds, picks and trusts its server, and when it updates itself.
 * Certificates are minted in memory, an authority and a leaf it signs, so trust is tested against
 * a pinned authority. Discovery is tested over loopback UDP with a fake responder; the remaining
 * tests call the choice and update policies directly with fixed inputs.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Evsaria.Poste.Tests;

public class ServerTests
{
    /// <summary>
    /// A CA certificate valid from a day earlier, so it is already valid when used.
    /// </summary>
    static X509Certificate2 Authority(string name)
    {
        var request = new CertificateRequest("CN=" + name, ECDsa.Create(), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    }

    /// <summary>
    /// A leaf signed by the given authority, with serial bytes 1, 2, 3.
    /// </summary>
    static X509Certificate2 Leaf(X509Certificate2 authority) =>
        new CertificateRequest("CN=caisse", ECDsa.Create(), HashAlgorithmName.SHA256)
            .Create(authority, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30), [1, 2, 3]);

    // The reply in the shape the server's Discovery.cs sends (service, server, port, applications, ca, fingerprint).
    static byte[] Reply(string service, byte[] ca) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        service, server = "CAISSE-1", port = 5443, applications = new[] { "Evsaria 1.0" },
        ca = Convert.ToBase64String(ca), fingerprint = ca.Length > 0 ? Convert.ToHexString(SHA256.HashData(ca)) : "",
    });

    [Fact]
    public async Task Changing_server_opens_the_picker_even_when_this_pc_runs_a_server()
    {
        // This PC's own server answers (a listener in its place; one already running answers as well).
        using var local = new HttpListener();
        local.Prefixes.Add(ServerChoice.LocalUrl);
        try { local.Start(); } catch (HttpListenerException) { }
        // Answers 200 to every request while the listener runs.
        _ = Task.Run(async () => { while (local.IsListening) { var c = await local.GetContextAsync(); c.Response.StatusCode = 200; c.Response.Close(); } });
        Assert.True(await ServerChoice.LocalAsync());
        // The --choisir argument gives no server at start, so the picker opens even though the
        // local server answers.
        Assert.Null(await ServerChoice.AtStartAsync(["--choisir"]));
    }

    [Fact]
    public async Task Discovery_finds_the_server_that_answers_on_loopback()
    {
        var ca = Authority("Evsaria").RawData;
        // Stands in for the server's discovery responder on the loopback address.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, Discovery.Port));
        var answering = Task.Run(async () =>
        {
            var query = await server.ReceiveAsync();
            Assert.Equal("EVSARIA-NG?", Encoding.ASCII.GetString(query.Buffer));
            // Another product, and a server that has no authority yet, are not offered.
            await server.SendAsync(Reply("Autre", ca), query.RemoteEndPoint);
            await server.SendAsync(Reply("Evsaria NG", []), query.RemoteEndPoint);
            await server.SendAsync(Reply("Evsaria NG", ca), query.RemoteEndPoint);
        });
        // Three replies, one offered; the URL uses the responder's address with the port from the
        // reply.
        var found = Assert.Single(await Discovery.FindAsync("127.0.0.1", 1000));
        await answering;
        Assert.Equal(("CAISSE-1", "https://127.0.0.1:5443/", Convert.ToBase64String(ca), Convert.ToHexString(SHA256.HashData(ca))),
            (found.Name, found.Url, found.Authority, found.Fingerprint));
    }

    [Fact]
    public void A_server_is_trusted_only_for_certificates_its_own_authority_signed()
    {
        var authority = Authority("Evsaria");
        var choice = new ServerChoice("CAISSE-1", "https://192.168.1.2:5443/", Convert.ToBase64String(authority.RawData));
        Assert.True(choice.Trusts(Leaf(authority)));
        // A second authority with the same name does not count; trust follows the pinned
        // certificate, not its name.
        Assert.False(choice.Trusts(Leaf(Authority("Evsaria"))));
        // The local choice carries no authority, so it trusts no certificate.
        Assert.False(new ServerChoice("Ce poste", ServerChoice.LocalUrl).Trusts(Leaf(authority)));
    }

    [Fact]
    public void The_poste_updates_itself_only_from_a_known_server_on_a_64_bit_pc_without_the_server_installed()
    {
        // Inputs are the server authority, whether the PC is 64-bit, and a lookup of the server
        // install path.
        Assert.True(PostUpdatePolicy.CanInstall("MIIB", true, () => null));
        Assert.False(PostUpdatePolicy.CanInstall(null, true, () => null));
        Assert.False(PostUpdatePolicy.CanInstall("MIIB", false, () => null));
        Assert.False(PostUpdatePolicy.CanInstall("MIIB", true, () => @"C:\Evsaria NG"));
        Assert.False(PostUpdatePolicy.CanInstall("MIIB", true, () => throw new UnauthorizedAccessException())); // unreadable counts as installed
    }

    [Fact]
    public void A_server_update_is_waited_on_for_45_minutes_and_only_on_its_own_pc_when_unseen()
    {
        // 44 minutes is inside the 45-minute wait, 46 is outside.
        Assert.True(MiseAJourServeur.Fresh(new("2.1", DateTime.Now.AddMinutes(-44))));
        Assert.False(MiseAJourServeur.Fresh(new("2.1", DateTime.Now.AddMinutes(-46))));
        // The local URL and this machine's name count as this PC; other addresses and hosts do
        // not.
        Assert.True(MiseAJourServeur.IsThisPc(new Uri(ServerChoice.LocalUrl)));
        Assert.True(MiseAJourServeur.IsThisPc(new Uri($"https://{Environment.MachineName}:5443/")));
        Assert.False(MiseAJourServeur.IsThisPc(new Uri("https://192.0.2.1:5443/")));
        Assert.False(MiseAJourServeur.IsThisPc(new Uri("https://serveur-du-magasin.invalid:5443/")));
    }

    [Fact]
    public void An_update_offer_above_the_products_version_is_taken_and_one_at_it_is_not()
    {
        // MiseAJour.cs:76: the offer (poste.json, the feed's version) against the poste's assembly version, the product's (Updater.CurrentVersion 0.37.0-…).
        static bool Taken(string offer) => Version.TryParse(offer, out var v) && !(v <= MiseAJour.Current);
        // An offer must parse and be strictly greater than the current version; a failing
        // assertion prints that version.
        Assert.True(Taken("0.38.0"), MiseAJour.Current.ToString());
        Assert.False(Taken("0.37.0"));
    }
}
