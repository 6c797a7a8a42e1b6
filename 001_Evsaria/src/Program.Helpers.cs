using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Documents;
using Evsaria.Postgres;
using Microsoft.AspNetCore.Authentication.Cookies;
using Npgsql;

// Aides des gestionnaires : ce que les parties de Program appellent sans le déclarer.
public partial class Program
{
    /// <summary>Le contexte du serveur en marche (posé par Main), pour les aides statiques.</summary>
    private static ServerContext server = null!;

    /// <summary>La base du dossier de la requête.</summary>
    private static NpgsqlDataSource DataSource() => server.CurrentSource();

    /// <summary>Fenêtres de la création des données d'exemple (écritures antidatées permises).</summary>
    private static Task<JsonObject?> FiscalOutagesAsync(CancellationToken ct) => DemoSeeding.ReadAsync(DataSource(), ct);

    /// <summary>Encaissements, chèques et contre-passations : droit des encaissements.</summary>
    private static void RequireFinanceAccess(HttpContext c) => ApiScope(c).Demand(Permission.Encaissements);

    /// <summary>API : 401/403 en JSON au lieu d'une redirection vers une page.</summary>
    private static Task RedirectToLogin(Microsoft.AspNetCore.Authentication.RedirectContext<CookieAuthenticationOptions> ctx) =>
        Refuse(ctx, 401, "AUTH_REQUIRED", "Connectez-vous d’abord. / سجّل الدخول أولا.");

    private static Task RedirectToAccessDenied(Microsoft.AspNetCore.Authentication.RedirectContext<CookieAuthenticationOptions> ctx) =>
        Refuse(ctx, 403, "FORBIDDEN", "Accès refusé. / الوصول مرفوض.");

    private static Task Refuse(Microsoft.AspNetCore.Authentication.RedirectContext<CookieAuthenticationOptions> ctx, int status, string code, string message)
    {
        if (!ctx.Request.Path.StartsWithSegments("/api")) { ctx.Response.Redirect("/"); return Task.CompletedTask; }
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { code, message });
    }

    /// <summary>Aperçus et rendus HTML renvoyés en JSON.</summary>
    private sealed record TextResult<T>(T Html);
    private sealed record JobStatusResult<TJob, TStatus, TChanged>(TJob Job, TStatus SaleStatus, TChanged Changed);
    private sealed record LoginResult<TOk, TUser, TName, TRole, TChange>(TOk Ok, TUser Username, TName DisplayName, TRole Role, TChange MustChange);

    private sealed partial class ServerContext
    {
        /// <summary>Documents (modèles, impressions, archives) du dossier de la requête.</summary>
        internal DocumentStore DocumentService() => CurrentDocs();

        /// <summary>Le compte de guichet ne produit ni avoir, ni retour, ni relevé.</summary>
        internal static void RejectCounter(HttpContext c)
        {
            if (ApiScope(c).Role == Role.Guichetier)
                throw new RuleException("FORBIDDEN", "Action réservée aux comptes du magasin, pas au guichet. / إجراء مخصص لحسابات المحل، لا للشباك.", 403);
        }

        /// <summary>Attente imposée après des échecs de connexion pour ce compte et cette adresse.</summary>
        internal Task<IResult?> LoginBlocked(HttpContext c)
        {
            var name = c.User.Identity?.Name ?? "";
            var wait = LoginBackoff.Wait(name + "|" + c.Connection.RemoteIpAddress) ?? LoginBackoff.Wait("*|" + c.Connection.RemoteIpAddress);
            return Task.FromResult<IResult?>(wait is { } w
                ? Results.Json(new { code = "LOGIN_WAIT", message = $"Trop d’essais : réessayez dans {Math.Ceiling(w.TotalSeconds)} s. / محاولات كثيرة: أعد المحاولة بعد {Math.Ceiling(w.TotalSeconds)} ثانية.", retryAfter = (int)Math.Ceiling(w.TotalSeconds) }, statusCode: 429)
                : null);
        }

        /// <summary>Le vendeur de départ a encore 0000, délai de grâce écoulé.</summary>
        internal Task<bool> SellerUsesDefaultPassword() =>
            Task.FromResult(accounts.Has("vendeur") && accounts.StillDefault("vendeur")
                            && SellerDefault.DaysLeft(Environment.GetEnvironmentVariable("EVSARIA_KEY_DIRECTORY"), DateTimeOffset.UtcNow) <= 0);

        /// <summary>Premier lancement fait : un responsable nommé existe dans la base.</summary>
        internal async Task<bool> SetupDoneAsync() =>
            (await TrustedDevices.ActiveUsersAsync(source, LabIds.Tenant, default)).Any(u => u.Role == "Manager");

        /// <summary>Des comptes nommés existent dans la base.</summary>
        internal async Task<bool> NamedAccountsExistAsync(CancellationToken ct) =>
            (await TrustedDevices.ActiveUsersAsync(source, LabIds.Tenant, ct)).Count > 0;

        /// <summary>Réglages du premier lancement (« setup.state ») : la valeur v, ou null.</summary>
        internal async Task<JsonNode?> SettingsAsync(CancellationToken ct)
        {
            var scope = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Manager, null);
            var docs = await new Commerce(routed, TimeProvider.System, null).TradeDocsAsync(scope, "setup.state", ct);
            var item = docs.TryGetValue("setup.state", out var items) ? items.FirstOrDefault() : null;
            if (item is null || item.Data.ValueKind != JsonValueKind.Object) return null;
            var v = item.Data.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object && d.TryGetProperty("v", out var inner) ? inner
                : item.Data.TryGetProperty("v", out var raw) ? raw : default;
            return v.ValueKind == JsonValueKind.Undefined ? null : JsonNode.Parse(v.GetRawText());
        }

        /// <summary>Ce qui attend le responsable : premier lancement, vendeur de départ, code de récupération.</summary>
        internal async Task<object> PendingAsync() => new
        {
            setup = await SetupPendingAsync(default),
            sellerDefault = accounts.Has("vendeur") && accounts.StillDefault("vendeur"),
            recovery = recovery.Available && recovery.LastDone(DateTimeOffset.UtcNow) is null ? null : recovery.LastDone(DateTimeOffset.UtcNow),
        };

        internal Task AuditAsync(Guid userId, string text)
        {
            Console.WriteLine($"{DateTimeOffset.Now:O} audit {userId} : {text}");
            return Task.CompletedTask;
        }

        private struct JsonBody { public JsonElement Root; }
        private static string? getText(string name, ref JsonBody body) => StringProperty(body.Root, name);
    }
}
