/*
 * Single-expression selectors, predicates and projections over purchasing, sales, restaurant,
 * return, stock and JSON item records; each takes one value and returns a key, a flag, a total or
 * a reshaped copy. Many come in pairs for grouping: one yields a group key such as a product,
 * purchase order, receipt or model, and the other sums the group's QuantityMilli, ReceivedMilli or
 * count values. Restaurant line methods derive unsent and uninvoiced remainders by subtracting
 * SentMilli or InvoicedMilli from QuantityMilli, and their marking copies set those fields equal
 * to QuantityMilli, so a line drops out of its remainder filter afterwards. Except for ize, which
 * also reads BuiltInManager, BuiltInSeller and an awaited check, and jfg, which reads PsyOpsK,
 * each method reads only its argument.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed partial class dx
    {
                internal string imq(TdItem b)
                {
            // A missing "art" value ends in null; otherwise GetString returns the text of a JSON
            // string, null for a JSON null, and throws InvalidOperationException for any other
            // kind.
            JsonElement? art = Jr.Get(b.Data, "art");
            if (art is null)
            {
                return null;
            }

            return art.GetValueOrDefault().GetString();
        }

                /// <summary>
                /// Pairs with ims: checking with TryParse first lets callers skip bad text, because
                /// Guid.Parse throws FormatException on it.
                /// </summary>
                internal bool imr(
            string x) => Guid.TryParse(x, out _);

                internal Guid ims(
            string x) =>Guid.Parse(x);

                internal IEnumerable<JsonElement> imt(
            TdItem b)
        {
            // GetProperty throws KeyNotFoundException when "lines" is absent, and EnumerateArray
            // throws when the value is not an array, so the item data must hold a "lines" array.
            var data=b.Data;
        data=data.GetProperty("lines");

            return data.EnumerateArray();
        }

                /// <summary>
                /// GetGuid throws when "art" is missing, is not a string, or is not valid GUID
                /// text.
                /// </summary>
                internal Guid imu(
            JsonElement l)=>l.GetProperty("art").GetGuid();

                internal IEnumerable<RecipeComponent> imv(
            ProductionRecipe r)=>r.Components;

                internal Guid imw(
            RecipeComponent l)=>l.ProductId;

                internal bool imx(
            ProductionRecipe r)=>!r.Archived;

                internal Guid imy(
            ProductionRecipe r)=>r.ProductId;

                /// <summary>
                /// Exact, case-sensitive matches: only orders in these two statuses pass, so
                /// "ordered" or "Received" are excluded.
                /// </summary>
                internal bool imz(
            PurchaseOrder o) =>o.Status is "Ordered" or "PartiallyReceived";

                internal Guid ina(
            PurchaseOrder o)=>o.Id;

                internal Guid inb(
            (Guid ProductId, long QuantityMilli) l)=>l.ProductId;

                internal Guid inc(
            IGrouping<Guid, (Guid ProductId, long QuantityMilli)> g)=>g.Key;

                /// <summary>
                /// Totals one product's quantities after grouping by inc's key; e.g. lines of 1500
                /// and 2500 for one product give 4000.
                /// </summary>
                internal long ind(
            IGrouping<Guid, (Guid ProductId, long QuantityMilli)> g)=>g.Sum(l => l.QuantityMilli);

                /// <summary>
                /// Only requests in "Draft" or "Approved" pass; any other status string, including
                /// differently cased ones, is excluded.
                /// </summary>
                internal bool inf(
            PurchaseRequest r) =>r.Status is "Draft" or "Approved";

                internal IEnumerable<NewPurchaseOrderLine> ing(
            PurchaseRequest r)=>r.Lines;

                internal Guid inh(
            NewPurchaseOrderLine l)=>l.ProductId;

                internal Guid ini(
            IGrouping<Guid, NewPurchaseOrderLine> g)=>g.Key;

                internal long inj(
            IGrouping<Guid, NewPurchaseOrderLine> g)=>g.Sum(l => l.QuantityMilli);

                internal Guid inl(
            ProductionPurchaseLine l)=>l.ProductId;

                internal Guid inm(
            KeyValuePair<Guid, List<NewPurchaseOrderLine>> g)=>g.Key;

                /// <summary>
                /// The with-expression returns a new record with CostMinor cleared and leaves the
                /// argument unchanged.
                /// </summary>
                internal ProductPackaging inn(
            ProductPackaging x) =>x with { CostMinor = null };

                internal Guid iod(
            Supplier s)=>s.Id;

                internal string ioe(
            Supplier s)=>s.Name;

                internal Guid iof(
            PurchaseOrder o)=>o.Id;

                internal Guid iog(
            PurchaseReceipt r)=>r.PurchaseOrderId;

                internal Guid ioh(
            IGrouping<Guid, PurchaseReceipt> g)=>g.Key;

                /// <summary>
                /// ToArray materialises the group so the resulting list can be enumerated again
                /// without re-running the grouping.
                /// </summary>
                internal IReadOnlyList<PurchaseReceipt> ioi(
            IGrouping<Guid, PurchaseReceipt> g)=> g.ToArray();

                internal Guid ioj(
            SupplierInvoice i) =>i.PurchaseOrderId;

                internal Guid iok(
            IGrouping<Guid, SupplierInvoice> g)=> g.Key;

                internal IReadOnlyList<SupplierInvoice> iol(
            IGrouping<Guid, SupplierInvoice> g)=> g.ToArray();

                internal IEnumerable<PurchaseReceipt> iom(
            IReadOnlyList<PurchaseReceipt> x) =>x;

                internal Guid ion(
            PurchaseReceipt r)=>r.Id;

                internal Guid ioo(
            SupplierReturn x)=>x.PurchaseReceiptId;

                internal Guid iop(
            IGrouping<Guid, SupplierReturn> g)=>g.Key;

                internal IReadOnlyList<SupplierReturn> ioq(
            IGrouping<Guid, SupplierReturn> g)=>g.ToArray();

                internal Guid ior(
            PurchaseOrder o)=>o.SupplierId;

                internal IEnumerable<ReceiptLine> ios(
            PurchaseReceipt r)=>r.Lines;

                internal Guid iot(
            ReceiptLine l)=>l.ProductId;

                internal Guid iou(
            IGrouping<Guid, ReceiptLine> g)=>g.Key;

                internal long iov(
            IGrouping<Guid, ReceiptLine> g)=>g.Sum(l => l.ReceivedMilli);

                /// <summary>
                /// Everything except the exact string "Cancelled" counts, including null or unknown
                /// statuses; iql applies the same rule.
                /// </summary>
                internal bool iox(
            SupplierInvoice i) =>i.Status != "Cancelled";

                internal IEnumerable<SupplierInvoiceLine> ioy(
            SupplierInvoice i) =>i.Lines;

                internal Guid ioz(
            SupplierInvoiceLine l)=>l.ProductId;

                internal Guid ipa(
            IGrouping<Guid, SupplierInvoiceLine> g)=>g.Key;

                internal long ipb(
            IGrouping<Guid, SupplierInvoiceLine> g)=>g.Sum(l => l.QuantityMilli);

                /// <summary>
                /// Passes ordered quantity, unit cost and tax basis points straight to
                /// PurchaseDocumentRules.Ttc; the line's received quantity plays no part.
                /// </summary>
                internal long ipd(
            PurchaseOrderLine l) =>PurchaseDocumentRules.Ttc(l.OrderedMilli, l.UnitCostMinor, l.TaxBps);

                internal DateTimeOffset ipe(
            PurchaseDocumentRow r)=>r.At;

                internal string ipf(
            PurchaseDocumentRow r)=>r.Number;

                internal DateTimeOffset ipg(
            PurchaseDocumentRow r)=>r.At;

                internal string iph(
            PurchaseDocumentRow r)=>r.Number;

                internal Guid iqk(
            BasketLine x)=>x.ProductId;

                internal bool iql(
            SupplierInvoice i) =>i.Status != "Cancelled";

                internal long iqm(
            LotMovement m) =>m.QuantityMilli;

                internal Guid isj(
            BasketLine l)=>l.ProductId;

                internal Guid isk(
            KeyValuePair<Guid, Product> p)=>p.Key;

                /// <summary>
                /// True marks an invalid input line: a null line, either id empty, a quantity
                /// outside 1 to 1,000,000,000 inclusive, or a note over 240 characters; a null note
                /// passes because the lifted comparison yields false.
                /// </summary>
                internal bool isz(
            RestaurantLineInput l) =>l is null||l.Id==Guid.Empty ||
            l.ProductId==Guid.Empty||
            l.QuantityMilli is < 1 or > 1_000_000_000 ||
            l.Note?.Length > 240;

                internal Guid ita(
            RestaurantLineInput l) =>l.Id;

                internal bool itb(
            RestaurantLine l) =>l.SentMilli>0;

                /// <summary>
                /// Only product, quantity and version are carried over; every other basket field is
                /// set to null or zero, so the resulting basket line holds no price override or
                /// manual discount.
                /// </summary>
                internal BasketLine itc(
            RestaurantLineInput l) =>new(l.ProductId,l.QuantityMilli,l.ProductVersion, null,0,null,0,null,null,null);

                /// <summary>
                /// Filter for ite: only lines with quantity still unsent pass, which keeps the
                /// kitchen quantity positive.
                /// </summary>
                internal bool itd(
            RestaurantLine l) =>l.QuantityMilli>l.SentMilli;

                /// <summary>
                /// The kitchen line carries only the unsent remainder; e.g. QuantityMilli 3000 with
                /// SentMilli 1000 gives 2000.
                /// </summary>
                internal RestaurantKitchenLine ite(
            RestaurantLine l) =>new(l.Id,l.Name,l.Unit,l.QuantityMilli-l.SentMilli,l.Note);

                /// <summary>
                /// Marks the whole quantity as sent, so after this copy itd returns false for the
                /// line; in the example above SentMilli becomes 3000.
                /// </summary>
                internal RestaurantLine itf(
            RestaurantLine l) =>l with{SentMilli=l.QuantityMilli};

                internal RestaurantPartQuantity itj(
            RestaurantLine l) =>new(l.Id,l.QuantityMilli);

                internal RestaurantLine itk(
            RestaurantLine l) =>l with{InvoicedMilli=l.QuantityMilli};

                /// <summary>
                /// True only when the whole quantity is invoiced; a line invoiced beyond its
                /// quantity also fails this test.
                /// </summary>
                internal bool itl(
            RestaurantLine l) =>l.InvoicedMilli==l.QuantityMilli;

                /// <summary>
                /// True marks an invalid part request: null, an empty line id, or a quantity of
                /// zero or less.
                /// </summary>
                internal bool iuc(
            RestaurantPartQuantity x) =>x is null||x.LineId==Guid.Empty
                            ||x.QuantityMilli<=0;

                internal Guid iud(
            RestaurantPartQuantity x) =>x.LineId;

                internal Guid iue(
            RestaurantLine l) =>l.ProductId;

                internal Guid iuf(
            RestaurantLine l) =>l.ProductId;

                internal Guid iug(
            IGrouping<Guid, RestaurantLine> g) =>g.Key;

                internal long iuh(
            IGrouping<Guid, RestaurantLine> g) =>g.Sum(l=>l.QuantityMilli);

                internal Guid iuj(
            SaleLine l) =>l.ProductId;

                /// <summary>
                /// A grouping never has zero members, so this is true exactly when a product
                /// appears on two or more sale lines.
                /// </summary>
                internal bool iuk(
            IGrouping<Guid, SaleLine> g) =>g.Count()!=1;

                internal Guid iul(
            SaleLine l) =>l.ProductId;

                /// <summary>
                /// The discount is the gap between the net at 0 basis points and the net at the
                /// line's DiscountBps, plus the fixed line and basket discounts; checked arithmetic
                /// makes overflow throw OverflowException instead of wrapping.
                /// </summary>
                internal long ium(
            SaleLine l) =>checked(DiscountRules.Net(l.PriceMinor,
                                    l.QuantityMilli,0)
                                -DiscountRules.Net(l.PriceMinor,
                                    l.QuantityMilli,l.DiscountBps)
                                +l.DiscountMinor + l.BasketDiscountMinor);

                internal bool iun(
            RestaurantLine x)=>x.QuantityMilli>x.InvoicedMilli;

                /// <summary>
                /// Carries only the uninvoiced remainder; e.g. QuantityMilli 5000 with
                /// InvoicedMilli 2000 gives 3000, the same value iuq returns.
                /// </summary>
                internal RestaurantPartQuantity iuo(
            RestaurantLine x)=>new(x.Id,x.QuantityMilli-x.InvoicedMilli);

                internal long iup(
            RestaurantPartQuantity x)=>x.QuantityMilli;

                internal long iuq(
            RestaurantLine x)=>x.QuantityMilli-x.InvoicedMilli;

                internal bool ivb(
            ReturnSerialChoice x)=>x is null;

                internal bool ivc(
            ReturnLotChoice x) =>x is null;

                internal Guid ivd(
            ReturnSerialChoice x)=>x.Id;

                internal (Guid ProductId, Guid? LotId) ive(
            ReturnLotChoice x)=>(x.ProductId, x.LotId);

                internal bool ivf(
            ReturnProductIdentity o)=>o.LegacyReturn;

                internal bool ivg(
            ReturnProductIdentity o)=>o.SerialTracked;

                /// <summary>
                /// Flattens a product's serial options, pairing each with its owning product id so
                /// later steps can key by Serial.Id.
                /// </summary>
                internal IEnumerable<(Guid ProductId, ReturnSerialOption Serial)> ivh(
            ReturnProductIdentity o)=>o.Serials.Select(s=>(o.ProductId,s));

                internal Guid ivi(
            (Guid ProductId, ReturnSerialOption Serial) x)=>x.Serial.Id;

                internal long ivj(
            ReturnLotChoice l)=>l.QuantityMilli;

                internal Guid ivk(
            ReturnSerialChoice x)=>x.Id;

                internal Guid? ivm(
            ReturnLotChoice x) =>x.LotId;

                internal bool ivn(
            Lot l)=>l.RemainingMilli>0;

                internal long ivo(
            ReturnLotChoice l)=>l.QuantityMilli;

                internal Guid ivp(
            ReturnSerialChoice x)=>x.Id;

                internal Guid? ivr(
            ReturnLotChoice x)=>x.LotId;

                internal Guid ivs(
            ReturnLotChoice l) =>l.ProductId;

                /// <summary>
                /// True for a lot choice without a lot, which sets it apart from choices naming a
                /// specific lot.
                /// </summary>
                internal bool ivt(
            ReturnLotChoice l) =>l.LotId is null;

                internal long ivu(
            ReturnLotChoice l)=>l.QuantityMilli;

                internal long ivv(
            Lot l)=>l.RemainingMilli;

                internal long ivx(
            ReturnLotChoice l)=>l.QuantityMilli;

                /// <summary>
                /// Matches only "WriteOff" events whose detail contains " · Stock " under ordinal
                /// comparison; a null detail gives false through the ?? fallback.
                /// </summary>
                internal bool iwt(
            SerialEvent h)=>h.Action=="WriteOff" &&
                               (h.Detail?.Contains(" · Stock ",
                                    StringComparison.Ordinal)??false);

                internal Guid ixy(
            ReturnSerialOption s)=>s.Id;

                internal Guid? ixz(
            StockIssueLotLabel l)=>l.Id;

                /// <summary>
                /// True for labels with zero or negative quantity.
                /// </summary>
                internal bool iya(
            StockIssueLotLabel l)=>l.QuantityMilli<=0;

                internal long iyb(
            StockIssueLotLabel l)=>l.QuantityMilli;

                internal Guid iyc(
            ReturnSerialOption s)=>s.Id;

                internal Guid? iye(
            StockIssueLotLabel l)=>l.Id;

                internal bool iyh(
            Lot l)=>l.RemainingMilli>0;

                internal StockIssueLotOption iyi(
            Lot l) =>new(l.Id,l.Number,l.ExpiryDate,l.Version,l.RemainingMilli);

                internal long iyj(
            Lot l)=>l.RemainingMilli;

                internal bool iyk(
            Warehouse w)=>w.Active;

                internal StockIssuePackaging iyl(
            ProductPackaging x)=>new(x.Name,x.QuantityMilli);

                internal ReturnSerialOption iym(
            SerialNumber s)=>new(s.Id,s.Serial,s.Serial2,s.Version);

                /// <summary>
                /// True when the line has an explicit price, or has a percentage or fixed discount
                /// that PackagingRules.IsAutomatic does not report as automatic; izd applies the
                /// same test.
                /// </summary>
                internal bool izc(
            BasketLine l)=>l.PriceMinor is not null ||
                                ((l.DiscountBps!=0||l.DiscountMinor!=0) &&
                                 !PackagingRules.IsAutomatic(l));

                internal bool izd(
            BasketLine l)=>l.PriceMinor is not null ||
                             ((l.DiscountBps!=0||l.DiscountMinor!=0) &&
                              !PackagingRules.IsAutomatic(l));

                /// <summary>
                /// The || operators short-circuit, so the awaited check runs only when the user id
                /// matches neither built-in id.
                /// </summary>
                internal async Task<bool> ize(
            IUnitOfWork t,
            Guid u,
            CancellationToken c)
            => u==BuiltInManager||u==BuiltInSeller||
                                      await IsActiveNamedAsync(t,u,c);
        

                internal string izm(
            KeyValuePair<string, (Guid Id, Guid Commercial, string Number, Guid User,
            DateTimeOffset At)> x)=>x.Key;

                internal Guid izp(
            (Guid ProductId, long QuantityMilli) l)=>l.ProductId;

                internal Guid izq(
            IGrouping<Guid, (Guid ProductId, long QuantityMilli)> g)=>g.Key;

                internal long izr(
            (Guid ProductId, long QuantityMilli) l)=>l.QuantityMilli;

                /// <summary>
                /// Selects stocktake rows that were not counted; izv then reduces a row to its
                /// product id and adjustment.
                /// </summary>
                internal bool izs(
            (Product Product, StockBalance? Balance, long Physical,
             long Adjustment, long Expected, bool Counted) s)=>!s.Counted;

                internal (Guid ProductId, long Adjustment) izv(
            (Product Product, StockBalance? Balance, long Physical,
             long Adjustment, long Expected, bool Counted) s)=>(s.Product.Id,
                                                     s.Adjustment);

                internal bool jaf(
            Warehouse w)=>w.Active;

                internal WarehouseBalanceChoice jag(
            Warehouse w)=>new(w.Id,w.Code,w.Name);

                internal Guid jah(
            StocktakeLine l)=>l.ProductId;

                internal Guid jai(
            (StocktakeLine Line, long Balance) x)=>x.Line.ProductId;

                internal long jaj(
            (StocktakeLine Line, long Balance) x)=>x.Balance;

                /// <summary>
                /// A null Code makes the slice null and TryParse fail, giving 0; otherwise the text
                /// after the first three characters is parsed, e.g. "ABC12" gives 12 and "ABC1x"
                /// gives 0.
                /// </summary>
                internal int jat(
            Promotion o)=>int.TryParse(o.Code?[3..],out var n)
                                 ?n:0;

                internal string jbw(
            string k) =>k;

                /// <summary>
                /// Ignores its argument and returns an empty list every time.
                /// </summary>
                internal IReadOnlyList<TdItem> jbx(
            string a)=>Array.Empty<TdItem>();

                /// <summary>
                /// Math.Round uses banker's rounding by default, so a midpoint goes to the even
                /// digit: 0.125 becomes 0.12.
                /// </summary>
                internal PtDose jcd(
            PtDose r) =>new(r.Code,Math.Round(r.Ml,2));

                internal bool jce(
            PtDose r) =>r.Ml>0;

                /// <summary>
                /// Parses the text after the first two characters of Number; e.g. "XY7" gives 7,
                /// and text that is not an integer gives 0.
                /// </summary>
                internal int jcf(
            TdItem x) =>
            int.TryParse(R<PtTint>(x.Data).Number[2..],out var n)?n:0;

                internal string jci(
            ElTicket x)=>x.Number;

                internal string jck(
            ElDelivery x)=>x.Number;

                internal decimal jcl(
            ElInst s)=>s.Paid;

                internal decimal jcm(
            ElInst s)=>s.Amt;

                internal string jcn(
            ElContract x)=>x.Number;

                internal string jff(
            TdOp o) =>o.Kind;

                internal bool jfg(
            TdOp o) =>o.Kind==PsyOpsK;

                /// <summary>
                /// The null-forgiving Value throws InvalidOperationException when Data is null; jfi
                /// behaves the same.
                /// </summary>
                internal JsonElement jfh(
            TdOp o) =>o.Data!.Value;

                internal JsonElement jfi(
            TdOp o) =>o.Data!.Value;

                internal string jfj(
            KeyValuePair<string, Guid> x)=>x.Key;

                internal string jfk(
            (string Name, string Operator,
             decimal Value, decimal Income, decimal Expense,
             decimal Net) t)=>t.Name;

                internal bool jge(
            JsonElement m)=>Tr(m, "psy");

                internal string jgf(
            JsonElement m)=>HaS(m, "id");

                internal string jgg(
            JsonElement x)=>HaS(x, "date");

                /// <summary>
                /// Keeps only the id's digits before parsing, so "T-04b2" becomes "042" and then
                /// 42; an id with no digits gives 0.
                /// </summary>
                internal int jhy(
            JsonElement t) =>int.TryParse(
                    new string(HaS(t, "id").Where(char.IsDigit).ToArray()),
                    out var n) ? n : 0;

                internal string jhz(
            JsonElement x)=>HaS(x, "id");

                internal JsonElement jia(
            JsonElement x) =>x;

                /// <summary>
                /// The pattern matches only a result whose ValueKind is False, so a missing value,
                /// true, a string or a number all count as active; jic uses the same rule.
                /// </summary>
                internal bool jib(
            JsonElement s)=>
            Jr.Get(s, "active")is not { ValueKind: JsonValueKind.False };

                internal bool jic(
            JsonElement s)=>
            Jr.Get(s, "active")is not { ValueKind: JsonValueKind.False };

                internal string jid(
            JsonElement s)=>HaS(s, "id");

                internal string jie(
            JsonElement s)=>HaS(s, "id");

                /// <summary>
                /// Exact, case-sensitive comparison: only the strings "servie" and "annulee"
                /// exclude an order.
                /// </summary>
                internal bool jif(
            JsonObject o) =>Sn(o["status"])is not ("servie" or "annulee");

                internal decimal jig(
            JsonObject o) =>Dn(o["total"]);

                /// <summary>
                /// A JSON string yields its unquoted value, while any other kind yields its raw
                /// JSON text, e.g. the number 5 gives "5" and an object keeps its braces.
                /// </summary>
                internal string jio(
            JsonElement x)=>x.ValueKind==JsonValueKind.String?x.GetString()!
                                         :x.GetRawText();

                internal JsonElement jip(
            TdItem x) =>x.Data;

                internal string jiq(
            JsonElement x)=>HaS(x, "id");

                internal JsonElement jir(
            JsonElement x) =>x;

                /// <summary>
                /// Matches deletions only: a "ha.models" change with a before state and no after
                /// state.
                /// </summary>
                internal bool jis(
            TdChange c)=>c.Kind=="ha.models"&&c.Before!=null&&
                                             c.After==null;

                internal HaLineKey<string, int, string, int> jiu(
            HaLine l) =>new(l.Model,l.Ci,l.Size,l.Q);

                internal HaLineKey<string, int, string, int> jiv(
            HaLine l) =>new(l.Model,l.Ci,l.Size,l.Q);

                /// <summary>
                /// Reads the after state through the null-forgiving operator, so the change must
                /// carry one or Value throws.
                /// </summary>
                internal string jix(
            TdChange c)=>HaS(c.After!.Value, "id");

                internal bool jiy(
            TdChange c) =>c.Kind=="ha.models";

                internal bool jiz(
            int v) =>v!=0;

                internal string jja(
            KeyValuePair<(string, string, int, int), int> x)=>x.Key.Item1;

                /// <summary>
                /// Negative counts select one side of the difference and jjd selects the positive
                /// side; zero entries fall in neither, matching the jiz filter.
                /// </summary>
                internal bool jjb(
            KeyValuePair<(string, string, int, int), int> x) =>x.Value<0;

                internal int jjc(
            KeyValuePair<(string, string, int, int), int> x)=>x.Value;

                internal bool jjd(
            KeyValuePair<(string, string, int, int), int> x) =>x.Value>0;

                internal int jje(
            KeyValuePair<(string, string, int, int), int> x)=>x.Value;

                internal string jkl(
            JsonElement x)=>HaS(x, "key");

                /// <summary>
                /// Pairs every model name yielded by HaRefs with the change's Id, which jkr then
                /// compares across changes.
                /// </summary>
                internal IEnumerable<(string Model, Guid Station)> jkp(
            TdChange c)=>HaRefs(c.After!.Value).Select(n => (n, c.Id));

                internal string jkq(
            (string Model, Guid Station) x) =>x.Model;

                /// <summary>
                /// True when a model is referenced by more than one distinct station id; repeated
                /// references from the same station count once.
                /// </summary>
                internal bool jkr(
            IGrouping<string, (string Model, Guid Station)> g)=>
                        g.Select(x => x.Station).Distinct().Count() > 1;

                internal string jkt(
            (string Model, Guid Station) x)=>x.Model;

                internal Guid jku(
            (string Model, Guid Station) x)=>x.Station;

                internal JsonElement jkv(
            TdItem x) =>x.Data;

                internal bool jkw(
            JsonElement t) =>Tr(t, "open");

                internal bool jkx(
            JsonElement x) =>HaS(x, "mode")=="cash";

                internal decimal jky(
            JsonElement x) =>Nz(x, "tip");

                /// <summary>
                /// Trimmed here so jla's length test drops empty and whitespace-only sale values.
                /// </summary>
                internal string jkz(
            JsonElement x) =>HaS(x, "sale").Trim();

                internal bool jla(
            string x) => x.Length>0;

                internal decimal jlb(
            JsonElement t) =>Nz(t, "total");

                internal JsonElement jll(
            TdChange c) =>c.After!.Value;
        }
}
