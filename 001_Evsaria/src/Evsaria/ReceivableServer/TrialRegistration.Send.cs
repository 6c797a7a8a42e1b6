/*
 * Sends one trial-registration event per tick to the licence service. It reads the single row id=1
 * of evsaria_l0.trial_registration and picks the pending event, or the daily "quotidien" signal
 * once Heartbeat has elapsed since the last success. It then gathers the registration, the licence
 * row and the licence status, and POSTs them as JSON. Each outcome that reaches the service, or
 * finds no service address, goes through NoteAsync with a success flag, a message and, for
 * refusals, a stop flag. The gate semaphore keeps ticks from overlapping.
 */
using System.Net.Http.Json;
using Evsaria.Postgres;

namespace Evsaria.ReceivableServer;

/// <summary>
/// L'envoi de l'inscription à l'essai : l'événement en attente (« debut », « statut »…) ou, une fois
/// par Heartbeat, le signal de vie « quotidien », POSTé à &lt;URL du service de licences&gt;&lt;Path_&gt;.
/// Un refus du service (4xx) arrête l'envoi ; une panne est réessayée plus tard (NoteAsync).
/// </summary>
public sealed partial class TrialRegistrar
{
    public async Task TickAsync(CancellationToken ct)
    {
        // WaitAsync(0) does not wait: when another tick holds the gate, this one returns at once
        // instead of queueing behind it.
        if (!await gate.WaitAsync(0, ct)) return;
        try
        {
            await EnsureAsync(ct);
            if (!ready) return;
            string? ev; bool due;
            // Column 2 is true when next_at is unset or already passed. Column 3 is true when
            // there was never a success or the last one is older than Heartbeat; e.g. with a
            // one-day Heartbeat and last_ok_at 25 hours ago it is true.
            await using (var c = source.CreateCommand("SELECT pending, stopped, next_at IS NULL OR next_at<=now(), last_ok_at IS NULL OR last_ok_at<=now()-make_interval(secs=>@hb) FROM evsaria_l0.trial_registration WHERE id=1"))
            {
                c.Parameters.AddWithValue("hb", Heartbeat.TotalSeconds);
                await using var r = await c.ExecuteReaderAsync(ct);
                // No row, a stopped registration or a next_at still in the future ends the tick
                // without sending anything.
                if (!await r.ReadAsync(ct) || r.GetBoolean(1) || !r.GetBoolean(2)) return;
                ev = r.IsDBNull(0) ? null : r.GetString(0);
                due = r.GetBoolean(3);
            }
            // A pending event takes priority over the daily signal; with nothing pending and the
            // heartbeat not due, nothing is sent.
            ev ??= due ? "quotidien" : null;
            if (ev is null) return;
            var reg = await ReadAsync(ct);
            var row = await LicenceStore.ReadAsync(source, ct);
            if (reg is null || row is null) return;
            var st = await licence.StatusAsync(false, ct);
            var status = StatusOf(st);
            if (licence.UrlOf(row) is not { Length: > 0 } url)
            {
                await NoteAsync(false, "Aucune adresse du service de l'éditeur.", status, ev, ct);
                return;
            }
            try
            {
                using var resp = await http.PostAsJsonAsync(url.TrimEnd('/') + Path_, new
                {
                    evenement = ev, installation = st.InstallationCode, boutique = reg.Shop, telephone = reg.Phone, activite = reg.Activity,
                    consentement = ConsentText, consentementLe = reg.ConsentAt, statut = status, version = Evsaria.Server.Updater.CurrentVersion,
                }, ct);
                if (resp.IsSuccessStatusCode) await NoteAsync(true, null, status, ev, ct);
                else
                {
                    var code = (int)resp.StatusCode;
                    // Client errors set stop, except 408 and 429, which stay retryable like 5xx;
                    // e.g. 403 stops further sends, while 429 or 503 do not.
                    await NoteAsync(false, $"Le service a répondu « {code} »", status, ev, ct, stop: code is >= 400 and < 500 and not 408 and not 429);
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Network failures and HTTP timeouts are noted as a failed attempt only while ct
                // is not cancelled; a cancellation of ct itself propagates out of TickAsync.
                await NoteAsync(false, e.Message, status, ev, ct);
            }
        }
        catch (Npgsql.NpgsqlException e) { Console.Error.WriteLine("Inscription à l'essai : " + e.Message); }
        finally { gate.Release(); }
    }
}
