/*
 * Keeps the latest incident reports in memory, mirrored to journaux/incidents.json under the root
 * given to Configure. The unsent ones are sent as one JSON POST to
 * EVSARIA_INCIDENTS_URL/incidents. Record appends a report, rewrites the file and wakes RunAsync
 * through the recorded semaphore; otherwise RunAsync retries every 10 minutes. Configure sets the
 * file and the context callback; before it runs, Flush writes nothing and the reports stay in
 * memory only. Allow is a separate per-key hourly limit that callers can check before recording.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evsaria.Server;

/// <summary>
/// Incidents du serveur et des postes : gardés dans le dossier des journaux (incidents.json),
/// envoyés au service de l'éditeur (EVSARIA_INCIDENTS_URL) quand l'envoi est actif.
/// </summary>
public static class Incidents
{
    public sealed record Context(string Installation, string? Shop, string? Phone, string? Activity, int Dossiers);
    public sealed record Report(Guid Id, DateTimeOffset At, string Type, string Code, string Lieu, string Message, string Detail, bool Sent);

    static readonly object gate = new();
    /// <summary>
    /// Oldest first; guarded by gate, together with file and context.
    /// </summary>
    static readonly List<Report> reports = new();
    /// <summary>
    /// For each key, the times of the calls Allow accepted within the last hour; each queue is
    /// locked on itself rather than on gate.
    /// </summary>
    static readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> windows = new();
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Each Record releases once, so one waiting RunAsync iteration wakes per record; extra wakes
    /// find nothing pending and return.
    /// </summary>
    static readonly SemaphoreSlim recorded = new(0);
    static string? file;
    static Func<CancellationToken, Task<Context?>>? context;

    /// <summary>Nombre de dossiers, pour le contexte des envois (posé par le serveur).</summary>
    public static Func<CancellationToken, Task<int>>? Dossiers { get; set; }

    static string? Url => Environment.GetEnvironmentVariable("EVSARIA_INCIDENTS_URL") is { Length: > 0 } u ? u : null;
    static string? SettingFile => file is null ? null : Path.Combine(Path.GetDirectoryName(file)!, "incidents-reglage.json");

    public static void Configure(string root, Func<CancellationToken, Task<Context?>>? contextOf)
    {
        var dir = Path.Combine(root, "journaux");
        Directory.CreateDirectory(dir);
        lock (gate)
        {
            file = Path.Combine(dir, "incidents.json");
            context = contextOf;
            // Saved reports are appended to the list; an unreadable or malformed file is ignored
            // and replaced at the next Flush.
            try { if (File.Exists(file)) reports.AddRange(JsonSerializer.Deserialize<List<Report>>(File.ReadAllText(file)) ?? new()); }
            catch (Exception e) when (e is IOException or JsonException) { }
        }
    }

    /// <summary>Au plus <paramref name="perHour"/> incidents par heure pour une même clé.</summary>
    public static bool Allow(string key, int perHour)
    {
        var q = windows.GetOrAdd(key, _ => new Queue<DateTimeOffset>());
        lock (q)
        {
            var now = DateTimeOffset.UtcNow;
            while (q.Count > 0 && now - q.Peek() > TimeSpan.FromHours(1)) q.Dequeue();
            // A refused call is not enqueued, so refusals do not extend the window.
            if (q.Count >= perHour) return false;
            q.Enqueue(now);
            return true;
        }
    }

    public static void Record(string type, string code, string lieu, string message, string detail)
    {
        // Truncates to n characters; null becomes empty.
        static string Cut(string? s, int n) => (s ?? "").Length > n ? s![..n] : s ?? "";
        lock (gate)
        {
            reports.Add(new Report(Guid.NewGuid(), DateTimeOffset.UtcNow, Cut(type, 40), Cut(code, 120), Cut(lieu, 200), Cut(message, 1000), Cut(detail, 4000), false));
            // Les 500 derniers seulement.
            if (reports.Count > 500) reports.RemoveRange(0, reports.Count - 500);
        }
        // Flush takes gate itself, so it runs only after the lock above is released; the release
        // then wakes RunAsync.
        Flush();
        recorded.Release();
    }

    public static void Record(string type, string code, Exception e) =>
        Record(type, code, e.GetType().Name, e.Message, e.ToString());

    /// <summary>
    /// Newest first, as an array copied under the lock.
    /// </summary>
    public static IReadOnlyList<Report> List() { lock (gate) return reports.AsEnumerable().Reverse().ToArray(); }

    public static bool Active
    {
        // Sending counts as enabled unless the setting file holds false; no configured root, no
        // file, or an unreadable or malformed file all read as enabled.
        get { try { return SettingFile is not { } f || !File.Exists(f) || JsonSerializer.Deserialize<bool>(File.ReadAllText(f)); } catch (Exception e) when (e is IOException or JsonException) { return true; } }
        set { if (SettingFile is { } f) File.WriteAllText(f, JsonSerializer.Serialize(value)); }
    }

    public static void Flush()
    {
        lock (gate)
        {
            if (file is null) return;
            // The whole list is rewritten each time; an I/O error is ignored, and the in-memory
            // list stays authoritative.
            try { File.WriteAllText(file, JsonSerializer.Serialize(reports)); }
            catch (IOException) { }
        }
    }

    /// <summary>Envoi par le serveur en marche : au démarrage, à chaque incident noté, et toutes les 10 minutes
    /// pour ceux qui ne sont pas partis (service injoignable).</summary>
    public static async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try { await SendAsync(stop); }
            catch (Exception e) when (e is not OperationCanceledException) { Console.Error.WriteLine("Incidents : envoi impossible (" + e.Message + ")."); }
            // Waits up to 10 minutes or until a Record releases; cancelling stop throws out of the
            // loop from here.
            await recorded.WaitAsync(TimeSpan.FromMinutes(10), stop);
        }
    }

    /// <summary>Envoie les incidents pas encore partis ; <paramref name="urgent"/> : même si l'envoi est désactivé.</summary>
    public static async Task SendAsync(CancellationToken ct, bool urgent = false)
    {
        // urgent bypasses the Active setting but not a missing URL.
        if (Url is not { } url || (!urgent && !Active)) return;
        Report[] pending;
        lock (gate) pending = reports.Where(r => !r.Sent).ToArray();
        if (pending.Length == 0) return;
        Context? ctx = null;
        // A failing context callback leaves ctx null, so the incidents are still sent, only
        // without context.
        try { if (context is not null) ctx = await context(ct); } catch (Exception e) when (e is not OperationCanceledException) { }
        using var resp = await http.PostAsJsonAsync(url.TrimEnd('/') + "/incidents", new { contexte = ctx, incidents = pending }, ct);
        // On an error status the reports stay unsent for the next attempt; an HTTP exception
        // propagates to the caller, and RunAsync logs it.
        if (!resp.IsSuccessStatusCode) return;
        // Only the reports in the snapshot are marked, matched by Id, so incidents recorded during
        // the POST stay unsent.
        lock (gate)
            for (var i = 0; i < reports.Count; i++)
                if (pending.Any(p => p.Id == reports[i].Id)) reports[i] = reports[i] with { Sent = true };
        Flush();
    }
}
