/*
 * Static helpers for HTTP request handling: they gate requests, read per-request state and turn
 * failures into status codes or rule errors. Several of them read the same request items
 * ("distant", "demoSeeding", "mcpreview_poste") but never set them. The Require* helpers throw a
 * RuleException carrying a code, a French/Arabic message and an HTTP status. ApiScope also writes
 * the poste and cash confirmation into Commerce as a side effect. IncidentEventAsync runs its
 * checks in order: media type, declared size, remote authentication and rate limits, then a
 * bounded body read before it records the incident.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Server;

public partial class Program
{
    /// <summary>Whether the required Accept-Language value accepts this language</summary>
    private static bool AcceptsLanguage(string header, string tag)
    {
        // Each comma-separated item matches when its tag equals the given tag, ignoring case. The
        // item is refused only if a q value parses to zero or less. For example, "fr;q=0, ar"
        // rejects "fr" and accepts "ar" because "ar" has no q. A q that does not parse counts as
        // accepted.
        return header.Split(',').Select(part => part.Trim()).Any(item =>
        {
            var pieces = item.Split(';');
            if (!pieces[0].Trim().Equals(tag, StringComparison.OrdinalIgnoreCase)) return false;
            var q = pieces.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("q=", StringComparison.OrdinalIgnoreCase));
            return q == null || !double.TryParse(q[2..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value > 0;
        });
    }

    /// <summary>API paths whose writes are allowed through this check.</summary>
    internal static bool IsFriseFreeWrite(PathString path)
    {
        // StartsWithSegments compares whole segments, so "/api/licence/x" matches and
        // "/api/licences" does not.
        return path.StartsWithSegments("/api/comptes-de-depart")
               || path.StartsWithSegments("/api/trusted-devices/revoke")
               || path.StartsWithSegments("/api/stations/revoke")
               || path.StartsWithSegments("/api/changement-pc/garder-ce-pc")
               || path.StartsWithSegments("/api/licence")
               || path.StartsWithSegments("/api/mises-a-jour")
               || path.StartsWithSegments("/api/acces-distant")
               || path.StartsWithSegments("/api/incidents/reglage");
    }

    /// <summary>True for a request that is not marked remote and comes from a loopback address</summary>
    internal static bool IsLocalRequest(HttpContext c)
    {
        // The "distant" item overrides the address, so a request marked remote is never local even
        // from 127.0.0.1. A missing remote address gives false.
        return !c.Items.ContainsKey("distant")
               && c.Connection.RemoteIpAddress is { } address
               && IPAddress.IsLoopback(address);
    }

    internal static string DevicePosteCookie(HttpContext c)
    {
        // The request item takes precedence over the cookie. The result is "" when neither is
        // present.
        return c.Items["mcpreview_poste"] as string ?? c.Request.Cookies["mcpreview_poste"] ?? "";
    }

    /// <summary>Reads one string property, or null when absent or not a string</summary>
    private static string? StringProperty(JsonElement o, string k)
    {
        return o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    /// <summary>True only for a JSON boolean true</summary>
    internal static bool IsTrue(JsonNode? n)
    {
        // A string "true" or the number 1 gives false, because TryGetValue<bool> fails on them.
        return n is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
    }

    /// <summary>Stamps the end of the last open window of a seeding state</summary>
    internal static void CloseLastWindow(JsonObject s)
    {
        // Only the last window is changed, and only while its "fin" is null or absent. An already
        // closed window keeps its timestamp.
        if (s["windows"] is JsonArray windows && windows.Count > 0)
        {
            if (windows[windows.Count - 1] is JsonObject last && last["fin"] == null)
            {
                last["fin"] = DateTimeOffset.UtcNow.ToString("o");
            }
        }
    }

    internal static string SeedingStatus(JsonObject? s)
    {
        // A null object or a missing status both give "".
        return s?["status"]?.ToString() ?? "";
    }

    /// <summary>A seeding marked in progress while nothing is running anymore</summary>
    internal static bool IsSeedingOrphaned(JsonObject? s)
    {
        // The stored state alone cannot show this; the process-wide DemoSeeding.Running flag is
        // what tells an orphan from a live run.
        return SeedingStatus(s) == "en_cours" && !DemoSeeding.Running;
    }

    internal static DateTimeOffset? ParseInstant(JsonNode? n)
    {
        var text = n?.ToString();
        // AssumeUniversal reads text without an offset as UTC. Null or unparseable text gives null
        // instead of throwing.
        if (text == null || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var instant))
        {
            return null;
        }
        return instant;
    }

    internal static void RequireDemoSeedingRequest(HttpContext c)
    {
        if (!c.Items.ContainsKey("demoSeeding"))
        {
            throw new RuleException(
                "DEMO_CLOCK_OFF",
                "Cette demande n’appartient pas à la création des données d’exemple en cours (session ou jeton absent). / هذا الطلب لا ينتمي إلى إنشاء بيانات المثال الجاري.", 409);
        }
    }

    internal static void RequireLocalStation(HttpContext c)
    {
        if (c.Items.ContainsKey("distant"))
        {
            throw new RuleException(
                "REMOTE_FORBIDDEN",
                "Opération à faire depuis un poste du magasin, pas à distance. / تتم هذه العملية من جهاز في المحل، لا عن بعد.", 403);
        }
    }

    /// <summary>Station type (pos/electro) recorded per poste device-state</summary>
    internal static string NormalizeStationType(string? type)
    {
        // "tech" and "reparation" both map to "electro", and null or "" maps to "". Any other
        // value passes through unchanged, e.g. "pos" stays "pos".
        switch (type)
        {
            case "tech":
            case "reparation":
                return "electro";
            case "":
            case null:
                return "";
            default:
                return type;
        }
    }

    /// <summary>Reads a layout's label (raw key when unknown)</summary>
    internal static string LayoutLabel(string k)
    {
        // An unknown key falls back to the key itself, so the caller always gets a displayable
        // string.
        return WholesaleRules.Layouts.FirstOrDefault(l => l.Key == k)?.Label ?? k;
    }

    /// <summary>Reads one layout choice from the app-config object, or null</summary>
    private static string? LayoutChoice(JsonElement config, string key)
    {
        // A property that exists but is neither a string nor null makes GetString throw instead of
        // returning null.
        return config.ValueKind == JsonValueKind.Object && config.TryGetProperty(key, out var e) ? e.GetString() : null;
    }

    /// <summary>No-store page response</summary>
    internal static IResult PageNoStore(HttpContext c, string html)
    {
        c.Response.Headers.CacheControl = "no-store";
        return Results.Content(html, "text/html; charset=utf-8");
    }

    /// <summary>
    /// A fiscal initialisation takes no parameters: a query string is refused
    /// instead of being ignored.
    /// </summary>
    internal static void RequireFiscalInitializationRequest(HttpContext c)
    {
        // The permission demand runs before the query check, so a caller without Encaissements
        // hits that first, even when a query string is present.
        ApiScope(c).Demand(Permission.Encaissements);
        if (c.Request.Query.Count > 0)
        {
            throw new RuleException(
                "INVALID_REQUEST",
                "Aucun paramètre attendu. / لا ينتظر أي معامل.", 400);
        }
        // no-store is set only once both checks have passed.
        c.Response.Headers.CacheControl = "no-store";
    }

    /// <summary>
    /// The per-request session scope: the poste from the request items or the
    /// device cookie, the cash-close confirmation header, and the role the
    /// user's claims carry.
    /// </summary>
    internal static Scope ApiScope(HttpContext c)
    {
        // Same precedence as DevicePosteCookie, but this gives null instead of "" when neither
        // source is present.
        Commerce.CurrentPoste.Value = (c.Items["mcpreview_poste"] as string) ?? c.Request.Cookies["mcpreview_poste"];
        // Only the exact value "1" confirms; a missing header or any other value gives false.
        Commerce.CashConfirmed.Value = c.Request.Headers["X-Evsaria-Cash-Confirm"] == "1";
        return ScopeClaims.From(c.User);
    }

    /// <summary>
    /// Recognises the store DB's fiscal defenses (SQLSTATE P0001) anywhere along
    /// the exception chain: immutable fields, retention and the fiscal chain each
    /// carry their own stable code.
    /// </summary>
    internal static (string Code, string Message)? FiscalStorageRejection(Exception error)
    {
        // Walks the InnerException chain, and the first matching PostgreSQL error wins.
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            if (e is Npgsql.PostgresException { SqlState: "P0001" } pg && pg.MessageText != null)
            {
                var m = pg.MessageText;
                if (m.StartsWith("FISCAL_IMMUTABLE") || m.StartsWith("FISCAL_RETENTION") || m.StartsWith("FISCAL_CHAIN"))
                {
                    // The code is the text before the first colon and the detail is the text after
                    // it. For example, "FISCAL_CHAIN: broken" gives code "FISCAL_CHAIN" and detail
                    // "broken".
                    var code = m[..m.IndexOf(':')];
                    var noStore = m[(m.IndexOf(':') + 1)..].Trim();
                    // FISCAL_IMMUTABLE falls through to the last branch.
                    var message = code == "FISCAL_RETENTION"
                        ? "تحفظ الوثائق الجبائية 10 سنوات: الحذف مرفوض."
                        : code == "FISCAL_CHAIN"
                            ? "سلسلة السلامة لا تعدل."
                            : "وثيقة جبائية مصادق عليها: الرقم والتاريخ والمبالغ والأسطر لا تعدل (الإلغاء أو التخفيض فقط).";
                    return (code, noStore + " / " + message);
                }
            }
        }
        return null;
    }

    internal static async Task<IResult> IncidentEventAsync(HttpContext c, string type)
    {
        if (c.Request.ContentType == null || !c.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        {
            return Results.StatusCode(415);
        }
        // This only catches a declared Content-Length. A body without one is caught by the byte
        // count after reading.
        if (c.Request.ContentLength is > 16 * 1024)
        {
            return Results.StatusCode(413);
        }
        // Remote callers must be authenticated; local callers may post anonymously.
        if (c.Items.ContainsKey("distant")
            && c.User.Identity?.IsAuthenticated != true)
        {
            return Results.StatusCode(403);
        }
        var client = c.Connection.RemoteIpAddress?.ToString() ?? "?";
        // Two limits: 30 keyed by type and client address, and 120 keyed by type across all
        // clients. Because || short-circuits, the shared key is not consulted once the per-client
        // check fails.
        if (!Incidents.Allow(type + "|" + client, 30) || !Incidents.Allow("*|" + type, 120))
        {
            return Results.StatusCode(429);
        }
        try
        {
            // The buffer is one byte longer than the limit. A body of exactly 16384 bytes fits,
            // while any longer body fills the extra byte and yields 413.
            var buf = new byte[16385];
            var n = 0;
            int r;
            // The loop ends at end of stream or when the buffer is full, and client disconnection
            // cancels the read.
            while (n < buf.Length && (r = await c.Request.Body.ReadAsync(buf.AsMemory(n), c.RequestAborted)) > 0)
            {
                n += r;
            }
            if (n > 16 * 1024)
            {
                return Results.StatusCode(413);
            }
            // Only the first n bytes are parsed, so the unused buffer tail is ignored.
            using var doc = System.Text.Json.JsonDocument.Parse(buf.AsMemory(0, n));
            var root = doc.RootElement;

            string Str(string k) =>
                root.TryGetProperty(k, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString()! : "";
            // Str gives "" for absent or non-string fields. An empty code is recorded as "Erreur".
            var code = Str("code"); if (code.Length == 0) code = "Erreur";
            Incidents.Record(type, code, Str("lieu"), Str("message"), Str("detail"));
            return Results.NoContent();
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON answers 400 without recording anything.
            return Results.BadRequest();
        }
    }

    /// <summary>Store-admin only; otherwise 403 with the given message</summary>
    internal static void RequireAdmin(Scope s, string message)
    {
        // Only the role is checked, so an admin passes whatever permissions the scope carries.
        if (s.Role != Role.Admin) throw new RuleException("FORBIDDEN", message, 403);
    }

    /// <summary>Who may build and send any document (print, send or PDF attachment)</summary>
    internal static bool CanPrintDocuments(Scope s)
    {
        // Admin passes on role alone; anyone else needs at least one of the four permissions.
        return s.Role == Role.Admin || s.Can(Permission.Devis) || s.Can(Permission.CommandesClient)
               || s.Can(Permission.Clients) || s.Can(Permission.Encaissements);
    }

    internal static void RequirePrintDocuments(Scope s)
    {
        if (!CanPrintDocuments(s)) throw new RuleException("FORBIDDEN", "PDF et envoi des documents réservés au responsable et aux comptes qui gèrent devis, commandes, clients ou encaissements. / PDF وإرسال الوثائق مخصصان للمسؤول وللحسابات التي تسير العروض أو الطلبيات أو الزبائن أو التحصيل.", 403);
    }

    internal static void RequireAdmin(Scope s)
    {
        // Same admin rule as the overload above, with a fixed licence message.
        if (s.Role != Role.Admin) throw new RuleException("FORBIDDEN", "La licence se gère par le responsable. / الرخصة يديرها المسؤول.", 403);
    }
}
