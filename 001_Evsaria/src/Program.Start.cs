/*
 * Runs the server's one-shot module setup and builds its request pipeline. RunModuleAsync reads
 * the database connection from the environment, opens one Npgsql data source and sends a
 * command-line flag to the matching schema installer, reporting the outcome as an exit code: 0 for
 * success, 1 for a handled failure, 2 for an unknown flag. ConfigurePipeline chains middleware in
 * a fixed order: a JSON error wrapper outermost, then maintenance and remote-port checks, static
 * files, authentication, a trust sign-in, the workstation check and dossier scope, authorization,
 * and finally antiforgery and the licence gate for writes. Each stage either answers the request
 * itself and stops, or calls next, so moving a stage changes what the later stages see.
 */
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Documents;
using Evsaria.Postgres;
using Microsoft.AspNetCore.Antiforgery;
using Npgsql;

// Le démarrage du serveur : modules (--init-*) et chaîne de traitement des requêtes.
public partial class Program
{
    /// <summary>Installe le schéma du module que nomme le drapeau, sur EVSARIA_CONNECTION (et la base des documents).</summary>
    private static async Task<int> RunModuleAsync(string flag)
    {
        // This read sits outside the try block, so a missing variable throws out of the method
        // instead of being turned into exit code 1 by the catch below.
        var connection = Environment.GetEnvironmentVariable("EVSARIA_CONNECTION") ?? throw new InvalidOperationException("EVSARIA_CONNECTION manquant.");
        // An unset or empty EVSARIA_DOCUMENTS_CONNECTION falls back to a connection derived from
        // the main one by DossierHub.ConnectionFor; only the --init-documents case uses this
        // value.
        var docs = Environment.GetEnvironmentVariable("EVSARIA_DOCUMENTS_CONNECTION") is { Length: > 0 } d ? d : DossierHub.ConnectionFor(connection, 1, documents: true);
        // One data source is shared by every case and is disposed when the method returns,
        // whichever path it takes.
        await using var source = NpgsqlDataSource.Create(connection);
        // Fixed lab identifiers for tenant, site and manager; only the three fiscal installers
        // below receive them.
        var (t, si, by) = (LabIds.Tenant, LabIds.Site, LabIds.Manager);
        try
        {
            switch (flag)
            {
                case "--licence-code-installation":
                    // Prints the installation code without installing any schema, then still
                    // reaches the OK message after the switch.
                    Console.WriteLine((await new LicenceService(source, "").StatusAsync(true)).InstallationCode); break;
                // The two initializations run in sequence, the lab store first and draft
                // synchronisation second; if the first throws, the second never runs.
                case "--init-lab": await new PostgresStore(source).InitializeLabAsync(); await new DraftSyncStore(source).InitializeAsync(); break;
                case "--init-documents":
                    // The documents schema has its own data source, opened on the documents
                    // connection and disposed right after InitializeAsync, while its Commerce
                    // still reads through a PostgresStore on the main source.
                    await using (var ds = NpgsqlDataSource.Create(docs))
                        await new DocumentStore(ds, new Commerce(new PostgresStore(source), TimeProvider.System, null), TimeProvider.System, null).InitializeAsync();
                    break;
                case "--init-expenses": await ExpensesSchema.InstallAsync(source); break;
                case "--init-pos-pricing": await PosPricingSchema.InstallAsync(source); break;
                case "--init-warehouses": await WarehouseSchema.InstallAsync(source); break;
                case "--init-hr": await HrSchema.InstallAsync(source); break;
                case "--init-treasury": await TreasurySchema.InstallAsync(source); break;
                case "--init-sale-costs": await SaleCostSchema.InstallAsync(source); break;
                case "--init-lots": await LotSchema.InstallAsync(source); break;
                case "--init-reorder": await ReorderSchema.InstallAsync(source); break;
                case "--init-stock-settings": await StockSettingsSchema.InstallAsync(source); break;
                case "--init-backups": await BackupsSchema.InstallAsync(source); break;
                case "--init-users": await UsersSchema.InstallAsync(source); break;
                case "--init-stocktakes": await StocktakeSchema.InstallAsync(source); break;
                case "--init-purchase-requests": await PurchaseRequestsSchema.InstallAsync(source); break;
                case "--init-cash-forecast": await CashForecastSchema.InstallAsync(source); break;
                case "--init-serials": await SerialSchema.InstallAsync(source); break;
                case "--init-payroll": await PayrollSchema.InstallAsync(source); break;
                case "--init-company": await CompanySchema.InstallAsync(source); break;
                case "--init-cash-register": await CashRegisterSchema.InstallAsync(source); break;
                case "--init-sales-documents": await SalesDocumentsSchema.InstallAsync(source); break;
                case "--init-document-numbering": await DocumentNumberingSchema.InstallAsync(source); break;
                // Installs SuperetteSchema before SuperetteBoSchema, in that order.
                case "--init-superette": await SuperetteSchema.InstallAsync(source); await SuperetteBoSchema.InstallAsync(source); break;
                case "--init-modules": await ModulesSchema.InstallAsync(source); break;
                case "--init-repairs": await RepairsSchema.InstallAsync(source); break;
                case "--init-workshop": await WorkshopSchema.InstallAsync(source); break;
                case "--init-variants": await VariantsSchema.InstallAsync(source); break;
                // Creates the licence tables first, so the status read right after can report the
                // installation code.
                case "--init-licence": await LicenceStore.InstallAsync(source); Console.WriteLine((await new LicenceService(source, "").StatusAsync(true)).InstallationCode); break;
                case "--init-wholesale": await WholesaleSchema.InstallAsync(source); break;
                case "--init-stock-override": await StockOverrideSchema.InstallAsync(source); break;
                case "--init-expense-files": await ExpenseFilesSchema.InstallAsync(source); break;
                case "--init-receipt-reversals": await ReceiptReversalsSchema.InstallAsync(source); break;
                case "--init-families": await FamiliesSchema.InstallAsync(source); break;
                case "--init-last-prices": await LastPricesSchema.InstallAsync(source); break;
                case "--init-trusted-devices": await TrustedDevices.InstallAsync(source); break;
                // The fiscal installers return a value that is printed before the OK line.
                case "--init-fiscal-regime": Console.WriteLine(await FiscalSchema.InstallAsync(source, t, si, by)); break;
                case "--init-fiscal-documents": Console.WriteLine(await FiscalDocsSchema.InstallAsync(source, t, si)); break;
                case "--init-fiscal-controls": Console.WriteLine(await FiscalControlsSchema.InstallAsync(source, t, si, by)); break;
                case "--init-demo-seeding": await DemoSeeding.InstallAsync(source); break;
                case "--init-vouchers": await VoucherSchema.InstallAsync(source); break;
                case "--init-sales-cancellations": await SalesCancellationsSchema.InstallAsync(source); break;
                case "--init-document-transfers": await DocumentTransfersSchema.InstallAsync(source); break;
                case "--init-purchase-cancellations": await PurchaseCancellationsSchema.InstallAsync(source); break;
                case "--init-fabrication": await FabricationSchema.InstallAsync(source); break;
                case "--init-workers": await WorkersSchema.InstallAsync(source); break;
                case "--init-imports": await ImportationsSchema.InstallAsync(source); break;
                // An unknown flag writes to standard error and returns 2 without printing the OK
                // line.
                default: Console.Error.WriteLine("Module inconnu : " + flag); return 2;
            }
            Console.WriteLine("Module " + flag + " : OK");
            return 0;
        }
        catch (Exception e) when (e is NpgsqlException or RuleException or InvalidOperationException)
        {
            Console.Error.WriteLine("Module " + flag + " : " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Erreurs métier en JSON, maintenance, marque « distant » (port de l'accès à distance), fichiers de wwwroot, dossier
    /// de la session, postes de la licence, authentification, anti-falsification et barrière de la licence.
    /// </summary>
    private static void ConfigurePipeline(WebApplication app, ServerContext s)
    {
        // Outermost middleware, so it sees exceptions thrown by every later stage and endpoint. It
        // rewrites the reply only while nothing has been sent yet; once the response has started,
        // the exception keeps propagating.
        app.Use(async (c, next) =>
        {
            try { await next(c); }
            catch (Exception e) when (!c.Response.HasStarted && (e is RuleException || FiscalStorageRejection(e) is not null || e is BadHttpRequestException))
            {
                // The first matching kind decides the reply: a RuleException keeps its own code,
                // message, status and details; a fiscal storage rejection becomes status 409
                // without details; what is left is a BadHttpRequestException and becomes 400
                // INVALID_REQUEST. For example, the DEMO_SEEDING rule thrown by the demo route
                // goes out with status 409 and that code.
                var (code, message, status, details) = e is RuleException r ? (r.Code, r.Message, r.Status, r.Details)
                    : FiscalStorageRejection(e) is { } f ? (f.Code, f.Message, 409, null)
                    : ("INVALID_REQUEST", "Demande illisible. / الطلب غير مقروء.", 400, null);
                c.Response.StatusCode = status;
                // The body always carries code, message, details and actions, the actions computed
                // by ActionHints from the same code and details.
                await c.Response.WriteAsJsonAsync(new { code, message, details, actions = ActionHints.For(code, details) });
            }
        });
        app.Use(async (c, next) =>
        {
            // During maintenance every /api path except /api/lab-status gets 503, while requests
            // outside /api still pass through.
            if (Maintenance.Active && c.Request.Path.StartsWithSegments("/api") && !c.Request.Path.StartsWithSegments("/api/lab-status"))
            {
                c.Response.StatusCode = 503;
                await c.Response.WriteAsJsonAsync(new { code = "MAINTENANCE", message = Maintenance.Message ?? "Maintenance en cours. / صيانة جارية." });
                return;
            }
            // L'accès à distance arrive par son propre port (tunnel) : la requête est marquée « distant ».
            if (s.remotePort > 0 && c.Connection.LocalPort == s.remotePort)
            {
                // The mark is set before the permission checks and stays on the request for the
                // later stages whenever it is let through.
                c.Items["distant"] = true;
                // The path-and-method rule is checked first, so the asynchronous check on whether
                // remote access is still allowed only runs for permitted paths; either refusal
                // answers 403 REMOTE_FORBIDDEN and stops the pipeline.
                if (RemoteAccess.ForbiddenRemotely(c.Request.Path, c.Request.Method) || !await s.RemoteStillAllowedAsync())
                {
                    c.Response.StatusCode = 403;
                    await c.Response.WriteAsJsonAsync(new { code = "REMOTE_FORBIDDEN", message = "Opération à faire depuis un poste du magasin, pas à distance. / تتم هذه العملية من جهاز في المحل، لا عن بعد." });
                    return;
                }
            }
            await next(c);
        });
        // Static files come before authentication, so files under the web root are served without
        // a signed-in user and skip the later workstation, licence and antiforgery stages.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = s.webRoot, ContentTypeProvider = s.contentTypes });
        app.UseAuthentication();
        // Runs on every request, after authentication has set the user and before the workstation
        // check reads it.
        app.Use(async (c, next) => { await s.TrustSignInAsync(c); await next(c); });
        app.Use(async (c, next) =>
        {
            // Le dossier de la session ; la licence compte les postes qui travaillent.
            if (c.Request.Path.StartsWithSegments("/api") && c.User.Identity?.IsAuthenticated == true && await s.CheckPosteAsync(c) is { } refused)
            {
                await refused.ExecuteAsync(c);
                return;
            }
            // A dossier number above zero runs the rest of the pipeline, authorization and
            // endpoints included, inside DossierContext.RunAsync; zero or below continues without
            // that scope.
            var dossier = s.sessions.DossierOf(c.User);
            if (dossier > 0) await DossierContext.RunAsync(dossier, () => next(c));
            else await next(c);
        });
        // Authorization sits after the dossier scope, so it and every later stage run within the
        // session's dossier.
        app.UseAuthorization();
        app.Use(async (c, next) =>
        {
            var path = c.Request.Path;
            // Only /api writes are gated here; GET and HEAD requests never reach antiforgery or
            // the licence check, which leaves reads open when the licence refuses writes.
            if (path.StartsWithSegments("/api") && !HttpMethods.IsGet(c.Request.Method) && !HttpMethods.IsHead(c.Request.Method))
            {
                // Antiforgery is validated before the licence, so a stale token yields 400 CSRF
                // even when the licence would also refuse.
                if (!await c.RequestServices.GetRequiredService<IAntiforgery>().IsRequestValidAsync(c))
                {
                    c.Response.StatusCode = 400;
                    await c.Response.WriteAsJsonAsync(new { code = "CSRF", message = "Jeton de sécurité absent ou périmé : rechargez la page. / رمز الأمان غائب أو منته: أعد تحميل الصفحة." });
                    return;
                }
                // Barrière de la licence : lecture seule hors licence, sauf les chemins toujours permis,
                // la configuration initiale et les écritures hors gel.
                if (!LicenceService.AlwaysAllowed(path, c.Request.Method) && !LicenceService.SetupPath(path, c.Request.Method) && !IsFriseFreeWrite(path))
                {
                    // The licence status is read for each gated write, tied to the request's abort
                    // token.
                    var st = await s.licence.StatusAsync(false, c.RequestAborted);
                    // A write is refused only when enforcement is on and the status is read-only
                    // or blocked; an unenforced licence lets every write through.
                    if (st.Enforced && (st.ReadOnly || st.Blocked))
                    {
                        // TrialExpired maps to LICENCE_REQUIRED and every other refusing state to
                        // LICENCE_EXPIRED, both sent with status 402 and the status label leading
                        // the message.
                        var code = st.State == "TrialExpired" ? "LICENCE_REQUIRED" : "LICENCE_EXPIRED";
                        c.Response.StatusCode = 402;
                        await c.Response.WriteAsJsonAsync(new { code, message = $"{st.Label} : Evsaria est en lecture seule. Activez une licence dans Réglages › Licence. / Evsaria للقراءة فقط: فعّل رخصة في الإعدادات › الرخصة.", actions = ActionHints.For(code, null) });
                        return;
                    }
                }
            }
            await next(c);
        });
    }
}
