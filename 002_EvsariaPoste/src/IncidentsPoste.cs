using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evsaria.Poste;

/// <summary>
/// Le constat d'un poste : une récupération, un incident de déploiement, autre chose.
///
/// Le constat est gardé dans un fichier du poste, puis envoyé au serveur. Un constat
/// qui n'a pas pu partir attend le prochain envoi ; un refus du serveur sur le contenu
/// l'abandonne.
/// </summary>
public static class IncidentsPoste
{
    /// <summary>
    /// These property names are the keys in the JSON file on the workstation. Renaming one makes
    /// older entries load with empty values.
    /// </summary>
    private sealed class Item
    {
        public string Code { get; set; } = "";
        public string Lieu { get; set; } = "";
        public string Message { get; set; } = "";
        public int Nombre { get; set; }
        public DateTimeOffset Derniere { get; set; }
    }

    private static string FilePath => Path.Combine(Program.DataFolder, "incidents-poste.json");
    private static readonly object gate = new();

    private static List<Item> Load()
    {
        // An unreadable or corrupt file gives an empty list, so a bad file is overwritten by the
        // next Store.
        try { return File.Exists(FilePath)
            ? JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath)) ?? []
            : []; }
        catch (Exception) { return []; }
    }

    private static void Store(List<Item> l)
    {
        // Write failures are swallowed: recording an incident never makes the caller fail.
        try { Directory.CreateDirectory(Program.DataFolder); File.WriteAllText(FilePath, JsonSerializer.Serialize(l)); }
        catch (Exception) { }
    }

    /// <summary>Pose le constat ; l'envoi passe au prochain lancement, ou au prochain disque.</summary>
    public static void Record(string code, string lieu, string message)
    {
        // Un seul constat par code et par lieu : le code dit le quoi, le lieu le où, le
        // nombre suffit à dire l'ampleur. On borne aussi le poids : un poste n'a pas à
        // remplir le disque de ses malheurs. Dernier actif, le premier reste.
        lock (gate)
        {
            var all = Load();
            var item = all.FirstOrDefault(x => x.Code == code && x.Lieu == lieu);
            if (item == null)
            {
                // New pairs stop at 20; pairs already present keep being counted.
                if (all.Count >= 20) return;
                all.Add(item = new Item { Code = code, Lieu = lieu, Message = message.Length > 400 ? message[..400] : message });
            }
            // The message is cut to 400 characters. The newest message replaces the older one,
            // while Nombre and Derniere accumulate.
            item.Message = message.Length > 400 ? message[..400] : message;
            item.Nombre++;
            item.Derniere = DateTimeOffset.UtcNow;
            Store(all);
        }
    }

    /// <summary>
    /// The value is 1 while a send is running. A second call during that time returns at once
    /// instead of waiting.
    /// </summary>
    private static int sending;

    /// <summary>Envoie, en tâche de fond : le démarrage n'a pas à attendre le réseau.</summary>
    public static async Task SendAsync(HttpClient http)
    {
        // Un seul envoi à la fois : le lancement et le disque peuvent se rencontrer.
        if (Interlocked.Exchange(ref sending, 1) == 1) return;
        try { await SendCoreAsync(http); }
        finally { Volatile.Write(ref sending, 0); }
    }

    private static async Task SendCoreAsync(HttpClient http)
    {
        List<Item> all;
        // Only the snapshot is read under the lock; sending happens outside it so that Record
        // never waits on the network.
        lock (gate) all = Load();
        if (all.Count == 0) return;
        var left = new List<Item>();
        foreach (var it in all)
            try
            {
                var json = JsonSerializer.Serialize(new
                {
                    code = it.Code,
                    lieu = it.Lieu,
                    message = $"{it.Message} (vu {it.Nombre} fois sur ce poste, dernière fois {it.Derniere:yyyy-MM-dd HH:mm} UTC)",
                    detail = $"Windows {Environment.OSVersion.Version} · Evsaria {MiseAJour.Current}",
                });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The address is relative, so it depends on the client's BaseAddress.
                using var resp = await http.PostAsync("incidents/poste", content);
                // Un refus sur le contenu (400, 413, 415) ne passerait pas mieux plus tard :
                // il est abandonné ; tout autre échec attend le prochain envoi.
                if (!resp.IsSuccessStatusCode && resp.StatusCode is
                    not (System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.RequestEntityTooLarge
                        or System.Net.HttpStatusCode.UnsupportedMediaType))
                    left.Add(it);
            }
            catch (Exception) { left.Add(it); }
        lock (gate)
        {
            // Ce que l'envoi n'a pas vidé reste ; ce qu'un autre envoi a renvoyé
            // entre-temps n'est pas écrasé, et ce qu'un incident venu après l'instantané
            // ni dans le fichier aurait été perdu n'a pas quitté la liste.
            var now = Load().Where(x => !all.Any(o =>
                o.Code == x.Code && o.Lieu == x.Lieu && o.Nombre == x.Nombre)).ToList();
            var keep = new List<Item>();
            // When a pair was recorded again during the send, its newer entry replaces the unsent
            // copy, so that pair is counted once. Counts from before the send are lost for it.
            keep.AddRange(left.Where(x => !now.Any(n => n.Code == x.Code && n.Lieu == x.Lieu)));
            keep.AddRange(now);
            Store(keep);
        }
    }
}
