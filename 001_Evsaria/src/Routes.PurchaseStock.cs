using Evsaria.Application;
using Evsaria.Core;

// Achats, fournisseurs, dépôts, inventaires et salariés : les opérations de Commerce qu'aucun gestionnaire ne mappait.
public partial class Program
{
    static partial void MapPurchaseStockRoutes(RouteGroupBuilder api, ServerContext s)
    {
        // Fournisseurs : liste, création, vue financière, factures et règlements
        api.MapGet("/suppliers", (HttpContext c, Commerce svc, CancellationToken ct) => svc.SuppliersAsync(ApiScope(c), ct));
        api.MapPost("/suppliers", (Command<NewSupplier> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CreateSupplierAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/suppliers/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.SupplierFinanceViewAsync(ApiScope(c), id, ct));
        api.MapPost("/supplier-invoices", (Command<PostSupplierInvoice> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PostSupplierInvoiceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/supplier-payments", (Command<PaySupplierInvoice> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.PaySupplierInvoiceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Dépôts : création/modification, stock d'un dépôt, transfert
        api.MapPost("/warehouses", (Command<ChangeWarehouse> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeWarehouseAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/warehouses/{id:guid}/stock", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.WarehouseStockAsync(ApiScope(c), id, ct));
        api.MapPost("/warehouses/transfer", (Command<TransferStock> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.TransferStockAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Inventaires : démarrer, compter, valider
        api.MapPost("/start-stocktake", (Command<StartStocktake> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.StartStocktakeAsync(ApiScope(c), c.User.Identity?.Name ?? "", cmd.CommandId, cmd.Request, ct));
        api.MapPost("/count-stocktake", (Command<RecordStocktakeCount> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.CountStocktakeAsync(ApiScope(c), c.User.Identity?.Name ?? "", cmd.CommandId, cmd.Request, ct));
        api.MapPost("/validate-stocktake", (Command<CloseStocktake> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ValidateStocktakeAsync(ApiScope(c), c.User.Identity?.Name ?? "", cmd.CommandId, cmd.Request, ct));
        // Salariés (la paie ne se calcule que pour eux)
        api.MapPost("/change-employee", (Command<ChangeEmployee> cmd, HttpContext c, Commerce svc, CancellationToken ct) => svc.ChangeEmployeeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
    }
}
