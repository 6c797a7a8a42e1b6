using Evsaria.Application;
using Evsaria.Core;

public partial class Program
{
    // Job operations that no handler maps: module settings (the path LicenceService.SetupPath names), user rights,
    // archiving of products and customers, the till's basket draft and its checkout, POS returns, cash moves of the open till.
    static partial void MapSalesRoutes(RouteGroupBuilder api, ServerContext s)
    {
        api.MapPost("/modules", (Command<ChangeModuleSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ChangeModulesAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/edit-user", (Command<EditAppUser> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.EditUserAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/archive-product", (Command<ArchiveEntity> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ArchiveProductAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/archive-customer", (Command<ArchiveEntity> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ArchiveCustomerAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/save-draft", (Command<SaveDraft> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaveDraftAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/checkout", (Command<Checkout> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CheckoutAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/receive-pos-return", (Command<ReceivePosReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ReceivePosReturnAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/pos-returns/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PosReturnsAsync(ApiScope(c), id, ct));
        api.MapPost("/open-cash-session", (Command<OpenCashSession> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.OpenCashSessionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/cash-session-move", async (CashSessionMove r, HttpContext c, Commerce svc, CancellationToken ct) =>
            (await svc.AddCashSessionMoveAsync(r, ApiScope(c), ct)).Session);
    }
}
