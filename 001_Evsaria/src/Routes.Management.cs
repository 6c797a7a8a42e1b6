/*
 * Registers the management endpoints on the route group passed in. Most handlers share one shape:
 * build the caller's scope with ApiScope, then forward route, query or Command<T> values to a
 * Commerce method, with the command id for writes. A second group skips Commerce and calls static
 * closing, report and fiscal helpers directly with s.CurrentSource(), read again on each request.
 * Binding rejects a missing non-nullable date, year or id before any code here runs, while
 * nullable parameters get defaults such as "ht" pricing or page 0. Exceptions thrown further down
 * reach the pipeline's JSON error wrapper.
 */
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;

// Routes des opérations de gestion que nul gestionnaire de Program ne sert : trésorerie, clôture de caisse,
// états fiscaux, rapports, personnel, production, atelier, caisses, dépenses, sauvegardes, balance, jeu de démonstration.
public partial class Program
{
    /// <summary>
    /// s is used only for CurrentSource in the closing, report and fiscal routes; every other route
    /// depends on Commerce.
    /// </summary>
    static partial void MapManagementRoutes(RouteGroupBuilder api, ServerContext s)
    {
        // Trésorerie : comptes, journal manuel, journal d'un compte.
        api.MapGet("/treasury", (HttpContext c, Commerce svc, CancellationToken ct) => svc.TreasuryOverviewAsync(ApiScope(c), ct));
        api.MapPost("/change-treasury-account", (Command<ChangeTreasuryAccount> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeTreasuryAccountAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/add-treasury-operation", (Command<AddTreasuryOperation> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.AddTreasuryOperationAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // from and to are required dates bounding the journal, and the account id must be a GUID
        // to match the route.
        api.MapGet("/account-journal/{id:guid}", (Guid id, DateOnly from, DateOnly to, HttpContext c, Commerce svc, CancellationToken ct) => svc.AccountJournalAsync(ApiScope(c), id, from, to, ct));
        // Clôture journalière de caisse et rapports.
        api.MapPost("/close-cash-day", (CloseCashDay r, HttpContext c, CancellationToken ct) => CashClosings.CloseAsync(s.CurrentSource(), ApiScope(c), r, DemoClock.Instance, ct));
        // Reopening takes the same inputs as closing, including the same clock.
        api.MapPost("/reopen-cash-day", (ReopenCashDay r, HttpContext c, CancellationToken ct) => CashClosings.ReopenAsync(s.CurrentSource(), ApiScope(c), r, DemoClock.Instance, ct));
        // year is a required query integer.
        api.MapGet("/cash-closings", (int year, HttpContext c, CancellationToken ct) => CashClosings.ListAsync(s.CurrentSource(), ApiScope(c), year, ct));
        // The treasury and commercial reports take DateTimeOffset bounds, whereas the net report
        // below takes whole dates.
        api.MapGet("/treasury-report", (DateTimeOffset from, DateTimeOffset to, HttpContext c, CancellationToken ct) => TreasuryReport.ReadAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        api.MapGet("/commercial-statistics", (DateTimeOffset from, DateTimeOffset to, HttpContext c, CancellationToken ct) => CommercialStatistics.ReadAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        api.MapGet("/net-report", (DateOnly from, DateOnly to, HttpContext c, CancellationToken ct) => NetReport.ReadAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        // A missing pricing value defaults to "ht"; StockValueAsync takes the token before the
        // pricing argument.
        api.MapGet("/stock-value", (string? pricing, HttpContext c, CancellationToken ct) => NetReport.StockValueAsync(s.CurrentSource(), ApiScope(c), ct, pricing ?? "ht"));
        // États fiscaux : déclarations et journaux.
        api.MapGet("/fiscal/g50", (int month, int year, HttpContext c, CancellationToken ct) => FiscalReports.G50Async(s.CurrentSource(), ApiScope(c), month, year, ct));
        // goods and services are optional and passed through as null when absent.
        api.MapGet("/fiscal/g12", (int year, long? goods, long? services, HttpContext c, CancellationToken ct) => FiscalReports.G12Async(s.CurrentSource(), ApiScope(c), year, goods, services, ct));
        api.MapGet("/fiscal/etat104", (int year, HttpContext c, CancellationToken ct) => FiscalReports.Etat104Async(s.CurrentSource(), ApiScope(c), year, ct));
        // TvaAsync takes the year before the scope, unlike the other fiscal helpers.
        api.MapGet("/fiscal/tva", (int year, HttpContext c, CancellationToken ct) => FiscalReports.TvaAsync(s.CurrentSource(), year, ApiScope(c), ct));
        // Both journals bound their period with required whole dates.
        api.MapGet("/fiscal/sales-journal", (DateOnly from, DateOnly to, HttpContext c, CancellationToken ct) => FiscalReports.SalesJournalAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        api.MapGet("/fiscal/purchases-journal", (DateOnly from, DateOnly to, HttpContext c, CancellationToken ct) => FiscalReports.PurchasesJournalAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        // Documents métier (restauration, pharmacie, SAV…) : lecture d'un lot de journaux.
        api.MapGet("/trade-docs", (string kinds, HttpContext c, Commerce svc, CancellationToken ct) => svc.TradeDocsAsync(ApiScope(c), kinds, ct));
        // Habillement : un modèle et ses variantes (taille, couleur…), puis sa grille ; le droit est celui de
        // l'autre copie de la création (Unbuilt/Commerce.ProductModelVariants.dup.cs, ManageCatalog).
        api.MapPost("/create-product-model", async (Command<CreateProductModel> cmd, HttpContext c, Commerce svc, CancellationToken ct) => { var scope = ApiScope(c); scope.Demand(Permission.ManageCatalog); return (await svc.CreateModelAndVariantsAsync(scope, cmd.Request, ct)).Item1; });
        api.MapGet("/product-model/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductModelAsync(ApiScope(c), id, ct));
        // Trésorerie : virement interne (le chemin que nomment les opérations en attente, Commerce.WorkOrderCompletion PendPaths),
        // annulation d'une ligne, rapprochement bancaire, affectation des modes de règlement.
        api.MapPost("/treasury/transfers", (Command<AddInternalTransfer> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.AddInternalTransferAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/cancel-treasury-entry", (Command<CancelTreasuryEntry> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CancelTreasuryEntryAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // statementDate is a required query date alongside the account id in the path.
        api.MapGet("/reconciliation-candidates/{id:guid}", (Guid id, DateOnly statementDate, HttpContext c, Commerce svc, CancellationToken ct) => svc.ReconciliationCandidatesAsync(ApiScope(c), id, statementDate, ct));
        api.MapPost("/close-reconciliation", (Command<CloseReconciliation> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CloseReconciliationAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/set-method-mapping", (Command<SetMethodMapping> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.SetMethodMappingAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Personnel (hr.html) : tableau de l'année, contrats, absences (la paie part des contrats et des absences).
        api.MapGet("/hr-overview", (int? year, HttpContext c, Commerce svc, CancellationToken ct) => svc.HrOverviewAsync(ApiScope(c), year, ct));
        api.MapPost("/change-contract", (Command<ChangeContract> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeContractAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/change-absence", (Command<ChangeAbsence> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeAbsenceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Production (production.html) : recettes, lots de fabrication et leurs corrections, planning, archives.
        api.MapGet("/production-recipes", (HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductionRecipesAsync(ApiScope(c), ct));
        api.MapPost("/create-production-recipe", (Command<CreateProductionRecipe> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CreateProductionRecipeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/edit-production-recipe", (Command<EditProductionRecipe> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.EditProductionRecipeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Archiving a recipe reuses the generic ArchiveEntity command.
        api.MapPost("/archive-production-recipe", (Command<ArchiveEntity> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ArchiveProductionRecipeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/production-batches", (HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductionBatchesAsync(ApiScope(c), ct));
        api.MapPost("/create-production-batch", (Command<CreateProductionBatch> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CreateProductionBatchAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/post-production-batch", (Command<PostProductionBatch> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PostProductionBatchAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/reverse-production-batch", (Command<ReverseProductionBatch> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ReverseProductionBatchAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Lists the reversals recorded for one batch, identified by its GUID.
        api.MapGet("/production-batch-reversals/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductionBatchReversalsAsync(ApiScope(c), id, ct));
        // Ordres de fabrication (prod.of) : plan, launch, consume, declare, finish, cancel sur le document (ProdOfCommand).
        api.MapPost("/production-order", (Command<ProdOfCommand> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProdOfAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // [AsParameters] binds the planning filters from the query string, and
        // ProductionPlanningAsync takes them before the scope.
        api.MapGet("/production-planning", ([AsParameters] ProductionPlanningQuery q, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductionPlanningAsync(q, ApiScope(c), ct));
        // [AsParameters] binds the archive filters from the query string; here the scope comes
        // first.
        api.MapGet("/production-archive", ([AsParameters] ProductionArchiveQuery q, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductionArchive(ApiScope(c), q, ct));
        api.MapGet("/production-archive/order/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductionArchiveOrderAsync(ApiScope(c), id, ct));
        // art, lot and kind are required; a missing page defaults to 0.
        api.MapGet("/production-archive/route", (Guid art, string lot, string kind, int? page, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductionArchiveRouteAsync(ApiScope(c), art, lot, kind, page ?? 0, ct));
        // Atelier (atelier.html) : gammes des nomenclatures, ordres de fabrication et leur déroulé.
        api.MapGet("/workshop-recipes", (HttpContext c, Commerce svc, CancellationToken ct) => svc.WorkshopRecipesAsync(ApiScope(c), ct));
        api.MapPost("/save-workshop-routing", (Command<SaveWorkshopRouting> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.SaveWorkshopRoutingAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/work-orders", (HttpContext c, Commerce svc, CancellationToken ct) => svc.WorkOrdersAsync(ApiScope(c), ct));
        api.MapGet("/work-order/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.WorkOrderAsync(ApiScope(c), id, ct));
        api.MapPost("/plan-work-order", (Command<PlanWorkOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PlanWorkOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // A single route handles each step action of an order, chosen by the WorkOrderStepAction
        // body.
        api.MapPost("/work-order-step", (Command<WorkOrderStepAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.WorkOrderStepAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/complete-work-order", (Command<CompleteWorkOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CompleteWorkOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/cancel-work-order", (Command<CancelWorkOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CancelWorkOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Caisses (ma-caisse.html, bo « cash ») : sessions du jour, une session, l'état de la mienne, clôture ;
        // ouvertures du tiroir ; l'écran « Caisse » du BO et ses dépenses du jour.
        api.MapGet("/cash-sessions", (DateOnly day, HttpContext c, Commerce svc, CancellationToken ct) => svc.CashSessionsAsync(ApiScope(c), day, ct));
        api.MapGet("/cash-session/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.CashSessionViewAsync(ApiScope(c), id, ct));
        api.MapGet("/cash-session-state", (HttpContext c, Commerce svc, CancellationToken ct) => svc.CashSessionStateAsync(ApiScope(c), ct));
        // The body binds directly rather than as a Command<T>, and only the Session part of the
        // service result goes back to the client.
        api.MapPost("/close-cash-session", async (CloseCashSession r, HttpContext c, Commerce svc, CancellationToken ct) => (await svc.CloseCashSessionAsync(r, ApiScope(c), ct)).Session);
        api.MapPost("/open-drawer", (Command<DrawerOpen> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.OpenDrawerAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/drawer-openings", (HttpContext c, Commerce svc, CancellationToken ct) => svc.DrawerOpeningsAsync(ApiScope(c), ct));
        api.MapGet("/bo-cash", (HttpContext c, Commerce svc, CancellationToken ct) => svc.BoCashAsync(ApiScope(c), ct));
        api.MapGet("/bo-cash/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.BoCashSessionAsync(ApiScope(c), id, ct));
        // Both bounds are optional and passed to the service after the token.
        api.MapGet("/bo-expenses", (DateOnly? from, DateOnly? to, HttpContext c, Commerce svc, CancellationToken ct) => svc.BoExpensesAsync(ApiScope(c), ct, from, to));
        // Dépenses (expenses.html) : justificatifs joints, leur liste, leurs octets.
        api.MapPost("/add-expense-file", (AddExpenseFile r, HttpContext c, Commerce svc, CancellationToken ct) => svc.AddExpenseFileAsync(ApiScope(c), r, ct));
        api.MapGet("/expense-files/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.ExpenseFilesAsync(ApiScope(c), id, ct));
        // A null from the service becomes 404; otherwise the stored bytes go back as a file with
        // its stored content type and name.
        api.MapGet("/expense-file/{id:guid}", async (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => await svc.ExpenseFileAsync(ApiScope(c), id, ct) is { } f ? Results.File(f.Data, f.File.ContentType, f.File.Name) : Results.NotFound());
        // Sauvegardes : état de protection et historique des copies rapportées (backups.html).
        api.MapGet("/backups", (HttpContext c, Commerce svc, CancellationToken ct) => svc.BackupsAsync(ApiScope(c), ct));
        // Balance : lecture d'une étiquette, fichier d'étiquettes, fichier PLU des balances Aclas.
        api.MapGet("/scan-scale", (string code, HttpContext c, Commerce svc, CancellationToken ct) => svc.ScanScaleAsync(ApiScope(c), code, ct));
        // The label file is returned as plain text with a UTF-8 CSV content type.
        api.MapGet("/scale-export", async (HttpContext c, Commerce svc, CancellationToken ct) => Results.Text(await svc.ScaleExportAsync(ApiScope(c), ct), "text/csv; charset=utf-8"));
        // The service's text and summary pair is returned as a JSON object with those two
        // properties.
        api.MapGet("/scale-aclas", async (HttpContext c, Commerce svc, CancellationToken ct) => { var (text, summary) = await svc.ScaleAclasAsync(ApiScope(c), ct); return new { text, summary }; });
        // Jeu de démonstration : articles, clients, tarifs et ventes d'exemple.
        api.MapPost("/demo/charger", async (HttpContext c, Commerce svc) =>
        {
            // The admin requirement and the busy check both come before any seeding.
            RequireAdmin(ApiScope(c), "Le jeu de démonstration se règle par le responsable. / مجموعة العرض يضبطها المسؤول.");
            // A run already in progress yields a RuleException with status 409, which the
            // pipeline's error wrapper sends as JSON with code DEMO_SEEDING.
            if (DemoSeeding.Running) throw new RuleException("DEMO_SEEDING", "Une création ou un effacement des données est déjà en cours. / إنشاء أو حذف البيانات جار بالفعل.", 409);
            // SeedAsync runs to completion before SeedCustomersAsync starts; if the first throws,
            // no customers are seeded and no OK reply is sent.
            await DemoSeed.SeedAsync(svc);
            await DemoSeed.SeedCustomersAsync(svc);
            return Results.Ok(new { ok = true });
        });
    }
}
