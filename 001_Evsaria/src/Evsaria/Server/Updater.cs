using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evsaria.Server;

/// <summary>
/// Mises à jour : la version de ce serveur, le flux de publication (adresse réglable,
/// EVSARIA_UPDATE_FEED par défaut) et les fichiers du poste publiés dans &lt;racine&gt;/mises-a-jour
/// (poste.json + l'installateur qu'il nomme), que les postes téléchargent.
/// </summary>
public sealed class Updater(string root)
{
    public const string CurrentVersion = "0.37.0-l1d-draftsync";
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public string Folder { get; } = Path.Combine(root, "mises-a-jour");
    string FeedFile => Path.Combine(Folder, "flux.txt");
    string ProgressFile => Path.Combine(Folder, "en-cours.txt");

    public string? Feed => File.Exists(FeedFile) && File.ReadAllText(FeedFile).Trim() is { Length: > 0 } f ? f
        : Environment.GetEnvironmentVariable("EVSARIA_UPDATE_FEED") is { Length: > 0 } e ? e : null;

    /// <summary>L'offre pour les postes (poste.json), ou null.</summary>
    public JsonObject? PosteOffer()
    {
        var f = Path.Combine(Folder, "poste.json");
        try { return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    /// <summary>Le fichier de l'installateur du poste, s'il est publié.</summary>
    public string? PosteFile() =>
        PosteOffer()?["nom"]?.ToString() is { Length: > 0 } nom && Path.Combine(Folder, Path.GetFileName(nom)) is var p && File.Exists(p) ? p : null;

    /// <summary>La mise à jour du serveur en cours (version), ou null.</summary>
    public string? InProgress => File.Exists(ProgressFile) && File.ReadAllText(ProgressFile).Trim() is { Length: > 0 } v ? v : null;

    public object View() => new { version = CurrentVersion, flux = Feed, poste = PosteOffer(), enCours = InProgress };

    public void SetFeed(string? url)
    {
        var u = (url ?? "").Trim();
        if (u.Length > 0 && !(Uri.TryCreate(u, UriKind.Absolute, out var uri)
                              && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))))
            throw new Evsaria.Core.RuleException("UPDATE_FEED", "Adresse du flux invalide : https:// attendu. / عنوان مصدر التحديثات غير صالح: يلزم https://.", 422);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FeedFile, u);
    }

    /// <summary>Lit la fiche de publication du flux : la dernière version et si elle est plus récente.</summary>
    public async Task<object> CheckAsync(CancellationToken ct)
    {
        if (Feed is not { } feed)
            return new { version = CurrentVersion, disponible = false, message = "Aucun flux de mises à jour réglé. / لا يوجد مصدر للتحديثات." };
        var manifest = JsonNode.Parse(await http.GetStringAsync(feed, ct)) as JsonObject;
        var latest = manifest?["version"]?.ToString();
        return new { version = CurrentVersion, derniere = latest, disponible = latest is not null && BuiltinBackup.CompareVersions(latest, CurrentVersion) > 0, fiche = manifest };
    }
}
