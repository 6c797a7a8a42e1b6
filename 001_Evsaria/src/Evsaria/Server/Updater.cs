using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evsaria.Server;

/// <summary>
/// Mises à jour : la version de ce serveur, le flux de publication (adresse réglable,
/// EVSARIA_UPDATE_FEED par défaut) et les fichiers du poste publiés dans &lt;racine&gt;/mises-a-jour
/// (poste.json + l'installateur qu'il nomme), que les postes téléchargent. La mise à jour du serveur lui-même
/// est appliquée par l'installateur Windows (--installer), dont l'état est &lt;racine&gt;/installation.json.
/// </summary>
public sealed class Updater(string root)
{
    public const string CurrentVersion = "0.37.0-l1d-draftsync";
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public string Folder { get; } = Path.Combine(root, "mises-a-jour");
    string FeedFile => Path.Combine(Folder, "flux.txt");
    string ProgressFile => Path.Combine(root, "installation.json");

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

    /// <summary>La mise à jour du serveur en cours (version), ou null : l'installateur écrit le statut EN_COURS
    /// pendant ses modules (Installation.cs).</summary>
    public string? InProgress
    {
        get
        {
            try { return File.Exists(ProgressFile) && JsonNode.Parse(File.ReadAllText(ProgressFile)) is JsonObject o && o["status"]?.ToString() == "EN_COURS" ? o["version"]?.ToString() ?? "" : null; }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
        }
    }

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

    /// <summary>Télécharge les fichiers de la fiche du flux ({nom, taille, sha256, url}) dans &lt;racine&gt;/mises-a-jour,
    /// contrôle l'empreinte SHA-256 de chacun, puis publie l'offre des postes (poste.json) pour le fichier dont le nom
    /// contient « poste ».</summary>
    public async Task<object> DownloadAsync(CancellationToken ct)
    {
        if (Feed is not { } feed)
            throw new Evsaria.Core.RuleException("UPDATE_FEED", "Aucun flux de mises à jour réglé. / لا يوجد مصدر للتحديثات.", 409);
        var manifest = JsonNode.Parse(await http.GetStringAsync(feed, ct)) as JsonObject;
        var latest = manifest?["version"]?.ToString();
        Directory.CreateDirectory(Folder);
        var names = new List<string>();
        JsonObject? offer = null;
        foreach (var f in manifest?["fichiers"] as JsonArray ?? [])
        {
            var nom = Path.GetFileName(f?["nom"]?.ToString() ?? "");
            if (nom.Length == 0 || f?["url"]?.ToString() is not { Length: > 0 } url) continue;
            var file = Path.Combine(Folder, nom);
            // Only the headers fall under the client's 20 s; the body is copied to a side file until its print is checked.
            using (var answer = await http.GetAsync(new Uri(new Uri(feed), url), HttpCompletionOption.ResponseHeadersRead, ct))
            await using (var dst = File.Create(file + ".part"))
                await (await answer.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(ct)).CopyToAsync(dst, ct);
            string sha;
            await using (var read = File.OpenRead(file + ".part")) sha = Convert.ToHexString(await SHA256.HashDataAsync(read, ct)).ToLowerInvariant();
            if (!string.Equals(sha, f["sha256"]?.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file + ".part");
                throw new Evsaria.Core.RuleException("UPDATE_CHECKSUM", $"Empreinte SHA-256 différente pour {nom} : fichier refusé. / بصمة SHA-256 مختلفة للملف {nom}: رُفض الملف.", 502);
            }
            File.Move(file + ".part", file, true);
            names.Add(nom);
            if (nom.Contains("poste", StringComparison.OrdinalIgnoreCase))
                offer = new JsonObject { ["version"] = latest, ["nom"] = nom, ["taille"] = new FileInfo(file).Length, ["sha256"] = sha };
        }
        if (offer is not null) File.WriteAllText(Path.Combine(Folder, "poste.json"), offer.ToJsonString());
        return new { version = CurrentVersion, derniere = latest, fichiers = names, poste = PosteOffer() };
    }
}
