/*
 * Runs and supervises an outbound cloudflared tunnel so the server can be reached from outside,
 * and keeps its settings, per-account login lockouts and access logbook in JSON files. Activation
 * parses a pasted code or takes a received token, stores the token protected and stops any running
 * connector. The loop launched by Start then, every three seconds, starts the connector, collects
 * its output and polls its local metrics port, moving a state string between "demarrage",
 * "reconnexion", "optimiste", "connecte" and "ecart". Output lines feed a short tail that Explain
 * turns into messages and that Learn mines for the hostname. Settings, journal and process state
 * share _gate, the output tail has its own lock, and each attempt counter locks itself.
 * ForbiddenRemotely is a separate static rule listing paths a tunnel client must not reach.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>
/// Accès depuis l'extérieur sans ouvrir la box : un tunnel sortant Cloudflare. L'exécutable « cloudflared »
/// se trouve dans un dossier « cloudflared » à côté du programme.
/// </summary>
internal sealed partial class RemoteAccess : IDisposable
{
    /// <summary>
    /// Local HTTP port; the metrics port defaults to one above it, so 5171 gives 5172.
    /// </summary>
    public const int DefaultPort = 5171;
    /// <summary>
    /// Prefix of the packaged code; Parse matches it case-insensitively after stripping whitespace.
    /// </summary>
    public const string CodePrefix = "DLS-ACCES-";
    private readonly int _metricsPort;
    private readonly string? _dir;
    private readonly string _exe;
    private readonly IDataProtector _protector;
    /// <summary>
    /// Guards _s, _journal, _state, _message and the connection fields; the output tail uses its
    /// own lock on _log instead.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Short timeout because the metrics endpoint is local and polled on every tick; a hung call
    /// would otherwise delay the whole tick.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Keys are compared case-insensitively, so "Admin" and "admin" share one failure counter.
    /// </summary>
    private readonly ConcurrentDictionary<string, Attempts> _attempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current settings, replaced as a whole (records with "with") and saved after every change;
    /// Jeton holds the protected form of the token, never the raw one.
    /// </summary>
    private Settings _s;
    /// <summary>
    /// Newest entry first, capped at 200 by Journal.
    /// </summary>
    private readonly List<JournalEntry> _journal;
    private Process? _proc;
    /// <summary>
    /// MinValue lets the first tick start the connector at once; failures push it forward for
    /// back-off.
    /// </summary>
    private DateTimeOffset _nextStart = DateTimeOffset.MinValue;
    /// <summary>
    /// Consecutive start failures or exits; resets to 0 on the first tick that sees connections or
    /// on a new activation.
    /// </summary>
    private int _failures;
    private int _connections;
    private DateTimeOffset? _connectedSince;
    /// <summary>
    /// Last 40 output lines of the connector, each cut to 400 characters.
    /// </summary>
    private readonly Queue<string> _log = new();
    /// <summary>
    /// Shown only while Actif is true; View reports "desactive" otherwise.
    /// </summary>
    private string _state = "desactive";
    private string _message = "";

    /// <summary>
    /// Loads saved settings and logbook from the directory; with no directory or unreadable files
    /// it starts inactive with only "responsable" allowed and an empty logbook.
    /// </summary>
    public RemoteAccess(int port, string? directory, IDataProtectionProvider protection, string? exe = null, int? metricsPort = null)
    {
        Port = port;
        _metricsPort = metricsPort ?? port + 1;
        _dir = directory;
        _exe = exe ?? Path.Combine(AppContext.BaseDirectory, "cloudflared", OperatingSystem.IsWindows() ? "cloudflared.exe" : "cloudflared");
        // The purpose string scopes the protector, so tokens and the pairing key protected here
        // can only be unprotected by a protector with the same purpose.
        _protector = protection.CreateProtector("Evsaria.AccesDistant.Jeton");
        _s = Load<Settings>("acces-distant.json") ?? new Settings(false, null, null, ["responsable"], null, null);
        _journal = Load<List<JournalEntry>>("acces-distant-journal.json") ?? [];
    }

    public int Port { get; }
    /// <summary>
    /// Active needs both the flag and a stored token, so a forgotten token reads as inactive even
    /// if Actif were left true.
    /// </summary>
    public bool Active { get { lock (_gate) return _s.Actif && _s.Jeton is not null; } }
    public string? Hostname { get { lock (_gate) return _s.Adresse; } }
    public bool ConnectorPresent => File.Exists(_exe);
    public bool Allowed(string name) { lock (_gate) return _s.Comptes.Contains(name, StringComparer.OrdinalIgnoreCase); }
    public IReadOnlyList<string> Accounts { get { lock (_gate) return [.. _s.Comptes]; } }

    // ---- code parsing ----

    /// <summary>Accepts the Evsaria code ("DLS-ACCES-"+base64url JSON) or the raw cloudflared command.</summary>
    public static ParsedCode Parse(string? code)
    {
        // All whitespace is removed so a code that wrapped over several lines when pasted still
        // decodes.
        string raw = Regex.Replace(code ?? "", "\\s+", "");
        if (raw.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Decodes the base64url payload after the prefix into JSON holding "h" (hostname),
                // "t" (token) and "v" (version).
                JsonDocument doc = JsonDocument.Parse(FromBase64Url(raw[CodePrefix.Length..]));
                string host = doc.RootElement.GetProperty("h").GetString() ?? "";
                string t = doc.RootElement.GetProperty("t").GetString() ?? "";
                // Only version 1 is accepted and the hostname must pass HostRegex; any failure is
                // mapped to the same user message by the catch below.
                if (doc.RootElement.GetProperty("v").GetInt32() != 1 || !HostRegex().IsMatch(host)) throw new FormatException();
                CheckToken(t);
                return new ParsedCode(host.ToLowerInvariant(), t);
            }
            catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
            {
                throw new RuleException("REMOTE_CODE",
                    "Code d’accès incomplet ou abîmé : copiez-le à nouveau en entier, sans rien ajouter. / " +
                    "رمز الوصول ناقص أو تالف: انسخه من جديد كاملا دون إضافة أي شيء.", 422);
            }
        }

        // Raw command copied from Cloudflare: the token is the "eyJ…" part.
        Match m = Regex.Match(code ?? "", "eyJ[A-Za-z0-9+/_=-]{40,}");
        // The search runs on the unstripped input and looks for base64 of a JSON object (which
        // begins with those letters) of at least 43 characters, so the token can be found inside
        // the full pasted command line.
        if (!m.Success)
            throw new RuleException("REMOTE_CODE",
                "Ce n’est pas un code d’accès : collez le code « DLS-ACCES-… » reçu, ou la commande " +
                "copiée depuis la page du tunnel chez Cloudflare. / هذا ليس رمز وصول: الصق الرمز « DLS-ACCES-… » الذي استلمته، أو الأمر المنسوخ من صفحة النفق في Cloudflare.", 422);
        try
        {
            CheckToken(m.Value);
            // A raw command carries no hostname; it is learned later from the connector output
            // through Keep and Learn.
            return new ParsedCode(null, m.Value);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            throw new RuleException("REMOTE_CODE",
                "Commande Cloudflare incomplète : recopiez-la en entier avec le bouton « Copier » de " +
                "Cloudflare. / أمر Cloudflare ناقص: انسخه كاملا بزر « Copy » في Cloudflare.", 422);
        }
    }

    /// <summary>
    /// Accepts the token only if it decodes to JSON whose "a", "t" and "s" properties are non-empty
    /// strings; a missing property throws KeyNotFoundException and a non-string one
    /// InvalidOperationException, both turned into user messages by callers.
    /// </summary>
    private static void CheckToken(string token)
    {
        // Trailing padding is stripped because FromBase64Url recomputes it.
        JsonDocument j = JsonDocument.Parse(FromBase64Url(token.TrimEnd('=')));
        if (j.RootElement.GetProperty("a").GetString()?.Length > 0 && j.RootElement.GetProperty("t").GetString()?.Length > 0 && j.RootElement.GetProperty("s").GetString()?.Length > 0)
            return;
        throw new FormatException();
    }

    /// <summary>Cloudflare's log gives the hostname when the user copied the command.</summary>
    public void Learn(string host)
    {
        // Ignores anything that is not a valid hostname, so a stray match in log output cannot
        // overwrite the address.
        if (string.IsNullOrEmpty(host) || !HostRegex().IsMatch(host)) return;
        lock (_gate)
        {
            // Saves only on a real change, since connector output may repeat the same hostname
            // many times.
            if (string.Equals(_s.Adresse, host, StringComparison.OrdinalIgnoreCase)) return;
            _s = _s with { Adresse = host.ToLowerInvariant() };
            Save("acces-distant.json", _s);
        }
    }

    /// <summary>
    /// Converts base64url to standard base64 and re-pads to a multiple of four: a 6-character input
    /// gets (4 - 2) % 4 = 2 "=" signs, an 8-character one gets none.
    /// </summary>
    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Whole name 4 to 190 characters; each label 1 to 63 letters, digits or inner hyphens followed
    /// by a dot; final label 2 to 63 letters only.
    /// </summary>
    [GeneratedRegex("^(?=.{4,190}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\\.)+[a-z]{2,63}$", RegexOptions.IgnoreCase)]
    private static partial Regex HostRegex();

    // ---- lifecycle ----

    public void Activate(string? code, string by)
    {
        // With an empty code the stored protected token and address are reused; with a new code
        // the token is protected here before being kept.
        string token; string host;
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                if (_s.Jeton is null)
                    throw new RuleException("REMOTE_CODE",
                        "Collez d’abord le code d’accès reçu de votre fournisseur. / " +
                        "الصق أولا رمز الوصول الذي استلمته من مزودك.", 422);
                // The stored token is already protected, so it is kept as is rather than protected
                // a second time.
                token = _s.Jeton; host = _s.Adresse!;
            }
            else
            {
                ParsedCode parsed = Parse(code);
                token = _protector.Protect(parsed.Token);
                // Null when the code was a raw command; the address then stays empty until Learn
                // fills it.
                host = parsed.Hostname!;
            }
            // An emptied account list falls back to "responsable" so activation never leaves
            // nobody allowed.
            var comptes = _s.Comptes.Count > 0 ? _s.Comptes : ["responsable"];
            // ActiveLe uses the round-trip "O" format so TickAsync can parse it back when timing
            // the start grace period.
            _s = new Settings(true, token, host, comptes, DateTimeOffset.Now.ToString("O"), by);
            Save("acces-distant.json", _s);
            // Clears back-off and messages so the next tick starts immediately with a fresh
            // "demarrage" state.
            _failures = 0; _nextStart = DateTimeOffset.MinValue; _message = "";
            _state = "demarrage";
        }
        // Stopping outside the lock avoids holding _gate during the up-to-five-second wait for the
        // process; the background loop starts the new connector with the new token.
        StopProcess(); // will (re)start on the next tick
    }

    /// <summary>
    /// Active l’accès avec un jeton et une adresse reçus directement, sans code à coller.
    /// </summary>
    public void ActivateAutomatic(string token, string host, string by)
    {
        // Validates before taking the lock, so a bad token throws without touching stored
        // settings.
        CheckToken(token);
        if (!HostRegex().IsMatch(host))
            throw new RuleException("REMOTE_SERVICE",
                "Le service d’accès à distance a renvoyé une adresse invalide. / " +
                "أعادت خدمة الوصول عن بعد عنوانا غير صالح.", 422);
        lock (_gate)
        {
            var comptes = _s.Comptes.Count > 0 ? _s.Comptes : ["responsable"];
            _s = new Settings(true, _protector.Protect(token), host.ToLowerInvariant(), comptes,
                DateTimeOffset.Now.ToString("O"), by);
            Save("acces-distant.json", _s);
            _failures = 0; _nextStart = DateTimeOffset.MinValue; _message = "";
            _state = "demarrage";
        }
        // Same restart path as Activate: the next tick launches the connector with the new token.
        StopProcess();
    }

    /// <summary>Clé d'appairage : créée à la première demande, stockée protégée.</summary>
    public string PairingKey()
    {
        // The lock makes concurrent first calls agree on one key instead of each writing its own.
        lock (_gate)
        {
            string? file = _dir is null ? null : Path.Combine(_dir, "acces-distant-cle.txt");
            if (file is not null && File.Exists(file))
            {
                // An unreadable file is reported and then replaced by a freshly generated key
                // below.
                try { return _protector.Unprotect(File.ReadAllText(file).Trim()); }
                catch (CryptographicException) { UnreadableSecrets.Report(null, "accès à distance : clé d'appairage", null); }
            }
            // 32 random bytes give a 64-character lowercase hex key; without a directory nothing
            // is stored, so each call returns a new key.
            string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            if (file is not null)
            {
                Directory.CreateDirectory(_dir!);
                File.WriteAllText(file, _protector.Protect(key));
                // On non-Windows the file is restricted to owner read and write.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            return key;
        }
    }

    /// <summary>Ferme seulement l’accès extérieur : le jeton reste stocké pour une prochaine activation.</summary>
    public void Deactivate()
    {
        // The token and address stay stored, so Activate with an empty code can reopen access
        // later.
        lock (_gate) { _s = _s with { Actif = false }; Save("acces-distant.json", _s); }
        // Let the operator read the toggle feedback before the service is gone.
        _ = Task.Delay(1000).ContinueWith(_ => StopProcess());
    }

    /// <summary>Oublie aussi le jeton Cloudflare : le code inactif ne pourra plus redémarrer un tunnel.</summary>
    public void Forget()
    {
        // Clearing the token means Activate needs a new code before a tunnel can start again.
        lock (_gate) { _s = _s with { Actif = false, Jeton = null, Adresse = null }; Save("acces-distant.json", _s); }
        StopProcess();
    }

    /// <summary>
    /// Removes any case-insensitive match first, so granting twice never duplicates a name; names
    /// are stored lowercased.
    /// </summary>
    public void SetAccount(string name, bool allowed)
    {
        lock (_gate)
        {
            var list = _s.Comptes.Where(x => !x.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (allowed) list.Add(name.ToLowerInvariant());
            _s = _s with { Comptes = list };
            Save("acces-distant.json", _s);
        }
    }

    // ---- protection against brute-force (by account) ----

    private sealed class Attempts { public int Count; public DateTimeOffset First; public DateTimeOffset? Until; }

    /// <summary>
    /// Returns the remaining lock time, or null when the account has no counter or its lock has
    /// expired.
    /// </summary>
    public TimeSpan? LockedFor(string name)
    {
        if (string.IsNullOrEmpty(name) || !_attempts.TryGetValue(name, out Attempts? a)) return null;
        lock (a)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return a.Until is { } u && u > now ? u - now : null;
        }
    }

    /// <summary>
    /// Counts failures within a 15-minute window that restarts when the first failure is older than
    /// that; the fifth failure locks the account for 15 minutes and resets the count. Example:
    /// failures at minutes 0, 2, 4, 6 and 8 lock it until minute 23. An empty name is counted under
    /// "?".
    /// </summary>
    public void Failed(string name, string ip, string agent)
    {
        string key = string.IsNullOrEmpty(name) ? "?" : name;
        Attempts a = _attempts.GetOrAdd(key, _ => new Attempts());
        lock (a)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (now - a.First > TimeSpan.FromMinutes(15)) { a.Count = 0; a.First = now; }
            if (++a.Count >= 5)
            {
                a.Until = now.AddMinutes(15);
                a.Count = 0; a.First = now;
            }
        }
        // LockedFor is read after releasing the attempt lock to choose the logbook wording.
        Journal(key, ip, agent, LockedFor(key) is null ? "mot de passe refusé" : "mot de passe refusé · compte bloqué 15 min à distance");
    }

    public void Succeeded(string name)
    {
        // A successful login clears the counter, including any lock still running.
        _attempts.TryRemove(name, out _);
    }

    // ---- logbook ----

    public void Journal(string compte, string ip, string agent, string result)
    {
        lock (_gate)
        {
            // Inserting at the front keeps the newest entry first; View shows the first 40.
            _journal.Insert(0, new JournalEntry(DateTimeOffset.Now, compte, ip, agent, result));
            // Trims the oldest entries beyond 200 before saving.
            if (_journal.Count > 200) _journal.RemoveRange(200, _journal.Count - 200);
            Save("acces-distant-journal.json", _journal);
        }
    }

    /// <summary>
    /// Builds a snapshot under the lock for the settings screen; the address becomes an https URL
    /// with a trailing slash.
    /// </summary>
    public object View(bool remoteRequest)
    {
        lock (_gate) return new
        {
            port = Port,
            connectorPresent = ConnectorPresent,
            active = _s.Actif,
            codePresent = _s.Jeton is not null,
            url = _s.Adresse is null ? null : "https://" + _s.Adresse + "/",
            state = _s.Actif ? _state : "desactive",
            message = _s.Actif ? _message : "",
            connections = _connections,
            connectedSince = _connectedSince,
            comptes = _s.Comptes,
            activeLe = _s.ActiveLe,
            activePar = _s.ActivePar,
            demandeDistante = remoteRequest,
            journal = _journal.Take(40)
        };
    }

    /// <summary>
    /// Kills a connector left over from a previous run, arranges for shutdown to stop the current
    /// one, then runs the first tick at once and one every three seconds until stopping is
    /// cancelled.
    /// </summary>
    public void Start(CancellationToken stopping)
    {
        KillStale();
        stopping.Register(StopProcess);
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
            do
            {
                // Any failure other than cancellation is written to the error output and the loop
                // carries on with the next tick.
                try { await TickAsync(); } catch (Exception ex) when (ex is not OperationCanceledException) { Console.Error.WriteLine("Accès à distance : " + ex.Message); }
            } while (await timer.WaitForNextTickAsync(stopping).ConfigureAwait(false));
        }, stopping);
    }

    /// <summary>
    /// Runs once per timer tick in the order shown; each step reads the fields the previous step
    /// may have just changed.
    /// </summary>
    private async Task TickAsync()
    {
        // 0) If cloudflared is down but the hostname is known, ask the local metrics whether that hostname
        //    is still served; if so show "connected" optimistically while the connector comes back.
        if (_s.Actif && (_proc is null || _proc.HasExited) && _connections == 0 && _s.Adresse is not null && _s.Jeton is not null)
        {
            // The body of /quicktunnel is only searched for the stored hostname; a match sets
            // "optimiste" while step 1 still restarts the connector.
            try
            {
                using HttpResponseMessage r = await _http.GetAsync($"http://127.0.0.1:{_metricsPort}/quicktunnel");
                string body = await r.Content.ReadAsStringAsync();
                if (body.Contains(_s.Adresse, StringComparison.OrdinalIgnoreCase))
                {
                    lock (_gate) { _state = "optimiste"; _message = "Cloudflare garde cet accès ouvert… reconnexion du service en cours. / أبقت Cloudflare هذا الاتصال مفتوحا… إعادة الاتصال بالخدمة جارية."; _connectedSince = null; }
                }
            }
            catch (HttpRequestException) { /* metrics not up yet */ }
            catch (TaskCanceledException) { }
        }

        // 1) not connected and time has come → start cloudflared
        if (_s.Actif && (_proc is null || _proc.HasExited) && DateTimeOffset.UtcNow >= _nextStart)
        {
            // Any sign of an earlier session (a process, connections or a start already under way)
            // makes this a reconnection; otherwise it is a first start.
            if (_proc is not null || _connections > 0 || _state is "demarrage" or "optimiste")
                lock (_gate) { _state = "reconnexion"; }
            else
                Set("demarrage", "Connexion du service d’accès distant… / جارٍ الاتصال بخدمة الوصول عن بعد…");
            // With the executable missing the state becomes "ecart" and no back-off is set, so the
            // check repeats on every tick.
            if (!ConnectorPresent)
                Set("ecart", "Il manque le fichier « cloudflared\\cloudflared.exe » à côté de Evsaria : faites une mise à jour de Evsaria.");
            else
            {
                // A start failure raises the back-off to 5 seconds per consecutive failure, capped
                // at 12, so 3 failures wait 15 s and the wait never exceeds 60 s.
                try
                {
                    // Working folder for the connector's config.yml, under the data directory or
                    // next to the program when there is none.
                    string tun = Path.Combine(_dir ?? AppContext.BaseDirectory, "cloudflared-evsaria");
                    Directory.CreateDirectory(tun);
                    var psi = new ProcessStartInfo
                    {
                        FileName = _exe,
                        ArgumentList = { "tunnel", "--no-autoupdate", "--config", Path.Combine(tun, "config.yml"), "run", "--token", _protector.Unprotect(_s.Jeton!) },
                        RedirectStandardError = true, RedirectStandardOutput = true,
                        UseShellExecute = false, CreateNoWindow = true
                    };
                    _proc = Process.Start(psi)!;
                    // The PID is saved so KillStale can end this process if the server stops
                    // without StopProcess.
                    WritePid(_proc.Id);
                    _proc.ErrorDataReceived += (_, e) => Keep(e.Data);
                    _proc.OutputDataReceived += (_, e) => Keep(e.Data);
                    // Both output streams go line by line into Keep, which fills the log tail and
                    // learns the hostname.
                    _proc.BeginErrorReadLine(); _proc.BeginOutputReadLine();
                }
                catch (Exception ex) { _failures++; _nextStart = DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(5 * Math.Min(_failures, 12))); Set("reconnexion", Explain(ex.ToAccessibleSentence("Le connecteur d’accès distant n’a pas pu démarrer. / تعذر تشغيل موصل الوصول عن بعد."))); }
            }
        }
        // 1b) connector up but Cloudflare not answering yet → give it some time
        if (_proc is not null && !_proc.HasExited && _connections == 0 && _connectedSince is null)
        {
            // Grace period of 60 s plus 3 s per failure, capped at 10 failures, so 60 to 90 s.
            string explain;
            lock (_log) explain = string.Join("\n", _log);
            int delai = 60 + 3 * Math.Min(_failures, 10);
            // Stays "demarrage" while the state already says so or while less than the grace
            // period has passed since activation, but only if the output tail shows no known token
            // or network error; otherwise it switches once to "reconnexion" with Explain's
            // wording.
            if ((_state == "demarrage" || DateTimeOffset.TryParse(_s.ActiveLe, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset since) && (DateTimeOffset.UtcNow - since).TotalSeconds < delai)
                && !Regex.IsMatch(explain, "Unauthorized|invalid tunnel secret|tunnel not found|failed to unmarshal|dial tcp|no such host|i/o timeout|TLS|connection refused|context deadline", RegexOptions.IgnoreCase))
                Set("demarrage", "Le connecteur démarre… / جارٍ تشغيل الموصل…");
            else if (_state != "reconnexion")
                Set("reconnexion", Explain());
        }
        // 2) connector exited → prepare restart (unless it was explicitly stopped)
        if (_s.Actif && _proc is not null && _proc.HasExited)
        {
            // Clears the dead process so step 1 can start a new one once _nextStart is reached.
            lock (_gate) { _proc = null; _connections = 0; _connectedSince = null; }
            _failures++;
            // Same back-off as a failed start: 5 s per failure, at most 60 s.
            TimeSpan retry = TimeSpan.FromSeconds(5 * Math.Min(_failures, 12));
            _nextStart = DateTimeOffset.UtcNow.Add(retry);
            if (_state != "reconnexion" || DateTimeOffset.UtcNow >= _nextStart - retry)
                Set("reconnexion", Explain());
        }
        // 3) cloudflared metrics: connection(s) present?
        if (_s.Actif && _proc is not null && !_proc.HasExited)
        {
            // The /ready response is scanned by hand for the "connections" number rather than
            // parsed as JSON.
            try
            {
                using HttpResponseMessage r = await _http.GetAsync($"http://127.0.0.1:{_metricsPort}/ready");
                string body = await r.Content.ReadAsStringAsync();
                int connections = 0;
                const string connectionsKey = "\"connections\"";
                // Finds the key, skips whitespace, expects a colon, then reads an optional minus
                // and ASCII digits; a body like {"connections": 4} gives 4, and a missing key or
                // colon leaves 0.
                int keyIndex = body.IndexOf(connectionsKey, StringComparison.OrdinalIgnoreCase);
                if (keyIndex >= 0)
                {
                    int index = keyIndex + connectionsKey.Length;
                    while (index < body.Length && body[index] is ' ' or '\t' or '\r' or '\n') index++;
                    if (index < body.Length && body[index] == ':')
                    {
                        index++;
                        int sign = 1;
                        while (index < body.Length && body[index] is ' ' or '\t' or '\r' or '\n') index++;
                        if (index < body.Length && body[index] == '-') { sign = -1; index++; }
                        while (index < body.Length && char.IsAsciiDigit(body[index]))
                        {
                            // checked makes an oversized number throw OverflowException, which the
                            // catches here do not handle, so it reaches the loop in Start and is
                            // logged.
                            connections = checked((connections * 10) + body[index] - '0');
                            index++;
                        }
                        connections *= sign;
                    }
                }
                lock (_gate)
                {
                    // The first tick with connections after none marks the tunnel connected,
                    // clears the failure count and writes a logbook entry; later ticks only update
                    // the count.
                    if (connections > 0)
                    {
                        // Journal takes _gate again, which is allowed because the lock is
                        // reentrant on the same thread.
                        if (_connections == 0) { _failures = 0; _connectedSince = DateTimeOffset.Now; _state = "connecte"; _message = ""; Journal(_s.Adresse ?? "?", "", "cloudflared", "tunnel connecté"); }
                        _connections = connections;
                    }
                    else if ((_state == "optimiste" || _connections > 0) && _proc is not null && !_proc.HasExited)
                    {
                        int delay = 60 + 3 * Math.Min(_failures, 10);
                        if (delay != 60 || _state == "optimiste")
                        {
                            _state = "reconnexion";
                            _message = Explain("Cloudflare garde cet accès ouvert… reconnexion du service en cours. / " +
                                "أبقت Cloudflare هذا الاتصال مفتوحا… إعادة الاتصال بالخدمة جارية.");
                        }
                        _connections = 0; _connectedSince = null;
                    }
                }
            }
            catch (HttpRequestException) { /* metrics not up yet */ }
            catch (TaskCanceledException) { /* timeout */ }
        }
    }

    /// <summary>Keep a short tail of the connector's output and pick up the hostname it prints.</summary>
    private void Keep(string? line)
    {
        // Blank lines are dropped so they do not push useful lines out of the 40-line tail.
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (_log)
        {
            // Long lines are cut to 400 characters to bound the tail's size.
            _log.Enqueue(line.Length > 400 ? line[..400] : line);
            while (_log.Count > 40) _log.Dequeue();
        }
        // "new configuration" lines carry the hostname
        if (line.Contains("new configuration", StringComparison.Ordinal))
        {
            // Allows escaped quotes around the key and value, since the hostname appears inside
            // JSON quoted within the log line.
            Match m = Regex.Match(line, "hostname\\\\?\"\\s*:\\s*\\\\?\"([A-Za-z0-9.-]+)");
            if (m.Success) Learn(m.Groups[1].Value);
        }
    }

    /// <summary>Plain explanation of the last connector output lines.</summary>
    private string Explain(string defaultText = "Le connecteur Cloudflare s’est arrêté : nouvel essai dans un instant. / توقف موصل Cloudflare: محاولة جديدة بعد لحظة.")
    {
        // Token-rejection patterns are checked before network patterns, so a tail holding both
        // produces the invalid-code message.
        string text;
        lock (_log) text = string.Join("\n", _log);
        if (Regex.IsMatch(text, "Unauthorized|invalid tunnel secret|Invalid token|tunnel not found|failed to unmarshal|token is not valid|not authorized", RegexOptions.IgnoreCase))
            return "Cloudflare refuse ce code d’accès (supprimé ou remplacé) : demandez un nouveau code à votre fournisseur. / Cloudflare يرفض رمز الوصول هذا (محذوف أو مستبدل): اطلب رمزا جديدا من مزودك.";
        if (Regex.IsMatch(text, "dial tcp|no such host|i/o timeout|network is unreachable|connection refused|DNS|Failed to dial|context deadline|TLS handshake", RegexOptions.IgnoreCase))
            return "Impossible de joindre Cloudflare : vérifiez que ce PC a bien Internet. Evsaria réessaie tout seul. / تعذر الاتصال بـ Cloudflare: تحقق من أن هذا الحاسوب متصل بالإنترنت. يعيد دوليسوفت المحاولة وحده.";
        return defaultText;
    }

    private void Set(string state, string message) { lock (_gate) { _state = state; _message = message; } }

    private void StopProcess()
    {
        // Exchange makes sure only one caller gets the process to kill, even when shutdown,
        // Deactivate's delayed call and Activate overlap.
        Process? p = Interlocked.Exchange(ref _proc, null);
        _connections = 0; _connectedSince = null;
        if (p is null) return;
        // Kills the whole process tree and waits up to 5 s; a process that already exited or
        // cannot be reached is ignored.
        try { if (!p.HasExited) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        p.Dispose(); DeletePid();
    }

    private string? PidFile => _dir is null ? null : Path.Combine(_dir, "acces-distant.pid");

    private void WritePid(int pid)
    {
        try { string? f = PidFile; if (f is not null) File.WriteAllText(f, pid.ToString(CultureInfo.InvariantCulture)); }
        catch (IOException) { }
    }

    private void DeletePid()
    {
        try { string? f = PidFile; if (f is not null && File.Exists(f)) File.Delete(f); }
        catch (IOException) { }
    }

    /// <summary>
    /// Reads the PID saved by a previous run and kills that process only if its name contains
    /// "cloudflared", so a reused PID belonging to another program is left alone.
    /// </summary>
    private void KillStale()
    {
        try
        {
            string? f = PidFile;
            // A missing file or non-numeric content means nothing to clean up.
            if (f is null || !File.Exists(f) || !int.TryParse(File.ReadAllText(f), out int pid)) return;
            using Process p = Process.GetProcessById(pid);
            if (p.ProcessName.Contains("cloudflared", StringComparison.OrdinalIgnoreCase)) p.Kill(entireProcessTree: true);
            // The PID file is removed in every handled case, including when the process no longer
            // exists and GetProcessById throws.
            DeletePid();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or System.ComponentModel.Win32Exception) { DeletePid(); }
    }

    /// <summary>
    /// Returns null when there is no directory, no file, or the file cannot be read or parsed;
    /// callers then use defaults.
    /// </summary>
    private T? Load<T>(string name) where T : class
    {
        try { return _dir is not null && File.Exists(Path.Combine(_dir, name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(_dir, name))) : null; }
        catch (Exception ex) when (ex is IOException or JsonException) { Console.Error.WriteLine("Accès à distance : " + name + " illisible, réglages par défaut."); return null; }
    }

    private void Save<T>(string name, T value)
    {
        if (_dir is null) return;
        Directory.CreateDirectory(_dir);
        // Writes to a temporary file and then replaces the target, so an interrupted write leaves
        // the previous file intact.
        string f = Path.Combine(_dir, name), tmp = f + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value), Encoding.UTF8);
        File.Move(tmp, f, overwrite: true);
        // On non-Windows the saved file is restricted to owner read and write, as it holds the
        // protected token.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>A client who has come in over the tunnel must not be able to reach these endpoints:
    /// they stay available from the server's own network only.</summary>
    public static bool ForbiddenRemotely(PathString path, string method)
    {
        // These first paths are refused for every method; the later list is refused only for
        // methods other than GET.
        if (path.StartsWithSegments("/mises-a-jour")) return true;
        // Why: the certificate and pairing belong to the local install, not to the remote access channel.
        if (path.StartsWithSegments("/certificat-evsaria.cer")) return true;
        if (path.StartsWithSegments("/api/pair") || path.StartsWithSegments("/api/pairing")) return true;
        if (path.StartsWithSegments("/api/premier-lancement/session")) return true;
        if (path.StartsWithSegments("/appairer.html")) return true;
        if (path.StartsWithSegments("/api/recuperation") || path.StartsWithSegments("/recuperation.html")) return true;
        if (path.StartsWithSegments("/api/reinitialisation") || path.StartsWithSegments("/reinitialiser.html")) return true;
        // For non-GET requests the whole remote-access API is refused except its deactivate
        // endpoint, along with the backup, update, recovery, licence URL and production endpoints
        // below.
        if (!HttpMethods.IsGet(method))
            // Why: deactivating stays allowed, so whoever is connected from afar can still cut the tunnel.
            if (path.StartsWithSegments("/api/acces-distant") && !path.StartsWithSegments("/api/acces-distant/desactiver")
                // Why: the back-up programme is configured at the till, not from a remote
                // laptop — creating a direction or starting a back-up hands the server's filesystem
                // over to that laptop.
                || path.StartsWithSegments("/api/backups/restore") || path.StartsWithSegments("/api/backups/run")
                || path.StartsWithSegments("/api/backups/schedule") || path.StartsWithSegments("/api/backups/reglages")
                || path.StartsWithSegments("/api/backups/anciennes-bases")
                // Why: a remote laptop must not be able to replace the server's software
                // (execution of a file taken elsewhere).
                || path.StartsWithSegments("/api/mises-a-jour")
                // Why: the recovery import restarts the server with another database; a remote
                // client must not be able to trigger it.
                || path.StartsWithSegments("/api/reprise")
                // Why: a remote laptop must not be able to point to another licence endpoint, and most
                // importantly, "test" would make the production server call that destination.
                || path.StartsWithSegments("/api/licence/url")
                // Why: a remote laptop must not be able to switch to production.
                || path.StartsWithSegments("/api/production/demarrer")) return true;
        return false;
    }

    /// <summary>
    /// Persisted as JSON in acces-distant.json; Jeton is the protected token, ActiveLe a round-trip
    /// timestamp string.
    /// </summary>
    public sealed record Settings(bool Actif, string? Jeton, string? Adresse, List<string> Comptes,
                                  string? ActiveLe, string? ActivePar);
    public sealed record JournalEntry(DateTimeOffset Le, string Compte, string Adresse, string Navigateur, string Resultat);
    /// <summary>
    /// Hostname is null when the code was a raw command rather than a packaged code.
    /// </summary>
    public sealed record ParsedCode(string? Hostname, string Token);

    /// <summary>
    /// Stops the connector before disposing the client used for metrics polling.
    /// </summary>
    public void Dispose() { StopProcess(); _http.Dispose(); }
}
