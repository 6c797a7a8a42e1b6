using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

// Gaps of Commerce.LambdaBodies-199: constants, adapters and small helpers these files call
// under a name nothing declared.
public sealed partial class Commerce
{
    // Trade-doc kinds of the auto-parts vertical (Commerce.PcImportCores.cs stores "pc.special"/"pc.warranty";
    // the others follow its event names "pc.consigne.*", "pc.vehicle.*", "pc.equiv.*", "pc.article.*", "pc.cores.*").
    private const string PcSpe = "pc.special";
    private const string PcWar = "pc.warranty";
    private const string PcCons = "pc.consigne";
    private const string PcVeh = "pc.vehicle";
    private const string PcEq = "pc.equiv";
    private const string PcArt = "pc.article";
    private const string PcCore = "pc.cores";
    private const string PcImp = "pc.import";

    // The system family of made-to-order products (ChangeFamily.System: "Fabrication sur commande").
    private const string FabFamily = "Fabrication sur commande";
    // Trade-doc kind of the habillement POS records (their commands are "ha.pos*", Commerce.CompanyProfile).
    private const string HaPosKind = "ha.pos";
    // The reason prefix of a habillement receipt's stock document (Commerce.HaReceiptApply writes it; Commerce.HabillementPosCommit reserves it).
    private const string HaReceiptReservedReason = "Réception prêt-à-porter / استلام الملابس · ";

    // The four-field key of Commerce.LambdaBodies's dx.jiu/jiv (an anonymous type once): compared by value.
    private sealed record HaLineKey<TModel, TCi, TSize, TQ>(TModel Model, TCi Ci, TSize Size, TQ Q);

    // Sets the single identifier of one kind on a sheet (Commerce.GrosCatalogueOptions: OEM, PLU): a blank value
    // drops it, any other replaces it; label names the field in the length error.
    private static void UpsertIdentifier(List<Identifier> identifiers, string kind, string? value, string label)
    {
        identifiers.RemoveAll(i => i.Kind == kind);
        if (!string.IsNullOrWhiteSpace(value)) identifiers.Add(new Identifier(kind, Rules.Text(value, label, 60)));
    }

    // Row predicates of Commerce.PromotionSave's ToSupProduct: the main supplier link, the barcode, a packaging with its own price.
    private static bool PreferredSupplierLink(ProductSupplierLink link) => link.Main;
    private static bool PrimaryIdentifier(Identifier identifier) => identifier.Kind == "barcode";
    private static bool PricedPackaging(ProductPackaging packaging) => packaging.PriceMinor is not null;

    // The planned ticket-stamp withdrawals: one trade doc (PlannedStampId, Commerce.WorkOrderCompletion) that
    // SavePlannedStampsAsync (Commerce.TicketStampControls) writes; read here with its version (0 when none).
    private const string PlannedStampKind = "fiscal.planned-stamps";
    private static async Task<(List<PlannedTicketStamp> Items, int Version)> PlannedStampsAsync(IUnitOfWork tx, bool writable, CancellationToken ct)
    {
        var doc = await tx.TradeDocAsync(PlannedStampKind, PlannedStampId, writable, ct);
        return doc is { } found
            ? ([.. JsonSerializer.Deserialize<PlannedStamps>(found.Json, Wire.Json)?.Items ?? []], found.Version)
            : ([], 0);
    }

    // Staff working hours ["HH:mm", "HH:mm"] of one day (Commerce.PredicatesAndSerials): is a time inside them?
    private static class Plages
    {
        public static bool Contenu(IReadOnlyList<string> hours, string time) =>
            hours.Count == 2 && SvRules.Min(time) >= SvRules.Min(hours[0]) && SvRules.Min(time) < SvRules.Min(hours[1]);
    }

    // The "sa.ordo" kind's scoped validator (Commerce.VerticalDocKinds) is Commerce.PrescriptionRegister's SaOrdoSaveAsync, in TdKind.Scoped's order.
    private static Task<JsonElement> SaOrdoScoped(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope) =>
        SaOrdoSaveAsync(e, tx, scope, id, d);

    // A prescription-register annotation as logged (Commerce.PrescriptionRegister): stamped with the server time it was recorded.
    private static System.Text.Json.Nodes.JsonNode LogNote(JsonElement note)
    {
        var o = System.Text.Json.Nodes.JsonNode.Parse(note.GetRawText())!.AsObject();
        o["at"] = Cx.NowIso;
        return o;
    }

    // The scope that authorises a basket's discounts (Commerce.SaleDraftsCheckout, .175): the caller's own, or, when the caller
    // may not discount and gives a manager's cash code, the caller with the discount right that manager lends.
    private async Task<Scope> DiscountScopeAsync(IUnitOfWork tx, Scope scope, string? pin, IReadOnlyList<BasketLine> lines,
        int basketBps, long basketMinor, CancellationToken ct, string? reason = null)
    {
        if (scope.Can(Permission.ApplyDiscount) || string.IsNullOrEmpty(pin)) return scope;
        if (!await tx.StockOverrideReadyAsync(ct))
            throw new RuleException("MODULE_NOT_INSTALLED", "Codes de caisse non installés sur cette base. / رموز الصندوق غير مثبتة في هذه القاعدة.", 409);
        await VerifyPinAsync(tx, scope, pin, (t, u, c) => IsManagerAsync(t, u, c), "APPROVAL_PIN_INVALID", ct);
        return scope with { Grants = [.. scope.Grants ?? [], Permission.ApplyDiscount] };
    }

    // Checkout's frozen prices (Commerce.BasketCheckout): a recorded price and tax rate replace the product's, under the
    // recorded pricing mode (exempt drops the rate); products without a record keep theirs.
    private static Product OverlayFrozen(Product product, IReadOnlyDictionary<Guid, (long Price, int Tax)> frozen, string? mode) =>
        new PosPricing(mode ?? "ht").ForSale(frozen.TryGetValue(product.Id, out var f) ? product with { PriceMinor = f.Price, TaxBps = f.Tax } : product);

    private static Product OverlayFrozen(Product product, IReadOnlyList<SaleLine> lines, string? mode) =>
        OverlayFrozen(product, lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => (g.First().PriceMinor, g.First().TaxBps)), mode);

    // A quote recorded with its rates: the product keeps the quote line's tax rate (its first line's).
    private static Product FreezeTax(Product product, IReadOnlyList<SaleLine> lines) =>
        lines.FirstOrDefault(l => l.ProductId == product.Id) is { } line ? product with { TaxBps = line.TaxBps } : product;

    // The legacy yearly sale number (Commerce.BasketCheckout): V-year-counter, like RGL-year-counter.
    private static class ReceiptNumber
    {
        public static string Format(DateTimeOffset at, long n) => $"V-{CashDayRules.Day(at).Year}-{n:D6}";
    }

    // The recap walk of Commerce.RecapChainGraph: a summary invoice joins the group once, and each order its
    // deliveries belong to is queued the first time it is seen.
    private static async Task CollectRecapAsync(IUnitOfWork tx, Guid saleId, HashSet<Guid> orderIds, Queue<Guid> todo,
        Dictionary<Guid, RecapInfo> recaps, CancellationToken ct)
    {
        if (recaps.ContainsKey(saleId)) return;
        var recap = await tx.RecapAsync(saleId, ct) ?? throw ChainChanged();
        recaps[saleId] = recap;
        foreach (var d in recap.Deliveries)
            if (orderIds.Add(d.OrderId)) todo.Enqueue(d.OrderId);
    }

    // An order graph outside a recap group: another customer's, or one with ordinary invoices of its own
    // (a summary invoice names no order, so every invoice an order carries is an ordinary one).
    private static bool IsForeignChain(ChainGraph g, Guid customer) => g.Order?.CustomerId != customer || g.Invoices.Length > 0;
    private static bool ChainHasQuote(ChainGraph g, Guid quoteId) => g.Quote?.Id == quoteId;
    private static bool InvoiceHasSale(RecapChainInvoice r, Guid saleId) => r.Sale.Id == saleId;

    // The "prod.bom" kind's validator (Commerce.VerticalDocKinds) is Commerce.ProductionRecipe's ProductionRecipeAsync (the day is not used).
    private Task<JsonElement> ProdBomValidate(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id) => ProductionRecipeAsync(e, tx, id);

    // A text cut to at most max characters (Commerce.FabOrderCancel's measures).
    private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];

    // The fabrication invoice under the name Commerce.FabOrderPayments/.121 call it: Commerce.FabOrderInvoicing's InvoiceFabricationAsync.
    private Task<Sale> FabInvoiceAsync(IUnitOfWork tx, Scope scope, FabOrder o, Customer customer, string name, long price, long costMinor,
        long cashMinor, long otherMinor, string? otherMethod, bool overrideCredit, DateTimeOffset at, CancellationToken ct) =>
        InvoiceFabricationAsync(tx, scope, o, customer, name, price, costMinor, cashMinor, otherMinor, otherMethod!, overrideCredit, at, ct);

    // Production purchasing (Commerce.ProductionPurchases): a live recipe counts as a source of materials unless a bill
    // of materials already makes its product; an open order's lines still to receive (ordered minus received).
    private static bool IsSourceRecipe(ProductionRecipe recipe, IReadOnlySet<Guid> bomOutputs) =>
        !recipe.Archived && !bomOutputs.Contains(recipe.ProductId);
    private static IEnumerable<(Guid, long)> OutstandingLines(PurchaseOrder order, IReadOnlyDictionary<Guid, Dictionary<Guid, long>> received) =>
        order.Lines.Select(l => (l.ProductId, Math.Max(0L, l.OrderedMilli - (received.TryGetValue(order.Id, out var got) ? got.GetValueOrDefault(l.ProductId) : 0L))))
            .Where(l => l.Item2 > 0);

    // An order's invoices as they stand (Commerce.ContinuationPreview, commerce-orders): an invoice replaced by a
    // correction gives way to its replacement, which the same list already holds.
    private static async Task<IReadOnlyList<Sale>> AsIssuedAsync(IUnitOfWork tx, IReadOnlyList<Sale> invoices, CancellationToken ct)
    {
        var issued = new List<Sale>();
        foreach (var sale in invoices)
            if (!(await tx.DocumentCorrectionsAsync(sale.Id, ct)).Any(l => l.Kind == "Invoice" && l.SourceId == sale.Id))
                issued.Add(sale);
        return issued;
    }

    // Commerce.TradeDocApply's batch order: the psychotropes register operations run after the batch's other
    // documents (an ordonnancier entry numbers itself first, Commerce.PrescriptionRegister), in their own order otherwise.
    private static int PsyOrder(TdOp op) => op.Kind is PsyOpsK or PsyLegacyK ? 1 : 0;

    // Repair tickets (Commerce.DeliveriesAndAfterSales): a status's rank in the workflow (ElRules.Ticket order), and an
    // amount in dinars as the history lines print it before " DA".
    private static int TicketStep(string status) => Array.IndexOf(ElRules.Ticket, status);
    private static string Amt(decimal amount) => amount.ToString("#,0.##", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

    // The recap chain edit (Commerce.RecapChainBuild) under the names it calls: the per-order line scopes are
    // Commerce.RecapChainRevalidation's RevalidateRecapChainAsync, one order's plan is Commerce.SalesChainPreview's PreviewSalesChainModificationAsync.
    private Task<Dictionary<Guid, RecapScopeEdit>> RecapLineScopesAsync(IUnitOfWork tx, Scope scope, RecapChainGraph g, SalesChainEdit request, CancellationToken ct) =>
        RevalidateRecapChainAsync(g, request, scope, tx, ct);
    private Task<SalesChainPlan> ChainPlanAsync(IUnitOfWork tx, Scope scope, ChainGraph g, SalesChainEdit request, CancellationToken ct) =>
        PreviewSalesChainModificationAsync(tx, scope, g, request, ct);

    // The psychotropes register operations of one batch (Commerce.TradeDocApply), on the monthly state of
    // CommerceService.cs: "adds" appends moves (validated, dated as a legal register entry, stamped,
    // given a sid; an exit naming this batch's new ordonnancier entry takes its real number and
    // counts as that entry's exit); "notes" annotates a move found by its sid. Nothing else is
    // written to the register; the touched months and the meta document are saved at their versions.
    private async Task SaPsyApplyAsync(IUnitOfWork tx, Scope scope, List<JsonElement> ops, CancellationToken ct)
    {
        var st = await PsyLoadAsync(tx, ct);
        var user = await TdUserAsync(tx, scope);
        foreach (var op in ops)
        {
            Jr.Obj(op, "Opération du registre");
            foreach (var p in op.EnumerateObject())
                if (p.Name is not ("adds" or "notes"))
                    throw new RuleException("INVALID_REQUEST", "Opération du registre inconnue. / عملية السجل غير معروفة.", 422);
            foreach (var m in Jr.Arr(op, "adds", "Mouvements", 0, PsyOpMax).EnumerateArray())
            {
                SaMove(m);
                var o = System.Text.Json.Nodes.JsonNode.Parse(m.GetRawText())!.AsObject();
                string prod = HaS(m, "prod"), last = Sn(st.Meta["last"]);
                var date = TdBackdate(HaS(m, "date"), scope, Today(), last, "Mouvement du registre", HaS(m, "motif"));
                o["date"] = date;
                if (OrdoRef.Match(HaS(m, "ref")) is { Success: true } r && Cx.OrdoMap.TryGetValue(r.Groups[1].Value, out var n))
                {
                    o["ref"] = "Ordonnancier n° " + n;
                    if (HaS(m, "type") == "out") Cx.OutsDone.Add(n + "|" + prod);
                }
                o["sid"] = PsyNewSid(date);
                TdStamp(o, scope, user);
                var doc = await PsyMonthAsync(tx, st, PsyMonthOf(date), true, ct);
                PsyAppend(st, doc, o);
                st.Bal[prod] = Dn(st.Bal[prod]) + PsySigned(o);
                st.Cnt[prod] = Dn(st.Cnt[prod]) + 1;
                if (string.CompareOrdinal(date, last) > 0) st.Meta["last"] = date;
            }
            foreach (var x in Jr.Arr(op, "notes", "Annotations", 0, PsyOpMax).EnumerateArray())
            {
                var note = Jr.Get(x, "note") ?? default;
                SaNote(note);
                var sid = Jr.Str(x, "sid", "Mouvement", 40);
                var move = await PsyFindAsync(tx, st, sid, ct);
                if (move["notes"] is not System.Text.Json.Nodes.JsonArray notes) move["notes"] = notes = new System.Text.Json.Nodes.JsonArray();
                notes.Add(LogNote(note));
                st.Dirty.Add(sid[..4] + "-" + sid.Substring(4, 2));
            }
        }
        foreach (var m in st.Dirty)
        {
            var (doc, ver) = st.Months[m];
            var id = PsyMonthId(m);
            await tx.SaveTradeDocAsync(PsyMonthK, id, ver + 1, JsonSerializer.Serialize(new TdItem(id, ver + 1, TdEl(doc)), Wire.Json), ver, ct);
        }
        await tx.SaveTradeDocAsync(PsyMetaK, SingleId, st.MetaVer + 1, JsonSerializer.Serialize(new TdItem(SingleId, st.MetaVer + 1, TdEl(st.Meta)), Wire.Json), st.MetaVer, ct);
    }

    // The model references of a habillement document state (Commerce.LambdaBodies's dx.jkp): the models its lines name.
    private static IEnumerable<string> HaRefs(JsonElement state) => HaLines(state, true).Select(l => l.Model).Distinct();

    // A customer document's basket priced like Commerce.StockApprovalTokens's document pricing (Commerce.TillPricing/.22/.159,
    // commerce-orders): products read in id order (locked with forUpdate), the document regime, the
    // fiscal context at the document's date, packaging tiers, then the VAT and ceiling checks.
    private async Task<(IReadOnlyList<SaleLine> Lines, Totals Totals)> OrderPriceAsync(IUnitOfWork tx, Draft draft, bool forUpdate,
        CancellationToken ct, DateTimeOffset? documentAt = null)
    {
        var products = new Dictionary<Guid, Product>();
        foreach (var id in draft.Lines.Select(l => l.ProductId).Distinct().Order())
            products[id] = await tx.ProductAsync(id, forUpdate, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var pricing = await DocPricingAsync(tx, ct);
        var fiscal = await FiscalContextAsync(tx, documentAt ?? _timeProvider.GetUtcNow(), draft.CustomerId, ct);
        products = ApplyFiscal(DocProducts(pricing, products), fiscal, draft.CustomerId);
        var priced = Rules.Price(draft with { Lines = await DocumentLinesAsync(tx, draft.Lines, products, NoReg, ct) }, products, 0, 0, false, NoReg, pricing.FinalPrice, true, fiscal);
        RequireNoVat(fiscal, priced.Lines);
        await CheckCeilingsAsync(tx, priced.Lines, ct);
        return priced;
    }
}

/// <summary>The caller and the period of the unified purchase history (Commerce.PurchaseHistory); To null means
/// up to now, From null means from the start.</summary>
public sealed record PurchaseWindow(Scope Scope, DateTimeOffset? From, DateTimeOffset? To)
{
    public void Demand(Permission permission) => Scope.Demand(permission);
    public static implicit operator Scope(PurchaseWindow window) => window.Scope;
}
