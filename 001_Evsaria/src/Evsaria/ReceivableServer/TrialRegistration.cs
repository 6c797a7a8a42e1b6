/*
 * Collects a shop owner's trial sign-up (shop name, Algerian phone, activity, consent) and keeps
 * it in a single-row PostgreSQL table so that sending it to the publisher's service can be
 * retried. AlgerianPhone turns any accepted way of writing a phone number into one canonical form
 * before it is stored. SaveAsync checks the input, upserts the row with pending 'debut' and starts
 * TickAsync in the background. SetActivityAsync queues a 'statut' send when the activity changes,
 * and Start runs TickAsync again after every Retry interval. NoteAsync records the outcome of each
 * send and, on failure, schedules the next try with a growing delay. Each database method first
 * calls EnsureAsync and quietly does nothing while the database is not ready.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.ReceivableServer;

/// <summary>Normalisation du téléphone Algérie (L.6) : +213 550 12 34 56 ↔ 05 50 12 34 56 ↔ 213550123456.</summary>
public static class AlgerianPhone
{
    /// <summary>Retourne le format canonique sans « + » (213 suivi de 9 chiffres pour un mobile, 8 pour un fixe), ou lève RuleException.</summary>
    public static string Normalize(string raw)
    {
        // Keeps only ASCII digits, so spaces, dots and a leading '+' vanish: "+213 550 12 34 56"
        // becomes "213550123456".
        string d = new(((raw ?? "")).Where(char.IsAsciiDigit).ToArray());
        // A null or blank input is reported as missing, not as invalid, before any format check.
        if ((raw ?? "").Trim().Length == 0)
            throw new Evsaria.Core.RuleException("PHONE_REQUIRED", "Numéro de téléphone obligatoire : il sert à vous contacter pour l’essai et la licence. / رقم الهاتف إلزامي.", 422);
        // Strips one prefix so that only the national significant number is left. "213" is
        // stripped only when at least 11 digits remain, so an 8-digit landline such as "21345678"
        // keeps its leading 2. Example: "213550123456" gives "550123456", which has 9 digits and
        // starts with 5, so the result is "213550123456". "036 84 12 34" gives "36841234", which
        // has 8 digits and starts with 3, so the result is "21336841234".
        if (d.StartsWith("00213", StringComparison.Ordinal)) d = d[5..];
        else if (d.StartsWith("213", StringComparison.Ordinal) && d.Length >= 11) d = d[3..];
        else if (d.StartsWith('0')) d = d[1..];
        // mobile : 5/6/7 + 8 chiffres ; fixe : 2/3/4 + 7 chiffres
        if (d.Length == 9 && d[0] is '5' or '6' or '7') return "213" + d;
        if (d.Length == 8 && d[0] is '2' or '3' or '4') return "213" + d;
        // Any other length or leading digit left after stripping, such as a 10-digit remainder, is
        // rejected with 422.
        throw new Evsaria.Core.RuleException("PHONE_INVALID", "Numéro invalide : mobile 05, 06 ou 07 suivi de 8 chiffres (ex. 0550 12 34 56), ou fixe (ex. 036 84 12 34). / رقم غير صالح.", 422);
    }

    /// <summary>Affichage local : 0550 12 34 56 / 036 84 12 34.</summary>
    public static string Display(string n) => n.Length switch
    {
        12 => "0" + n.Substring(3, 3) + " " + n.Substring(6, 2) + " " + n.Substring(8, 2) + " " + n.Substring(10, 2), // 213 X XXX XXX → 0X… (mobile)
        11 => "0" + n.Substring(3, 2) + " " + n.Substring(5, 2) + " " + n.Substring(7, 2) + " " + n.Substring(9, 2), // 213 3/4/2 → 03X… (fixe)
        _ => n
    };
}

/// <summary>
/// One field for each column that ReadAsync selects, in the same order. The nullable fields stay
/// null until a send has been attempted.
/// </summary>
public sealed record TrialRegistration(
    string Shop, string Phone, string Activity, DateTimeOffset ConsentAt,
    string? Pending, DateTimeOffset? LastSentAt, DateTimeOffset? LastOkAt, string? LastStatus, int Attempts, string? LastError);

/// <summary>
/// Inscription du propriétaire à l'essai (L.6) : le serveur ENVOIE les coordonnées au service de l'éditeur, il ne CRÉE PAS le compte.
/// L'envoi est mémorisé dans une table (anti-doublon, anti-perte, L.4) et renvoyé jusqu'à ce qu'il passe.
/// Base non prête → aucune inscription, sans erreur.
/// </summary>
public sealed partial class TrialRegistrar(NpgsqlDataSource source, LicenceService licence)
{
    // IF NOT EXISTS : idempotent
    const string Sql = """
        CREATE TABLE IF NOT EXISTS evsaria_l0.trial_registration(
         id smallint PRIMARY KEY CHECK(id=1),shop text NOT NULL,phone text NOT NULL,activity text NOT NULL DEFAULT '',
         consent_at timestamptz NOT NULL,created_at timestamptz NOT NULL DEFAULT now(),updated_at timestamptz NOT NULL DEFAULT now(),
         pending text NULL,last_sent_at timestamptz NULL,last_ok_at timestamptz NULL,last_status text NULL,attempts integer NOT NULL DEFAULT 0,last_error text NULL);
        ALTER TABLE evsaria_l0.trial_registration ADD COLUMN IF NOT EXISTS consent_text text NOT NULL DEFAULT '';
        ALTER TABLE evsaria_l0.trial_registration ADD COLUMN IF NOT EXISTS next_at timestamptz NULL;
        ALTER TABLE evsaria_l0.trial_registration ADD COLUMN IF NOT EXISTS stopped boolean NOT NULL DEFAULT false;
        -- 1.10.33 : jusqu'au 21/10/2026, le service de l'éditeur n'avait pas la route d'inscription et répondait 404 ; ce refus avait
        -- arrêté l'envoi pour de bon. Une inscription arrêtée par CE refus (404 seulement) repart au démarrage ; les autres refus restent arrêtés.
        UPDATE evsaria_l0.trial_registration SET stopped=false,attempts=0,next_at=NULL,last_error=NULL,pending=COALESCE(pending,'quotidien')
         WHERE stopped AND last_error LIKE 'Le service a répondu « 404 »%';
        """;
    /// <summary>
    /// Shared by every send; a request that takes longer than 15 seconds fails.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Stored in consent_text on every save, so the row records which wording the owner agreed to.
    /// </summary>
    public const string ConsentText = "v1 · Votre numéro sert à vous contacter pour l’essai et la licence. / رقمك يستعمل للتواصل معك بخصوص التجربة والرخصة.";
    /// <summary>
    /// A single-slot semaphore, so at most one holder at a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Written once the table exists and read without a lock from requests and background loops,
    /// hence volatile.
    /// </summary>
    volatile bool ready;

    /// <summary>Chemin de la route d'inscription sur le service (défaut « /essai »).</summary>
    public static string Path_
    {
        get
        {
            var p = Environment.GetEnvironmentVariable("EVSARIA_TRIAL_PATH");
            // Unset or empty gives "/essai". A value without a leading slash gets one, so "essai"
            // becomes "/essai".
            if (p is not { Length: > 0 }) return "/essai";
            return p.StartsWith('/') ? p : "/" + p;
        }
    }

    /// <summary>Délai entre deux tentatives d'envoi (défaut 600 s).</summary>
    public static TimeSpan Retry => TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("EVSARIA_TRIAL_RETRY_SECONDS"), out var s) && s > 0 ? s : 600);

    /// <summary>Intervalle du signal de vie (défaut 86400 s).</summary>
    public static TimeSpan Heartbeat => TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("EVSARIA_TRIAL_HEARTBEAT_SECONDS"), out var s) && s > 0 ? s : 86400);

    async Task EnsureAsync(CancellationToken ct)
    {
        // Once the table exists, later calls skip the database round trip.
        if (ready) return;
        // Returns with ready still false, so callers return null or do nothing, and the next call
        // checks again.
        if (!await Evsaria.Postgres.LicenceStore.ReadyAsync(source, ct)) return;
        await using var c = source.CreateCommand(Sql);
        // Every statement in Sql can be repeated safely, so two concurrent first calls do no harm.
        await c.ExecuteNonQueryAsync(ct);
        ready = true;
    }

    public async Task<TrialRegistration?> ReadAsync(CancellationToken ct = default)
    {
        await EnsureAsync(ct);
        if (!ready) return null;
        await using var c = source.CreateCommand("SELECT shop,phone,activity,consent_at,pending,last_sent_at,last_ok_at,last_status,attempts,last_error FROM evsaria_l0.trial_registration WHERE id=1");
        await using var r = await c.ExecuteReaderAsync(ct);
        // No row means the owner has never registered.
        if (!await r.ReadAsync(ct)) return null;
        return new TrialRegistration(r.GetString(0), r.GetString(1), r.GetString(2), r.GetFieldValue<DateTimeOffset>(3),
            r.IsDBNull(4) ? null : r.GetString(4), Ts(5), Ts(6), r.IsDBNull(7) ? null : r.GetString(7), r.GetInt32(8), r.IsDBNull(9) ? null : r.GetString(9));
        // Local helper that maps SQL NULL timestamps to null; it reads from the reader declared
        // above.
        DateTimeOffset? Ts(int i) => r.IsDBNull(i) ? null : r.GetFieldValue<DateTimeOffset>(i);
    }

    public async Task<TrialRegistration?> SaveAsync(string shop, string phone, string? activity, bool consent, CancellationToken ct = default)
    {
        // Input is checked before any database access, so a rejected form leaves the stored row
        // unchanged.
        if (!consent) throw new Evsaria.Core.RuleException("CONSENT_REQUIRED", "Cochez la case : votre numéro sert à vous contacter pour l’essai et la licence. / ضع علامة في الخانة.", 422);
        var name = (shop ?? "").Trim();
        if (name.Length == 0) throw new Evsaria.Core.RuleException("SHOP_REQUIRED", "Nom de la boutique obligatoire. / اسم المحل إلزامي.", 422);
        // The name is capped at 120 characters and the activity at 40, the same cap that
        // SetActivityAsync uses.
        if (name.Length > 120) name = name[..120];
        // Throws RuleException for a missing or malformed number; the canonical form is what is
        // stored and sent.
        var tel = AlgerianPhone.Normalize(phone);
        var act = (activity ?? "").Trim();
        if (act.Length > 40) act = act[..40];
        await EnsureAsync(ct);
        // While the database is not ready, nothing is registered and no error is raised.
        if (!ready) return null;
        // The CHECK(id=1) constraint keeps a single row. A re-registration resets attempts,
        // next_at and stopped, so the retry schedule starts fresh even after sending had been
        // stopped.
        await using (var c = source.CreateCommand("""
            INSERT INTO evsaria_l0.trial_registration(id,shop,phone,activity,consent_at,consent_text,pending) VALUES(1,@s,@p,@a,now(),@ct,'debut')
            ON CONFLICT(id) DO UPDATE SET shop=@s,phone=@p,activity=@a,consent_at=now(),consent_text=@ct,updated_at=now(),next_at=NULL,stopped=false,attempts=0,
              pending='debut'   -- (ré)inscription : le service de l'éditeur ne remplace le numéro que sur un envoi « debut »
            """))
        {
            c.Parameters.AddWithValue("ct", ConsentText); c.Parameters.AddWithValue("s", name); c.Parameters.AddWithValue("p", tel); c.Parameters.AddWithValue("a", act);
            await c.ExecuteNonQueryAsync(ct);
        }
        // Uses CancellationToken.None so that an aborted HTTP request does not cancel the send.
        // The caller does not wait for it.
        _ = Task.Run(() => TickAsync(CancellationToken.None)); // envoi immédiat, hors requête
        // Reads the row back, so the caller sees the stored, truncated values.
        return await ReadAsync(ct);
    }

    /// <summary>Enregistre l'activité choisie ; elle sera communiquée au service au prochain envoi.</summary>
    public async Task SetActivityAsync(string activity, CancellationToken ct = default)
    {
        await EnsureAsync(ct);
        if (!ready) return;
        // Does nothing when the activity is unchanged. COALESCE keeps an existing pending value
        // such as 'debut' instead of replacing it with 'statut'.
        await using var c = source.CreateCommand("UPDATE evsaria_l0.trial_registration SET activity=@a,updated_at=now(),pending=COALESCE(pending,'statut') WHERE id=1 AND activity<>@a");
        c.Parameters.AddWithValue("a", activity.Length > 40 ? activity[..40] : activity);
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Etat de vie envoyé au service de l'éditeur.</summary>
    public static string StatusOf(LicenceStatus st) => st.State switch
    {
        "Trial" => "essai",
        "TrialExpired" => "essai_expire",
        "Active" => "licence",
        "Expired" => "licence_expiree",
        _ => "laboratoire"
    };

    async Task NoteAsync(bool ok, string? error, string status, string ev, CancellationToken ct, bool stop = false)
    {
        // On success, pending and the error state are cleared. On failure, ev is kept as pending
        // and attempts is incremented. The backoff uses the value of attempts before the
        // increment: with the default 600 s, attempts 0 waits 600 s, 1 waits 1200 s, and 5 or more
        // wait 19200 s. The 24 h cap only applies when Retry is larger.
        await using var c = source.CreateCommand(ok
            ? "UPDATE evsaria_l0.trial_registration SET pending=NULL,last_sent_at=now(),last_ok_at=now(),last_status=@st,attempts=0,last_error=NULL,next_at=NULL WHERE id=1"
            : "UPDATE evsaria_l0.trial_registration SET pending=@ev,last_sent_at=now(),attempts=attempts+1,last_error=@e,stopped=@stop,next_at=now()+make_interval(secs=>LEAST(86400,@retry*power(2,LEAST(attempts,5)))) WHERE id=1" // attendre x 2^tentatives, au plus 24 h
        );
        // Retry is passed in seconds because make_interval takes secs.
        c.Parameters.AddWithValue("st", status); c.Parameters.AddWithValue("ev", ev); c.Parameters.AddWithValue("e", (object?)error ?? DBNull.Value); c.Parameters.AddWithValue("stop", stop); c.Parameters.AddWithValue("retry", Retry.TotalSeconds);
        await c.ExecuteNonQueryAsync(ct);
    }

    public void Start(CancellationToken stop)
    {
        _ = Task.Run(async () =>
        {
            // The first tick runs after min(30, Retry) seconds: 30 s by default, or 10 s if Retry
            // is 10 s. After that, ticks are Retry apart. Cancelling stop ends the loop through
            // the caught OperationCanceledException.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, Retry.TotalSeconds)), stop); while (!stop.IsCancellationRequested) { await TickAsync(stop); await Task.Delay(Retry, stop); } }
            catch (OperationCanceledException) { }
        });
    }
}
