/*
 * Scans the fiscal chain for entries recorded well after their own timestamp, excusing those
 * created during declared outage windows, and counts a module's rows across documents and
 * dedicated tables. It also holds small helpers: a report-id predicate, a hook that adds notices
 * to a successful response, the pair of scheduled job delegates, and request records. PostgreSQL
 * errors are swallowed, so a query yields a partial or empty result rather than failing.
 */
using System.Text.Json.Nodes;
using Npgsql;
using Evsaria.Core;
using Evsaria.Application;
using static Evsaria.Server.Incidents;

public partial class Program
{
    // Écritures de la chaîne fiscale horodatées plus de 5 minutes avant leur enregistrement, hors fenêtres de panne déclarées
    static async Task<List<object>> LateChainEntriesAsync(CancellationToken ct)
    {
        var found = new List<object>();
        try
        {
            var outages = await FiscalOutagesAsync(ct);
            var windows = new List<(DateTime from, DateTime to)>();
            if (outages?["windows"] is JsonArray list)
            {
                foreach (var w in list)
                {
                    // Each window is widened by 5 seconds on both sides, and a window without
                    // "fin" runs one day past its start: debut 10:00:00 gives 09:59:55 to 10:00:05
                    // the next day.
                    if (ParseInstant(w?["debut"]) is { } debut)
                        windows.Add((debut.UtcDateTime.AddSeconds(-5),
                            (ParseInstant(w?["fin"]) ?? debut.AddDays(1)).UtcDateTime.AddSeconds(5)));
                }
            }
            // Skips seq 0 and keeps at most the 200 most recently created late rows; windows are
            // applied after the limit, so fewer may be returned.
            await using var cmd = DataSource().CreateCommand(
                "SELECT series,number,at,created_at FROM evsaria_l0.fiscal_chain WHERE seq>0 AND at<created_at-interval '5 minutes' ORDER BY created_at DESC LIMIT 200");
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                // The stored value is labelled UTC without conversion, matching the UTC window
                // bounds.
                var created = DateTime.SpecifyKind(rd.GetDateTime(3), DateTimeKind.Utc);
                // An entry is excused by its creation time, not its timestamp, with both window
                // bounds inclusive.
                if (!windows.Any(w => created >= w.from && created <= w.to))
                    found.Add(new
                    {
                        series = rd.GetString(0),
                        number = rd.GetString(1),
                        at = new DateTimeOffset(DateTime.SpecifyKind(rd.GetDateTime(2), DateTimeKind.Utc)),
                        createdAt = new DateTimeOffset(created),
                    });
            }
        }
        catch (PostgresException) { }
        return found;
    }

    // Nombre de lignes rattachées à un module : documents par préfixe de kind, puis tables dédiées
    static async Task<long> CountTrackedAsync(string tr, Dictionary<string, (string[] kinds, string[] tables)> pre, CancellationToken ct)
    {
        // An unknown module counts as zero without opening a connection.
        if (!pre.TryGetValue(tr, out var p)) return 0L;
        long n = 0L;
        await using var cn = await DataSource().OpenConnectionAsync(ct);
        foreach (var e in p.kinds)
        {
            try
            {
                // One connection serves every count; kinds ending in .settings or ._order and the
                // listed kinds are excluded.
                await using var q = new NpgsqlCommand(
                    "SELECT count(*) FROM evsaria_l0.trade_docs WHERE kind LIKE @k AND NOT (kind LIKE '%.settings' OR kind LIKE '%.\\_order' ESCAPE '\\' OR kind IN ('setup.state','users.profiles','al.scales','prod.postes','sv.tpl','fiscal.timbre-prevu'))", cn);
                // Underscores are escaped so LIKE matches them literally, and the trailing % makes
                // a prefix match: "sv_x" becomes "sv\_x%".
                q.Parameters.AddWithValue("k", e.Replace("_", "\\_") + "%");
                n += Convert.ToInt64(await q.ExecuteScalarAsync(ct));
            }
            catch (PostgresException) { }
        }
        foreach (var t in p.tables)
        {
            try
            {
                // A table whose count fails adds nothing to the total.
                await using var q = new NpgsqlCommand("SELECT count(*) FROM evsaria_l0." + t, cn);
                n += Convert.ToInt64(await q.ExecuteScalarAsync(ct));
            }
            catch (PostgresException) { }
        }
        return n;
    }

    static bool IsOtherVersion(string l, string ofVers) => l != ofVers;

    static Func<Report, bool> SameReport(Report rep) => x => x.Id == rep.Id;

    static void AttachNotices(HttpContext ctx, List<string> notices) =>
        ctx.Response.OnStarting(() =>
        {
            // Notices are deduplicated, joined with " · " and percent-encoded, and only sent when
            // the status is below 300.
            if (notices.Count > 0 && ctx.Response.StatusCode < 300)
                ctx.Response.Headers["X-Evsaria-Notice"] = Uri.EscapeDataString(string.Join(" · ", notices.Distinct()));
            return Task.CompletedTask;
        });

    /// <summary>
    /// Both jobs receive the application's stopping token.
    /// </summary>
    static (Func<Task> priceChanges, Func<Task> ticketStamp) DueJobs(Commerce due, Scope sys, WebApplication app) =>
        (() => due.ApplyPriceChangesAsync(sys, app.Lifetime.ApplicationStopping),
         () => due.ApplyDueTicketStampAsync(sys, app.Lifetime.ApplicationStopping));
}

public sealed record Command<T>(Guid CommandId, T Request);
public sealed record TrustedRevoke(Guid? Id);
public sealed record IncidentSetting(bool? Actif);
public sealed record IncidentReport(string Texte, string Telephone, string? Ecran, string? Langue);
public sealed record Login(string Username, string Password, bool? Remember = null);
