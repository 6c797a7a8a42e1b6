using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Evsaria.Poste;

/// <summary>Le serveur que retient un poste, et les moyens de le retrouver.</summary>
public sealed record ServerChoice(string Name, string Url, string? Authority = null)
{
    /// <summary>
    /// The server on this same workstation is reached over plain HTTP on loopback.
    /// </summary>
    public const string LocalUrl = "http://127.0.0.1:5163/";

    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evsaria NG");

    private static string FilePath => Path.Combine(DataFolder, "poste.json");

    public static ServerChoice? Load()
    {
        // A missing, unreadable or malformed file means no server is remembered yet.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<ServerChoice>(File.ReadAllText(FilePath)) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Forget()
    {
        // Deleting a file that does not exist raises nothing, and other IO errors are ignored.
        try { File.Delete(FilePath); } catch (IOException) { }
    }

    /// <summary>Le serveur ouvert au démarrage, sans rien demander ; null : le choix du serveur s'ouvre (toujours avec --choisir).</summary>
    public static async Task<ServerChoice?> AtStartAsync(string[] args)
    {
        if (args.Contains("--choisir")) return null;
        ServerChoice? server = Load();
        // Without a saved choice, a server running on this machine is used before asking.
        if (server is null && await LocalAsync()) server = new("Ce poste", LocalUrl);
        if (server is null) {
            var local = MiseAJourServeur.Local();
            // A local server install that has not been abandoned also counts as this machine,
            // even if not yet answering.
            if (local is not null && !MiseAJourServeur.Abandoned(local)) server = new("Ce poste", LocalUrl);
        }
        return server;
    }

    /// <summary>Le serveur que ce même poste fait tourner est-il lui-même joignable ?</summary>
    public static async Task<bool> LocalAsync()
    {
        try
        {
            // Two seconds keeps a stopped local server from freezing the caller. A timeout
            // surfaces as TaskCanceledException and counts as unreachable.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            return (await http.GetAsync(LocalUrl + "api/lab-status")).IsSuccessStatusCode;
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>Les certificats de ce serveur sont signés par lui-même : on ne croit que son autorité, pas toute la machine.</summary>
    public bool Trusts(X509Certificate2 leaf)
    {
        if (Authority is null) return false;
        // Authority holds the root certificate as base64 DER. A malformed value throws here
        // instead of returning false.
        using var root = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Authority));
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        // L’autorité est interne : aucune liste de révocation n’est à consulter.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Les dates de validité ne sont pas vérifiées : seule compte la chaîne jusqu’à l’autorité du serveur.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreNotTimeNested;
        // Build must succeed, and the last element of the chain must be byte-for-byte this
        // authority, not some other root.
        return chain.Build(leaf) && chain.ChainElements[^1].Certificate.RawData.AsSpan().SequenceEqual(root.RawData);
    }
}
