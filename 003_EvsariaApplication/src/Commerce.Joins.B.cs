using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

// Gaps of Commerce.ProductionBatches-99: constants and small helpers these files call under a
// name nothing declared, plus the closure structs of Commerce.WorkOrderCompletion's decompiled local functions.
public sealed partial class Commerce
{
    // Page size of the archive lists: 50 rows (Commerce.ProductionBatches.cs: "with a page size of 50").
    private const int ArchivePageSize = 50;
    // Cap of the loaded worker/treasury sets: the worker reads stop at LIMIT 20000 (PgUnit.FabWorkers).
    private const int PsyOpMax = 20000;
    // Cap of the kiosk/caisse catalogue read (PgUnit.LogisticsAndSuperette: LIMIT 5000) and of the bounded lists.
    private const int KioskMax = 5000;
    // Cap of the habillement link/model lists and of the chain walks.
    private const int HaLinksMax = 200;
    // The single lock every ha.* collection takes first.
    private const string HaLinksGate = "ha.links";
    // PIN hash iterations; also the size cap of the per-user print queue.
    private const int PinIterations = 100_000;

    // Psychotropic register kinds (CommerceService.cs: sa.psyMonth, sa.psyMeta, sa.psyMoves legacy).
    private const string PsyOpsK = "sa.psyOps";
    private const string PsyLegacyK = "sa.psyMoves";
    private const string PsyMonthK = "sa.psyMonth";
    private const string PsyMetaK = "sa.psyMeta";

    // Restaurant documents are stored as trade docs (PgUnit.ReordersAndRepairs: kind 'restaurant.common-order').
    private const string RestaurantOrderKind = "restaurant.common-order";
    private const string RestaurantPartKind = "restaurant.common-part";

    // JSON node readers of the production orders (Commerce.OfNeedsConsumption): text, number, milli-units.
    private static string S(JsonObject o, string k) => o[k] is JsonValue v
        ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";
    private static decimal N(JsonObject? o, string k) => o?[k] is JsonValue v
        ? (v.TryGetValue<decimal>(out var d) ? d : decimal.TryParse(v.TryGetValue<string>(out var s) ? s : null,
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0m) : 0m;
    private static long Milli(decimal q) => (long)Math.Round(q * 1000m, MidpointRounding.AwayFromZero);

    // A key holding any value other than null or false.
    private static bool Has(JsonElement? e, string k) => e is { } o && Jr.Get(o, k) is { ValueKind: not JsonValueKind.False };
    // Gold title ("18", "21", "24") and weight in grams of a gold document.
    private static string Gt(JsonElement? e) => e is { } o && Jr.Get(o, "titre") is { } t ? Lit(t) : "";
    private static decimal Gw(JsonElement? e) => Nz(e, "weight");
    // The stored value of a register field, as compared with the rectification trace.
    private static string FieldValue(JsonElement e, string k) => Jr.Get(e, k) is { } v ? Lit(v).Trim() : "";

    // Closure structs of the decompiled local functions of Commerce.WorkOrderCompletion.
    private struct StatusBalances { public Dictionary<Guid, string> status; public Dictionary<Guid, long> balances; }
    private struct BrandSource { public Supplier sup; }
    private struct ChequeMappings { public IEnumerable<MethodMapping> mappings; }
    private struct NoteList { public List<string> notes; }
    private struct TransferOriginHolder { public HaTransferOrigin origin; }
    private struct TransferProductHolder { public HaTransferProduct s; }
    private struct CorrectionGuardContext { public bool manager; public DateOnly day; public int done; }
    private struct OptionsChange { public ArticleOptions current; public ArticleOptions next; }
    private struct SerialCounter { public string prefix; public int next; public HashSet<string> used; }

    // Trade-doc kinds table, built once per Commerce (Commerce.PosReturnPreview: Td => _td ??= TdBuild()).
    private Dictionary<string, TdKind>? _td;

    // ISO timestamp of the production order events, the format of TdContext.NowIso.
    private static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    // Production documents (prod.*) carry costs ("cost" on workstations and on issued materials):
    // a reader without the cost permission gets them without those values.
    private static TdItem ProdHideCosts(Scope scope, string kind, TdItem item)
    {
        if (!kind.StartsWith("prod.", StringComparison.Ordinal) || scope.Can(Permission.ViewCosts)) return item;
        var node = JsonNode.Parse(item.Data.GetRawText());
        static void Strip(JsonNode? n)
        {
            if (n is JsonObject o) { o.Remove("cost"); foreach (var (_, v) in o) Strip(v); }
            else if (n is JsonArray a) foreach (var v in a) Strip(v);
        }
        Strip(node);
        return item with { Data = JsonSerializer.SerializeToElement(node) };
    }

    // Shortage approval as the sale, repair and delivery paths call it; the work is done by
    // RegularizeStockShortagesAsync (Commerce.WpCatalog.cs), which takes the same values.
    private Task ApproveShortagesAsync(IUnitOfWork tx, Scope scope, IReadOnlyList<(Guid ProductId, long QuantityMilli)> lines,
        string docKind, Guid docId, string docNumber, DateTimeOffset at, string? pin, bool confirm, CancellationToken ct, bool driver = false)
        => RegularizeStockShortagesAsync(tx, scope, lines, docKind, docId, docNumber, at, confirm, pin, driver, ct);

    // Posting a stored draft as a sale inside the caller's unit of work: the private CheckoutAsync
    // of Commerce.BasketCheckout.cs, with the frozen prices before the token.
    private Task<Sale> PostDraftAsync(IUnitOfWork tx, Scope scope, Checkout request, IReadOnlyDictionary<Guid, (long Price, int Tax)>? frozen,
        CancellationToken ct, string? frozenMode = null, HaPosContext? ha = null)
        => CheckoutAsync(tx, scope, request, ct, frozen, frozenMode, ha);

    // Default broken-gold stock of the jeweller (Commerce.SpecialtyShopRules): every title empty, no log.
    private sealed class GoldStock
    {
        public sealed record Title(decimal neuf = 0, decimal casse = 0, IReadOnlyList<JsonElement>? log = null)
        {
            public IReadOnlyList<JsonElement> log { get; init; } = log ?? [];
        }
        [System.Text.Json.Serialization.JsonPropertyName("18")] public Title T18 { get; init; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("21")] public Title T21 { get; init; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("24")] public Title T24 { get; init; } = new();
    }

    // Two plan rectangles (column, row, width, height) overlap (Commerce.RestoKitchenKinds table plan).
    private static bool RectanglesOverlap(decimal x, decimal y, decimal w, decimal h, decimal x2, decimal y2, decimal w2, decimal h2)
        => x < x2 + w2 && x2 < x + w && y < y2 + h2 && y2 < y + h;

    // A register entry must carry a readable yyyy-MM-dd date (Commerce.GoldBuyValidation gold register).
    private static void CheckRegisterDate(string date)
    {
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out _))
            throw RuleError("INVALID_DATE", "Date du registre invalide. / تاريخ السجل غير صالح.", 400);
    }

    // Print-log entries sort by their timestamp, then id (Commerce.TreasuryAndLabels).
    private static string LogSortKey(TdItem x) => HaS(x.Data, "at") + "|" + x.Id.ToString("N");

    // Empty preparation stock of the services vertical: serialises as {} (Commerce.SalonRestoRules).
    private sealed class SvPreps { }

    // Restaurant collections and single documents are the generic ones (Commerce.ApplianceAfterSales GColl/GSingle).
    private static TdKind RsColl(Permission p, string key, Action<JsonElement> check) => GColl(p, key, check);
    private static TdKind RsSingle(Permission p, Action<JsonElement> check) => GSingle(p, check);

    // The identified stock issue (route /stock/issue-identified) runs the Core-shaped issue of
    // Commerce.IdentifiedStockIssue in one command; Commerce.IdentifiedIssueReversal's older body is in Unbuilt/Commerce.IdentifiedIssueReversal.dup.cs.
    public Task<StockDocument> IssueIdentifiedStockAsync(Scope scope, Guid commandId, StockIssueRequest request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.AdjustStock, commandId, "serial.stock.issue", request, async tx =>
        {
            var doc = await IssueIdentifiedStockInTxAsync(tx, scope, commandId, request, "", ct);
            return (doc, doc.Id);
        }, ct);

    // The identified warehouse count (route /warehouses/count-identified) runs the Core-shaped count
    // of Commerce.IdentifiedWarehouseCount in one command; Commerce.ProductModelVariants's archive-based body is in Unbuilt/Commerce.ProductModelVariants.dup.cs.
    public Task<IdentifiedWarehouseCountResult> CountIdentifiedWarehouseAsync(Scope scope, Guid commandId, CountIdentifiedWarehouse request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.AdjustStock, commandId, "warehouse.identified.counted", request,
            tx => CountIdentifiedWarehouseAtomicAsync(tx, scope, commandId, request, ct), ct);

    // A supplier's answer to a price request, as Core's RecordQuote carries it (typed in, or a
    // decline): SupplierQuoteRules checks the lines. Commerce.PurchaseRequestQuotes's PDF-reading copy is in Unbuilt.
    public Task<PurchaseRequest> RecordQuoteAsync(Scope scope, Guid commandId, RecordQuote request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.HrManage, commandId, "purchase-request.quote-recorded", request, async tx =>
        {
            var r = await RequestForUpdateAsync(tx, request.RequestId, request.ExpectedVersion, ct);
            SupplierQuoteRules.Open(r);
            var quotes = (r.Quotes ?? []).ToList();
            var i = quotes.FindIndex(q => q.SupplierId == request.SupplierId);
            if (i < 0) throw new RuleException("NOT_CONSULTED", "Le fournisseur n’est pas consulté pour cette demande. / المورد غير مستشار لهذا الطلب.", 404);
            if (quotes[i].Status is SupplierQuoteRules.Received or SupplierQuoteRules.Declined)
                throw new RuleException("QUOTE_ALREADY_RECORDED", "Cette réponse est déjà enregistrée. / تم تسجيل هذا الرد مسبقا.", 409);
            quotes[i] = quotes[i] with
            {
                Status = request.Declined ? SupplierQuoteRules.Declined : SupplierQuoteRules.Received, AnsweredAt = _timeProvider.GetUtcNow(),
                Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : Rules.Text(request.Reference, "Référence", 80),
                ValidUntil = request.ValidUntil, DelayDays = request.DelayDays,
                Note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Note", 500),
                Lines = request.Declined ? null : SupplierQuoteRules.Lines(r, request.Lines)
            };
            var next = Log(r with { Quotes = quotes }, request.Declined ? "QuoteDeclined" : "QuoteReceived", scope.UserId, quotes[i].SupplierName);
            await tx.SavePurchaseRequestAsync(next, ct);
            return (next, next.Id);
        }, ct);

    // The serial change of route /change-serial runs Commerce.SerialStatusChanges's Core-shaped change in one
    // command; Commerce.PhysicalStockCounts's movement-based body is in Unbuilt/Commerce.PhysicalStockCounts.dup.cs.
    public Task<SerialNumber> ChangeSerialAsync(Scope scope, Guid commandId, ChangeSerial request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Sell, commandId, "serial.changed", request, async tx =>
        {
            var (serial, _) = await ChangeSerialAsync(tx, scope, request, ct);
            return (serial, serial.Id);
        }, ct);

    // Route /stock/issues/reverse: the "Adjustment" cancellation (Commerce.ServerCalls) reverses an
    // identified issue; Commerce.StockContainers's valued copy is in Unbuilt/Commerce.StockContainers.dup.cs.
    public Task<PurchaseStockCancellation> ReverseStockIssueAsync(Scope scope, Guid commandId, ReverseStockIssue request, string? who = null, CancellationToken ct = default) =>
        CancelPurchaseStockAsync(scope, commandId, request is null ? null! : new CancelPurchaseStockDocument("Adjustment", request.Id, request.Reason ?? ""), who, ct);

    // What an identified issue took, read back for its reversal (Commerce.StockContainers/.61 name; Commerce.StockIssueRestorePlan holds it).
    private static Task<StockIssueRestorePlan> StockIssueRestorePlanAsync(IUnitOfWork tx, StockDocument doc, bool locked, CancellationToken ct) =>
        ReadStockIssueRestorePlanAsync(tx, doc, locked, ct);

    // Trade-document batch writer under the name Commerce.RestaurantOrderFlow/.74 call it (Commerce.TradeDocApply TdApply).
    private Task<List<TdChange>> TdApplyAsync(IUnitOfWork tx, Scope scope, IReadOnlyList<TdOp> ops, CancellationToken ct) =>
        TdApply(tx, ops, ct, scope);

    // Route of Program.FabricationAndStock IssueStockApproval: the pin approval of Commerce.StockApprovalTokens (StockApprovalAsync);
    // Commerce.StockPinApprovals's line-based copy is in Unbuilt/Commerce.StockPinApprovals.dup.cs.
    public async Task<StockApprovalToken> IssueStockApprovalAsync(Scope scope, StockApprovalRequest request, CancellationToken ct = default) =>
        (await StockApprovalAsync(scope, request, ct))!;

    // Route of Program.3 PrepareProductionPurchasesAsync: the preparation of Commerce.ProductionPurchases in one
    // command; Commerce.ProductSheetLines's workflow-based copy is in Unbuilt/Commerce.ProductSheetLines.dup.cs.
    public Task<ProductionPurchasesPrepared> PrepareProductionPurchasesAsync(Scope scope, Guid commandId, PrepareProductionPurchases request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ProcurementCreate, commandId, "production.purchases.prepared", request,
            async tx => await PrepareProductionPurchasesCoreAsync(tx, commandId, request, scope, ct), ct);

    // The product sheet write under the name Commerce.PcImportCores/.52/.141/.149 call it (Commerce.ReturnIdentityApply).
    private Task<(Product Saved, Product? Previous)> ApplySheetAsync(IUnitOfWork tx, Scope scope, ProductSheet request, Action<Product, Product?>? check, CancellationToken ct) =>
        SaveProductSheetAsync(tx, request, scope, ct, check);

    // Validators of the el.* trade documents (Commerce.ApplianceAfterSales ElKinds) under their TdKind shape; the
    // bodies are Commerce.DeliveriesAndAfterSales (SAV ticket, delivery) and Commerce.DocumentPartyLookup (contract).
    private static Task<JsonElement> ElTicketValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id) => CurSavAsync(tx, id, e, today);
    private static Task<JsonElement> ElDeliveryValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id) => CurDeliveryAsync(tx, id, e, today);
    private Task<JsonElement> ElContractValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id) => ElPreviewAsync(tx, e, id);
}

// SaveUnifiedArticle.ChangedFields: an existing variant takes a sheet field only when its name was changed.
internal static class ChangedFieldsExtensions
{
    public static bool Is(this IReadOnlyList<string>? fields, string name) => fields?.Contains(name) == true;
}

// A trade document's optional property (Commerce.HaStockLinks/.58: doc.Data.Get("v")).
internal static class JsonElementGet
{
    public static JsonElement? Get(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : null;
}

// A new table on the restaurant plan (Commerce.RestaurantOrderFlow AddRestaurantTableAsync): its number and seats.
public sealed record AddRestaurantTable(string Label, int Seats);
