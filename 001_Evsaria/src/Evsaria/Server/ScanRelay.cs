/*
 * An in-memory relay that lets a phone act as a barcode scanner for a register open on a PC. The
 * register long-polls ListenAsync on a channel keyed by dossier and its own id, and the phone
 * posts codes through SendAsync. The register then answers each code through AckCode, which
 * releases the phone's waiting request with a label and a price. Channel creation runs under one
 * global lock and is capped per account, dossier and kind, and also overall. Each channel's queue,
 * counter and read tables are changed under that channel's Lock, and stale channels are purged
 * when a register listens.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Server;

/// <summary>Le téléphone comme douchette : le téléphone envoie un code-barres,
/// la caisse ouverte l’encaisse.
///
/// Un canal = une caisse ouverte, identifiée par un identifiant que la caisse
/// tire à l’ouverture, rangé par dossier.
///
/// La caisse écoute en long poll (~25 s). L’envoi du téléphone est acquitté :
/// il attend le verdict de la caisse, puis affiche libellé + prix.
///
/// Mémoire seule - donnée jetable par nature.</summary>
internal sealed partial class ScanRelay
{
    /// <summary>
    /// A queued code older than this is neither delivered nor kept, and a phone's read older than
    /// this is reported as undeliverable.
    /// </summary>
    static readonly TimeSpan Expire = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Longer than the 25 s poll, so a register that is between two polls still counts as online.
    /// </summary>
    static readonly TimeSpan Online = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Idle channels with no listener, and replacement markers, are dropped after this delay.
    /// </summary>
    static readonly TimeSpan Forget = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Read records live this long so that a retried send with the same ReadId finds its record
    /// instead of queuing the code again.
    /// </summary>
    static readonly TimeSpan Keep = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The order of this array is also the sort order of kinds in Targets.
    /// </summary>
    public static readonly string[] Kinds = ["caisse", "metier", "inventaire", "reception", "parcourir"];

    // Plafonds : l’ID vient du client (abus possible).
    const int MaxChans = 300; // total
    const int MaxQueue = 50;  // par canal
    const int PerUser = 3;    // par compte, dossier et type

    /// <summary>
    /// Keyed by Key(id), so the same register id in two dossiers gives two separate channels.
    /// </summary>
    readonly ConcurrentDictionary<string, Chan> _chans = new(StringComparer.Ordinal);
    // Canaux remplacés : leur long poll reçoit RELAY_REPLACED.
    readonly ConcurrentDictionary<string, DateTimeOffset> _replaced = new(StringComparer.Ordinal);
    // Création sous verrou global : sinon deux demandes concurrentes d’un même
    // nouvel ID fonderaient chacune leur canal.
    readonly object _create = new();

    /// <summary>
    /// Ids must be 12 to 48 characters from letters, digits, underscore or hyphen; anything else is
    /// rejected before a key is built.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{12,48}$")]
    private static partial Regex IdRe();

    // Clé composite : dossier + ID de caisse.
    static string Key(string id) => DossierContext.Raw.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + id;

    /// <summary>Liste blanche : un Kind inconnu retombe sur la caisse.</summary>
    static string KindOf(string? k) => Kinds.Contains(k) ? k! : "caisse";

    /// <summary>
    /// Caisse, metier and any other kind fall to the default and need Sell.
    /// </summary>
    static Permission Need(string kind) => kind switch
    {
        "inventaire" => Permission.ManageInventory,
        "reception" => Permission.ManagePurchases,
        "parcourir" => Permission.Navigate,
        _ => Permission.Sell,
    };

    /// <summary>
    /// Only inventaire and reception get their own message; every other kind gets the selling
    /// message.
    /// </summary>
    static RuleException Denied(string kind) => kind switch
    {
        "inventaire" => new RuleException("FORBIDDEN", "Ce compte n’a pas le droit « Gérer le stock » : il ne peut pas compter l’inventaire avec le téléphone. / هذا الحساب لا يملك حق « تسيير المخزون »: لا يمكنه عد الجرد بالهاتف.", 403),
        "reception" => new RuleException("FORBIDDEN", "Ce compte n’a pas le droit « Gérer les achats » : il ne peut pas réceptionner avec le téléphone. / هذا الحساب لا يملك حق « تسيير المشتريات »: لا يمكنه الاستلام بالهاتف.", 403),
        _ => new RuleException("FORBIDDEN", "Ce compte n’a pas le droit de vendre. / هذا الحساب لا يملك حق البيع.", 403),
    };

    /// <summary>
    /// Throws 403 when the account lacks the permission for the kind. Manager is true only for the
    /// Admin role, and the name is empty when the identity has none.
    /// </summary>
    static (Guid User, bool Manager, string Name, Scope Scope) Who(Microsoft.AspNetCore.Http.HttpContext c, string kind = "caisse")
    {
        var scope = ScopeClaims.From(c.User);
        if (!scope.Can(Need(kind))) throw Denied(kind);
        return (scope.UserId, scope.Role == Role.Admin, c.User.Identity?.Name ?? "", scope);
    }

    // Nettoyage opportuniste : canaux vides périmés et annonces de
    // remplacement caduques.
    void Purge(DateTimeOffset now)
    {
        // Only channels with no active listener that have been idle for longer than Forget are
        // removed; a ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var kv in _chans)
            if (kv.Value.Listening == 0 && now - kv.Value.LastListen > Forget)
                _chans.TryRemove(kv.Key, out _);
        foreach (var kv in _replaced)
            if (now - kv.Value > Forget) _replaced.TryRemove(kv.Key, out _);
    }

    // Retire les caractères de contrôle et coupe à la longueur maximale.
    static string Clean(string? s, int max)
    {
        // Example: "  AB\tC\n " loses its tab and newline to give "  ABC ", then trims to "ABC",
        // which is then cut to max characters.
        var t = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return t.Length <= max ? t : t.Substring(0, max);
    }

    // Canal remplacé par une autre caisse du même compte - distinct de
    // RELAY_NOT_FOUND.
    static RuleException Replaced() => new("RELAY_REPLACED",
        "Ce compte a ouvert « Téléphone comme douchette » sur une autre caisse : celle-ci est arrêtée. / فتح هذا الحساب « الهاتف كقارئ » في صندوق آخر: تم إيقاف هذا.", 410);

    /// <summary>
    /// Must be called under ch.Lock. It returns the fresh items with Seq &gt; after and drops from
    /// the queue everything at or below after, everything expired, and everything it returns.
    /// Example: with queue 3, 4, 5 and after = 3, it returns 4 and 5 and leaves the queue empty.
    /// </summary>
    static object Take(Chan ch, long after, DateTimeOffset now)
    {
        var ready = ch.Queue.Where(x => x.Seq > after && now - x.At <= Expire).ToList();
        ch.Queue.RemoveAll(x => x.Seq <= after || now - x.At > Expire || ready.Contains(x));
        // Lectures servies : marquées prises par la caisse.
        foreach (var x in ready)
            if (ch.BySeq.TryGetValue(x.Seq, out var rd)) rd.Taken = true;
        // last is the channel counter, which the register can pass back as after even when no scan
        // was returned.
        return new
        {
            scans = ready.Select(x => new { seq = x.Seq, code = x.Code }),
            last = ch.Seq,
        };
    }

    /// <summary>
    /// Returns the pending scans at once, or waits up to 25 s for a send to complete the channel's
    /// Signal. It creates the channel on the first listen and throws RELAY_REPLACED if the channel
    /// is replaced meanwhile.
    /// </summary>
    public async Task<object?> ListenAsync(Microsoft.AspNetCore.Http.HttpContext c, string? id, string? label,
        long after, CancellationToken ct, string? kind = null)
    {
        if (id is null || !IdRe().IsMatch(id)) throw new RuleException("INVALID_REQUEST", "Identifiant de caisse invalide. / معرف الصندوق غير صالح.", 400);
        var k = KindOf(kind);
        var (user, _, who, _) = Who(c, k);
        var now = DateTimeOffset.UtcNow;
        Purge(now);
        var key = Key(id);
        var dossier = DossierContext.Raw;

        // A replaced id stays refused until Purge drops its marker after Forget.
        if (_replaced.ContainsKey(key)) throw Replaced();
        Chan ch;
        lock (_create)
        {
            if (!_chans.TryGetValue(key, out ch!))
            {
                // Au-delà de PerUser canaux du même compte, dossier et type,
                // les plus anciens sont remplacés.
                var owners = _chans.Where(x => x.Value.Owner == user && x.Value.Kind == k && x.Value.Dossier == dossier)
                    .OrderBy(x => x.Value.Listening > 0).ThenBy(x => x.Value.LastListen).ToList();
                // The list is sorted with channels that have no listener first, then by oldest
                // listen. Example: if the account already has 3 channels, 3 - 3 + 1 = 1, so the
                // first one is retired to make room for the new one.
                foreach (var old in owners.Take(Math.Max(0, owners.Count - PerUser + 1)))
                    if (_chans.TryRemove(old.Key, out _))
                    {
                        _replaced[old.Key] = now;
                        // Waking the old long poll makes it find its channel gone and throw
                        // RELAY_REPLACED.
                        lock (old.Value.Lock) old.Value.Signal.TrySetResult();
                    }
                // The global cap is checked after the replacements have freed their slots.
                if (_chans.Count >= MaxChans)
                    throw new RuleException("RELAY_FULL", "Trop de caisses en attente de téléphone. / عدد كبير من الصناديق في انتظار هاتف.", 503);
                ch = new Chan(id, user, who, now, dossier);
                _chans[key] = ch;
            }
        }
        // Ids come from the client, so an existing channel of another account is refused rather
        // than shared.
        if (ch.Owner != user) throw new RuleException("RELAY_TAKEN", "Cette caisse est liée à un autre compte. / هذا الصندوق مرتبط بحساب آخر.", 409);
        ch.Label = Clean(label, 60);
        // Kind is rewritten on every listen, so a channel takes the kind of its latest poll.
        ch.Kind = k;
        ch.LastListen = now;
        // While this count is above zero, the channel stays online and Purge keeps it; the finally
        // block undoes the increment.
        Interlocked.Increment(ref ch.Listening);
        try
        {
            Task signal;
            lock (ch.Lock)
            {
                if (ch.Queue.Any(x => x.Seq > after && now - x.At <= Expire))
                    return Take(ch, after, now);
                // A new source is made only after the old one fired. SendAsync completes it under
                // the same lock, so a send after this point wakes this wait.
                if (ch.Signal.Task.IsCompleted)
                    ch.Signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
                signal = ch.Signal.Task;
            }
            // 25 s sans code : réponse vide, la caisse relance.
            try { await signal.WaitAsync(TimeSpan.FromSeconds(25), ct); }
            catch (TimeoutException) { }
            // After a wake or a timeout, a channel that was removed or swapped out ends the poll
            // as replaced.
            if (!_chans.TryGetValue(key, out var current) || !ReferenceEquals(current, ch)) throw Replaced();
            now = DateTimeOffset.UtcNow;
            ch.LastListen = now;
            lock (ch.Lock) return Take(ch, after, now);
        }
        finally
        {
            // LastListen is refreshed on exit so that the Online and Forget windows count from the
            // end of the poll.
            Interlocked.Decrement(ref ch.Listening);
            ch.LastListen = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Admins see every channel of the current dossier, and other accounts see only their own.
    /// </summary>
    bool Visible(Chan ch, Guid user, bool manager) =>
        ch.Dossier == DossierContext.Raw && (ch.Owner == user || manager);

    static bool IsOnline(Chan ch, DateTimeOffset now) => ch.Listening > 0 || now - ch.LastListen <= Online;

    /// <summary>
    /// Lists the online channels the phone may send to, filtered by the permission each kind needs.
    /// Own channels come first, then channels by Kinds order, then by label.
    /// </summary>
    public object Targets(Microsoft.AspNetCore.Http.HttpContext c)
    {
        var (user, manager, _, scope) = Who(c, "parcourir");
        var now = DateTimeOffset.UtcNow;
        return new
        {
            targets = _chans.Values
            .Where(x => Visible(x, user, manager) && IsOnline(x, now) && scope.Can(Need(x.Kind)))
            .OrderByDescending(x => x.Owner == user).ThenBy(x => Array.IndexOf(Kinds, x.Kind)).ThenBy(x => x.Label)
            .Select(x => new { id = x.Id, label = x.Label, owner = x.OwnerName, mine = x.Owner == user, kind = x.Kind }),
        };
    }

    /// <summary>
    /// Queues a code on a visible channel and waits up to 5 s for the register's acknowledgement.
    /// </summary>
    public async Task<object?> SendAsync(Microsoft.AspNetCore.Http.HttpContext c, RelaySend? r, CancellationToken ct)
    {
        var (user, manager, _, scope) = Who(c, "parcourir");
        var now = DateTimeOffset.UtcNow;
        var code = Clean(r?.Code, 128);
        if (r is null || r.Id is null || code.Length == 0) throw new RuleException("INVALID_REQUEST", "Code vide. / رمز فارغ.", 400);
        // Identifiant de lecture : une relance du même envoi n’enfile pas deux fois.
        var rid = Clean(r.ReadId, 64);
        // Without a ReadId, each retry gets a fresh id and queues the code again.
        if (rid.Length == 0) rid = Guid.NewGuid().ToString("N");

        if (!_chans.TryGetValue(Key(r.Id), out var ch) || !Visible(ch, user, manager))
            throw new RuleException("RELAY_NOT_FOUND", "Caisse introuvable : sur le PC, ouvrez la caisse puis « Téléphone comme douchette ». / الصندوق غير موجود: على الحاسوب، افتح الصندوق ثم « الهاتف كقارئ ».", 404);
        // Beyond Navigate, the sender also needs the permission for the channel's current kind.
        if (!scope.Can(Need(ch.Kind))) throw Denied(ch.Kind);

        Read rd;
        lock (ch.Lock)
        {
            // Old reads are dropped from both tables together so the sequence lookup never
            // outlives the read id.
            foreach (var kv in ch.Reads.Where(x => now - x.Value.At > Keep).ToList())
            { ch.Reads.Remove(kv.Key); ch.BySeq.Remove(kv.Value.Seq); }
            // A repeated read id reuses the existing record and waits on the same acknowledgement.
            if (!ch.Reads.TryGetValue(rid, out rd!))
            {
                // Pas de PC : la lecture est refusée honnêtement, sans s’empiler.
                if (!IsOnline(ch, now)) return new { ok = false, offline = true };
                ch.Queue.RemoveAll(x => now - x.At > Expire);
                if (ch.Queue.Count >= MaxQueue)
                    throw new RuleException("RELAY_FULL", "La caisse ne lit plus les codes : vérifiez qu’elle est ouverte sur le PC. / الصندوق لا يقرأ الرموز: تأكد أنه مفتوح على الحاسوب.", 503);
                // The counter is incremented first, so the first read gets 1 and a listener
                // passing after = 0 receives it.
                rd = new Read(++ch.Seq, now);
                ch.Reads[rid] = rd;
                ch.BySeq[rd.Seq] = rd;
                ch.Queue.Add(new(rd.Seq, code, now));
                ch.Signal.TrySetResult();
            }
        }
        try
        {
            var ack = await rd.Done.Task.WaitAsync(TimeSpan.FromSeconds(5), ct);
            return new { ok = true, seq = rd.Seq, read = ack.Ok, label = ack.Label,
                price = ack.PriceMinor, message = ack.Message };
        }
        catch (TimeoutException)
        {
            bool taken;
            lock (ch.Lock) taken = rd.Taken;
            // A read that is not taken and is older than Expire can no longer be delivered, so the
            // taken field is omitted.
            if (!taken && DateTimeOffset.UtcNow - rd.At > Expire) return new { ok = false, offline = true, seq = rd.Seq };
            return new { ok = false, offline = true, taken, seq = rd.Seq };
        }
    }

    // Le PC acquitte la lecture de sa caisse : le téléphone reçoit alors
    // libellé, prix et message.
    public object? AckCode(Microsoft.AspNetCore.Http.HttpContext c, RelayAck? r)
    {
        // Only the channel owner can acknowledge, not an admin. An unknown or pruned seq is
        // ignored but still answered ok.
        var user = Who(c, "parcourir").User;
        if (r?.Id == null || !_chans.TryGetValue(Key(r.Id), out var ch) || ch.Owner != user || ch.Dossier != DossierContext.Raw)
            return new { ok = false };
        Read? rd;
        lock (ch.Lock) ch.BySeq.TryGetValue(r.Seq, out rd);
        // TrySetResult makes a second acknowledgement for the same read a no-op.
        rd?.Done.TrySetResult(new Ack(r.Ok, Clean(r.Label, 120), r.PriceMinor, Clean(r.Message, 200)));
        return new { ok = true };
    }

    public object? CloseChan(Microsoft.AspNetCore.Http.HttpContext c, RelayClose? r)
    {
        var user = Who(c, "parcourir").User;
        // No replacement marker is set, so a waiting poll finds the channel missing when it wakes
        // and throws RELAY_REPLACED, while a later listen with the same id creates a new channel.
        if (r?.Id != null && _chans.TryGetValue(Key(r.Id), out var ch) && ch.Owner == user) _chans.TryRemove(Key(r.Id), out _);
        return new { ok = true };
    }

    /// <summary>
    /// PriceMinor is nullable, so an acknowledgement may carry no price.
    /// </summary>
    public sealed record Ack(bool Ok, string Label, long? PriceMinor, string Message);

    private sealed record Item(long Seq, string Code, DateTimeOffset At);

    /// <summary>
    /// Taken is set by Take and read by SendAsync, both under the channel's Lock.
    /// </summary>
    private sealed class Read
    {
        public bool Taken;
        public readonly TaskCompletionSource<Ack> Done;

        public Read(long seq, DateTimeOffset at)
        {
            Seq = seq;
            At = at;
            // Continuations run asynchronously, so AckCode's TrySetResult does not run the phone's
            // request inline.
            Done = new TaskCompletionSource<Ack>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public long Seq { get; }
        public DateTimeOffset At { get; }
    }

    /// <summary>
    /// Queue holds the undelivered codes; Reads and BySeq index the same Read records by read id
    /// and by sequence number.
    /// </summary>
    private sealed class Chan
    {
        /// <summary>
        /// Changed only through Interlocked, since several polls on one channel can overlap.
        /// </summary>
        public int Listening;
        public long Seq;
        public readonly List<Item> Queue = new();
        /// <summary>
        /// Replaced by ListenAsync once it has completed, so each send wakes the polls waiting at
        /// that moment.
        /// </summary>
        public TaskCompletionSource Signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly Dictionary<string, Read> Reads = new(StringComparer.Ordinal);
        public readonly Dictionary<long, Read> BySeq = new();
        public readonly object Lock = new();

        public Chan(string id, Guid owner, string ownerName, DateTimeOffset created, int dossier)
        {
            Id = id;
            Owner = owner;
            OwnerName = ownerName;
            Dossier = dossier;
            Created = created;
            LastListen = created;
        }

        public string Id { get; }
        public Guid Owner { get; }
        public string OwnerName { get; }
        public int Dossier { get; }
        public DateTimeOffset Created { get; }
        public string Label { get; set; } = "";
        public string Kind { get; set; } = "caisse";
        public DateTimeOffset LastListen { get; set; }
    }
}
