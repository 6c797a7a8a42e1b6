namespace Evsaria.Poste;

using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;

/// <summary>
/// Suivi des offres de mise à jour du client venues du serveur : offre vue,
/// offre abandonnée, mise à jour en cours sur ce poste.
/// </summary>
public static class MiseAJourServeur
{
    /// <summary>
    /// Not used in this class.
    /// </summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(20);

    // Durée pendant laquelle une offre vue ou abandonnée reste valable.
    private static readonly TimeSpan Valid = TimeSpan.FromMinutes(45);

    /// <summary>
    /// Age is measured on local time, so an Origin in the future also counts as fresh.
    /// </summary>
    public static bool Fresh(UpdateSeen u) => DateTime.Now - u.Origin <= Valid;

    private static string AbandonPath => Path.Combine(ServerChoice.DataFolder, "mise-a-jour-abandonnee.json");

    public static void Abandon(UpdateSeen u)
    {
        // Write failures are swallowed: losing an abandon only means the offer may be shown again.
        try
        {
            Directory.CreateDirectory(ServerChoice.DataFolder);
            // Only the last abandoned version is kept; a new abandon replaces the previous one.
            File.WriteAllText(AbandonPath,
                JsonSerializer.Serialize(new Given(u.Version, DateTime.Now)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static bool Abandoned(UpdateSeen u)
    {
        try
        {
            if (!File.Exists(AbandonPath)) return false;
            Given? g = JsonSerializer.Deserialize<Given>(File.ReadAllText(AbandonPath));
            // An abandon counts only for the same version, and only within 45 minutes after it was
            // given; a date in the future makes it void.
            return g is not null && g.Version == u.Version
                && DateTime.Now - g.At <= Valid && DateTime.Now >= g.At;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return false; }
    }

    /// <summary>Marqueur de la mise à jour en cours, sous ProgramData.</summary>
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Evsaria NG - etat", "mise-a-jour-en-cours.json");

    /// <summary>L'offre vue la dernière fois, notée avec l'adresse du serveur.</summary>
    private static string SeenPath => Path.Combine(ServerChoice.DataFolder, "mise-a-jour-vue.json");

    /// <summary>L'offre notée dans le marqueur de mise à jour en cours de ce poste.</summary>
    public static UpdateSeen? Local()
    {
        try
        {
            if (!File.Exists(MarkerPath)) return null;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(MarkerPath));
            JsonElement root = doc.RootElement;
            string? version = root.TryGetProperty("version", out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            // La date est écrite avec son fuseau et ramenée à l'heure locale.
            if (!root.TryGetProperty("depuis", out JsonElement d)
                || d.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(d.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTimeOffset since))
                return null;
            TimeSpan age = DateTimeOffset.Now - since;
            // The marker may lie up to two minutes in the future (clock skew between writer and
            // reader); older than 45 minutes it is ignored. A future date is clamped to now, so a
            // marker written at 10:02 read at 10:00 counts from 10:00.
            return age >= TimeSpan.FromMinutes(-2) && age <= Valid
                ? new UpdateSeen(Clean(version), since.LocalDateTime > DateTime.Now ? DateTime.Now : since.LocalDateTime)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or FormatException) { return null; }
    }

    /// <summary>L'offre vue la dernière fois sur ce serveur, si elle est encore valable.</summary>
    public static UpdateSeen? Load(ServerChoice server)
    {
        try
        {
            if (!File.Exists(SeenPath)) return null;
            Remembered? r = JsonSerializer.Deserialize<Remembered>(File.ReadAllText(SeenPath));
            // An offer remembered for another server address is ignored, so switching servers
            // starts with no offer seen.
            if (r is null || r.Url != server.Url) return null;
            TimeSpan age = DateTime.Now - r.Vu;
            // Same window as the marker: two minutes ahead at most, 45 minutes back at most, and a
            // future date is brought back to now so freshness is never stretched past 45 minutes.
            return age >= TimeSpan.FromMinutes(-2) && age <= Valid
                ? new UpdateSeen(Clean(r.Version), r.Vu > DateTime.Now ? DateTime.Now : r.Vu)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return null; }
    }

    public static void Save(ServerChoice server, UpdateSeen? seen)
    {
        try
        {
            // A null offer clears the remembered one rather than writing an empty record.
            if (seen is null)
            {
                if (File.Exists(SeenPath)) File.Delete(SeenPath);
                return;
            }
            Directory.CreateDirectory(ServerChoice.DataFolder);
            File.WriteAllText(SeenPath,
                JsonSerializer.Serialize(new Remembered(server.Url, seen.Version, seen.Origin)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // Une version n'est gardée que faite de chiffres et de points, 20 caractères au plus.
    private static string? Clean(string? v) =>
        v is [_, ..] and { Length : <= 20 } && v.All(c => char.IsAsciiDigit(c) || c == '.') ? v : null;

    /// <summary>Le serveur est-il la machine de cette session ?</summary>
    public static bool IsThisPc(Uri url)
    {
        if (url.IsLoopback
            || string.Equals(url.DnsSafeHost, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;
        // A host name other than loopback or the machine name is never taken as this machine; only
        // a literal IP address is compared with the local interfaces.
        if (!IPAddress.TryParse(url.DnsSafeHost, out IPAddress? ip)) return false; // un nom : jamais la machine courante
        try
        {
            // Any unicast address of any interface counts, including interfaces that are down.
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.Equals(ip));
        }
        catch (NetworkInformationException) { return false; }
    }

    private sealed record Given(string? Version, DateTime At);

    private sealed record Remembered(string Url, string? Version, DateTime Vu);
}

/// <summary>Une adresse locale et la longueur de son préfixe.</summary>
public sealed record PrinterLocalAddress(string Address, int PrefixLength);

/// <summary>Les adresses et plages à parcourir pour chercher une imprimante.</summary>
public sealed record PrinterSearchScope(string[] Addresses, string[] Ranges, bool Limited);

/// <summary>Un hôte trouvé lors de la recherche d'imprimante.</summary>
public sealed record PrinterSearchCandidate(
    string Address,
    bool Reachable,
    string ExistingQueue,
    string Driver,
    string SuggestedMode,
    bool NonThermal,
    bool Ambiguous);
