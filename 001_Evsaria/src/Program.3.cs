/*
 * Maps HTTP requests onto the Commerce service for the till, payroll, company profile, serial
 * numbers, cash forecast, purchasing, expenses, fiscal settings, stamp duty, products and
 * superette settings. Each handler gets the caller's Scope from the HttpContext through ApiScope
 * and passes it as the first argument, so all business rules and data access stay in Commerce.
 * Handlers that take a Command<T> pass its CommandId and its Request as separate arguments. Any
 * checking done here is limited to a null body, query defaults, date parsing and shaping file or
 * image responses.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Npgsql;
using Evsaria.Application;
using Evsaria.Core;

public partial class Program {
    /// <summary>
    /// The arguments are evaluated left to right, so ApiScope(c) runs before the null check on req.
    /// A missing body then throws RuleException with code INVALID_REQUEST and status 400 before the
    /// service is called.
    /// </summary>
    internal static Task<CaissePriced> CaissePriceAsync(CaissePriceRequest? req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CaissePriceAsync(ApiScope(c), req ?? throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 400), ct);

    internal static Task<QuoteCounterPreview> QuoteCounterPreviewAsync(QuoteCounterPreviewRequest? req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.QuoteCounterPreviewAsync(ApiScope(c), req ?? throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 400), ct);

    /// <summary>
    /// A missing "all" value becomes false through GetValueOrDefault, so the default is the
    /// narrower view.
    /// </summary>
    internal static Task<CaisseDay> CaisseDayAsync(bool? all, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CaisseDayAsync(ApiScope(c), all.GetValueOrDefault(), ct);

    /// <summary>
    /// Besides the scope, the value DevicePosteCookie reads from the request is passed, so the
    /// service gets both for the layout lookup.
    /// </summary>
    internal static Task<PosLayoutView> PosLayoutAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PosLayoutAsync(ApiScope(c), DevicePosteCookie(c), ct);

    /// <summary>
    /// The same DevicePosteCookie value is passed when saving, so reads and writes use the same
    /// per-request value. A missing body is reported here with status 422, while the two handlers
    /// above use 400.
    /// </summary>
    internal static Task<PosLayoutView> SetPosLayoutAsync(SetPosLayout? req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SetPosLayoutAsync(ApiScope(c), req ?? throw new RuleException("INVALID_REQUEST", "Demande incomplète. / الطلب ناقص.", 422), DevicePosteCookie(c), ct);

    internal static Task<PayrollOverview> PayrollOverviewAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PayrollOverviewAsync(ApiScope(c), ct);

    internal static Task<PayrollRunView> PayrollRunAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PayrollRunAsync(ApiScope(c), id, ct);

    /// <summary>
    /// The payroll commands all pass cmd.CommandId next to the request, so Commerce receives the
    /// command's identifier along with its data.
    /// </summary>
    internal static Task<PayrollRun> StartPayrollAsync(Command<StartPayroll> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StartPayrollAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollRun> EditPayslipAsync(Command<EditPayslip> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.EditPayslipAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollRun> ClosePayrollAsync(Command<ClosePayroll> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ClosePayrollAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The two service calls run one after the other, each with a freshly computed scope. The
    /// anonymous object adds the result of LicencePolicy.Licensed() alongside them.
    /// </summary>
    internal static async Task<object> CompanyStatusAsync(HttpContext c, Commerce svc, CancellationToken ct) {
        var ready = await svc.CompanyReadyAsync(ApiScope(c), ct);
        var company = await svc.CompanyAsync(ApiScope(c), ct);
        return new { Ready = ready, Company = company, Licensed = LicencePolicy.Licensed() };
    }

    /// <summary>
    /// When the service returns no value, the result is 404. Otherwise Item1 is sent as the file
    /// body and Item2 as its content type. "no-cache" makes browsers revalidate each time, so a
    /// newly saved logo is not hidden by a cached copy.
    /// </summary>
    internal static async Task<IResult> CompanyLogoAsync(HttpContext c, Commerce svc, CancellationToken ct) {
        var logo = await svc.CompanyLogoAsync(ApiScope(c), ct);
        if (!logo.HasValue) return Results.NotFound();
        c.Response.Headers.CacheControl = "no-cache";
        return Results.File(logo.Value.Item1, logo.Value.Item2);
    }

    internal static Task<CompanyProfile> SaveCompanyAsync(Command<SaveCompanyProfile> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaveCompanyAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<CompanyProfile> SaveCompanyLogoAsync(Command<SaveCompanyLogo> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaveCompanyLogoAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Follows the same rule as the logo handler: 404 when there is no stamp, otherwise no-cache
    /// and the stored content with its content type.
    /// </summary>
    internal static async Task<IResult> CompanyStampAsync(HttpContext c, Commerce svc, CancellationToken ct) {
        var stamp = await svc.CompanyStampAsync(ApiScope(c), ct);
        if (!stamp.HasValue) return Results.NotFound();
        c.Response.Headers.CacheControl = "no-cache";
        return Results.File(stamp.Value.Item1, stamp.Value.Item2);
    }

    /// <summary>
    /// The stamp upload reuses the SaveCompanyLogo request shape, so a stamp and a logo are sent in
    /// the same form.
    /// </summary>
    internal static Task<CompanyProfile> SaveCompanyStampAsync(Command<SaveCompanyLogo> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaveCompanyStampAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The year is passed to the service as bound, with no range check here.
    /// </summary>
    internal static Task<AnnualPayroll> AnnualPayrollAsync(int year, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.AnnualPayrollAsync(ApiScope(c), year, ct);

    internal static Task<PayrollRun> PayPayrollAsync(Command<PayPayroll> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PayPayrollAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollRun> CancelPayrollPaymentAsync(Command<CancelPayrollPayment> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CancelPayrollPaymentAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PayrollSettings> SavePayrollSettingsAsync(Command<SavePayrollSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SavePayrollSettingsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SerialsOverview> SerialsOverviewAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SerialsOverviewAsync(ApiScope(c), ct);

    /// <summary>
    /// A null status is passed through unchanged, leaving the service to decide what no filter
    /// means.
    /// </summary>
    internal static Task<IReadOnlyList<SerialNumber>> SerialListAsync(Guid productId, string? status, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SerialListAsync(ApiScope(c), productId, status, ct);

    /// <summary>
    /// The serial is a free string, passed as given, and the result is a list of trace entries.
    /// </summary>
    internal static Task<IReadOnlyList<SerialTrace>> SerialTraceAsync(string serial, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SerialTraceAsync(ApiScope(c), serial, ct);

    internal static Task<SerialSale> SaleSerialsAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaleSerialsAsync(ApiScope(c), id, ct);

    internal static Task<SerialProduct> SetSerialTrackingAsync(Command<SetSerialTracking> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SetSerialTrackingAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<IReadOnlyList<SerialNumber>> RegisterSerialsAsync(Command<RegisterSerials> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.RegisterSerialsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SerialSale> AttachSaleSerialsAsync(Command<AttachSaleSerials> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.AttachSaleSerialsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SerialNumber> ChangeSerialAsync(Command<ChangeSerial> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeSerialAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Like the other serial commands, this takes the scope, the command id and the request.
    /// </summary>
    internal static Task<SerialNumber> SetSerial2Async(Command<SetSerial2> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SetSerial2Async(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Each missing query value falls back to a default: 13 weeks, counter, late, orders and
    /// salaries on, 30 unscheduled days and 30 order days. For example, ?weeks=8&amp;salaries=false
    /// gives CashForecastOptions(8, true, true, 30, true, 30, false). Because ?? only replaces
    /// null, an explicit false or 0 is kept.
    /// </summary>
    internal static Task<CashForecast> CashForecastAsync(int? weeks, bool? counter, bool? late, int? unscheduledDays, bool? orders, int? orderDays, bool? salaries, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CashForecastAsync(ApiScope(c), new CashForecastOptions(weeks ?? 13, counter ?? true, late ?? true, unscheduledDays ?? 30, orders ?? true, orderDays ?? 30, salaries ?? true), ct);

    internal static Task<CashForecastItem> ChangeCashForecastItemAsync(Command<ChangeCashForecastItem> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeCashForecastItemAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<StocktakesView> StocktakesAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StocktakesAsync(ApiScope(c), ct);

    internal static Task<StocktakeView> StocktakeAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StocktakeAsync(ApiScope(c), id, ct);

    internal static Task<UsersView> UsersAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.UsersAsync(ApiScope(c), ct);

    /// <summary>
    /// The new user request is passed with the command id. Who may create users is decided by the
    /// scope and the service, not here.
    /// </summary>
    internal static Task<AppUser> CreateUserAsync(Command<NewAppUser> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CreateUserAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// This is an internal alias for ApiScope, for callers outside these handlers.
    /// </summary>
    internal static Scope CurrentScope(HttpContext c) => ApiScope(c);

    internal static Task<IReadOnlyList<PurchaseRequest>> PurchaseRequestsAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PurchaseRequestsAsync(ApiScope(c), ct);

    internal static Task<PurchaseRequest> ChangePurchaseRequestAsync(Command<ChangePurchaseRequest> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangePurchaseRequestAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// This returns a ProductionPurchasesPrepared result rather than a PurchaseRequest, unlike the
    /// other purchasing commands around it.
    /// </summary>
    internal static Task<ProductionPurchasesPrepared> PrepareProductionPurchasesAsync(Command<PrepareProductionPurchases> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PrepareProductionPurchasesAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PurchaseRequest> RequestQuotesAsync(Command<RequestQuotes> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.RequestQuotesAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<PurchaseRequest> RecordQuoteAsync(Command<RecordQuote> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.RecordQuoteAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// Like RequestQuotesAsync and RecordQuoteAsync, this returns the updated PurchaseRequest.
    /// </summary>
    internal static Task<PurchaseRequest> OrderFromQuotesAsync(Command<OrderFromQuotes> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.OrderFromQuotesAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<IReadOnlyList<Expense>> ExpensesAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ExpensesAsync(ApiScope(c), ct);

    internal static Task<Expense> ChangeExpenseAsync(Command<ChangeExpense> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeExpenseAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// The return type is object, so the JSON shape is whatever the service builds.
    /// </summary>
    internal static Task<object> StampPolicyViewAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StampPolicyViewAsync(ApiScope(c), ct);

    internal static Task<IReadOnlyList<StampDuty>> SaleStampDutiesAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SaleStampDutiesAsync(ApiScope(c), id, ct);

    internal static Task<FiscalView> FiscalAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalAsync(ApiScope(c), ct);

    /// <summary>
    /// The null check runs before ApiScope, so an absent command and a command with a null Request
    /// both end in INVALID_REQUEST with status 400 and no service call. The fiscal command handlers
    /// below follow the same pattern.
    /// </summary>
    internal static Task<FiscalRegimeEntry> SetFiscalRegimeAsync(Command<SetFiscalRegime>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.SetFiscalRegimeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<FiscalParam> AddFiscalParamAsync(Command<AddFiscalParam>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.AddFiscalParamAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    /// <summary>
    /// This takes the bare request without a Command wrapper, so no command id exists. The request
    /// is passed unchanged, including whatever DryRun value it carries.
    /// </summary>
    internal static Task<FiscalImportResult> CheckFiscalImportAsync(ImportFiscalParams? req, HttpContext c, Commerce svc, CancellationToken ct) {
        if (req is not null) return svc.CheckFiscalImportAsync(ApiScope(c), req, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<FiscalImportResult> ImportFiscalParamsAsync(Command<ImportFiscalParams>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        // The with expression copies the request with DryRun forced to false, so this endpoint
        // always asks for a real import whatever the client sent. A client-side true is
        // overridden.
        if (cmd?.Request is not null) return svc.ImportFiscalParamsAsync(ApiScope(c), cmd.CommandId, cmd.Request with { DryRun = false }, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> FiscalFrontContextAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalFrontContextAsync(ApiScope(c), ct);

    internal static Task<FiscalRegimeEntry> CancelPendingRegimeAsync(Command<CancelPendingRegime>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.CancelPendingRegimeAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    /// <summary>
    /// Only the command itself is checked, because FiscalNoArgs carries no payload the service
    /// needs. Just the CommandId is passed on.
    /// </summary>
    internal static Task<object> CleanupPendingRegimesAsync(Command<FiscalNoArgs>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd is not null) return svc.CleanupPendingRegimesAsync(ApiScope(c), cmd.CommandId, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> FiscalBadgeAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalBadgeAsync(ApiScope(c), ct);

    /// <summary>
    /// Uses the same guard as the other fiscal commands. The service returns the updated
    /// FiscalControlSettings.
    /// </summary>
    internal static Task<FiscalControlSettings> AckClockAsync(Command<AckClock>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.AckClockAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> IfuTileAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.IfuTileAsync(ApiScope(c), ct);

    internal static Task<FiscalControlSettings> SaveFiscalControlSettingsAsync(Command<SaveFiscalControlSettings>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.SaveFiscalControlSettingsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<IReadOnlyList<Echeance>> FiscalEcheancesAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.FiscalEcheancesAsync(ApiScope(c), ct);

    /// <summary>
    /// Uses the same guard. The object result is passed back as the service builds it.
    /// </summary>
    internal static Task<object> DismissEcheanceAsync(Command<DismissEcheance>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.DismissEcheanceAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<StampScale> StampScaleAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StampScaleAsync(ApiScope(c), ct);

    /// <summary>
    /// Unlike the guarded fiscal handlers, the request is typed as non-nullable and sent straight
    /// on.
    /// </summary>
    internal static Task<object> StampPreviewAsync(StampPreview req, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.StampPreviewAsync(ApiScope(c), req, ct);

    /// <summary>
    /// Uses the same null guard as the fiscal commands, applied here to an order recalculation.
    /// </summary>
    internal static Task<CustomerOrder> RecalcOrderNoVatAsync(Command<RecalcOrderNoVat>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        if (cmd?.Request is not null) return svc.RecalcOrderNoVatAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<CompanyProfile> SetTicketStampAsync(Command<FiscalNoArgs>? cmd, HttpContext c, Commerce svc, CancellationToken ct) {
        // The switch value is cmd.Request?.On ?? true. A command with no Request, or with On
        // missing, sets the ticket stamp on, and only an explicit false turns it off.
        if (cmd is not null) return svc.SetTicketStampAsync(ApiScope(c), cmd.CommandId, cmd.Request?.On ?? true, ct);
        throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 400);
    }

    internal static Task<object> StampReportAsync(HttpContext c, Commerce svc, string? from, string? to, string? group, CancellationToken ct) {
        // Both bounds must match yyyy-MM-dd exactly. A null value is replaced by "", which fails
        // to parse, and a one-digit month or day such as "5" fails because MM and dd need two
        // digits. The || short-circuits, so "to" is not parsed when "from" already fails. Either
        // failure gives INVALID_PERIOD with status 400. This method does not compare start with
        // end.
        if (!DateOnly.TryParseExact(from ?? "", "yyyy-MM-dd", out var start) || !DateOnly.TryParseExact(to ?? "", "yyyy-MM-dd", out var end))
            throw new RuleException("INVALID_PERIOD", "Choisissez une période (du … au …). / اختر فترة (من … إلى …).", 400);
        // A missing group defaults to "jour". Any other string is passed on as given.
        return svc.StampReportAsync(ApiScope(c), start, end, group ?? "jour", ct);
    }

    internal static Task<PosPricing> PosPricingAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.PosPricingAsync(ApiScope(c), ct);

    internal static Task<PosPricing> ChangePosPricingAsync(Command<ChangePosPricing> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangePosPricingAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    /// <summary>
    /// A null or empty query is passed unchanged, leaving the service to decide what an empty
    /// search returns.
    /// </summary>
    internal static Task<IReadOnlyList<ProductView>> SearchAsync(HttpContext c, Commerce svc, string? q, CancellationToken ct)
        => svc.SearchAsync(ApiScope(c), q, ct);

    internal static Task<ProductView> ProductAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ProductAsync(ApiScope(c), id, ct);

    /// <summary>
    /// The stored photo's Base64 text is decoded to bytes and always served as image/jpeg. Text
    /// that is not valid Base64 makes Convert.FromBase64String throw FormatException, and no 404
    /// branch exists here, unlike the logo and stamp handlers.
    /// </summary>
    internal static async Task<IResult> ProductPhotoAsync(Guid id, HttpContext c, Commerce svc, CancellationToken ct)
        => Results.Bytes(Convert.FromBase64String((await svc.ReadProductPhotoAsync(ApiScope(c), id, ct)).Base64), "image/jpeg");

    /// <summary>
    /// The result is an EntityResult rather than a ProductView, so callers that need the full
    /// product must fetch it again through ProductAsync.
    /// </summary>
    internal static Task<EntityResult> CreateProductAsync(Command<NewProduct> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.CreateProductAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);

    internal static Task<SuperetteView> SuperetteAsync(HttpContext c, Commerce svc, CancellationToken ct)
        => svc.SuperetteAsync(ApiScope(c), ct);

    /// <summary>
    /// The service returns the whole SuperetteView after the change, so the client gets the updated
    /// view in one response.
    /// </summary>
    internal static Task<SuperetteView> ChangeSuperetteSettingsAsync(Command<ChangeSuperetteSettings> cmd, HttpContext c, Commerce svc, CancellationToken ct)
        => svc.ChangeSuperetteSettingsAsync(ApiScope(c), cmd.CommandId, cmd.Request, ct);
}
