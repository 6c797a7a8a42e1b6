/*
 * Two server tests. One checks that the takeover search lists an old installation's folder when
 * the server runs with a stub exporter. The other checks that a partner import refuses a file code
 * already given to an earlier row that had none.
 */
using Xunit;

namespace Evsaria.Tests.Server;

/// <summary>Takeover from the old app: the search without chosen roots finds a folder below a drive root.</summary>
[Collection(ServerCollection.Name)]
public sealed class RepriseSearchFaultsTests(ServerFixture fx)
{
    [Fact]
    public async Task Search_without_chosen_roots_finds_an_installation_below_the_drive_root()
    {
        // A temporary folder with a Data subfolder holding two .fic files, each with a Code header
        // and one row.
        var old = Wait.Temp("ancien");
        var data = Directory.CreateDirectory(Path.Combine(old, "Data")).FullName;
        File.WriteAllText(Path.Combine(data, "Produit.fic"), "Code\nA\n");
        File.WriteAllText(Path.Combine(data, "Tiers.fic"), "Code\nB\n");
        // A server of its own, pointed at the stub exporter through EVSARIA_REPRISE_EXPORTER.
        await using var server = await fx.StartServerAsync(new Dictionary<string, string>
        {
            ["EVSARIA_REPRISE_EXPORTER"] = Path.Combine(ServerFixture.Repo, "stubs", "exportateur-windev", "ExportEvsariaNG.exe"),
        });
        var m = await server.SignInAsync();
        var found = await m.GetJson("api/reprise");
        // The folder must appear under dossiers by its full path.
        Assert.Contains(found.Json.GetProperty("dossiers").EnumerateArray(), d => d.GetProperty("chemin").GetString() == old);
    }
}

/// <summary>Partner import: a code given in the file that an earlier uncoded row of the same file was given.</summary>
[Collection(ServerCollection.Name)]
public sealed class PartnerImportCodeFaultsTests(ServerFixture fx)
{
    [Fact]
    public async Task File_code_already_given_to_an_earlier_uncoded_row_is_refused()
    {
        var c = await fx.Server.SignInAsync();
        // Six upper-case hex characters from a new Guid, so the names don't clash with other rows
        // on the shared server.
        var r = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var first = new { line = 2, code = (string?)null, name = "Épicerie " + r };
        // A dry run with only the uncoded row, to read the reference the server gives it.
        var alone = await c.PostJson("api/check-partner-import", new { kind = "Clients", rows = new[] { first }, updateExisting = false, dryRun = true });
        var given = alone.Json.GetProperty("lines")[0].GetProperty("reference").GetString();
        var both = await c.PostJson("api/check-partner-import", new { kind = "Clients",
            rows = new[] { first, new { line = 3, code = given, name = "Boulangerie " + r } }, updateExisting = false, dryRun = true });
        Assert.Equal(1, both.Json.OpInt("errors"));
        Assert.Equal("Refusée", both.Json.GetProperty("lines")[1].GetProperty("action").GetString());
    }
}
