using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;

// Routes des opérations de gestion que nul gestionnaire de Program ne sert : trésorerie, clôture de caisse,
// états fiscaux, rapports, jeu de démonstration.
public partial class Program
{
    static partial void MapManagementRoutes(RouteGroupBuilder api, ServerContext s)
    {
        // Trésorerie : comptes, journal manuel, journal d'un compte.
        api.MapGet("/treasury", (HttpContext c, Commerce svc, CancellationToken ct) => svc.TreasuryOverviewAsync(ApiScope(c), ct));
        api.MapPost("/change-treasury-account", (Command<ChangeTreasuryAccount> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeTreasuryAccountAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/add-treasury-operation", (Command<AddTreasuryOperation> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.AddTreasuryOperationAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/account-journal/{id:guid}", (Guid id, DateOnly from, DateOnly to, HttpContext c, Commerce svc, CancellationToken ct) => svc.AccountJournalAsync(ApiScope(c), id, from, to, ct));
        // Clôture journalière de caisse et rapports.
        api.MapPost("/close-cash-day", (CloseCashDay r, HttpContext c, CancellationToken ct) => CashClosings.CloseAsync(s.CurrentSource(), ApiScope(c), r, DemoClock.Instance, ct));
        api.MapPost("/reopen-cash-day", (ReopenCashDay r, HttpContext c, CancellationToken ct) => CashClosings.ReopenAsync(s.CurrentSource(), ApiScope(c), r, DemoClock.Instance, ct));
        api.MapGet("/cash-closings", (int year, HttpContext c, CancellationToken ct) => CashClosings.ListAsync(s.CurrentSource(), ApiScope(c), year, ct));
        api.MapGet("/treasury-report", (DateTimeOffset from, DateTimeOffset to, HttpContext c, CancellationToken ct) => TreasuryReport.ReadAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        api.MapGet("/commercial-statistics", (DateTimeOffset from, DateTimeOffset to, HttpContext c, CancellationToken ct) => CommercialStatistics.ReadAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        api.MapGet("/net-report", (DateOnly from, DateOnly to, HttpContext c, CancellationToken ct) => NetReport.ReadAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        api.MapGet("/stock-value", (string? pricing, HttpContext c, CancellationToken ct) => NetReport.StockValueAsync(s.CurrentSource(), ApiScope(c), ct, pricing ?? "ht"));
        // États fiscaux : déclarations et journaux.
        api.MapGet("/fiscal/g50", (int month, int year, HttpContext c, CancellationToken ct) => FiscalReports.G50Async(s.CurrentSource(), ApiScope(c), month, year, ct));
        api.MapGet("/fiscal/g12", (int year, long? goods, long? services, HttpContext c, CancellationToken ct) => FiscalReports.G12Async(s.CurrentSource(), ApiScope(c), year, goods, services, ct));
        api.MapGet("/fiscal/etat104", (int year, HttpContext c, CancellationToken ct) => FiscalReports.Etat104Async(s.CurrentSource(), ApiScope(c), year, ct));
        api.MapGet("/fiscal/tva", (int year, HttpContext c, CancellationToken ct) => FiscalReports.TvaAsync(s.CurrentSource(), year, ApiScope(c), ct));
        api.MapGet("/fiscal/sales-journal", (DateOnly from, DateOnly to, HttpContext c, CancellationToken ct) => FiscalReports.SalesJournalAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        api.MapGet("/fiscal/purchases-journal", (DateOnly from, DateOnly to, HttpContext c, CancellationToken ct) => FiscalReports.PurchasesJournalAsync(s.CurrentSource(), ApiScope(c), from, to, ct));
        // Documents métier (restauration, pharmacie, SAV…) : lecture d'un lot de journaux.
        api.MapGet("/trade-docs", (string kinds, HttpContext c, Commerce svc, CancellationToken ct) => svc.TradeDocsAsync(ApiScope(c), kinds, ct));
        // Habillement : un modèle et ses variantes (taille, couleur…), puis sa grille ; le droit est celui de
        // l'autre copie de la création (Unbuilt/Commerce.83.dup.cs, ManageCatalog).
        api.MapPost("/create-product-model", async (Command<CreateProductModel> cmd, HttpContext c, Commerce svc, CancellationToken ct) => { var scope = ApiScope(c); scope.Demand(Permission.ManageCatalog); return (await svc.CreateModelAndVariantsAsync(scope, cmd.Request, ct)).Item1; });
        api.MapGet("/product-model/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.ProductModelAsync(ApiScope(c), id, ct));
        // Jeu de démonstration : articles, clients, tarifs et ventes d'exemple.
        api.MapPost("/demo/charger", async (HttpContext c, Commerce svc) =>
        {
            RequireAdmin(ApiScope(c), "Le jeu de démonstration se règle par le responsable. / مجموعة العرض يضبطها المسؤول.");
            await DemoSeed.SeedAsync(svc);
            await DemoSeed.SeedCustomersAsync(svc);
            return Results.Ok(new { ok = true });
        });
    }
}
