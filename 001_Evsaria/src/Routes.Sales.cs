/*
 * Registers the sales-side endpoints on the API route group, each forwarding to one Commerce
 * method with the scope that ApiScope builds from the current HttpContext. Most write routes bind
 * a Command<T> body and pass its CommandId and Request. Previews, the cash-session move and a few
 * others bind the bare request type and carry no command id. Optional query values are given their
 * defaults inside the lambda, so the Commerce methods receive concrete values. The recap route
 * alone wraps its result in an explicit Results.Ok response.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

public partial class Program
{
    // Job operations that no handler maps: module settings (the path LicenceService.SetupPath names), user rights,
    // archiving of products and customers, the till's basket draft and its checkout, POS returns, cash moves of the open till;
    // then the sales side of shared/UNREACHED.md part A (credits, returns, refunds, bo-* views, receivables, repairs, restaurant).
    static partial void MapSalesRoutes(RouteGroupBuilder api, ServerContext s)
    {
        // Module settings and user edits are ordinary commands, forwarded with their CommandId.
        api.MapPost("/modules", (Command<ChangeModuleSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ChangeModulesAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/edit-user", (Command<EditAppUser> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.EditUserAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Archiving a product and archiving a customer share the ArchiveEntity payload; the route
        // path alone selects which Commerce method runs.
        api.MapPost("/archive-product", (Command<ArchiveEntity> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ArchiveProductAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/archive-customer", (Command<ArchiveEntity> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ArchiveCustomerAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // A basket draft saved here can be read back through GET /draft/{id}. Checkout is a
        // separate command with its own CommandId.
        api.MapPost("/save-draft", (Command<SaveDraft> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaveDraftAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/checkout", (Command<Checkout> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CheckoutAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/receive-pos-return", (Command<ReceivePosReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ReceivePosReturnAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Returns the POS returns linked to the GUID in the route.
        api.MapGet("/pos-returns/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PosReturnsAsync(ApiScope(c), id, ct));
        api.MapPost("/open-cash-session", (Command<OpenCashSession> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.OpenCashSessionAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Binds CashSessionMove directly with no command wrapper, passes it before the scope (the
        // reverse of most calls here), and returns only the Session member of the result.
        api.MapPost("/cash-session-move", async (CashSessionMove r, HttpContext c, Commerce svc, CancellationToken ct) =>
            (await svc.AddCashSessionMoveAsync(r, ApiScope(c), ct)).Session);
        // Customer credit notes, refunds and customer returns on a delivery, with their reversals and previews.
        api.MapPost("/customer-credits", (Command<PostCustomerCredit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PostCustomerCreditAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // The preview binds the same PostCustomerCredit type as the posting route, unwrapped, so
        // one payload shape serves both preview and post; a preview carries no command id.
        api.MapPost("/customer-credits/preview", (PostCustomerCredit r, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PreviewCreditAsync(ApiScope(c), r, ct));
        api.MapGet("/customer-credits/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerCreditsAsync(ApiScope(c), id, ct));
        api.MapPost("/reverse-customer-credit", (Command<ReverseCustomerCredit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ReverseCustomerCreditAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/customer-credit-reversals/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerCreditReversalsAsync(ApiScope(c), id, ct));
        // Credit balance is read per sale, keyed by the sale's GUID.
        api.MapGet("/sales/{id:guid}/credit-balance", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaleCreditBalanceAsync(ApiScope(c), id, ct));
        api.MapPost("/customer-refunds", (Command<RefundCustomerCredit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.RefundCustomerCreditAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Refund and uninvoiced-return previews use their own request types,
        // CustomerRefundPreviewRequest and UninvoicedReturnPreviewRequest, not the command types.
        api.MapPost("/customer-refunds/preview", (CustomerRefundPreviewRequest r, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PreviewCustomerRefundAsync(ApiScope(c), r, ct));
        api.MapGet("/customer-refunds/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerRefundsAsync(ApiScope(c), id, ct));
        api.MapPost("/customer-returns", (Command<ReceiveCustomerReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ReceiveCustomerReturnAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/customer-returns/preview", (UninvoicedReturnPreviewRequest r, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PreviewUninvoicedReturnAsync(ApiScope(c), r, ct));
        api.MapGet("/customer-returns/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerReturnsAsync(ApiScope(c), id, ct));
        // Reversing a customer return is a command; its reversals are then listed per GUID on the
        // next route.
        api.MapPost("/reverse-customer-return", (Command<ReverseCustomerReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ReverseCustomerReturnAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/customer-return-reversals/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerReturnReversalsAsync(ApiScope(c), id, ct));
        // Back office: a ticket's return with its credit note or refund, sales, credit notes, one ticket, archived clients.
        api.MapPost("/bo-pos-return", (Command<BoPosReturn> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.BoPosReturnAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Previews a back-office POS return from a BoReturnPreviewRequest without a command id.
        api.MapPost("/bo-pos-return/preview", (BoReturnPreviewRequest r, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PreviewBoPosReturnAsync(ApiScope(c), r, ct));
        // from and to are required DateTimeOffset query values, and a missing one gives a 400
        // response. light defaults to false and is passed after ct.
        api.MapGet("/bo-sales", (DateTimeOffset from, DateTimeOffset to, bool? light, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.BoSalesAsync(ApiScope(c), from, to, ct, light ?? false));
        api.MapGet("/bo-returns", (HttpContext c, Commerce svc, CancellationToken ct) => svc.BoReturnsAsync(ApiScope(c), ct));
        // number is a non-nullable string, so /bo-ticket without it is rejected at binding.
        // /pos-sales below accepts a missing number and forwards null.
        api.MapGet("/bo-ticket", (string number, HttpContext c, Commerce svc, CancellationToken ct) => svc.BoTicketAsync(ApiScope(c), number, ct));
        api.MapGet("/bo-clients/archived", (HttpContext c, Commerce svc, CancellationToken ct) => svc.ArchivedBoClientsAsync(ApiScope(c), ct));
        api.MapGet("/pos-sales", (string? number, HttpContext c, Commerce svc, CancellationToken ct) => svc.PosSalesAsync(ApiScope(c), number, ct));
        // Sale cancellation calls CancelAsync with the usual command id and request.
        api.MapPost("/cancel-sale", (Command<CancelSale> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CancelAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Customers: identity, wholesale position and credit ceiling; receivables.
        api.MapPost("/customers/identity", (Command<ChangePartnerIdentity> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ChangeCustomerIdentityAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Sets a customer's credit ceiling through a SetCreditLimit command.
        api.MapPost("/customers/credit-limit", (Command<SetCreditLimit> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SetCreditLimitAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapGet("/customers/{id:guid}/wholesale", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.WholesaleCustomerAsync(ApiScope(c), id, ct));
        api.MapGet("/customers/{id:guid}/receivable", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CustomerReceivableContextAsync(ApiScope(c), id, ct));
        api.MapGet("/sales/{id:guid}/receivable", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.InvoiceReceivableContextAsync(ApiScope(c), id, ct));
        // on is a required DateOnly parsed from the query string, for example ?on=2000-01-31.
        api.MapGet("/receivables", (DateOnly on, HttpContext c, Commerce svc, CancellationToken ct) => svc.ReceivablesAsync(ApiScope(c), on, ct));
        api.MapPost("/customer-orders/edit", (Command<EditCustomerOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.EditCustomerOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Both GUIDs are constrained in the template. The number is wrapped in an anonymous
        // object, so the response body is a JSON object with a single number property rather than
        // a bare value.
        api.MapGet("/customer-orders/{id:guid}/deliveries/{deliveryId:guid}/recap", async (Guid id, Guid deliveryId, HttpContext c, Commerce svc, CancellationToken ct) =>
            Results.Ok(new { number = await svc.RecapNumberOfDeliveryAsync(ApiScope(c), id, deliveryId, ct) }));
        // group falls back to "jour" when absent and is passed first, ahead of the scope and the
        // required from and to dates.
        api.MapGet("/stamp-duty-report", (DateOnly from, DateOnly to, string? group, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.StampDutyReportAsync(group ?? "jour", ApiScope(c), from, to, ct));
        api.MapGet("/corbeille/summary", (HttpContext c, Commerce svc, CancellationToken ct) => svc.CorbeilleSummaryAsync(ApiScope(c), ct));
        // Basket drafts, the store's counts and event queue, abandoning a command id that was never answered.
        api.MapGet("/draft/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.DraftAsync(ApiScope(c), id, ct));
        api.MapGet("/diagnostic", (HttpContext c, Commerce svc, CancellationToken ct) => svc.DiagnoseAsync(ApiScope(c), ct));
        api.MapGet("/queue", (HttpContext c, Commerce svc, CancellationToken ct) => svc.QueueAsync(ApiScope(c), ct));
        // The body is typed JsonElement? so any payload is accepted, but only CommandId reaches
        // AbandonCommandAsync; the request content is ignored.
        api.MapPost("/abandon-command", (Command<JsonElement?> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.AbandonCommandAsync(ApiScope(c), cmd.CommandId, ct));
        // Repairs (SAV): board, one dossier, reception, steps, diagnosis and delivery.
        api.MapGet("/repairs", (string? query, HttpContext c, Commerce svc, CancellationToken ct) => svc.RepairsAsync(ApiScope(c), query, ct));
        api.MapGet("/repairs/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.RepairAsync(ApiScope(c), id, ct));
        // Reception, steps, diagnosis and delivery are separate commands, each with its own
        // CommandId.
        api.MapPost("/receive-repair", (Command<ReceiveRepair> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.ReceiveRepairAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/repair-step", (Command<RepairStep> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.RepairStepAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/diagnose-repair", (Command<DiagnoseRepair> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.DiagnoseRepairAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/deliver-repair", (Command<DeliverRepair> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.DeliverRepairAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Restaurant: tables, orders of the day, one order, saving and cancelling it, a payment part, its preview and its release, the kitchen send.
        api.MapPost("/add-restaurant-table", (Command<AddRestaurantTable> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.AddRestaurantTableAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // day stays nullable and is passed through unchanged, while offset defaults to 0 when
        // absent.
        api.MapGet("/restaurant-orders", (DateOnly? day, int? offset, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.RestaurantOrdersAsync(ApiScope(c), day, offset ?? 0, ct));
        api.MapGet("/restaurant-orders/{id:guid}", (Guid id, HttpContext c, Commerce svc, CancellationToken ct) => svc.RestaurantOrderAsync(ApiScope(c), id, ct));
        api.MapPost("/save-restaurant-order", (Command<SaveRestaurantOrder> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SaveRestaurantOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // Cancelling an order, cancelling a payment part and sending to the kitchen all bind
        // RestaurantAction; only the route chooses the Commerce method.
        api.MapPost("/cancel-restaurant-order", (Command<RestaurantAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CancelRestaurantOrderAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/prepare-restaurant-part", (Command<PrepareRestaurantPart> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PrepareRestaurantPartAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/cancel-restaurant-part", (Command<RestaurantAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.CancelRestaurantPartAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        api.MapPost("/send-restaurant-kitchen", (Command<RestaurantAction> cmd, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.SendRestaurantToKitchenAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct));
        // All four query values are required: expectedVersion, draftId and draftVersion must all
        // be given, or binding answers 400. They reach PreviewRestaurantPartAsync unchanged,
        // together with the order id from the route.
        api.MapGet("/restaurant-orders/{id:guid}/part-preview", (Guid id, int expectedVersion, Guid draftId, int draftVersion, HttpContext c, Commerce svc, CancellationToken ct) =>
            svc.PreviewRestaurantPartAsync(ApiScope(c), id, expectedVersion, draftId, draftVersion, ct));
    }
}
