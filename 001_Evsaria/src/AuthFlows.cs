using System.Linq;

// Anti-bruteforce sur le mot de passe utilisateur.
//
// Compteur par utilisateur : à partir du 5e échec, une attente s'impose
// (30 s doublées à chaque échec, plafonnées à 15 min) ; un succès le remet à zéro,
// et un compteur resté inactif plus d'une heure repart de un.
internal static class LoginBackoff
{
    private const int FreeTries = 5;
    private const double WaitBase = 30d;
    private const double WaitCap = 900d;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int N, System.DateTimeOffset Until, System.DateTimeOffset Last)> State = new();
    public static void Failed(string who)
    {
        // An empty name is never counted, and Wait also returns null for it.
        if (who.Length == 0)
        {
            return;
        }
        var now = System.DateTimeOffset.UtcNow;
        // Stale entries are only swept once more than 1000 users are tracked, using the same idle
        // rule as line 34.
        if (State.Count > 1000)
        {
            foreach (var stale in State.Where(x => x.Value.Until < now && now - x.Value.Last > System.TimeSpan.FromHours(1)).Select(x => x.Key).ToArray())
            {
                State.TryRemove(stale, out _);
            }
        }
        State.AddOrUpdate(who, _ => (1, System.DateTimeOffset.MinValue, now), (_, o) =>
        {
            // The count restarts at one only when no wait is running and the last failure is over
            // an hour old; otherwise every failure adds one.
            var n = o.Until < now && now - o.Last > System.TimeSpan.FromHours(1) ? 1 : o.N + 1;
            // From the fifth failure the wait doubles: n=5 gives 30 s, n=6 gives 60 s, and n=10
            // would give 960 s but is capped at 900 s. Below five, Until stays at MinValue, so
            // Wait returns null.
            return n >= FreeTries ? (n, now + System.TimeSpan.FromSeconds(System.Math.Min(WaitCap, WaitBase * System.Math.Pow(2d, n - FreeTries))), now) : (n, System.DateTimeOffset.MinValue, now);
        });
    }
    /// <summary>
    /// Returns only the time still left, or null once the wait has passed.
    /// </summary>
    public static System.TimeSpan? Wait(string who) => who.Length != 0 && State.TryGetValue(who, out var s) && (s.Until - System.DateTimeOffset.UtcNow) is var w && w > System.TimeSpan.Zero ? w : null;
    public static void Succeeded(string who) => State.TryRemove(who, out _);
}

// Cache bref (10 s) d'identités authentifiées, par empreinte ; chaque lecture
// rend une copie de l'identité.
internal static class TrustReuse
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (System.Security.Claims.ClaimsIdentity Id, System.DateTimeOffset At)> Items = new();
    /// <summary>
    /// A hit lasts 10 s. The cached identity is cloned on each read, so callers cannot change the
    /// stored copy.
    /// </summary>
    public static System.Security.Claims.ClaimsPrincipal? Get(string hash, System.DateTimeOffset now) => Items.TryGetValue(hash, out var v) && now - v.At < System.TimeSpan.FromSeconds(10) ? new System.Security.Claims.ClaimsPrincipal(v.Id.Clone()) : null;
    public static void Put(string hash, System.Security.Claims.ClaimsPrincipal p, System.DateTimeOffset now)
    {
        // Each Put first drops entries older than one minute, which keeps the cache bounded by
        // recent sign-ins.
        foreach (var stale in Items.Where(x => now - x.Value.At > System.TimeSpan.FromMinutes(1)).Select(x => x.Key).ToArray())
        {
            Items.TryRemove(stale, out _);
        }
        // Requires p.Identity to be a ClaimsIdentity, otherwise the cast throws.
        Items[hash] = (((System.Security.Claims.ClaimsIdentity)p.Identity!).Clone(), now);
    }
}

public sealed record StationRevoke(string Key);
public sealed record PairRequest(string Token);
// Nouveau mot de passe du compte « vendeur », choisi par le responsable dans les Réglages.
public sealed record SellerPassword(string Password, string? Confirmation = null);
public sealed record RecoveryRequest(string Nouveau, string Confirmation, string? Code = null, bool? SansCode = null);
public sealed record ResetRequest(string Confirmation, string MotDePasse);
public sealed record SetupAccount(string Username, string DisplayName, string Password, string Confirmation, string? VendeurPassword = null, bool? SansVendeur = null);
internal static class TrustCookie
{
    public const string Name = "EvsariaNG.Poste";
    // Secure suit la requête : le cookie reste utilisable en HTTP simple.
    public static Microsoft.AspNetCore.Http.CookieOptions Options(Microsoft.AspNetCore.Http.HttpContext c, System.DateTimeOffset expires) => new()
    {
        HttpOnly = true, SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict,
        Secure = c.Request.IsHttps, Path = "/", Expires = expires, IsEssential = true
    };
}
// Délai de grâce du mot de passe de départ (0000) du compte « vendeur ».
//
// La date de début est mémorisée dans un fichier et en mémoire ; DaysLeft rend
// les jours restants, ExpireNow clôt le délai sur-le-champ. Durée réglable par
// variable d'environnement (0 à 30 jours, 7 par défaut).
internal static class SellerDefault
{
    public const string Message = "Le compte « vendeur » a encore son mot de passe de départ (0000) : le responsable doit d’abord lui choisir un mot de passe dans Réglages › Utilisateurs. / حساب « البائع » لا يزال بكلمة السر الأولية (0000): على المسؤول أن يختار له كلمة سر في الإعدادات › المستخدمون.";
    /// <summary>
    /// A value that is missing, not a number or outside 0 to 30 falls back to 7.
    /// </summary>
    public static readonly int GraceDays = int.TryParse(System.Environment.GetEnvironmentVariable("EVSARIA_SELLER_GRACE_DAYS"), out var d) && d is >= 0 and <= 30 ? d : 7;
    public static int DaysLeft(string? dir, System.DateTimeOffset now)
    {
        var file = string.IsNullOrEmpty(dir) ? null : System.IO.Path.Combine(dir, "vendeur-0000-depuis.txt");
        System.DateTimeOffset start;
        try
        {
            // A file value without an offset is read as UTC.
            if (file is not null && System.IO.File.Exists(file) && System.DateTimeOffset.TryParse(System.IO.File.ReadAllText(file).Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var memorized))
            {
                start = memorized;
            }
            else
            {
                // When the file is missing or unreadable, the in-memory start is reused, so the
                // delay does not restart on every call.
                start = memo ?? now;
                if (file is not null)
                {
                    System.IO.Directory.CreateDirectory(dir!);
                    System.IO.File.WriteAllText(file, start.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // If the disk fails, the count keeps running from memory alone.
            start = memo ?? now;
        }
        memo ??= start;
        // With 7 grace days and 2.5 days elapsed, floor gives 2, so 5 days are left. A start in
        // the future is clamped to GraceDays, and a long-past start is clamped to 0.
        return System.Math.Max(0, System.Math.Min(GraceDays, GraceDays - (int)System.Math.Floor((now - start).TotalDays)));
    }
    public static void ExpireNow(string? dir, System.DateTimeOffset now)
    {
        // Début reporté au-delà du délai de grâce.
        var expired = now.AddDays(-(GraceDays + 1));
        // The new start is stored in memory first, so it applies even without a directory or when
        // the write fails.
        memo = expired;
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "vendeur-0000-depuis.txt"), expired.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
    }
    private static System.DateTimeOffset? memo;
}
