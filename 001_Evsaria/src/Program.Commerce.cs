/*
 * Exposes the commerce HTTP handlers and the server-wide state behind them. Each handler resolves
 * the caller's scope with ApiScope, runs any finance or permission check, rejects a missing
 * command body with a 400 RuleException, and then forwards the command id and request to the
 * Commerce service. ServerContext holds the data sources, licence and trial services, dossier hub
 * and listening settings for the running server. Its helpers enforce the licence's per-poste
 * limit, report remote-access rights, configure Kestrel and the session cookie, and enumerate
 * dossiers. Its fields start as null! and must be assigned before any of these helpers runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Documents;
using Evsaria.Postgres;
using Evsaria.Server;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Npgsql;

public partial class Program
{
    /// <summary>
    /// Response row pairing a ticket id with the id and number of the invoice linked to it;
    /// GetTicketInvoiceLinks builds it from the service's dictionary entries.
    /// </summary>
    private sealed record TicketInvoiceLink(Guid TicketId, Guid InvoiceId, string Number);

    private static async Task<IResult> PostPosteCode(PosteCodeRequest? r, HttpContext c, Commerce svc, CancellationToken ct)
    {
        var scope = ApiScope(c);
        // The poste comes from the body when it is not blank, then from the request item
        // CheckPosteAsync may have set earlier in this request, then from the cookie, and
        // otherwise is empty.
        var poste = !string.IsNullOrWhiteSpace(r?.Poste)
            ? r!.Poste
            : c.Items["mcpreview_poste"] as string ?? c.Request.Cookies["mcpreview_poste"] ?? "";
        return Results.Ok(new { poste = await svc.SetPosteCodeAsync(scope, poste, r?.Code ?? "", ct) });
    }

    private static Task<TicketInvoice> PostCancelTicketInvoice(Command<CancelTicketInvoice>? cmd, HttpContext c, Commerce svc, CancellationToken ct)
    {
        // A null command and a command with a null Request are both refused here, before the
        // service is called.
        if (cmd?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.CancelTicketInvoiceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
    }

    private static Task<IReadOnlyList<TicketCandidate>> GetTicketCandidates(DateOnly from, DateOnly to, string? q, Guid? customerId, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.TicketCandidatesAsync(ApiScope(c), from, to, q, customerId, ct);

    private static Task<DocSettingsView> GetDocSettings(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.DocSettingsAsync(ApiScope(c), ct);

    private static Task<DocSettingsView> PostSaveDocSettings(Command<SaveDocSettings>? cmd, HttpContext c, Commerce svc, CancellationToken ct)
    {
        if (cmd?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.SaveDocSettingsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
    }

    private static string[] GetPreviewKinds() => DocumentStore.PreviewKinds;

    private static IResult GetAmountInWords(long minor)
    {
        // The range is checked in minor units, inclusive at both ends: 0 and 99_999_999_999_999
        // pass, while -1 or 100_000_000_000_000 raise INVALID_MONEY with status 422.
        if (minor >= 0 && minor <= 99_999_999_999_999L)
            return Results.Ok(new { fr = StyledDocs.WordsFr(minor), ar = StyledDocs.WordsAr(minor) });
        throw new RuleException("INVALID_MONEY", "Montant invalide. / المبلغ غير صالح.", 422);
    }

    private static Task<object> GetMentionsCheck(Guid? customerId, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.MentionsCheckAsync(ApiScope(c), customerId, ct);

    private static Task<object> GetCustomerIdAlerts(HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.CustomerIdAlertsAsync(ApiScope(c), ct);

    private static Task<Proforma> PostIssueProforma(Command<IssueProforma>? cmd, HttpContext c, Commerce svc, CancellationToken ct)
    {
        if (cmd?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.IssueProformaAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
    }

    private static async Task<IResult> GetProforma(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        Results.Ok(new { proforma = await svc.ProformaAsync(ApiScope(c), id, ct) });

    private static Task<object> GetRecapCandidates(Guid customerId, DateOnly from, DateOnly to, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RecapCandidatesAsync(ApiScope(c), customerId, from, to, ct);

    private static Task<Sale> PostCreateRecap(Command<CreateRecap>? cmd, HttpContext c, Commerce svc, CancellationToken ct)
    {
        if (cmd?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.CreateRecapAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
    }

    private static Task<RecapAlert> GetRecapAlert(string? month, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.RecapAlertAsync(ApiScope(c), month, ct);

    private static async Task<IResult> GetRecap(Guid saleId, HttpContext c, Commerce svc, CancellationToken ct) =>
        Results.Ok(new { recap = await svc.RecapAsync(ApiScope(c), saleId, ct) });

    private static Task<TicketInvoice> PostCreateTicketInvoice(Command<CreateTicketInvoice>? cmd, HttpContext c, Commerce svc, CancellationToken ct)
    {
        if (cmd?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.CreateTicketInvoiceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
    }

    private static Task<IReadOnlyList<TicketInvoice>> GetTicketInvoices(Guid? customerId, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.TicketInvoicesAsync(ApiScope(c), customerId, ct);

    private static async Task<TicketInvoiceLink[]> GetTicketInvoiceLinks(string? ids, HttpContext c, Commerce svc, CancellationToken ct)
    {
        // Empty entries are dropped before Take, so "a,,b" counts as two entries. The 500 cap
        // applies before parsing, so entries that fail to parse still use up places. They become
        // Guid.Empty and are filtered out: "a,b" with only b valid yields one id.
        var wanted = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Take(500)
            .Select(x => Guid.TryParse(x, out var parsed) ? parsed : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .ToArray();
        var links = await svc.TicketInvoiceLinksAsync(ApiScope(c), wanted, ct);
        // Each dictionary key is the ticket id; its value tuple carries the invoice id first and
        // the number second.
        return links.Select(kv => new TicketInvoiceLink(kv.Key, kv.Value.Item1, kv.Value.Item2)).ToArray();
    }

    private static Task<TicketInvoice> GetTicketInvoice(Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.TicketInvoiceAsync(ApiScope(c), id, ct);

    private static Task<SalesChainView> GetSalesChain(string kind, Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.SalesChainAsync(ApiScope(c), kind, id, ct);

    private static Task<SalesChainPlan> PostPreviewSalesChain(SalesChainEdit request, HttpContext c, Commerce svc, CancellationToken ct) =>
        svc.PreviewSalesChainAsync(ApiScope(c), request, ct);

    private static Task<CustomerChequeRepresentation> PostRepresentCustomerCheque(Command<RepresentCustomerCheque>? command, HttpContext c, Commerce svc, CancellationToken ct)
    {
        // The finance access check runs ahead of request validation, so it is applied even when
        // the body is empty.
        RequireFinanceAccess(c);
        if (command?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.RepresentCustomerChequeAsync(ApiScope(c), command.CommandId, command.Request, ct);
    }

    private static Task<CustomerChequeRejection> PostRejectCustomerCheque(Command<RejectCustomerCheque>? command, HttpContext c, Commerce svc, CancellationToken ct)
    {
        RequireFinanceAccess(c);
        if (command?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.RejectCustomerChequeAsync(ApiScope(c), command.CommandId, command.Request, ct);
    }

    private static Task<IReadOnlyList<ChequePaymentSuccessor>> GetChequePaymentSuccessors(Guid id, Guid paymentId, HttpContext c, Commerce svc, CancellationToken ct)
    {
        RequireFinanceAccess(c);
        return svc.ChequePaymentSuccessorsAsync(ApiScope(c), id, paymentId, ct);
    }

    private static Task<CustomerPaymentReversal> PostReverseCustomerPayment(Command<ReverseCustomerPayment>? command, HttpContext c, Commerce svc, CancellationToken ct)
    {
        RequireFinanceAccess(c);
        if (command?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.ReverseCustomerPaymentAsync(ApiScope(c), command.CommandId, command.Request, ct);
    }

    private static Task<IReadOnlyList<CustomerPaymentReversal>> GetCustomerPaymentReversals(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
    {
        RequireFinanceAccess(c);
        return svc.CustomerPaymentReversalsAsync(ApiScope(c), id, ct);
    }

    private static Task<PosReturnReversal> PostReversePosReturn(Command<ReversePosReturn>? command, HttpContext c, Commerce svc, CancellationToken ct)
    {
        // The PosReturns permission is demanded first, then finance access; the scope is rebuilt
        // for the service call.
        ApiScope(c).Demand(Permission.PosReturns);
        RequireFinanceAccess(c);
        if (command?.Request is null)
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        return svc.ReversePosReturnAsync(ApiScope(c), command.CommandId, command.Request, ct);
    }

    private static Task<IReadOnlyList<PosReturnReversal>> GetPosReturnReversals(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
    {
        // The same two checks as the reversal post, in the same order, guard reading past
        // reversals.
        ApiScope(c).Demand(Permission.PosReturns);
        RequireFinanceAccess(c);
        return svc.PosReturnReversalsAsync(ApiScope(c), id, ct);
    }

    private static string? AuthorityCertificatePath()
    {
        var cert = Environment.GetEnvironmentVariable("EVSARIA_HTTPS_CERT_PATH");
        // An unset or empty variable means there is no authority certificate path, and null is
        // returned.
        if (string.IsNullOrEmpty(cert))
            return null;
        // The authority file sits beside the HTTPS certificate; a relative cert path resolves
        // against the current directory, so certs/server.pfx run from /app gives
        // /app/certs/autorite-evsaria.cer.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cert))!, "autorite-evsaria.cer");
    }

    /// <summary>
    /// Dossier 1 is never counted as an extra, and archived ones are excluded: Numero 3 unarchived
    /// gives true, Numero 3 archived gives false.
    /// </summary>
    private static bool IsOpenExtraDossier(DossierInfo d) => d.Numero > 1 && !d.Archive;

    private static int DossierNumber(DossierInfo d) => d.Numero;

    private sealed partial class ServerContext
    {
        /// <summary>
        /// Main database pool; ClearPools empties it alongside documentSource, and the licence and
        /// poste records are read from it.
        /// </summary>
        public NpgsqlDataSource source = null!;
        public TrialRegistrar trial = null!;
        public LicenceService licence = null!;
        public NpgsqlDataSource documentSource = null!;
        public DossierHub hub = null!;
        public CabinetRegistry cabinet = null!;
        public int labPort;
        /// <summary>
        /// Zero or less means no second loopback listener is opened.
        /// </summary>
        public int remotePort;
        /// <summary>
        /// When set, ConfigureKestrel also listens on lanAddress:lanPort over HTTPS and refuses to
        /// start without a certificate file.
        /// </summary>
        public bool lanMode;
        public IPAddress lanAddress = null!;
        public int lanPort;
        public LabSessions sessions = null!;
        /// <summary>
        /// Null means no remote access is set up, which RemoteStillAllowedAsync treats as allowed.
        /// </summary>
        public RemoteAccess? remote;
        public bool lanAny;
        public WebApplication app = null!;
        public LabAccounts accounts = null!;
        public IFileProvider webRoot = null!;
        public FileExtensionContentTypeProvider contentTypes = null!;
        public Updater updater = null!;
        public string connection = null!;
        public IStore routed = null!;
        public Recovery recovery = null!;
        public Pairings pairings = null!;
        public PcChange pcChange = null!;
        public MailService mailService = null!;
        public string? remoteIssue;
        public string? remoteService;
        public string[] trades = null!;

        internal async Task<Incidents.Context?> IncidentContextAsync(CancellationToken ct)
        {
            // Without a licence row there is nothing to identify the installation, so no incident
            // context is produced.
            var row = await LicenceStore.ReadAsync(source, ct);
            if (row is null)
                return null;
            var registration = await trial.ReadAsync(ct);
            var installation = LicenceCodes.InstallationCode(row.InstallId);
            var shop = registration?.Shop;
            var phone = registration?.Phone;
            var activity = registration?.Activity;
            var dossiers = Incidents.Dossiers;
            // When no dossier counter delegate is registered, a single dossier is assumed.
            var count = dossiers != null ? await dossiers(ct) : 1;
            return new Incidents.Context(installation, shop, phone, activity, count);
        }

        internal async Task<bool> RemoteAllowedAsync()
        {
            // Unenforced licences and the Trial state allow remote use; any other enforced state
            // needs a grant with Distant set, and a missing grant means no.
            var status = await licence.StatusAsync(false, default);
            if (status.Enforced && status.State != "Trial")
                return status.Grant is { } grant && grant.Distant;
            return true;
        }

        internal async Task<IResult?> CheckPosteAsync(HttpContext c)
        {
            var status = await licence.StatusAsync(false, default);
            // Returning null lets the request continue; only a non-null result stops it.
            if (!status.Enforced)
                return null;
            // An absent grant is replaced by a fallback built from fixed values, so
            // grant.MaxPostes is always readable below.
            var grant = status.Grant ?? new LicenceGrant(0, true, Array.Empty<string>(), 0, 0, null, false, true, false);
            var poste = c.Items["mcpreview_poste"] as string ?? c.Request.Cookies["mcpreview_poste"] ?? "";
            var remoteIp = c.Connection.RemoteIpAddress;
            var address = remoteIp != null ? (remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp).ToString() : "";
            // Local, non-distant requests from the server PC itself are labelled with the loopback
            // address whatever interface they arrived on.
            if (!c.Items.ContainsKey("distant") && LanNetwork.IsThisPc(c.Connection.RemoteIpAddress))
                address = "127.0.0.1";
            var label = (LabSessions.Describe(c.Request.Headers.UserAgent.ToString()) + " · " + address).Trim(' ', '·');
            if (c.Items.ContainsKey("distant"))
                label += " · à distance";

            // For local requests, SamePosteAsync may return a poste to use instead of the one
            // given. The request item and cookie are then replaced, so later reads in this request
            // and future requests both use it.
            if (poste.Length > 0 && !c.Items.ContainsKey("distant"))
            {
                var same = await LicenceStore.SamePosteAsync(source, poste, label, DateTimeOffset.UtcNow, default);
                if (same != null)
                {
                    poste = same;
                    c.Items["mcpreview_poste"] = same;
                    // The cookie is HttpOnly and SameSite Strict, lasts ten years, and is only
                    // marked Secure when the request came over HTTPS.
                    c.Response.Cookies.Append("mcpreview_poste", same, new CookieOptions
                    {
                        HttpOnly = true,
                        SameSite = SameSiteMode.Strict,
                        Secure = c.Request.IsHttps,
                        Expires = DateTimeOffset.UtcNow.AddYears(10),
                        IsEssential = true,
                    });
                }
            }

            // An empty poste skips the limit check entirely. Otherwise a false result from
            // TouchPosteAsync against grant.MaxPostes yields a 402 LICENCE_POSTES response.
            if (poste.Length > 0 && !await LicenceStore.TouchPosteAsync(source, poste, label, grant.MaxPostes, DateTimeOffset.UtcNow, default))
            {
                return Results.Json(new
                {
                    code = "LICENCE_POSTES",
                    message = $"Votre licence couvre {grant.MaxPostes} poste(s), déjà tous utilisés ce mois-ci. Utilisez le PC du serveur (toujours accepté) : le responsable peut y libérer un ancien poste dans Réglages › Licence, ou demander une licence avec plus de postes. / رخصتك تغطي {grant.MaxPostes} جهاز(أجهزة)، كلها مستعملة هذا الشهر. استعمل جهاز الخادم (مقبول دائما): يمكن للمسؤول فيه تحرير جهاز قديم في الإعدادات › الرخصة، أو طلب رخصة بأجهزة أكثر.",
                    actions = ActionHints.For("LICENCE_POSTES", null, null),
                }, statusCode: 402);
            }
            return null;
        }

        internal void ClearPools()
        {
            // Both pools are cleared together, so neither keeps idle connections the other has
            // dropped.
            source.Clear();
            documentSource.Clear();
        }

        /// <summary>
        /// These read hub.Current on each call, so the source and documents follow whichever
        /// dossier is current at that moment.
        /// </summary>
        internal NpgsqlDataSource CurrentSource() => hub.Current.Source;

        internal DocumentStore CurrentDocs() => hub.Current.Docs;

        internal Task<IReadOnlyList<(Guid, string, DateTimeOffset)>> CommonPinsAsync(CancellationToken ct) =>
            cabinet.CommonPinsAsync(DossierContext.Current, ct);

        internal Task<Func<Guid, bool>> PinFilterAsync(CancellationToken ct) =>
            cabinet.PinFilterAsync(DossierContext.Current, ct);

        internal async Task<int> DossierCountAsync(CancellationToken ct)
        {
            // The count is at least 1, even when the cabinet list is empty; a disabled cabinet
            // also reports 1.
            if (cabinet.Enabled)
                return Math.Max(1, (await cabinet.ListAsync(ct)).Count);
            return 1;
        }

        internal async Task PrepareDossiersAsync()
        {
            // The dossier list is read even when the cabinet is disabled.
            foreach (var dossier in await cabinet.ListAsync(CancellationToken.None))
            {
                // Dossier 1 is skipped here; only numbered extras are prepared.
                if (dossier.Numero > 1)
                {
                    try
                    {
                        await CabinetRegistry.PrepareAsync(hub.Get(dossier.Numero), CancellationToken.None);
                    }
                    catch (Exception e)
                    {
                        // A failure on one dossier is written to stderr and the loop continues, so
                        // the remaining dossiers are still prepared at startup.
                        Console.Error.WriteLine($"Dossier {dossier.Numero} au démarrage : {e.Message}");
                    }
                }
            }
        }

        internal async Task<IReadOnlyList<int>> DossierNumbersAsync()
        {
            if (cabinet.Enabled)
                return (await cabinet.ListAsync(CancellationToken.None)).Select(d => d.Numero).ToArray();
            // Unlike DossierCountAsync, a disabled cabinet yields an empty list here rather than
            // 1.
            return Array.Empty<int>();
        }

        internal async Task<IReadOnlyList<int>> ArchivedDossiersAsync()
        {
            if (cabinet.Enabled)
                return (await cabinet.ListAsync(CancellationToken.None)).Where(d => d.Archive).Select(d => d.Numero).ToArray();
            return Array.Empty<int>();
        }

        internal void ConfigureKestrel(KestrelServerOptions o)
        {
            // The lab port always listens on loopback only; LAN exposure happens solely through
            // the HTTPS listener below.
            o.Listen(IPAddress.Loopback, labPort);
            if (remotePort > 0)
                o.Listen(IPAddress.Loopback, remotePort);
            if (lanMode)
            {
                var cert = Environment.GetEnvironmentVariable("EVSARIA_HTTPS_CERT_PATH");
                if (string.IsNullOrWhiteSpace(cert) || !File.Exists(cert))
                    throw new InvalidOperationException("Le mode réseau exige un certificat HTTPS.");
                // A missing password variable is passed as an empty string.
                var password = Environment.GetEnvironmentVariable("EVSARIA_HTTPS_CERT_PASSWORD") ?? "";
                o.Listen(lanAddress, lanPort, listen => listen.UseHttps(Path.GetFullPath(cert), password));
            }
            // A 128 KiB body limit (131072 bytes) applies to every listener and endpoint.
            o.Limits.MaxRequestBodySize = 131_072;
        }

        /// <summary>
        /// The service provider argument is unused; the store comes from the current dossier.
        /// </summary>
        internal DraftSyncStore DraftSync(IServiceProvider services) => hub.Current.DraftSync;

        internal void ConfigureCookie(CookieAuthenticationOptions o)
        {
            o.Cookie.Name = "EvsariaNG.Session";
            o.Cookie.HttpOnly = true;
            o.Cookie.SameSite = SameSiteMode.Strict;
            o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            // With sliding expiration off, a session ends eight hours after sign-in, whatever the
            // activity in between.
            o.ExpireTimeSpan = TimeSpan.FromHours(8);
            o.SlidingExpiration = false;
            o.Events.OnValidatePrincipal = ValidatePrincipalAsync;
            o.Events.OnRedirectToLogin = RedirectToLogin;
            o.Events.OnRedirectToAccessDenied = RedirectToAccessDenied;
        }

        internal async Task ValidatePrincipalAsync(CookieValidatePrincipalContext ctx)
        {
            // A cookie whose session LabSessions no longer reports active is rejected, and the
            // LabCookie scheme is signed out so the cookie is cleared.
            if (!sessions.IsActive(ctx.Principal))
            {
                ctx.RejectPrincipal();
                await ctx.HttpContext.SignOutAsync("LabCookie");
            }
        }

        internal async Task<bool> RemoteStillAllowedAsync()
        {
            // No remote setup, or a licence that still allows it, keeps remote access.
            if (remote == null || await RemoteAllowedAsync())
                return true;
            if (remote.Active)
            {
                // Otherwise an active remote link is shut down and remote sessions are revoked
                // before reporting false.
                remote.Deactivate();
                sessions.RevokeRemote(null);
            }
            return false;
        }

        internal async Task<MailService.Shop> ShopAsync(CancellationToken ct)
        {
            try
            {
                // The profile is read from the current dossier's source; a missing profile gives a
                // shop with both values null.
                var profile = await CompanySchema.ReadProfileAsync(hub.Get(DossierContext.Current).Source, ct);
                return new MailService.Shop(profile?.Item1, profile?.Item2);
            }
            catch (Exception e) when (e is NpgsqlException || e is InvalidOperationException)
            {
                return new MailService.Shop(null, null);
            }
        }

        internal async Task<MailService.Install?> InstallAsync(CancellationToken ct)
        {
            var row = await LicenceStore.ReadAsync(source, ct);
            // Without a licence row there is no installation to report, so null is returned.
            return row is null ? null : new MailService.Install(LicenceCodes.InstallationCode(row.InstallId), row.ActivationCode);
        }
    }
}
