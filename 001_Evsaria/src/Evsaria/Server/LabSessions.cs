using System.Collections.Concurrent;
using System.Security.Claims;
using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>Tracks the lab's open sessions — one per signed-in person in a browser.
/// The cookie alone only proves the person had one; this is what lets the server see
/// who they are, when they last acted, and — the point — cut them off the moment they
/// are blocked, instead of waiting out the eight-hour session life.</summary>
internal sealed class LabSessions
{
    // The clock is a TimeProvider so a test can drive expiry and a session's age
    // without sleeping.
    private TimeProvider clock;
    /// <summary>
    /// Keys are the session ids carried in the "lab-session" claim; ordinal comparison because they
    /// are random hex, never text to be folded.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _sessions = new(StringComparer.Ordinal);

    public LabSessions(TimeProvider clock) => this.clock = clock;

    /// <summary>What the list of open sessions shows for one of them.</summary>
    public sealed record Station(string Key, string User, string Role, string Address,
        string Device, DateTimeOffset Since, DateTimeOffset LastSeen, bool Current);

    /// <summary>Starts a session for a newly signed-in person and returns the principal
    /// to sign the cookie in.</summary>
    public ClaimsPrincipal Create(string name, Guid userId, Role role,
        string ip = "", string agent = "",
        IReadOnlyList<Permission>? grants = null, bool remote = false, Guid? trust = null,
        bool mustChange = false)
    {
        // Every timestamp in this call comes from this one reading, so Created, LastSeen and the
        // eight-hour expiry line up exactly.
        var now = clock.GetUtcNow();
        // A little housekeeping on the way in — cheap, and nothing else sweeps the dict.
        foreach (var (k, e) in _sessions)
            if (e.Expires <= now) _sessions.TryRemove(k, out _);

        // "N" gives 32 hex digits with no dashes; this is the secret the cookie carries and the
        // dictionary key.
        var id = Guid.NewGuid().ToString("N");
        // One identifier per browser — so signing out on THIS screen does not also
        // sign the same person out on another screen.
        var device = Guid.NewGuid();
        // The granted permissions travel with the identity, and the session keeps the same
        // text, so a changed grant no longer matches on the next request.
        var grantText = role == Role.Supervisor ? ""
            : string.Join(",", (grants ?? Array.Empty<Permission>()).Distinct().OrderBy(p => p).Select(p => p.ToString()));
        // A remote sign-in is labelled remote even when a trust token is also given; the two
        // labels never appear together.
        _sessions[id] = new Entry(userId, device, role, now.AddHours(8), name, ip,
            remote ? agent + " · à distance"
                   : agent + (trust is null ? "" : " · reste connecté"),
            now, grantText, remote, trust) { MustChange = mustChange };
        return new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, name),
            new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
            new Claim(ClaimTypes.Role, role.ToString()),
            new Claim("device", device.ToString()),
            new Claim("lab-session", id),
            new Claim("perm", grantText)
        }, "LabCookie"));
    }

    /// <summary>True while the session is still the one the server knows about — a sign-out
    /// elsewhere, or a block, breaks it, and the next request is refused.</summary>
    public bool IsActive(ClaimsPrincipal principal)
    {
        // Any missing piece — no principal, no session claim, no entry — counts as inactive, never
        // as an error.
        if (principal is null) return false;
        var id = principal.FindFirstValue("lab-session");
        if (id is null || !_sessions.TryGetValue(id, out var e)) return false;
        var now = clock.GetUtcNow();
        // An expired entry is dropped here too, since Create only sweeps when someone new signs
        // in.
        if (e.Expires <= now) { _sessions.TryRemove(id, out _); return false; }
        // The person, the browser, the role and the grants must all match the record.
        var live = principal.FindFirstValue(ClaimTypes.NameIdentifier) == e.UserId.ToString()
            && principal.FindFirstValue("device") == e.DeviceId.ToString()
            && principal.FindFirstValue(ClaimTypes.Role) == e.Role.ToString()
            && (principal.FindFirstValue("perm") ?? "") == e.Grants;
        // LastSeen moves only on a full match, so a stale cookie never makes a session look
        // recently used.
        if (live) e.LastSeen = now;
        return live;
    }

    /// <summary>Cut off everyone they are signed in as — called the moment a person is
    /// blocked, so the block does not wait for the next request to notice.</summary>
    public void RevokeUser(Guid userId)
    {
        // Removing while enumerating a ConcurrentDictionary is allowed; entries added meanwhile
        // may or may not be seen.
        foreach (var (k, e) in _sessions)
            if (e.UserId == userId) _sessions.TryRemove(k, out _);
    }

    /// <summary>Cut off every session a "Rester connecté" sign-in started, on every
    /// browser — called when that token is itself revoked.</summary>
    public void RevokeTrust(Guid trust)
    {
        foreach (var (k, e) in _sessions)
            if (e.Trust == trust) _sessions.TryRemove(k, out _);
    }

    // ——— forced password change: a per-session flag the client reads and that is cleared
    // ——— once the password is replaced.
    public bool MustChange(System.Security.Claims.ClaimsPrincipal? principal)
    {
        // A missing session reads as no forced change rather than failing.
        var id = principal?.FindFirstValue("lab-session");
        return id is not null && _sessions.TryGetValue(id, out var e) && e.MustChange;
    }
    public void PasswordChanged(System.Security.Claims.ClaimsPrincipal? principal)
    {
        var id = principal?.FindFirstValue("lab-session");
        // Without a live session there is nothing to clear; the call does nothing.
        if (id is not null && _sessions.TryGetValue(id, out var e)) e.MustChange = false;
    }

    /// <summary>The dossier a browser is being served right now. 0 means none is picked.</summary>
    public int DossierOf(System.Security.Claims.ClaimsPrincipal? principal)
    {
        var id = principal?.FindFirstValue("lab-session");
        // A missing session reads the same as "no dossier picked".
        return id is not null && _sessions.TryGetValue(id, out var e) ? e.Dossier : 0;
    }

    /// <summary>Picks a dossier for one browser. Zero frees the browser.</summary>
    public void SetDossier(System.Security.Claims.ClaimsPrincipal? principal, int dossier)
    {
        var id = principal?.FindFirstValue("lab-session");
        // The pick lives only in this browser's entry, so the same person on another screen keeps
        // their own dossier.
        if (id is not null && _sessions.TryGetValue(id, out var e)) e.Dossier = dossier;
    }

    /// <summary>Releases every browser holding a dossier — or only those of one person when
    /// a user is named.</summary>
    public void CloseDossier(int dossier, Guid? userId = null)
    {
        // Entries stay in place; only their dossier is reset, so the affected browsers remain
        // signed in.
        foreach (var e in _sessions.Values)
            if (e.Dossier == dossier && (userId is null || e.UserId == userId.Value)) e.Dossier = 0;
    }

    /// <summary>The "rester connecté" token this browser signed in under, if any.</summary>
    public Guid? TrustOf(ClaimsPrincipal? principal)
    {
        var id = principal?.FindFirstValue("lab-session");
        return id is not null && _sessions.TryGetValue(id, out var e) ? e.Trust : null;
    }

    /// <summary>True when this browser signed in remotely.</summary>
    public bool IsRemote(ClaimsPrincipal? principal)
    {
        var id = principal?.FindFirstValue("lab-session");
        return id is not null && _sessions.TryGetValue(id, out var e) && e.Remote;
    }

    /// <summary>Ends the remote sessions — all of them, or only those of one name — and
    /// returns how many were ended.</summary>
    public int RevokeRemote(string? name = null)
    {
        // Only successful removals count, so a session another thread removed first is not counted
        // twice.
        var count = 0;
        foreach (var (key, session) in _sessions)
            if (session.Remote && (name is null || string.Equals(session.Name, name, StringComparison.OrdinalIgnoreCase))
                && _sessions.TryRemove(key, out _)) count++;
        return count;
    }

    /// <summary>Ends every session but the caller's own.</summary>
    public void RevokeAllExcept(ClaimsPrincipal? principal)
    {
        var mine = principal?.FindFirstValue("lab-session");
        // With a null principal no key matches, so every session is ended, the caller's included.
        foreach (var key in _sessions.Keys)
            if (key != mine) _sessions.TryRemove(key, out _);
    }

    public void Revoke(ClaimsPrincipal? principal)
    {
        var id = principal?.FindFirstValue("lab-session");
        // Removing the entry makes the next IsActive refuse the cookie even though it is still
        // signed.
        if (id is not null) _sessions.TryRemove(id, out _);
    }

    /// <summary>The id a screen may SEE — never the session secret itself, so a casual read of the
    /// list cannot be turned into someone else's login.</summary>
    private static string Public(string key)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("station:" + key))).Substring(0, 16).ToLowerInvariant();

    /// <summary>The public id of one browser's own session — what lets its owner mark THEIR row
    /// "this screen" without ever being handed another live credential.</summary>
    public string? PublicOf(ClaimsPrincipal? principal)
    {
        // Null for an unknown or ended session, so no public id is ever made for a dead key.
        var id = principal?.FindFirstValue("lab-session");
        return id is null || !_sessions.ContainsKey(id) ? null : Public(id);
    }

    /// <summary>Every open, unexpired station, most recently active first.</summary>
    public IReadOnlyList<Station> List(ClaimsPrincipal? current)
    {
        // Expired entries still in the dictionary are filtered out here rather than removed.
        var now = clock.GetUtcNow();
        var mine = current?.FindFirstValue("lab-session");
        // Role shows as "Responsable" for supervisors and "Vendeur" for every other role.
        return _sessions.Where(x => x.Value.Expires > now).Select(x => new Station(
            Public(x.Key), x.Value.Name,
            x.Value.Role == Role.Supervisor ? "Responsable" : "Vendeur",
            x.Value.Ip, x.Value.Agent, x.Value.Created, x.Value.LastSeen, x.Key == mine))
            .OrderByDescending(s => s.LastSeen).ToList();
    }

    /// <summary>One session ended, by its public id. Refuses your own — that is what
    /// Se déconnecter is for.</summary>
    public bool RevokePublic(string publicKey, ClaimsPrincipal? current)
        => RevokePublic(publicKey, current, out _, out _);

    /// <summary>RevokePublic that also returns the ended session's "rester connecté" token and
    /// the person it belonged to.</summary>
    public bool RevokePublic(string publicKey, ClaimsPrincipal? current,
        out Guid? trust, out (Guid user, Role role, string name)? who)
    {
        // The out values stay null unless a session is actually removed.
        trust = null; who = null;
        var mine = current?.FindFirstValue("lab-session");
        foreach (var (key, e) in _sessions)
        {
            // Public ids are recomputed for each entry, so a lookup costs one hash per open
            // session.
            if (Public(key) != publicKey) continue;
            // Own-session check comes before removal, so the caller's row is left in place and the
            // error carries status 409.
            if (key == mine) throw new RuleException("SELF_SESSION",
                "Pour fermer votre propre session, utilisez « Se déconnecter ». / لإغلاق جلستك أنت، استعمل « تسجيل الخروج ».", 409);
            trust = e.Trust; who = (e.UserId, e.Role, e.Name);
            // False if another thread removed it between the match and now, yet trust and who are
            // already filled.
            return _sessions.TryRemove(key, out _);
        }
        return false;
    }

    /// <summary>Names what a browser's own identification says, coarsely — enough to
    /// tell two machines apart at a glance, which is all the list needs.</summary>
    public static string Describe(string ua)
    {
        ua ??= "";
        // Order matters: Edge and Opera strings also contain "Chrome/" and Chrome strings contain
        // "Safari/", so the more specific names are tried first.
        var browser = ua.Contains("Edg/") ? "Edge" : ua.Contains("OPR/") ? "Opera" : ua.Contains("Firefox/") ? "Firefox"
            : ua.Contains("Chrome/") ? "Chrome" : ua.Contains("Safari/") ? "Safari" : ua.Contains("Evsaria") ? "Application Evsaria" : "Navigateur";
        // "Android" before "Linux" because Android strings also name Linux; iPhone and iPad before
        // "Mac OS" for the same reason.
        var system = ua.Contains("Windows") ? "Windows" : ua.Contains("Android") ? "Android" : ua.Contains("iPhone") || ua.Contains("iPad") ? "iOS" : ua.Contains("Mac OS") ? "Mac" : ua.Contains("Linux") ? "Linux" : "";
        // With no recognised system the result is just the browser name, with no trailing
        // separator.
        return system.Length > 0 ? browser + " · " + system : browser;
    }

    private sealed class Entry
    {
        public Entry(Guid userId, Guid deviceId, Role role, DateTimeOffset expires, string name, string ip,
            string agent, DateTimeOffset created, string grants = "", bool remote = false, Guid? trust = null)
        {
            Trust = trust;
            Remote = remote;
            Grants = grants;
            UserId = userId;
            DeviceId = deviceId;
            Role = role;
            Expires = expires;
            Name = name;
            Ip = ip;
            Agent = agent;
            Created = created;
            // A new session counts as last seen at its creation.
            LastSeen = created;
        }

        public Guid? Trust { get; }
        public bool Remote { get; }
        public string Grants { get; }
        public Guid UserId { get; }
        public Guid DeviceId { get; }
        public Role Role { get; }
        public DateTimeOffset Expires { get; }
        public string Name { get; }
        public string Ip { get; }
        public string Agent { get; }
        public DateTimeOffset Created { get; }
        public DateTimeOffset LastSeen { get; set; }
        public bool MustChange { get; set; }
        public int Dossier { get; set; }
    }
}
