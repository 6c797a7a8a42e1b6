/*
 * Serves the HTTP handlers of ServerContext: PIN login at a shop station, document templates,
 * previews, print jobs and their HTML, sales-chain correction, returns, credits and statement
 * archives, plus a licence refresh loop and the cleanup run after a restore. Most document
 * handlers build a Scope from the request with ApiScope and pass it, with any CommandId, to
 * DocumentService, returning its result as it is. LoginByPin is the longest path: it resolves who
 * holds the code, decides which dossier the new session keeps, runs several refusal checks, then
 * replaces the caller's session with a new one. The handlers share the sessions, cabinet, source,
 * licence and mailService members of the enclosing context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Documents;
using Evsaria.Postgres;
using Evsaria.Server;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Npgsql;

public partial class Program
{
    private sealed partial class ServerContext
    {
        /// <summary>
        /// Order matters: the remote check, PIN identity, dossier check, default-password check and
        /// LoginBlocked all run before sessions.Revoke, so a refusal from any of them leaves the
        /// caller's current session in place.
        /// </summary>
        internal async Task<IResult> LoginByPin(PinRequest req, HttpContext c, Commerce svc, CancellationToken ct)
        {
            // A request marked "distant" in Items is refused with 403 before IdentifyByPinAsync
            // runs, so a remote caller never gets a PIN attempt counted or accepted.
            if (c.Items.ContainsKey("distant"))
                throw new RuleException("REMOTE_PIN",
                    "Le code de caisse ne sert que sur un poste du magasin. / رمز الصندوق لا يستعمل إلا على جهاز في المحل.", 403);
            // A kiosk with no session identifies the holder by the code alone, on the lab tenant and site; its
            // wrong codes are counted against its station like any other.
            Scope scope;
            // A signed-in caller keeps its own tenant, site and role scope; only a caller with no
            // authenticated identity falls to the kiosk branch.
            if (c.User.Identity?.IsAuthenticated == true) scope = ApiScope(c);
            else
            {
                // The station value is taken from the "mcpreview_poste" cookie and set before
                // IdentifyByPinAsync runs; with no cookie it is null.
                Commerce.CurrentPoste.Value = c.Request.Cookies["mcpreview_poste"];
                scope = new Scope(LabIds.Tenant, LabIds.Site, Guid.Empty, LabIds.SeedDevice, Role.Seller, null);
            }
            // req?.Pin passes null when the body is missing, so the rejection of an absent code is
            // left to IdentifyByPinAsync.
            PinIdentity who = await svc.IdentifyByPinAsync(scope, req?.Pin, ct);
            // keepDossier is 0 when the cabinet is disabled; otherwise it is the dossier of the
            // current session, e.g. a session on dossier 3 yields 3 and takes the branch below,
            // one on dossier 1 takes the else-if branch.
            int keepDossier = cabinet.Enabled ? sessions.DossierOf(c.User) : 0;
            // The manager skips both branches and carries over whatever dossier the session had.
            if (keepDossier > 1 && who.UserId != LabIds.Manager)
            {
                if (who.UserId != LabIds.Seller)
                {
                    // For any holder other than the seller, the account row is reloaded by
                    // username; a missing row, a row whose Id differs from the PIN identity, or an
                    // inactive row ends the login with 403.
                    var found = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, who.Username, ct);
                    if (found is not { } account || account.Item1.Id != who.UserId || !account.Item1.Active)
                        throw new RuleException("PIN_INVALID",
                            "Code refusé : ce compte n’est plus actif. / الرمز مرفوض: هذا الحساب لم يعد نشطا.", 403);
                    // Role, display name and permissions from the row replace those returned by
                    // the PIN lookup; a null permission list becomes empty rather than null.
                    who = who with
                    {
                        Role = account.Item1.Role,
                        DisplayName = account.Item1.DisplayName,
                        Permissions = account.Item1.Permissions ?? Array.Empty<string>()
                    };
                }
                // A null access list means no restriction; a list that lacks the dossier resets
                // keepDossier to 0, so the login still succeeds but the new session gets no
                // dossier.
                var access = await cabinet.AccessAsync(who.UserId, ct);
                if (access != null && !access.Contains(keepDossier))
                    keepDossier = 0;
                if (who.UserId != LabIds.Seller)
                {
                    // Copies the user row from source into CurrentSource(); a database failure
                    // here is swallowed so the login goes on.
                    try { await UsersSchema.MirrorAsync(source, CurrentSource(), LabIds.Tenant, who.UserId, ct); }
                    catch (NpgsqlException) { }
                }
            }
            else if (keepDossier == 1 && who.UserId != LabIds.Manager)
            {
                // Dossier 1 gets only the access check: no account reload and no mirroring.
                var access = await cabinet.AccessAsync(who.UserId, ct);
                if (access != null && !access.Contains(1))
                    keepDossier = 0;
            }
            // The seller account cannot log in by PIN while SellerUsesDefaultPassword reports
            // true.
            if (who.UserId == LabIds.Seller && await SellerUsesDefaultPassword())
                throw new RuleException("SELLER_DEFAULT_PASSWORD",
                    "Le compte « vendeur » a encore son mot de passe de départ (0000) : le responsable doit d’abord lui choisir un mot de passe dans Réglages › Utilisateurs. / حساب « البائع » لا يزال بكلمة السر الأولية (0000): على المسؤول أن يختار له كلمة سر في الإعدادات › المستخدمون.", 403);
            // A non-null result from LoginBlocked is sent back as the response instead of signing
            // in.
            var blocked = await LoginBlocked(c);
            if (blocked != null) return blocked;
            // The old session is revoked before the new principal is created; the
            // PASSWORD_CHANGE_REQUIRED refusal below comes after this call.
            sessions.Revoke(c.User);
            // Enum.Parse throws on a role string that matches no Role member. Commerce names the
            // role "manager"/"seller", a user row "Manager"/"Seller": the case is ignored.
            Role role = Enum.Parse<Role>(who.Role, ignoreCase: true);
            // The lookup is repeated here to read MustChangePassword for the final identity, and
            // it runs with the default token rather than ct.
            var login = await UsersSchema.FindForLoginAsync(source, LabIds.Tenant, who.Username, default);
            // mustChange is true only when a row is found, its Id matches the PIN identity, and
            // its flag is set; any other case gives false.
            bool mustChange = login is { } user && user.Item1.Id == who.UserId && user.Item1.MustChangePassword;
            if (mustChange)
                throw new RuleException("PASSWORD_CHANGE_REQUIRED",
                    "Mot de passe provisoire : connectez-vous une fois avec votre identifiant et votre mot de passe pour en choisir un nouveau, puis utilisez votre code de caisse. / كلمة سر مؤقتة: ادخل مرة بمعرفك وكلمة السر لاختيار كلمة جديدة، ثم استعمل رمز الصندوق.", 403);
            var address = c.Connection.RemoteIpAddress;
            var principal = sessions.Create(
                who.Username,
                who.UserId,
                role,
                address != null ? (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString() : "",
                LabSessions.Describe(c.Request.Headers.UserAgent.ToString()),
                PermissionRules.Parse(who.Permissions),
                false,
                null,
                mustChange);
            // A dossier is attached to the new principal only when one survived the access checks
            // above, i.e. keepDossier is positive.
            if (keepDossier > 0)
                sessions.SetDossier(principal, keepDossier);
            await c.SignInAsync("LabCookie", principal);
            // The role goes back in lower case, so a row role "Manager" is answered as "manager".
            return Results.Ok(new LoginResult<bool, string, string, string, bool>(
                true, who.Username, who.DisplayName, who.Role.ToLowerInvariant(), mustChange));
        }

        /// <summary>
        /// Lists the templates visible to the caller's scope.
        /// </summary>
        internal Task<IReadOnlyList<TemplateVersion>> ListTemplates(HttpContext c, CancellationToken ct)
            => DocumentService().TemplatesAsync(ApiScope(c), ct);

        /// <summary>
        /// Returns the saved versions of template id within the caller's scope.
        /// </summary>
        internal Task<IReadOnlyList<TemplateVersion>> TemplateHistory(Guid id, HttpContext c, CancellationToken ct)
            => DocumentService().HistoryAsync(ApiScope(c), id, ct);

        /// <summary>
        /// A null command or a command without Request yields 400 INVALID_REQUEST; otherwise
        /// CommandId is passed with the request to SaveAsync.
        /// </summary>
        internal Task<TemplateVersion> SaveTemplate(Command<SaveTemplate> cmd, HttpContext c, CancellationToken ct)
        {
            if (cmd?.Request is not null)
                return DocumentService().SaveAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        }

        /// <summary>
        /// Each preview handler wraps the HTML string from DocumentService in a TextResult and
        /// answers 200.
        /// </summary>
        internal async Task<IResult> PreviewDocument(PreviewDocument request, HttpContext c, CancellationToken ct)
            => Results.Ok(new TextResult<string>(await DocumentService().PreviewAsync(ApiScope(c), request, ct)));

        internal async Task<IResult> SalePreview(IssueDocument request, HttpContext c, CancellationToken ct)
            => Results.Ok(new TextResult<string>(await DocumentService().SalePreviewAsync(ApiScope(c), request, ct)));

        internal Task<IReadOnlyList<JobSummary>> SaleJobs(Guid id, HttpContext c, CancellationToken ct)
            => DocumentService().SaleJobsAsync(ApiScope(c), id, ct);

        internal async Task<IResult> QuotePreview(IssueQuoteDocument request, HttpContext c, CancellationToken ct)
            => Results.Ok(new TextResult<string>(await DocumentService().QuotePreviewAsync(ApiScope(c), request, ct)));

        /// <summary>
        /// RejectCounter runs before the scope is built, so a refused caller never reaches
        /// CreditPreviewAsync.
        /// </summary>
        internal async Task<IResult> CreditPreview(IssueCreditDocument request, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            return Results.Ok(new TextResult<string>(await DocumentService().CreditPreviewAsync(ApiScope(c), request, ct)));
        }

        /// <summary>
        /// Same null check as SaveTemplate; the returned PrintJob is the one produced by
        /// IssueAsync.
        /// </summary>
        internal Task<PrintJob> IssueDocument(Command<IssueDocument> cmd, HttpContext c, CancellationToken ct)
        {
            if (cmd?.Request is not null)
                return DocumentService().IssueAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
        }

        internal Task<IReadOnlyList<JobSummary>> ListJobs(HttpContext c, CancellationToken ct)
            => DocumentService().JobsAsync(ApiScope(c), ct);

        /// <summary>
        /// The job is loaded first and its SaleId then used to read the sale; the boolean is true
        /// when the sale's status has changed since the document was generated, e.g. generated at
        /// status X and now at status Y.
        /// </summary>
        internal async Task<IResult> JobStatus(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        {
            PrintJob job = await DocumentService().JobAsync(ApiScope(c), id, ct);
            Sale sale = await svc.SaleAsync(ApiScope(c), job.SaleId, ct);
            return Results.Ok(new JobStatusResult<PrintJob, string, bool>(
                job, sale.Status, sale.Status != job.SaleStatusAtGeneration));
        }

        internal async Task<IResult> JobHtml(Guid id, HttpContext c, CancellationToken ct)
        {
            PrintJob job = await DocumentService().JobAsync(ApiScope(c), id, ct);
            // The stored SHA-256 of the job goes out in a header so the client can check it
            // against the HTML body it receives.
            c.Response.Headers["X-Evsaria-Content-SHA256"] = job.Sha256;
            return Results.Content(job.Html, "text/html; charset=utf-8");
        }

        /// <summary>
        /// Every query value is optional; absent ones default to style "classique", paper "a4",
        /// lang "fr-ar", words "fr" and kind "facture", while color, font, nameAr and recapTitle
        /// stay null.
        /// </summary>
        internal async Task<IResult> StyledPreview(string? kind, string? style, string? color, string? font, string? paper,
            string? lang, string? words, string? nameAr, string? recapTitle, HttpContext c, CancellationToken ct)
        {
            string html = await DocumentService().StyledPreviewAsync(ApiScope(c),
                new DocStyle(style ?? "classique", color, font, paper ?? "a4", lang ?? "fr-ar", words ?? "fr", null, nameAr, recapTitle),
                kind ?? "facture", ct);
            // Every HTML page handler from here to TicketInvoiceHtml hands its markup to
            // PageNoStore with the same HttpContext.
            return PageNoStore(c, html);
        }

        /// <summary>
        /// paper is passed as received, null included, to ProformaHtmlAsync.
        /// </summary>
        internal async Task<IResult> ProformaHtml(Guid id, string? paper, HttpContext c, CancellationToken ct)
        {
            string html = await DocumentService().ProformaHtmlAsync(ApiScope(c), id, paper, ct);
            return PageNoStore(c, html);
        }

        internal async Task<IResult> QuoteHtml(Guid id, string? paper, HttpContext c, CancellationToken ct)
        {
            string html = await DocumentService().QuoteHtmlAsync(ApiScope(c), id, paper, ct);
            return PageNoStore(c, html);
        }

        internal async Task<IResult> DeliveryHtml(Guid id, string? paper, HttpContext c, CancellationToken ct)
        {
            string html = await DocumentService().DeliveryHtmlAsync(ApiScope(c), id, paper, ct);
            return PageNoStore(c, html);
        }

        internal async Task<IResult> TransferHtml(Guid id, string? paper, HttpContext c, CancellationToken ct)
        {
            string html = await DocumentService().TransferHtmlAsync(ApiScope(c), id, paper, ct);
            return PageNoStore(c, html);
        }

        /// <summary>
        /// The credit HTML is looked up by both the sale and the credit id.
        /// </summary>
        internal async Task<IResult> CreditHtml(Guid saleId, Guid creditId, string? paper, HttpContext c, CancellationToken ct)
        {
            string html = await DocumentService().CreditHtmlAsync(ApiScope(c), saleId, creditId, paper, ct);
            return PageNoStore(c, html);
        }

        internal async Task<IResult> TicketInvoiceHtml(Guid id, string? paper, HttpContext c, CancellationToken ct)
        {
            string html = await DocumentService().TicketInvoiceHtmlAsync(ApiScope(c), id, paper, ct);
            return PageNoStore(c, html);
        }

        /// <summary>
        /// Quote issuing follows the same rule as IssueDocument: a missing command or request gives
        /// 400 INVALID_REQUEST.
        /// </summary>
        internal Task<QuotePrintJob> IssueQuote(Command<IssueQuoteDocument> command, HttpContext c, CancellationToken ct)
        {
            if (command?.Request is null)
                throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            return DocumentService().IssueQuoteAsync(ApiScope(c), command.CommandId, command.Request, ct);
        }

        internal Task<IReadOnlyList<QuoteJobSummary>> QuoteJobs(Guid id, HttpContext c, CancellationToken ct)
            => DocumentService().QuoteJobsAsync(ApiScope(c), id, ct);

        internal Task<QuotePrintJob> QuoteJob(Guid id, HttpContext c, CancellationToken ct)
            => DocumentService().QuoteJobAsync(ApiScope(c), id, ct);

        /// <summary>
        /// Unlike JobHtml, this quote HTML response carries no SHA-256 header.
        /// </summary>
        internal async Task<IResult> QuoteJobHtml(Guid id, HttpContext c, CancellationToken ct)
            => Results.Content((await DocumentService().QuoteJobAsync(ApiScope(c), id, ct)).Html, "text/html; charset=utf-8");

        /// <summary>
        /// The e-mail check runs only when KeepNumbers is exactly true; null or false goes straight
        /// to CorrectSalesChainAsync.
        /// </summary>
        internal async Task<SalesChainCorrection> CorrectSalesChain(Command<SalesChainEdit> command, HttpContext c, Commerce svc, CancellationToken ct)
        {
            if (command?.Request is null)
                throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            if (command.Request.KeepNumbers == true)
            {
                SalesChainView? view = null;
                // A RuleException while loading the chain leaves view null, which skips the e-mail
                // check instead of failing the request.
                try { view = await svc.SalesChainAsync(ApiScope(c), command.Request.Kind, command.Request.SourceId, ct); }
                catch (RuleException) { }
                if (view is not null)
                {
                    // Un numéro déjà parti par e-mail ne peut pas être repris.
                    foreach (string? number in new[] { view.Quote?.Number, view.Order.Number }
                                 .Concat(view.Deliveries.Select(x => x.Number)))
                    {
                        // Null or empty numbers are skipped; the first number that mailService
                        // reports as sent ends the request with 409 NUMBER_RELEASE_SENT.
                        if (!string.IsNullOrEmpty(number) && mailService.WasSent(number))
                            throw new RuleException("NUMBER_RELEASE_SENT",
                                $"Le document {number} a été envoyé par e-mail : les numéros ne peuvent pas être repris. Corrigez sans garder les numéros. / أُرسلت الوثيقة {number} بالبريد الإلكتروني: لا يمكن استرجاع الأرقام. صحّح دون الاحتفاظ بالأرقام.", 409);
                    }
                }
            }
            return await svc.CorrectSalesChainAsync(ApiScope(c), command.CommandId, command.Request, ct);
        }

        /// <summary>
        /// After RejectCounter, the Returns permission is demanded before the body is checked, so a
        /// caller without it is refused even when the command is empty.
        /// </summary>
        internal Task<ReturnPrintJob> IssueReturn(Command<IssueReturnDocument> command, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            ApiScope(c).Demand(Permission.Returns);
            if (command?.Request is null)
                throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            return DocumentService().IssueReturnAsync(ApiScope(c), command.CommandId, command.Request, ct);
        }

        /// <summary>
        /// The return-job, credit-job, credit-issue and statement handlers below all call
        /// RejectCounter before any DocumentService call.
        /// </summary>
        internal Task<IReadOnlyList<ReturnPrintJob>> ReturnJobs(string kind, Guid originId, Guid returnId, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            return DocumentService().ReturnJobsAsync(ApiScope(c), kind, originId, returnId, ct);
        }

        internal Task<ReturnPrintJob> ReturnJob(Guid id, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            return DocumentService().ReturnJobAsync(ApiScope(c), id, ct);
        }

        /// <summary>
        /// As with JobHtml, the stored hash is sent in a header next to the HTML.
        /// </summary>
        internal async Task<IResult> ReturnJobHtml(Guid id, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            ReturnPrintJob job = await DocumentService().ReturnJobAsync(ApiScope(c), id, ct);
            c.Response.Headers["X-Evsaria-Content-SHA256"] = job.Sha256;
            return Results.Content(job.Html, "text/html; charset=utf-8");
        }

        internal Task<CreditPrintJob> IssueCredit(Command<IssueCreditDocument> command, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            if (command?.Request is null)
                throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            return DocumentService().IssueCreditAsync(ApiScope(c), command.CommandId, command.Request, ct);
        }

        internal Task<IReadOnlyList<CreditJobSummary>> CreditJobs(Guid saleId, Guid creditId, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            return DocumentService().CreditJobsAsync(ApiScope(c), saleId, creditId, ct);
        }

        internal Task<CreditPrintJob> CreditJob(Guid id, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            return DocumentService().CreditJobAsync(ApiScope(c), id, ct);
        }

        /// <summary>
        /// Same header and content type as the sale and return job HTML handlers.
        /// </summary>
        internal async Task<IResult> CreditJobHtml(Guid id, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            CreditPrintJob job = await DocumentService().CreditJobAsync(ApiScope(c), id, ct);
            c.Response.Headers["X-Evsaria-Content-SHA256"] = job.Sha256;
            return Results.Content(job.Html, "text/html; charset=utf-8");
        }

        /// <summary>
        /// A missing command or request gives 400 INVALID_REQUEST, checked after RejectCounter.
        /// </summary>
        internal Task<StatementArchive> ArchiveStatement(Command<ArchiveCustomerStatement> command, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            if (command?.Request is null)
                throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            return DocumentService().ArchiveStatementAsync(ApiScope(c), command.CommandId, command.Request, ct);
        }

        internal Task<IReadOnlyList<StatementArchiveSummary>> StatementArchives(Guid id, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            return DocumentService().StatementArchivesAsync(ApiScope(c), id, ct);
        }

        /// <summary>
        /// The hash header is set before the archive object is returned and serialized.
        /// </summary>
        internal async Task<StatementArchive> StatementArchive(Guid id, HttpContext c, CancellationToken ct)
        {
            RejectCounter(c);
            StatementArchive archive = await DocumentService().StatementArchiveAsync(ApiScope(c), id, ct);
            c.Response.Headers["X-Evsaria-Content-SHA256"] = archive.Sha256;
            return archive;
        }

        /// <summary>
        /// Runs until application stop; the interval comes from EVSARIA_LICENCE_REFRESH_SECONDS
        /// when it parses as a positive integer, else 43200 seconds (12 hours).
        /// </summary>
        internal async Task RunLicenceRefresh()
        {
            CancellationToken stop = app.Lifetime.ApplicationStopping;
            TimeSpan every = TimeSpan.FromSeconds(
                int.TryParse(Environment.GetEnvironmentVariable("EVSARIA_LICENCE_REFRESH_SECONDS"), out var seconds) && seconds > 0
                    ? seconds
                    : 43200);
            try
            {
                // The first wait is the shorter of the interval and two minutes, e.g. 60 seconds
                // stays 60 and the default shrinks to 2 minutes, so the first refresh comes soon
                // after start.
                await Task.Delay(every < TimeSpan.FromMinutes(2) ? every : TimeSpan.FromMinutes(2), stop);
                while (!stop.IsCancellationRequested)
                {
                    // Any failure other than cancellation is logged and the loop continues; a
                    // cancellation, here or in the delay, reaches the outer catch and ends the
                    // task quietly.
                    try { await licence.RefreshOnlineAsync(stop); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { Console.Error.WriteLine("Licence en ligne : " + ex.Message); }
                    await Task.Delay(every, stop);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// After a restore, cached state is cleared before the later steps run; each later step
        /// that can throw has its own try, so one failure is logged and the rest still run.
        /// </summary>
        internal async Task OnRestored()
        {
            source.Clear();
            documentSource.Clear();
            Commerce.ForgetCaches();
            // Every trusted station of the lab tenant is revoked.
            try { await TrustedDevices.RevokeAllAsync(source, LabIds.Tenant, default); }
            catch (Exception ex) { Console.Error.WriteLine("Après restauration (postes) : " + ex.Message); }
            // Every session is revoked except the principal that requested the restore, which
            // stays signed in.
            sessions.RevokeAllExcept(RestoreRequester.Principal);
            try { await WholesaleSchema.MigrateLayoutsAsync(source, default); }
            catch (Exception ex) { Console.Error.WriteLine("Après restauration (migration) : " + ex.Message); }
            // The licence status is read with CancellationToken.None, so this last step is not cut
            // short by a caller's token.
            try { await licence.StatusAsync(true, CancellationToken.None); }
            catch (Exception ex) { Console.Error.WriteLine("Après restauration (licence) : " + ex.Message); }
        }
    }
}
