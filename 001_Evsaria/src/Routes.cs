/*
 * Builds the server's route table in one call. MapRoutes first runs the area partials (sales,
 * catalogue, purchase and stock, management, service). It then calls the extension methods that
 * map whole endpoint groups. After that, each handler method of the Program partials and of the
 * ServerContext gets its path. Inline handlers follow for login, licence, e-mail, remote access,
 * updates, incidents, backups and static pages, and a middleware that redirects old page GETs
 * comes last. Most routes go on the api group; the routes mapped on app directly (update feed,
 * station incidents, root page, customer display, certificate, healthz) get none of the group's
 * settings. Api routes that must answer before login carry AllowAnonymous.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;

// La table des routes du serveur : les groupes Map…Endpoints, puis un chemin par gestionnaire des
// parties de Program (le chemin que le code nomme, sinon formé sur le nom), puis les routes du poste.
public partial class Program
{
    // Routes of job operations that no handler of the Program partials maps, by area (Routes.*.cs).
    static partial void MapSalesRoutes(RouteGroupBuilder api, ServerContext s);
    static partial void MapCatalogueRoutes(RouteGroupBuilder api, ServerContext s);
    static partial void MapPurchaseStockRoutes(RouteGroupBuilder api, ServerContext s);
    static partial void MapManagementRoutes(RouteGroupBuilder api, ServerContext s);
    /// <summary>
    /// Only the service routes also get the WebApplication; the other area partials see just the
    /// api group and the server context.
    /// </summary>
    static partial void MapServiceRoutes(WebApplication app, RouteGroupBuilder api, ServerContext s);

    /// <summary>
    /// relay is used only by the scan relay endpoints; everything else takes its state from s or
    /// from the static helpers.
    /// </summary>
    private static void MapRoutes(WebApplication app, RouteGroupBuilder api, ServerContext s, ScanRelay relay)
    {
        MapSalesRoutes(api, s); MapCatalogueRoutes(api, s); MapPurchaseStockRoutes(api, s); MapManagementRoutes(api, s); MapServiceRoutes(app, api, s);
        api.MapCustomerEndpoints(); api.MapOrderEndpoints(); api.MapCorbeilleEndpoints(); api.MapDraftSyncEndpoints();
        api.MapVentesAnnulationEndpoints(); api.MapVentesCorrectionEndpoints(); api.MapQuoteEndpoints(s.mailService.WasSent);
        api.MapCabinetEndpoints(s.hub, s.cabinet, s.sessions, s.licence);
        // PC change is allowed only while setup is not done and no named accounts exist. If
        // SetupDoneAsync returns true, the && stops and NamedAccountsExistAsync is not awaited.
        app.MapPcChangeEndpoints(api, s.pcChange, async ct => !await s.SetupDoneAsync() && !await s.NamedAccountsExistAsync(ct));
        api.MapScanRelayEndpoints(relay, () => s.lanMode ? $"https://{s.lanAddress}:{s.lanPort}/api" : $"http://127.0.0.1:{s.labPort}/api");
        // ApiScope is passed as a delegate, so these routes build the caller's scope the same way
        // as the inline handlers here.
        HabillementStockRoutes.Map(api, ApiScope);
        // The user name resolver returns the identity name, or "" when there is none, wrapped in a
        // completed task.
        api.MapAnnulationsAchats(ApiScope, c => Task.FromResult(c.User.Identity?.Name ?? ""));
        // Program.ShopModuleHandlers.cs
        api.MapPost("/delete-trade-doc", PostDeleteTradeDoc); api.MapPost("/trade-docs-batch", PostTradeDocsBatch); api.MapPost("/sa-dispense", PostSaDispense);
        api.MapPost("/sa-pending", PostSaPending); api.MapPost("/sa-psy-unsplit", PostSaPsyUnsplit); api.MapPost("/rs-kiosk-archive", PostRsKioskArchive);
        api.MapPost("/rs-reopen", PostRsReopen); api.MapPost("/rs-handoff", PostRsHandoff); api.MapPost("/pt-refill", PostPtRefill);
        api.MapPost("/pt-shot", PostPtShot); api.MapPost("/pt-produce", PostPtProduce); api.MapPost("/pt-convert", PostPtConvert);
        api.MapPost("/el-pay", PostElPay); api.MapPost("/el-contract-check", PostElContractCheck); api.MapPost("/sv-remind", PostSvRemind);
        api.MapGet("/pc-data", GetPcData); api.MapPost("/save-pc-vehicle", PostSavePcVehicle); api.MapPost("/delete-pc-vehicle", PostDeletePcVehicle);
        api.MapPost("/save-pc-equiv", PostSavePcEquiv); api.MapPost("/delete-pc-equiv", PostDeletePcEquiv); api.MapPost("/save-pc-article", PostSavePcArticle);
        api.MapPost("/apply-pc-import", PostApplyPcImport); api.MapPost("/save-pc-special", PostSavePcSpecial);
        api.MapPost("/pc-special-action", PostPcSpecialAction); api.MapPost("/save-pc-consigne", PostSavePcConsigne);
        api.MapPost("/pc-consigne-action", PostPcConsigneAction); api.MapPost("/return-pc-cores", PostReturnPcCores);
        api.MapPost("/save-pc-warranty", PostSavePcWarranty); api.MapPost("/pc-warranty-action", PostPcWarrantyAction); api.MapGet("/sup-prix", GetSupPrix);
        api.MapPost("/save-price-change", PostSavePriceChange); api.MapPost("/price-change-action", PostPriceChangeAction);
        api.MapPost("/save-shelf-label", PostSaveShelfLabel); api.MapPost("/clear-shelf-labels", PostClearShelfLabels);
        api.MapPost("/save-sup-product-flag", PostSaveSupProductFlag); api.MapPost("/save-sup-supplier-policy", PostSaveSupSupplierPolicy);
        api.MapGet("/sup-frais", GetSupFrais); api.MapPost("/receive-fresh-lot", PostReceiveFreshLot); api.MapPost("/edit-fresh-lot", PostEditFreshLot);
        api.MapPost("/markdown-lot", PostMarkdownLot); api.MapPost("/declare-waste", PostDeclareWaste); api.MapPost("/cancel-waste", PostCancelWaste);
        api.MapPost("/evening-unsold", PostEveningUnsold); api.MapPost("/save-fresh-return", PostSaveFreshReturn);
        api.MapPost("/fresh-return-action", PostFreshReturnAction); api.MapGet("/gros-logistics", GetGrosLogistics);
        api.MapPost("/save-logistics", PostSaveLogistics); api.MapPost("/save-gros-order", PostSaveGrosOrder);
        api.MapPost("/cancel-gros-order", PostCancelGrosOrder); api.MapPost("/gros-prep", PostGrosPrep); api.MapPost("/gros-assign", PostGrosAssign);
        api.MapPost("/save-gros-tour", PostSaveGrosTour); api.MapPost("/gros-tour-action", PostGrosTourAction);
        api.MapPost("/gros-stop-delivered", PostGrosStopDelivered); api.MapPost("/gros-stop-failed", PostGrosStopFailed); api.MapGet("/bo-badges", GetBoBadges);
        // The {id:guid} constraint means a segment that is not a GUID does not match this route at
        // all, so the handler never runs for it.
        api.MapGet("/bo-catalog", GetBoCatalog); api.MapPost("/customer-last-prices/{id:guid}", PostCustomerLastPrices);
        api.MapGet("/regulated-ids", GetRegulatedIds); api.MapGet("/regulated-ceilings", GetRegulatedCeilings); api.MapGet("/family-list", GetFamilyList);
        api.MapPost("/change-family", PostChangeFamily); api.MapPost("/assign-family", PostAssignFamily); api.MapGet("/catalogue-board", GetCatalogueBoard);
        api.MapGet("/bo-catalog-search", GetBoCatalogSearch); api.MapGet("/bo-clients", GetBoClients); api.MapPost("/save-bo-client", PostSaveBoClient);
        api.MapGet("/catalogue-gros-list", GetCatalogueGrosList); api.MapGet("/unified-article/{id:guid}", GetUnifiedArticle);
        api.MapPost("/save-unified-article", PostSaveUnifiedArticle); api.MapGet("/catalogue-gros-extras/{id:guid}", GetCatalogueGrosExtras);
        api.MapPost("/save-catalogue-gros", PostSaveCatalogueGros); api.MapGet("/catalogue-gros-settings", GetCatalogueGrosSettings);
        api.MapPost("/save-catalogue-gros-settings", PostSaveCatalogueGrosSettings); api.MapGet("/next-internal-barcode", GetNextInternalBarcode);
        // The till's start-up data and its per-product lookup, both read-only GETs.
        api.MapGet("/caisse-init", GetCaisseInit); api.MapGet("/caisse-product/{id:guid}", GetCaisseProduct);
        // Program.3.cs
        api.MapPost("/caisse-price", CaissePriceAsync); api.MapPost("/quote-counter-preview", QuoteCounterPreviewAsync);
        // /pos-layout is mapped twice on one path; the HTTP method picks the reader (GET) or the
        // writer (POST).
        api.MapGet("/caisse-day", CaisseDayAsync); api.MapGet("/pos-layout", PosLayoutAsync); api.MapPost("/pos-layout", SetPosLayoutAsync);
        api.MapGet("/payroll-overview", PayrollOverviewAsync); api.MapGet("/payroll-run/{id:guid}", PayrollRunAsync);
        api.MapPost("/start-payroll", StartPayrollAsync); api.MapPost("/edit-payslip", EditPayslipAsync); api.MapPost("/close-payroll", ClosePayrollAsync);
        // The company record, its logo and its stamp each use one path for GET (read) and POST
        // (save).
        api.MapGet("/company", CompanyStatusAsync); api.MapGet("/company/logo", CompanyLogoAsync); api.MapPost("/company", SaveCompanyAsync);
        api.MapPost("/company/logo", SaveCompanyLogoAsync); api.MapGet("/company/stamp", CompanyStampAsync);
        api.MapPost("/company/stamp", SaveCompanyStampAsync); api.MapGet("/annual-payroll", AnnualPayrollAsync); api.MapPost("/pay-payroll", PayPayrollAsync);
        api.MapPost("/cancel-payroll-payment", CancelPayrollPaymentAsync); api.MapPost("/save-payroll-settings", SavePayrollSettingsAsync);
        api.MapGet("/serials-overview", SerialsOverviewAsync); api.MapGet("/serial-list", SerialListAsync); api.MapGet("/serial-trace", SerialTraceAsync);
        api.MapGet("/sale-serials/{id:guid}", SaleSerialsAsync); api.MapPost("/set-serial-tracking", SetSerialTrackingAsync);
        api.MapPost("/register-serials", RegisterSerialsAsync); api.MapPost("/attach-sale-serials", AttachSaleSerialsAsync);
        api.MapPost("/change-serial", ChangeSerialAsync); api.MapPost("/set-serial2", SetSerial2Async); api.MapGet("/cash-forecast", CashForecastAsync);
        api.MapPost("/change-cash-forecast-item", ChangeCashForecastItemAsync); api.MapGet("/stocktakes", StocktakesAsync);
        api.MapGet("/stocktake/{id:guid}", StocktakeAsync); api.MapGet("/users", UsersAsync); api.MapPost("/users", CreateUserAsync);
        api.MapGet("/purchase-requests", PurchaseRequestsAsync); api.MapPost("/change-purchase-request", ChangePurchaseRequestAsync);
        api.MapPost("/prepare-production-purchases", PrepareProductionPurchasesAsync); api.MapPost("/request-quotes", RequestQuotesAsync);
        api.MapPost("/record-quote", RecordQuoteAsync); api.MapPost("/order-from-quotes", OrderFromQuotesAsync); api.MapGet("/expenses", ExpensesAsync);
        api.MapPost("/change-expense", ChangeExpenseAsync); api.MapGet("/stamp-policy-view", StampPolicyViewAsync);
        api.MapGet("/sale-stamp-duties/{id:guid}", SaleStampDutiesAsync); api.MapGet("/fiscal/regime", FiscalAsync);
        // /fiscal/regime follows the same pattern: GET reads the regime and POST sets it.
        api.MapPost("/fiscal/regime", SetFiscalRegimeAsync); api.MapPost("/add-fiscal-param", AddFiscalParamAsync);
        api.MapPost("/check-fiscal-import", CheckFiscalImportAsync); api.MapPost("/import-fiscal-params", ImportFiscalParamsAsync);
        api.MapGet("/fiscal-front-context", FiscalFrontContextAsync); api.MapPost("/cancel-pending-regime", CancelPendingRegimeAsync);
        api.MapPost("/cleanup-pending-regimes", CleanupPendingRegimesAsync); api.MapGet("/fiscal-badge", FiscalBadgeAsync);
        api.MapPost("/ack-clock", AckClockAsync); api.MapGet("/ifu-tile", IfuTileAsync);
        api.MapPost("/save-fiscal-control-settings", SaveFiscalControlSettingsAsync); api.MapGet("/fiscal-echeances", FiscalEcheancesAsync);
        // The stamp scale, its preview and the stamp report are paired with the ticket stamp
        // setter and the no-VAT order recalculation.
        api.MapPost("/dismiss-echeance", DismissEcheanceAsync); api.MapGet("/stamp-scale", StampScaleAsync); api.MapPost("/stamp-preview", StampPreviewAsync);
        api.MapPost("/recalc-order-no-vat", RecalcOrderNoVatAsync); api.MapPost("/set-ticket-stamp", SetTicketStampAsync);
        api.MapGet("/stamp-report", StampReportAsync); api.MapGet("/pos-pricing", PosPricingAsync); api.MapPost("/change-pos-pricing", ChangePosPricingAsync);
        api.MapGet("/search", SearchAsync); api.MapGet("/product/{id:guid}", ProductAsync); api.MapGet("/product-photo/{id:guid}", ProductPhotoAsync);
        api.MapPost("/create-product", CreateProductAsync); api.MapGet("/superette", SuperetteAsync);
        api.MapPost("/change-superette-settings", ChangeSuperetteSettingsAsync);
        // Program.FabricationAndStock.cs
        api.MapGet("/fabrication", s.Fabrication); api.MapGet("/fabrication-settings", s.FabricationSettings);
        api.MapPost("/change-fabrication-settings", s.ChangeFabricationSettings); api.MapGet("/fabrication-stats", s.FabricationStats);
        api.MapGet("/fabrication-order/{id:guid}", s.FabricationOrder); api.MapPost("/create-fab-order", s.CreateFabOrder);
        api.MapPost("/edit-fab-order", s.EditFabOrder); api.MapPost("/fab-step", s.FabStep); api.MapPost("/add-fab-step", s.AddFabStep);
        api.MapPost("/fab-deposit", s.FabDeposit); api.MapPost("/reverse-fab-payment", s.ReverseFabPayment); api.MapPost("/cancel-fab-order", s.CancelFabOrder);
        api.MapPost("/deliver-fab-order", s.DeliverFabOrder); api.MapPost("/migrate-furniture", s.MigrateFurniture);
        api.MapGet("/fabrication-receipt/{id:guid}", s.FabricationReceipt); api.MapGet("/fabrication-receipt-sheet/{id:guid}", s.FabricationReceiptSheet);
        api.MapGet("/workers", s.Workers); api.MapPost("/save-worker", s.SaveWorker); api.MapPost("/save-worker-rate", s.SaveWorkerRate);
        api.MapGet("/worker-jobs", s.WorkerJobs); api.MapPost("/count-worker-job", s.CountWorkerJob); api.MapPost("/cancel-worker-job", s.CancelWorkerJob);
        api.MapGet("/workers-stats", s.WorkersStats); api.MapGet("/worker-statement/{id:guid}", s.WorkerStatement);
        api.MapGet("/worker-payments/{id:guid}", s.WorkerPayments); api.MapPost("/worker-advance", s.WorkerAdvance);
        api.MapPost("/reverse-worker-advance", s.ReverseWorkerAdvance); api.MapPost("/settle-worker", s.SettleWorker);
        api.MapPost("/cancel-worker-settlement", s.CancelWorkerSettlement); api.MapGet("/worker-receipt", s.WorkerReceipt);
        api.MapGet("/worker-receipt-sheet", s.WorkerReceiptSheet); api.MapGet("/imports", s.Imports); api.MapGet("/import/{id:guid}", s.Import);
        api.MapPost("/save-import", s.SaveImport); api.MapPost("/import-preview", s.ImportPreview); api.MapPost("/compute-import", s.ComputeImport);
        api.MapPost("/reopen-import", s.ReopenImport); api.MapPost("/cancel-import", s.CancelImport);
        api.MapPost("/import-receive-preview", s.ImportReceivePreview); api.MapPost("/receive-import", s.ReceiveImport);
        api.MapPost("/unreceive-import", s.UnreceiveImport); api.MapGet("/import-sheet/{id:guid}", s.ImportSheet);
        api.MapGet("/fabrication-measures", s.FabricationMeasures); api.MapPost("/add-fab-photo", s.AddFabPhoto);
        api.MapPost("/delete-fab-photo", s.DeleteFabPhoto); api.MapGet("/fabrication-photo/{id:guid}", s.FabricationPhoto); api.MapGet("/modules", s.Modules);
        // The reprise POST takes the optional query flag essai; when it is missing it is false,
        // which means a real run and not a trial. It runs on s.routed with the caller's scope.
        api.MapGet("/reprise", s.RepriseDossiers); api.MapPost("/reprise", (HttpContext c, RepriseAncienRequest r, bool? essai, CancellationToken ct) => RepriseAncien.RunAsync(s.routed, ApiScope(c), r, essai ?? false, ct));
        api.MapGet("/reprise/progression", s.RepriseProgressView); api.MapGet("/backups/actions", s.BackupView);
        // The backup actions are split by purpose: run now, schedule, drop old databases, dismiss
        // the notice and settings.
        api.MapPost("/backups/run", s.Backup); api.MapPost("/backups/schedule", s.BackupSchedule); api.MapPost("/backups/anciennes-bases", s.BackupDropOld);
        api.MapPost("/backups/avis-vu", s.BackupDismissNotice); api.MapPost("/backups/reglages", s.BackupSettings);
        api.MapGet("/document-numbering", s.DocumentNumbering); api.MapPost("/change-document-numbering", s.ChangeDocumentNumbering);
        api.MapGet("/stock-regularizations", s.StockRegularizations); api.MapPost("/change-stock-override-settings", s.ChangeStockOverrideSettings);
        api.MapPost("/resolve-stock-regularization", s.ResolveStockRegularization); api.MapGet("/stock-pin-status", s.StockPinStatus);
        // The stock PIN routes sit next to the discount PIN approval, which is also served by the
        // ServerContext.
        api.MapPost("/issue-stock-approval", s.IssueStockApproval); api.MapPost("/set-stock-pin", s.SetStockPin); api.MapGet("/pin-users", s.PinUsers);
        api.MapPost("/approve-discount-pin", s.ApproveDiscountPin); api.MapGet("/stock-settings", s.StockSettings);
        api.MapPost("/change-stock-settings", s.ChangeStockSettings); api.MapGet("/reorder-overview", s.ReorderOverview);
        api.MapPost("/set-reorder-rules", s.SetReorderRules); api.MapPost("/create-reorder-orders", s.CreateReorderOrders);
        api.MapGet("/lots-overview", s.LotsOverview);
        // Program.SetupAndAccounts.cs
        api.MapPost("/premier-lancement", s.CompleteSetupAsync); api.MapPost("/pair", s.PairAsync).AllowAnonymous(); api.MapPost("/logout", (Delegate)s.LogoutAsync);
        // The login user list is anonymous so the sign-in screen can show the accounts before
        // anyone has logged in.
        api.MapGet("/login/users", (Delegate)s.LoginUsersAsync).AllowAnonymous(); api.MapPost("/me/interface", s.SetOwnInterfaceAsync); api.MapGet("/interfaces", s.InterfacesAsync);
        api.MapPost("/interfaces/user", s.SetUserInterfaceAsync); api.MapPost("/interfaces/default", s.SetDefaultInterfaceAsync);
        api.MapGet("/stations", s.PosStationsAsync); api.MapGet("/network", s.Network); api.MapGet("/trusted-devices", (Delegate)s.TrustedDevicesAsync);
        // Program.DocumentHandlers.cs
        api.MapPost("/login/pin", s.LoginByPin).AllowAnonymous(); api.MapGet("/list-templates", s.ListTemplates); api.MapGet("/template-history/{id:guid}", s.TemplateHistory);
        api.MapPost("/save-template", s.SaveTemplate); api.MapPost("/preview-document", s.PreviewDocument); api.MapPost("/sale-preview", s.SalePreview);
        api.MapGet("/sale-jobs/{id:guid}", s.SaleJobs); api.MapPost("/quote-preview", s.QuotePreview); api.MapPost("/credit-preview", s.CreditPreview);
        api.MapPost("/issue-document", s.IssueDocument); api.MapGet("/list-jobs", s.ListJobs); api.MapGet("/job-status/{id:guid}", s.JobStatus);
        api.MapGet("/job-html/{id:guid}", s.JobHtml); api.MapGet("/styled-preview", s.StyledPreview); api.MapGet("/proforma-html/{id:guid}", s.ProformaHtml);
        api.MapGet("/quote-html/{id:guid}", s.QuoteHtml); api.MapGet("/delivery-html/{id:guid}", s.DeliveryHtml);
        api.MapGet("/transfer-html/{id:guid}", s.TransferHtml); api.MapGet("/credit-html", s.CreditHtml);
        api.MapGet("/ticket-invoice-html/{id:guid}", s.TicketInvoiceHtml); api.MapPost("/issue-quote", s.IssueQuote);
        api.MapGet("/quote-jobs/{id:guid}", s.QuoteJobs); api.MapGet("/quote-job/{id:guid}", s.QuoteJob);
        api.MapGet("/quote-job-html/{id:guid}", s.QuoteJobHtml); api.MapPost("/correct-sales-chain", s.CorrectSalesChain);
        api.MapPost("/issue-return", s.IssueReturn); api.MapGet("/return-jobs", s.ReturnJobs); api.MapGet("/return-job/{id:guid}", s.ReturnJob);
        api.MapGet("/return-job-html/{id:guid}", s.ReturnJobHtml); api.MapPost("/issue-credit", s.IssueCredit); api.MapGet("/credit-jobs", s.CreditJobs);
        api.MapGet("/credit-job/{id:guid}", s.CreditJob); api.MapGet("/credit-job-html/{id:guid}", s.CreditJobHtml);
        api.MapPost("/archive-statement", s.ArchiveStatement); api.MapGet("/statement-archives/{id:guid}", s.StatementArchives);
        api.MapGet("/statement-archive/{id:guid}", s.StatementArchive);
        // Program.Commerce.cs
        api.MapPost("/poste-code", PostPosteCode); api.MapPost("/cancel-ticket-invoice", PostCancelTicketInvoice);
        api.MapGet("/ticket-candidates", GetTicketCandidates); api.MapGet("/doc-settings", GetDocSettings);
        api.MapPost("/save-doc-settings", PostSaveDocSettings); api.MapGet("/preview-kinds", GetPreviewKinds); api.MapGet("/amount-in-words", GetAmountInWords);
        api.MapGet("/mentions-check", GetMentionsCheck); api.MapGet("/customer-id-alerts", GetCustomerIdAlerts);
        api.MapPost("/issue-proforma", PostIssueProforma); api.MapGet("/proforma/{id:guid}", GetProforma); api.MapGet("/recap-candidates", GetRecapCandidates);
        api.MapPost("/create-recap", PostCreateRecap); api.MapGet("/recap-alert", GetRecapAlert); api.MapGet("/recap", GetRecap);
        api.MapPost("/create-ticket-invoice", PostCreateTicketInvoice); api.MapGet("/ticket-invoices", GetTicketInvoices);
        api.MapGet("/ticket-invoice-links", GetTicketInvoiceLinks); api.MapGet("/ticket-invoice/{id:guid}", GetTicketInvoice);
        api.MapGet("/sales-chain/{id:guid}", GetSalesChain); api.MapPost("/preview-sales-chain", PostPreviewSalesChain);
        api.MapPost("/represent-customer-cheque", PostRepresentCustomerCheque); api.MapPost("/reject-customer-cheque", PostRejectCustomerCheque);
        api.MapGet("/cheque-payment-successors/{id:guid}", GetChequePaymentSuccessors); api.MapPost("/reverse-customer-payment", PostReverseCustomerPayment);
        api.MapGet("/customer-payment-reversals/{id:guid}", GetCustomerPaymentReversals); api.MapPost("/reverse-pos-return", PostReversePosReturn);
        api.MapGet("/pos-return-reversals/{id:guid}", GetPosReturnReversals);
        // Démarrage, connexion, comptes
        api.MapGet("/lab-status", () => Results.Ok(new { ok = true, engine = "server-lab", version = Updater.CurrentVersion })).AllowAnonymous();
        // GetAndStoreTokens sets the antiforgery cookie and returns the matching request token,
        // which the client sends back on later posts.
        api.MapGet("/csrf", (HttpContext c, IAntiforgery af) => Results.Ok(new { token = af.GetAndStoreTokens(c).RequestToken })).AllowAnonymous();
        api.MapPost("/login", s.LoginAsync).AllowAnonymous();
        // The setup-pending GET has no AllowAnonymous, unlike the login routes around it, so it
        // answers only with the group's usual requirements met.
        api.MapGet("/premier-lancement", async (CancellationToken ct) => Results.Ok(new { pending = await s.SetupPendingAsync(ct) }));
        api.MapPost("/me/password", s.ChangeOwnPasswordAsync);
        api.MapPost("/comptes-de-depart", s.SellerPasswordAsync);
        api.MapPost("/trusted-devices/revoke", s.RevokeTrustedDeviceAsync);
        // Revoking a station needs the ManageUsers permission. A null body gives key "", and a
        // false result from RevokePublic becomes 404 and not an error.
        api.MapPost("/stations/revoke", (StationRevoke r, HttpContext c) =>
        {
            ApiScope(c).Demand(Permission.ManageUsers);
            return s.sessions.RevokePublic(r?.Key ?? "", c.User) ? Results.Ok(new { ok = true }) : Results.NotFound();
        });
        api.MapPost("/pairing", (PairingCreate r, HttpContext c) => s.CreatePairing(r, c));
        // This route is anonymous but calls RequireLocalStation before anything else. It returns
        // the recovery state as of the current UTC time.
        api.MapGet("/recuperation", (HttpContext c) => { RequireLocalStation(c); return Results.Ok(s.recovery.Current(DateTimeOffset.UtcNow)); }).AllowAnonymous();
        // The {n:int} constraint keeps non-numeric dossier numbers from matching.
        api.MapGet("/dossier/{n:int}", (int n, CancellationToken ct) => s.DossierAsync(n, ct));
        // Licence et essai
        api.MapGet("/licence", async (CancellationToken ct) => Results.Ok(await s.licence.StatusAsync(false, ct)));
        // All licence changes start with the admin check; a missing body gives an empty code or
        // key, which goes on to the licence service.
        api.MapPost("/licence/activer", async (LicenceActivation r, HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); return Results.Ok(await s.licence.ActivateAsync(r?.Code ?? "", ct)); });
        api.MapPost("/licence/activer-en-ligne", async (LicenceOnline r, HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); return Results.Ok(await s.licence.ActivateOnlineAsync(r?.Key ?? "", ct)); });
        api.MapPost("/licence/url", async (LicenceUrl r, HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); await s.licence.SetUrlAsync(r?.Url, ct); return Results.Ok(new { ok = true }); });
        // The response is { libere }, the result of releasing the given station id, or "" when
        // none is sent.
        api.MapPost("/licence/releaser-poste", async (LicencePosteRelease r, HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); return Results.Ok(new { libere = await LicenceStore.ReleasePosteAsync(s.source, r?.Id ?? "", ct) }); });
        api.MapGet("/essai", async (CancellationToken ct) => Results.Ok(await s.trial.ReadAsync(ct)));
        // The trial GET has no role check, while saving needs the manager. Consent counts only
        // when it is exactly true, so a missing value means no consent.
        api.MapPost("/essai", async (TrialSignup r, HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); return Results.Ok(await s.trial.SaveAsync(r?.Magasin ?? "", r?.Telephone ?? "", r?.Activite, r?.Consentement == true, ct)); });
        // E-mail
        api.MapGet("/email/reglages", async (HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); return Results.Ok(await s.mailService.ReadAsync(ct)); });
        // The settings arrive wrapped in Command<…>. A null wrapper or Request gives 400 before
        // any save, and the actor is recorded as "?" when there is no identity name.
        api.MapPost("/email/reglages", async (Command<MailService.SaveRequest> cmd, HttpContext c, CancellationToken ct) =>
        {
            RequireAdmin(ApiScope(c), "L’envoi d’e-mails se règle par le responsable. / إرسال البريد الإلكتروني يضبطه المسؤول.");
            if (cmd?.Request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            return Results.Ok(await s.mailService.SaveAsync(cmd.Request, c.User.Identity?.Name ?? "?", ct));
        });
        // The test address may be null and is passed on as is, so MailService decides what to do
        // without a recipient.
        api.MapPost("/email/test", async (Command<MailService.SendRequest> cmd, HttpContext c, CancellationToken ct) =>
        {
            RequireAdmin(ApiScope(c), "Le test d’envoi est réservé au responsable. / تجربة الإرسال مخصصة للمسؤول.");
            return Results.Ok(await s.mailService.TestAsync(cmd?.Request?.To, c.User.Identity?.Name ?? "?", ct));
        });
        // Sending needs only the print-documents right, not the manager role. The last argument
        // tells MailService whether the caller is an Admin.
        api.MapPost("/email/envoyer", async (Command<MailService.SendRequest> cmd, HttpContext c, CancellationToken ct) =>
        {
            var scope = ApiScope(c);
            RequirePrintDocuments(scope);
            if (cmd?.Request is null) throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
            return Results.Ok(await s.mailService.SendAsync(cmd.Request, c.User.Identity?.Name ?? "?", ct, scope.Role == Role.Admin));
        });
        // Empty or whitespace HTML gives 400. A null from PdfAsync gives 409 with advice to print
        // to PDF, and the download name is MailService.FileName(r.FileName) plus ".pdf".
        api.MapPost("/email/pdf", async (MailService.PdfRequest r, HttpContext c, CancellationToken ct) =>
        {
            RequirePrintDocuments(ApiScope(c));
            if (string.IsNullOrWhiteSpace(r?.Html)) throw new RuleException("INVALID_REQUEST", "Document requis. / الوثيقة مطلوبة.", 400);
            return Results.File(await s.mailService.PdfAsync(r.Html, ct)
                ?? throw new RuleException("PDF_UNAVAILABLE", "Conversion en PDF impossible sur ce PC (Microsoft Edge ou Chrome introuvable) : utilisez « Imprimer » puis « Enregistrer en PDF ». / التحويل إلى PDF غير ممكن في هذا الحاسوب.", 409),
                "application/pdf", MailService.FileName(r.FileName) + ".pdf");
        });
        // Accès à distance
        api.MapGet("/acces-distant", async (HttpContext c) =>
        {
            RequireAdmin(ApiScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
            if (!await s.RemoteAllowedAsync()) return Results.Ok(new { pasAutorise = true });
            return s.remote is null ? Results.Ok(new { message = s.remoteIssue ?? "L’accès à distance n’est pas prévu sur cette installation." }) : Results.Ok(s.remote.View(c.Items.ContainsKey("distant")));
        });
        // Manual activation by code checks availability before the licence, the opposite order of
        // the automatic route, and uses the code WEAK_PASSWORD for an unchanged starting password.
        api.MapPost("/acces-distant", async (RemoteCode r, HttpContext c) =>
        {
            RequireAdmin(ApiScope(c), "L’accès à distance se règle par le responsable. / الوصول عن بعد يضبطه المسؤول.");
            if (s.remote is null) throw new RuleException("REMOTE_UNAVAILABLE", s.remoteIssue ?? "L’accès à distance n’est pas prévu sur cette installation. / الوصول عن بعد غير متاح.", 409);
            if (!await s.RemoteAllowedAsync()) throw new RuleException("REMOTE_NOT_LICENSED", "Votre licence ne comprend pas l’accès à distance. / رخصتك لا تشمل الوصول عن بعد.", 402);
            if (s.accounts.StillDefault("responsable")) throw new RuleException("WEAK_PASSWORD", "Changez d’abord le mot de passe de départ du responsable. / غيّر أولا كلمة السر الأولية للمسؤول.", 409);
            s.remote.Activate(r?.Code, c.User.Identity?.Name ?? "?");
            return Results.Ok(s.remote.View(false));
        });
        // Sets for the named account whether it may be used remotely, then returns the updated
        // view.
        api.MapPost("/acces-distant/compte", (RemoteAccount r, HttpContext c) =>
        {
            RequireAdmin(ApiScope(c));
            if (s.remote is null) throw new RuleException("REMOTE_UNAVAILABLE", "L’accès à distance n’est pas prévu sur cette installation. / الوصول عن بعد غير متاح.", 409);
            s.remote.SetAccount(r.Compte, r.Autorise);
            return Results.Ok(s.remote.View(false));
        });
        // Deactivation works even when no remote object exists, since Deactivate is called through
        // ?.; RevokeRemote(null) is always called afterwards.
        api.MapPost("/acces-distant/desactiver", (HttpContext c) =>
        {
            RequireAdmin(ApiScope(c));
            s.remote?.Deactivate();
            s.sessions.RevokeRemote(null);
            return Results.Ok(new { ok = true });
        });
        // Mises à jour
        api.MapGet("/mises-a-jour", (HttpContext c) => { RequireAdmin(ApiScope(c)); return Results.Ok(s.updater.View()); });
        api.MapPost("/mises-a-jour/source", (UpdateFeed r, HttpContext c) => { RequireAdmin(ApiScope(c)); s.updater.SetFeed(r?.Url); return Results.Ok(s.updater.View()); });
        api.MapPost("/mises-a-jour/verifier", async (HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); return Results.Ok(await s.updater.CheckAsync(ct)); });
        api.MapPost("/mises-a-jour/telecharger", async (HttpContext c, CancellationToken ct) => { RequireAdmin(ApiScope(c)); return Results.Ok(await s.updater.DownloadAsync(ct)); });
        // The status route sits on app and is anonymous, so a station can poll the version and
        // InProgress while an update runs.
        app.MapGet("/mises-a-jour/etat", () => Results.Ok(new { version = Updater.CurrentVersion, enCours = s.updater.InProgress })).AllowAnonymous();
        // Returns 404 when the updater has no station offer, and 404 from the next route when it
        // has no station file.
        app.MapGet("/mises-a-jour/poste.json", () => s.updater.PosteOffer() is { } o ? Results.Ok(o) : Results.NotFound()).AllowAnonymous();
        // The file is sent as application/octet-stream under its own file name.
        app.MapGet("/mises-a-jour/poste.exe", () => s.updater.PosteFile() is { } f ? Results.File(f, "application/octet-stream", Path.GetFileName(f)) : Results.NotFound()).AllowAnonymous();
        // Incidents
        api.MapGet("/incidents", (HttpContext c) => { RequireAdmin(ApiScope(c)); return Results.Ok(new { actif = Incidents.Active, incidents = Incidents.List() }); });
        // Actif != false means a missing body or value switches incidents on; only an explicit
        // false turns them off.
        api.MapPost("/incidents/reglage", (IncidentSetting r, HttpContext c) => { RequireAdmin(ApiScope(c)); Incidents.Active = r?.Actif != false; return Results.Ok(new { actif = Incidents.Active }); });
        // Any signed-in user may report an incident. Screen, text, phone, language and account
        // name are recorded under "signalement", and the reply is 204 with no body.
        api.MapPost("/incidents", (IncidentReport r, HttpContext c) =>
        {
            Incidents.Record("signalement", "Signalement", r?.Ecran ?? "", r?.Texte ?? "", $"tel={r?.Telephone} langue={r?.Langue} compte={c.User.Identity?.Name}");
            return Results.NoContent();
        });
        // Anonymous so a station can report events before anyone logs in; IncidentEventAsync gets
        // "poste" as the source.
        app.MapPost("/incidents/poste", (Delegate)((HttpContext c) => IncidentEventAsync(c, "poste"))).AllowAnonymous(); // as a Delegate: a Task lambda binds as a RequestDelegate and drops the result
        // Sauvegardes : restauration, copie à la fermeture du poste
        api.MapPost("/backups/restore", (RestoreBackupRequest r, HttpContext c, BackupActions b) => { RequireLocalStation(c); return Results.Ok(b.Restore(ApiScope(c), r)); });
        api.MapPost("/backups/fermeture", () =>
        {
            // With no built-in backup instance the reply is (false, "Sauvegarde intégrée
            // indisponible."), so a closing station always gets an answer.
            var (done, message) = BuiltinBackup.Instance?.CloseCopy() ?? (false, "Sauvegarde intégrée indisponible.");
            return Results.Ok(new { fait = done, message });
        }).AllowAnonymous();
        // Production : passage des données d'exemple au vrai magasin
        api.MapPost("/production/demarrer", s.StartProductionAsync);
        // Page de caisse que le poste ouvre, et écran client du poste
        app.MapGet("/", () => s.webRoot.GetFileInfo("index.html") is { Exists: true } f
            ? Results.Stream(f.CreateReadStream(), "text/html; charset=utf-8") : Results.NotFound()).AllowAnonymous();
        // The customer display page comes from the same web root, under pos/afficheur.html.
        app.MapGet("/pos/afficheur.html", (HttpContext c) => s.webRoot.GetFileInfo("pos/afficheur.html") is { Exists: true } f
            ? Results.Stream(f.CreateReadStream(), "text/html; charset=utf-8") : Results.NotFound()).AllowAnonymous();
        // The certificate is served only when AuthorityCertificatePath returns a path and the file
        // exists at that path; it goes out as application/pkix-cert.
        app.MapGet("/certificat-evsaria.cer", () => AuthorityCertificatePath() is { } p && File.Exists(p) ? Results.File(p, "application/pkix-cert", "certificat-evsaria.cer") : Results.NotFound()).AllowAnonymous();
        app.MapGet("/healthz", () => Results.Ok("ok")).AllowAnonymous();
        // Anciennes pages : redirigées vers l'application de gestion
        app.Use(async (c, next) => { if (HttpMethods.IsGet(c.Request.Method) && OldPages.Target(c.Request) is { } to) c.Response.Redirect(to); else await next(c); });
    }
}
