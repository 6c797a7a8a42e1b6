namespace Evsaria.Server;

using Evsaria.Core;

/// <summary>
/// A clock that lets the demo seeder backdate business documents over a span of
/// days/months. Only the instant is simulated.
///
/// This concrete type lives in the host and is installed as the container's TimeProvider.
/// Inert (a pure pass-through) outside a seeding episode.
///
/// Consistency with fiscal law is enforced at the Set choke point (below), so a
/// generated fiscal sequence NEVER takes a date earlier than one already recorded.
///
/// Scope is ASYNC-LOCAL: during seeding every write belonging to the seeding request
/// resolves the simulated time; every other request always gets the real clock.
/// </summary>
public sealed class DemoClock : TimeProvider
{
    /// <summary>
    /// Single shared instance; the episode state is process-wide, while scope is per async flow.
    /// </summary>
    public static readonly DemoClock Instance = new();

    /// <summary>True only for the logical task of the demo seeding request.</summary>
    static readonly AsyncLocal<bool> scope = new();

    readonly object gate = new();
    bool seeding;             // a seeding episode is open (Begin → End)
    DateTimeOffset? baseAt;   // simulated instant (null = none recorded yet)
    DateTimeOffset setAtReal; // real instant of the last SetCurrent within the episode
    /// <summary>
    /// Every value handed out advances this mark, so readers in scope never see time go backwards
    /// within or across episodes.
    /// </summary>
    DateTimeOffset lastGiven; // returned today so far (never decreases)
    DateTimeOffset lastActivity; // last write carried out by the episode (expiry)
    DateTimeOffset floor = DateTimeOffset.MinValue; // latest fiscal document date

    /// <summary>Real elapsed time with no seeding write before the episode is considered lost.</summary>
    public static TimeSpan Expiry
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("EVSARIA_DEMO_EXPIRY_SECONDS");
            int s;
            // A missing, non-numeric, zero or negative setting falls back to 900 seconds (15
            // minutes), the figure quoted in the expiry message.
            return TimeSpan.FromSeconds(int.TryParse(raw, out s) && s > 0 ? s : 900);
        }
    }

    /// <summary>Marks the current async context as the demo seeding context (host endpoints only).</summary>
    public static void EnterScope() => scope.Value = true;

    /// <summary>True inside the seeding request's logical task.</summary>
    public static bool InScope => scope.Value;

    public override DateTimeOffset GetUtcNow()
    {
        var real = DateTimeOffset.UtcNow;
        lock (gate)
        {
            // Both conditions are needed. An open episode does not affect other requests, and a
            // scoped flow after End gets real time.
            if (seeding && scope.Value)
            {
                if (baseAt is { } basePoint && real - lastActivity <= Expiry) // expired counts as real
                {
                    // Simulated time advances at real speed from the last Set. For example, with
                    // base 1 March 09:00 and 30 s elapsed since Set, the result is 1 March
                    // 09:00:30.
                    var t = basePoint + (real - setAtReal);
                    if (t > real) t = real;            // never after "now"
                    // Strict increase: two reads in the same tick differ by 10 ticks (1 µs).
                    if (t <= lastGiven) t = lastGiven.AddTicks(10);
                    // Clamped again because the bump could push past now. Near now this can give a
                    // value equal to lastGiven rather than greater.
                    if (t > real) t = real;            // never after "now"
                    lastGiven = t;
                    return t;
                }
            }
            // Only outside an episode does real time raise lastGiven. Inside one, other requests
            // must not lift the floor that the simulation builds on.
            if (!seeding && real > lastGiven)
                lastGiven = real; // keep monotone across the seeding round-trips
            return real;
        }
    }

    /// <summary>True while a seeding episode is open and not expired.</summary>
    public bool Active { get { lock (gate) return seeding && DateTimeOffset.UtcNow - lastActivity <= Expiry; } }

    /// <summary>True only when an open seeding episode has exceeded its lifetime (cleanup cue).</summary>
    public bool Expired { get { lock (gate) return seeding && DateTimeOffset.UtcNow - lastActivity > Expiry; } }

    /// <summary>Opens a seeding episode, flooring the simulated instant at the last fiscal document.</summary>
    public void Begin(DateTimeOffset? lastFiscal)
    {
        lock (gate)
        {
            // Two concurrent Run clicks must not wipe each other's chain: a
            // single seeding at a time, released by episode expiry/End.
            if (seeding && DateTimeOffset.UtcNow - lastActivity <= Expiry)
                throw new RuleException("DEMO_SEEDING",
                    "Une création des données d’exemple est déjà en cours. / إنشاء بيانات المثال جار بالفعل.", 409);
            // An expired episode is taken over silently here. Set, by contrast, ends an expired
            // episode with an error.
            seeding = true;
            baseAt = null;
            lastActivity = DateTimeOffset.UtcNow;
            floor = lastFiscal ?? DateTimeOffset.MinValue;
            // Starting lastGiven at the fiscal floor makes the first simulated instant come after
            // the last fiscal document.
            lastGiven = floor;
        }
    }

    /// <summary>A successful seeding write proves the episode is alive: reset its expiry.</summary>
    public void Touch()
    {
        lock (gate) if (seeding && DateTimeOffset.UtcNow - lastActivity <= Expiry) lastActivity = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Sets the simulated instant (refused before <see cref="floor"/>, clamped never after now),
    /// resets episode expiry, and returns the instant the clock will actually give hereafter.
    /// </summary>
    public DateTimeOffset Set(DateTimeOffset at)
    {
        var real = DateTimeOffset.UtcNow;
        lock (gate)
        {
            // Outside an open seeding episode of this task, refuse rather than let
            // backdated writes silently stamp today.
            if (!seeding || !scope.Value)
                throw new RuleException("DEMO_CLOCK_OFF",
                    "Horloge des exemples indisponible : aucune création des données d’exemple en cours pour cette session. / ساعة الأمثلة غير متاحة.", 409);
            if (real - lastActivity > Expiry)
            {
                // End is called while holding the lock; Monitor locks are re-entrant, so this does
                // not deadlock.
                End(); // expired: the episode is over, never silently restart it
                throw new RuleException("DEMO_CLOCK_EXPIRED",
                    "Création des données d’exemple interrompue (plus de 15 minutes sans activité) : reprenez-la ou effacez-la. / "
                  + "انقطع إنشاء بيانات المثال.", 409);
            }
            at = at.ToUniversalTime();
            // The floor check runs before clamping, so a date before the last fiscal document is
            // refused, never moved forward.
            if (at < floor)
                throw new RuleException("DEMO_CLOCK_BEFORE",
                    "Date refusée : antérieure au dernier document fiscal enregistré. / تاريخ مرفوض: قبل آخر وثيقة جبائية.", 409);
            if (at > real) at = real;
            // A Set that would place time before the current simulated point is moved up to it.
            // The chain only moves forward.
            if (baseAt is { } basePoint && at < basePoint + (real - setAtReal))
                at = basePoint + (real - setAtReal);                        // never back
            if (at <= lastGiven) at = lastGiven.AddTicks(10);              // strictly increasing
            if (at > real) at = real;                                       // not after now
            baseAt = at;
            setAtReal = real;
            lastActivity = real;
            return at;
        }
    }

    /// <summary>Closes the seeding episode; the clock passes real again.</summary>
    public void End()
    {
        lock (gate)
        {
            seeding = false;
            baseAt = null;
            var now = DateTimeOffset.UtcNow;
            // lastGiven is raised to now so that real reads after the episode never fall below any
            // simulated value given out.
            if (now > lastGiven) lastGiven = now;
        }
    }
}
