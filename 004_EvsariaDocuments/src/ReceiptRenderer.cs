using System.Globalization;
using System.Net;
using System.Text;
using Evsaria.Core;

namespace Evsaria.Documents;

public static class ReceiptRenderer
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public static bool Verify(PrintJob job)
    {
        if (job.Style is null)
        {
            var currentSale = job.Snapshot;
            return currentSale is not null && currentSale.Id == job.SaleId &&
                   currentSale.Number == job.SaleNumber && currentSale.Status == job.SaleStatusAtGeneration &&
                   TemplateRules.Hash(job.Html) == job.Sha256 &&
                   job.Html == PrintParts.Ed(job.Edition, () => Render(currentSale,
                       new TemplateVersion(job.TemplateId, job.TemplateVersion, job.Layout, job.CreatedAt, job.CreatedBy), job.Id,
                       job.CreatedAt, false, job.OrderNumber, job.DeliveryNumber, job.Identity, job.Duplicate, job.Terms,
                       job.Packs, job.Lots, job.Serials, job.Details, job.ShopNameAr));
        }
        var s = job.Snapshot;
        return s is not null && s.Id == job.SaleId && s.Number == job.SaleNumber &&
               s.Status == job.SaleStatusAtGeneration && TemplateRules.Hash(job.Html) == job.Sha256;
    }
    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    static string Money(long n) => (n / 100.0m).ToString("N2", Fr) + " DA";
    static string Quantity(long n) => (n / 1000.0m).ToString("0.###", Fr);

    public static string Render(Sale s, TemplateVersion t, Guid jobId, DateTimeOffset at, bool preview = false,
        string? orderNumber = null, string? deliveryNumber = null, PrintIdentity? identity = null, bool duplicate = false,
        PrintTerms? terms = null, IReadOnlyList<PackHint>? packs = null, IReadOnlyList<LineLot>? lots = null,
        IReadOnlyList<LineSerial>? serials = null, IReadOnlyList<LineDetail>? details = null, string? shopNameAr = null)
    {
        var fiscal = PrintParts.Edition >= 4;
        var franchise = fiscal && FiscalRules.NoVat(s.FiscalRegime);
        var channelRegime = s.PricingMode == "final" || franchise;
        var trial = PrintParts.Trial(identity);
        var d = TemplateRules.Validate(t.Layout);
        var ticket = d.Paper is "ticket80" or "ticket58";
        var customerDocument = s.CustomerDeliveryId is not null || s.CustomerOrderId is not null && terms is not null;
        var invoiceCard = terms is not null && !ticket;
        var widthMm = d.Paper == "a4" ? 210 : d.Paper == "a5" ? 148 : d.Paper == "ticket80" ? 80 : 58;
        var pack = PrintParts.Edition >= 7 && ticket;
        var arT = pack && d.Language == "ar"; // Edition 7 print options are safe for existing A4/A5.
        var arFont = ticket && PrintParts.Edition >= 8;
        var tv = PrintParts.Edition >= 6;
        var appliedStamp = terms?.StampDutyMinor ?? 0;

        // Documents created before the payment cockpit store the stamp on the sale, not shipment terms.
        // Keep historical receipts reprintable without changing money by injecting their snapshot stamp.
        if (tv && terms is not null && s.PlannedPayment == "Cash" && s.PlannedStampMinor > terms.StampDutyMinor)
            terms = terms with { StampDutyMinor = s.PlannedStampMinor };
        var b = new StringBuilder();
        b.Append($"<!doctype html><html lang=\"{(d.Language=="ar"?"ar":"fr")}\" dir=\"{(d.Language=="ar"?"rtl":"ltr")}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{E(trial?"Reçu laboratoire ": customerDocument ? "Facture " : "Reçu ")}{E(s.Number)}</title><style>");

        // Cairo is the same self-hosted typeface used by the interface; its files only cover
        // Arabic (including Arabic-Indic digits and common Arabic punctuation).
        if (PrintParts.Edition >= 7) b.Append("@font-face{font-family:'Cairo';font-style:normal;font-weight:400;src:url(/fonts/cairo-arabic-400-normal.woff2) format('woff2');unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}@font-face{font-family:'Cairo';font-style:normal;font-weight:700;src:url(/fonts/cairo-arabic-700-normal.woff2) format('woff2');unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}");
        b.Append($"@page{{size:{(ticket?(widthMm+(PrintParts.Edition>=1?"mm auto":"mm 250mm")):d.Paper=="a5"?"A5":"A4")};margin:{d.MarginMm}mm}}:root{{--paper:{widthMm}mm;--margin:{d.MarginMm}mm}}body{{font:{d.FontPt}pt/1.45 {(PrintParts.Edition>=7?"'Cairo',":"")}'Segoe UI',Tahoma,Arial,sans-serif;color:#182d37;margin:0;background:#eef2f4}}.paper{{box-sizing:border-box;width:var(--paper);padding:var(--margin);margin:20px auto;background:white;overflow-wrap:anywhere}}.toolbar{{padding:12px;text-align:center;font:14px Arial,sans-serif;direction:ltr}}.toolbar button,.toolbar a{{padding:10px 16px;margin:3px;border:1px solid #8caaa8;border-radius:6px;background:white;color:#16483e;text-decoration:none;cursor:pointer}}h1{{font-size:1.6em;margin:0 0 4px;line-height:1.2}}h2{{font-size:1.18em;margin:12px 0}}.details,.footer{{white-space:pre-wrap;overflow-wrap:anywhere}}.lab{{font-size:9pt;border:1px solid #86642b;padding:7px;margin:12px 0;color:#60471e}}.cancel{{border:2px solid #9a2020;font-weight:bold;padding:10px;color:#9a2020}}.meta{{font-size:.88em;margin:10px 0;overflow-wrap:anywhere}}table{{width:100%;border-collapse:collapse;table-layout:fixed}}th,td{{padding:7px 4px;border-bottom:1px solid #d8e0e2;vertical-align:top;text-align:start;overflow-wrap:anywhere}}thead{{display:table-header-group}}tr,.item{{break-inside:avoid}}.number{{text-align:end;direction:ltr;unicode-bidi:isolate}}.item{{border-bottom:1px solid #cbd8dc;padding:10px 0}}.item-name{{font-weight:600;overflow-wrap:anywhere}}.small{{font-size:.83em;color:#425960;overflow-wrap:anywhere}}.amount{{display:flex;justify-content:space-between;gap:8px;margin:7px 0;align-items:baseline;flex-wrap:wrap}}.amount b{{direction:ltr;unicode-bidi:isolate}}.totals{{margin:16px 0;{(PrintParts.Edition>=1?"}.totals>*{":"")}break-inside:avoid}}.grand{{border-block:2px solid #275855;padding:9px 0;font-size:1.15em}}.footer{{margin-top:15px;border-top:1px solid #bacbcf;padding-top:12px}}.archive{{font-size:8pt;margin-top:14px;color:#536870;overflow-wrap:anywhere}}@media print{{body{{background:white}}.paper{{width:auto;margin:0;padding:0}}.toolbar{{display:none}}}}@media screen and (max-width:800px){{body{{overflow-x:auto}}.paper{{margin:8px auto}}}}"
            +".ph{display:flex;gap:14px;align-items:flex-start;justify-content:space-between;border-bottom:2px solid #275855;padding-bottom:10px;margin-bottom:12px}.ph-id{min-width:0}.ph-id h1{font-size:1.35em;margin:0 0 2px}.ph-id .legal{font-size:.86em;color:#33484f;white-space:pre-wrap}.ph-logo{max-height:26mm;max-width:60mm;object-fit:contain;flex:none}.party{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.party b{display:block;margin-bottom:2px}.party .small{font-size:.86em}.pf{margin-top:14px;border-top:1px solid #bacbcf;padding-top:8px;font-size:.82em;color:#33484f;white-space:pre-wrap}.words{margin:8px 0;font-style:italic}.ids{font-size:.86em;color:#33484f}"
            +(invoiceCard?".sig{display:grid;grid-template-columns:1fr 1fr;gap:14mm;margin-top:14px;break-inside:avoid}.sig>div{border:1px solid #bacbcf;border-radius:6px;min-height:32mm;padding:6px 10px;position:relative}.sig .small{font-size:.82em;color:#425960}.sig img{max-height:28mm;max-width:55mm;object-fit:contain;display:block;margin:4px auto 0}.terms{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.terms div{margin:2px 0}.terms table{margin-top:4px}.terms td,.terms th{padding:3px 4px}@page{@bottom-center{content:\"Page \" counter(page) \" / \" counter(pages);font-size:8pt;color:#555}}":""));
        b.Append("</style><script type=\"module\" src=\"/print-action.mjs\"></script></head><body>");

        // Preview has no print toolbar.
        if (!preview) b.Append("<div class=\"toolbar\"><a href=\"/documents.html\">Retour aux modèles</a><button id=\"print-document\">Imprimer / enregistrer en PDF</button><div>Statut historique à la génération · vérifier l’état actuel de la vente dans l’atelier.</div></div>");
        var header = PrintParts.Header(identity,d);

        // The saved Arabic shop name, rendered right-to-left under the title.
        if (pack && d.Language!="fr" && !string.IsNullOrWhiteSpace(shopNameAr)) {
            var cut = header.IndexOf("</h1>", StringComparison.Ordinal);
            var line = "<div dir=\"rtl\" style=\"font-weight:700;font-size:1.2em;margin:0 0 4px\">"+E(shopNameAr.Trim())+"</div>";
            header = cut<0? header+line : header.Insert(cut+5,line);
        }
        b.Append("<main class=\"paper\">"+header);

        if (PrintParts.Edition >= 5 && s.Status == "Cancelled")
            b.Append($"<div style=\"border:3px solid #b42318;color:#b42318;text-align:center;font-weight:800;font-size:1.6em;padding:6px;margin:8px 0\">{E(customerDocument?"FACTURE ANNULÉE":"VENTE ANNULÉE")} <span dir=\"rtl\">{E(customerDocument?"فاتورة ملغاة":"عملية ملغاة")}</span><div style=\"font-size:.5em;font-weight:600\">{E(string.Join(" — ",new[]{s.CancelledAt is null?null:"le "+CashDayRules.Day(s.CancelledAt.Value).ToString("dd/MM/yyyy"),string.IsNullOrEmpty(s.CancellationReason)?null:"Motif : "+s.CancellationReason}.Where(v=>v is not null)))}</div></div>");
        if (trial) b.Append($"<div class=\"lab\">{E(Ar(preview?"APERÇU NON ARCHIVÉ · DONNÉES FICTIVES":"REÇU DE LABORATOIRE · DONNÉES FICTIVES",preview?"معاينة غير محفوظة · بيانات تجريبية":"وصل تجريبي · بيانات غير حقيقية"))}<br>{E(Ar("Ne pas utiliser comme facture réelle.","لا يُستعمل كفاتورة حقيقية."))}</div>");
        else if (preview) b.Append($"<div class=\"lab\">{E(Ar("APERÇU NON ARCHIVÉ","معاينة غير محفوظة"))}</div>");
        b.Append(PrintParts.Duplicate(duplicate));
        if (PrintParts.Edition < 5 && s.Status == "Cancelled") b.Append($"<div class=\"cancel\">{E(Ar("VENTE ANNULÉE","عملية بيع ملغاة"))}<br><span dir=\"auto\">{E(s.CancellationReason)}</span></div>");
        if (invoiceCard) b.Append($"<h2>{E(Ar(!customerDocument?"Reçu":trial?"Facture de laboratoire":"Facture",!customerDocument?"وصل":trial?"فاتورة تجريبية":"فاتورة"))} <bdi>{E(s.Number)}</bdi></h2><div class=\"meta\">{E(Ar("Date","التاريخ"))} : <b><bdi>{s.PostedAt.ToOffset(PrintParts.Algiers):dd/MM/yyyy}</bdi></b> · <bdi>{s.PostedAt.ToOffset(PrintParts.Algiers):HH:mm}</bdi>{(s.Status=="Cancelled"?" · "+E(Ar("Annulée","ملغاة")):"")}</div>");
        else b.Append($"<h2>{E(Ar(!customerDocument?"Reçu":trial?"Facture de laboratoire":"Facture",!customerDocument?"وصل":trial?"فاتورة تجريبية":"فاتورة"))} <bdi>{E(s.Number)}</bdi></h2><div class=\"meta\">{E(Ar("Vente du","تاريخ البيع"))} <bdi>{PrintParts.DtMin(s.PostedAt)}</bdi>{(pack&&s.Status!="Cancelled"?"":"<br>"+E(Ar("Statut à la génération","الحالة عند الإنشاء"))+" : "+E(s.Status=="Cancelled"?Ar("Annulée","ملغاة"):Ar("Validée","مؤكدة")))}</div>");

        if (fiscal && ticket && !string.IsNullOrWhiteSpace(s.Register)) b.Append($"<div class=\"meta\">{E(s.Register.StartsWith("Caisse",StringComparison.OrdinalIgnoreCase)?s.Register:Ar("Caisse","الصندوق")+" "+s.Register)}</div>");
        if (s.CustomerDeliveryId is not null) b.Append($"<p>{E(Ar("Commande","طلب"))} : <bdi>{E(orderNumber)}</bdi><br>{E(Ar("Bon de livraison","وصل التسليم"))} : <bdi>{E(deliveryNumber)}</bdi></p>");
        else if (customerDocument && s.CustomerOrderId is not null) b.Append($"<p>{E(Ar("Commande","طلب"))} : <bdi>{E(orderNumber)}</bdi><br>{E(Ar("Livraison à suivre","التسليم لاحقًا"))}</p>");
        if (d.ShowCustomer) {
            if (identity?.Party is not null && !ticket) b.Append(PrintParts.Party(Ar("Client","الزبون"),s.CustomerName,identity.Party,Ar("Client comptoir","زبون عابر"),identity?.Company?.PartyIds, d.Language));
            else b.Append($"<div class=\"meta\">{E(Ar("Client","الزبون"))} : <bdi>{E(s.CustomerName??Ar("Client comptoir","زبون عابر"))}</bdi></div>");
        }

        // Unit price and VAT apply per unit; the packaging quantity must not multiply them.
        if (invoiceCard && !channelRegime && d.PackColumns) b.Append("<table><colgroup><col style=\"width:25%\"><col style=\"width:14%\"><col style=\"width:15%\"><col style=\"width:11%\"><col style=\"width:13%\"><col style=\"width:7%\"><col style=\"width:15%\"></colgroup><thead><tr><th>"+E(Ar("Désignation","المنتج"))+"</th><th>"+E(Ar("Colis","الطرود"))+"</th><th>"+E(Ar("Contenance","السعة"))+"</th><th>"+E(Ar("Qté","الكمية"))+"</th><th class=\"number\">"+E(Ar("PU HT","السعر دون رسوم"))+"</th><th class=\"number\">"+E(Ar("TVA","الرسم"))+"</th><th class=\"number\">"+E(Ar("Montant HT","المبلغ دون رسوم"))+"</th></tr></thead><tbody>");
        else if (invoiceCard && !channelRegime) b.Append("<table><colgroup><col style=\"width:38%\"><col style=\"width:12%\"><col style=\"width:17%\"><col style=\"width:10%\"><col style=\"width:23%\"></colgroup><thead><tr><th>"+E(Ar("Désignation","المنتج"))+"</th><th>"+E(Ar("Qté","الكمية"))+"</th><th class=\"number\">"+E(Ar("PU HT","السعر دون رسوم"))+"</th><th class=\"number\">"+E(Ar("TVA","الرسم"))+"</th><th class=\"number\">"+E(Ar("Montant HT","المبلغ دون رسوم"))+"</th></tr></thead><tbody>");
        else if (!ticket) b.Append("<table><colgroup><col style=\"width:42%\"><col style=\"width:13%\"><col style=\"width:22%\"><col style=\"width:23%\"></colgroup><thead><tr><th>"+E(Ar("Article","المنتج"))+"</th><th>"+E(Ar("Qté","الكمية"))+"</th><th>"+E(Ar(franchise?"Prix":channelRegime?"Prix final":"Prix HT",franchise?"السعر":channelRegime?"السعر النهائي":"السعر دون رسوم"))+"</th><th>"+E(Ar(channelRegime?"Total":"Total TTC","المجموع بالرسوم"))+"</th></tr></thead><tbody>");
        foreach (var line in s.Lines) {
            var sc = details?.FirstOrDefault(x=>x.ProductId==line.ProductId);
            var name = d.ShowVariant?sc?.Model??line.Name:line.Name;

            // The Arabic catalogue name as a smaller RTL line on tickets; in an Arabic
            // ticket the line itself is the Arabic name.
            var ar = pack && d.Language!="fr" && !(d.ShowVariant && sc?.Model is not null)?sc?.NameAr:null;

            var arOne = pack&&arT && ar is {Length:>0};
            var designation = "<span class=\"item-name\" dir=\"auto\">"+E(arOne?ar:name)+"</span>" + (!arOne && ar is {Length:>0}?"<div class=\"small\" dir=\"rtl\">"+E(ar)+"</div>":"") + (d.ShowVariant?LineExtras.VariantNote(sc,Ar):"") + (d.ShowReference?$"<div class=\"small\">{E(Ar("Réf.","المرجع"))} <bdi>{E(line.Reference)}</bdi></div>":"");
            designation += TariffMarkup.Render(line.TariffName, d.Language) + DiscountMarkup.Render(line.DiscountBps, d.Language) + (tv ? DiscountMarkup.RenderMinor(line.DiscountMinor, d.Language) : "");
            if (fiscal && line.TaxCode == "EXONERE" && !string.IsNullOrWhiteSpace(line.TaxRef))
                designation += $"<div class=\"small\">{E(Ar("Exonéré","معفى"))} : <span dir=\"auto\">{E(line.TaxRef)}</span></div>";

            // The recorded batch and its expiry ride under the designation, in both layouts.
            if (d.ShowLot) designation += LineExtras.LotNote(lots, line.ProductId, d.ShowExpiry, Ar);

            // The recorded serial numbers of an identified product, one line after the designation.
            if (d.ShowSerial) designation += LineExtras.SerialNote(serials, line.ProductId, Ar);
            if (d.ShowWeight) designation += LineExtras.WeightNote(sc, line.QuantityMilli, line.Unit, Ar);

            var qty = $"<bdi>{Quantity(line.QuantityMilli)}</bdi>"+(d.ShowUnit?$" <bdi>{E(arT?UnitsAr.Of(line.Unit):line.Unit)}</bdi>":"");

            // Printed so a deleted pack (hint → null) self-heals, like every other product line.
            (string? Primary, string? Secondary) pk = PackagingRules.PrintQuantity(packs,line.ProductId,line.QuantityMilli,line.Unit);
            if (pk.Primary is not null) qty = $"<bdi>{E(pk.Primary)}</bdi><div class=\"small\"><bdi>{E(pk.Secondary)}</bdi></div>";
            else if (pk.Secondary is not null) qty += $"<div class=\"small\"><bdi>{E(pk.Secondary)}</bdi></div>";
            if (d.PackColumns)
            {
                if(!invoiceCard||channelRegime) qty += LineExtras.PackNote(packs,line.ProductId,line.QuantityMilli,line.Unit,Ar);
            }
            if (invoiceCard && !channelRegime && d.PackColumns) {
                (string Primary, string Secondary) cells = LineExtras.PackCells(packs,line.ProductId,line.QuantityMilli,line.Unit);
                var baseQty = $"<bdi>{Quantity(line.QuantityMilli)}</bdi>"+(d.ShowUnit?" <bdi>"+E(line.Unit)+"</bdi>":"");
                b.Append($"<tr><td>{designation}</td><td><bdi>{E(cells.Primary)}</bdi></td><td><bdi>{E(cells.Secondary)}</bdi></td><td>{baseQty}</td><td class=\"number\">{Money(line.PriceMinor)}</td><td class=\"number\"><bdi>{line.TaxBps/100.0m:0.##} %</bdi></td><td class=\"number\">{Money(line.NetMinor)}</td></tr>");
            } else if (ticket) b.Append($"<div class=\"item\">{designation}<div class=\"small\">{qty} × <bdi>{Money(line.PriceMinor)}</bdi>{(channelRegime?"":" HT")}</div><div class=\"amount\"><span>{E(Ar(channelRegime?"Total":"Total TTC",pack&&channelRegime?"المجموع":"المجموع بالرسوم"))}</span><b>{Money(line.TotalMinor)}</b></div></div>");
            else if (channelRegime) b.Append($"<tr><td>{designation}</td><td>{qty}</td><td class=\"number\">{Money(line.PriceMinor)}</td><td class=\"number\">{Money(line.TotalMinor)}</td></tr>");
            else if (invoiceCard) b.Append($"<tr><td>{designation}</td><td>{qty}</td><td class=\"number\">{Money(line.PriceMinor)}</td><td class=\"number\"><bdi>{line.TaxBps/100.0m:0.##} %</bdi></td><td class=\"number\">{Money(line.NetMinor)}</td></tr>");
            else b.Append($"<tr><td>{designation}<div class=\"small\">{E(Ar(trial?"Taxe de test":"TVA",trial?"رسم تجريبي":"الرسم"))} <bdi>{line.TaxBps/100.0m:0.##} %</bdi></div></td><td>{qty}</td><td class=\"number\">{Money(line.PriceMinor)}</td><td class=\"number\">{Money(line.TotalMinor)}</td></tr>");
        }
        if (!ticket) b.Append("</tbody></table>");
        b.Append("<section class=\"totals\">");

        if (d.ShowWeight) if (LineExtras.TotalGrams(s.Lines.Select(l=>(l.ProductId,l.QuantityMilli,l.Unit)),details) is {} wt) b.Append($"<div class=\"amount\"><span>{E(Ar("Poids total","الوزن الإجمالي"))}</span><b>{LineExtras.Weight(wt)}</b></div>");
        var stamp = terms?.StampDutyMinor ?? 0;

        // The basket-level discounts, already out of the VAT bases above.
        var basketDiscount = tv ? s.Lines.Where(l=>l.QuantityMilli>0).Sum(l=>l.BasketDiscountMinor) : 0;
        if (basketDiscount>0) Amt(franchise?"Remise globale (déjà déduite)":"Remise globale HT (déjà déduite)",franchise?"تخفيض إجمالي (مخصوم)":"تخفيض إجمالي دون رسوم (مخصوم)",-basketDiscount);
        if (franchise) {
            Amt("Total","المجموع",s.Totals.TotalMinor);
            if (stamp > 0) Amt(ticket && !invoiceCard ? "Droit de timbre" : "Droit de timbre (règlement en espèces)", ticket && !invoiceCard ? "حق الطابع" : "حق الطابع (دفع نقدي)", stamp);
            Amt("Net à payer","الصافي للدفع",s.Totals.TotalMinor + stamp,true);
        } else if (channelRegime) {
            Amt("Total à payer","المبلغ الإجمالي",s.Totals.TotalMinor,!invoiceCard||terms.StampDutyMinor<=0);
            if (s.Totals.TaxMinor > 0) {
                Amt("dont TVA (comprise dans les prix)","منها الرسم (ضمن الأسعار)",s.Totals.TaxMinor);
                Amt("soit hors taxes","أي دون رسوم",s.Totals.NetMinor);
                if (PrintParts.Edition >= 3 && !ticket) {
                    b.Append($"<h3>{E(Ar("Récapitulatif TVA (comprise)","ملخص الرسم (ضمن الأسعار)"))}</h3>");
                    if (fiscal && s.Totals.Rates is {Count:>0} rates) PrintRates(rates); else foreach (var g in s.Lines.Where(l=>l.QuantityMilli>0).GroupBy(l=>l.TaxBps).OrderBy(g=>g.Key)) { Amt($"Base HT à {g.Key/100.0m:0.##} %",$"الأساس {g.Key/100.0m:0.##} %",g.Sum(l=>l.NetMinor)); Amt($"TVA à {g.Key/100.0m:0.##} %",$"الرسم {g.Key/100.0m:0.##} %",g.Sum(l=>l.TaxMinor)); }
                }
            }
            if (invoiceCard && terms.StampDutyMinor > 0) { Amt("Droit de timbre (règlement en espèces)","حق الطابع (دفع نقدي)",terms.StampDutyMinor); Amt("Net à payer","الصافي للدفع",s.Totals.TotalMinor + terms.StampDutyMinor,true); }
        } else {
        if (s.PricingMode!=null|| invoiceCard) { b.Append($"<h3>{E(Ar("Récapitulatif TVA","ملخص الرسم"))}</h3>"); if(fiscal&&s.Totals.Rates is {Count:>0} bakedRates) PrintRates(bakedRates); else foreach (var g in s.Lines.GroupBy(l=>l.TaxBps).OrderBy(g=>g.Key)) { Amt($"Base HT à {g.Key/100.0m:0.##} %",$"الأساس {g.Key/100.0m:0.##} %",g.Sum(l=>l.NetMinor)); Amt($"TVA à {g.Key/100.0m:0.##} %",$"الرسم {g.Key/100.0m:0.##} %",g.Sum(l=>l.TaxMinor)); } }
        Amt("Total HT","المجموع دون رسوم",s.Totals.NetMinor); Amt(trial?"Taxes de test":"Total TVA",trial?"رسوم تجريبية":"مجموع الرسم",s.Totals.TaxMinor);
        Amt("Total TTC","المجموع بالرسوم",s.Totals.TotalMinor,!invoiceCard||terms.StampDutyMinor<=0);
        if (invoiceCard && terms.StampDutyMinor > 0) { Amt("Droit de timbre (règlement en espèces)","حق الطابع (دفع نقدي)",terms.StampDutyMinor); Amt("Net à payer","الصافي للدفع",s.Totals.TotalMinor + terms.StampDutyMinor,true); }
        }
        // A ticket archive has no separate customer invoice snapshot, so its cash-desk stamp
        // must be displayed from the direct point of sale.
        if (!franchise && !invoiceCard && ticket && terms is not null && terms.StampDutyMinor > 0) { Amt("Droit de timbre","حق الطابع",terms.StampDutyMinor); Amt("Total encaissé","المجموع المحصل",s.Totals.AppliedMinor + terms.StampDutyMinor,true); }
        // The loyalty effect of a printed receipt is never invisible.
        if(s.LoyaltyRedeemed>0) b.Append($"<div class=\"amount\"><span>{E(Ar("Points fidélité utilisés","نقاط الوفاء المستعملة"))}</span><b>{s.LoyaltyRedeemed:N0} pts (−{E(Money(s.LoyaltyRedeemMinor))})</b></div>");
        if(s.LoyaltyEarned>0) b.Append($"<div class=\"amount\"><span>{E(Ar("Points fidélité gagnés","نقاط الوفاء المكتسبة"))}</span><b>+{s.LoyaltyEarned:N0} pts</b></div>");
        if(s.VoucherMinor>0) b.Append($"<div class=\"amount\"><span>{E(Ar("Payé par bon d’achat n° ","مدفوع بقسيمة الشراء رقم "))}<bdi>{E(s.VoucherNumber??"")}</bdi></span><b>{E(Money(s.VoucherMinor))}</b></div><div class=\"amount\"><span>{E(Ar("Solde restant du bon","الرصيد المتبقي للقسيمة"))}</span><b>{E(Money(s.VoucherLeftMinor))}</b></div>");

        if (s.PaymentMethod is not null && !invoiceCard) {
            var pay = s.VoucherMinor>0 && s.VoucherMinor>=s.Totals.TotalMinor?Ar("Bon d’achat","قسيمة شراء")
                : SecondMeans()??(s.PaymentMethod switch{"Transfer"=>PrintParts.Edition>=1?Ar("Carte / virement","بطاقة / تحويل"):Ar("Virement","تحويل"),"Cheque"=>Ar("Chèque","صك"),"Advance"=>Ar("Acomptes déjà versés","التسبيقات المدفوعة مسبقا"),_=>Ar("Espèces","نقدا")});
            b.Append($"<div class=\"amount\"><span>{E(Ar("Mode de paiement","طريقة الدفع"))}</span><b>{E(pay)}</b></div>");
        }

        if(invoiceCard){Amt(customerDocument?"Réglé à la facturation":"Réglé","المبلغ المدفوع",s.Totals.AppliedMinor+(PrintParts.Edition>=1?(tv?appliedStamp:terms.StampDutyMinor):0));if(s.Totals.ChangeMinor>0)Amt("Monnaie rendue","الباقي المُرجع",s.Totals.ChangeMinor);if(s.Totals.DueMinor>0)Amt("Reste à payer","المتبقي للدفع",s.Totals.DueMinor);}
        else {Amt("Reçu à la vente","المبلغ المستلم عند البيع",s.Totals.ReceivedMinor-s.VoucherMinor);
        Amt("Monnaie rendue","الباقي المُرجع",s.Totals.ChangeMinor);if(!pack||s.Totals.DueMinor>0)Amt(pack?"Reste à payer":"Reste initial",pack?"المتبقي للدفع":"الرصيد الأولي",s.Totals.DueMinor);}

        // Written-out amount.
        if(invoiceCard){if (d.Language!="ar"||PrintParts.Edition>=1) b.Append(PrintParts.AmountWords(s.Totals.TotalMinor+terms.StampDutyMinor,customerDocument?"la présente facture":"le présent reçu"));}
        else if(!ticket){if (d.Language!="ar"||PrintParts.Edition>=1) b.Append(PrintParts.AmountWords(franchise?s.Totals.TotalMinor+stamp:s.Totals.TotalMinor,"le présent document"));}

        if(franchise && FiscalRules.Mention(s.FiscalRegime) is var (mentionFr,mentionAr))
            b.Append($"<p class=\"mention\" style=\"font-weight:600;margin:8px 0\">{E(Ar(mentionFr,mentionAr))}</p>");
        if(fiscal && !string.IsNullOrWhiteSpace(s.FiscalNote))
            b.Append($"<p class=\"mention\" style=\"font-weight:600;margin:8px 0\"><span dir=\"auto\">{E(s.FiscalNote)}</span>{(d.Language=="fr"?"":"<br>"+E("بيع بالإعفاء من الرسم على القيمة المضافة"))}</p>");
        foreach (var (mark,text) in InvoiceCorrectionRules.MentionLines(s.Mentions))
            b.Append($"<p class=\"mention\" style=\"margin:4px 0\"><span dir=\"auto\">{E(mark is null?text:mark+" : "+text)}</span></p>");
        if(tv && s.PlannedPayment is not null)
        {
            var (payLabel,payArabic)=PaymentModes.Label(s.PlannedPayment);
            b.Append($"<div class=\"amount\"><span>{E(Ar("Mode de paiement prévu","طريقة الدفع المقررة"))}</span><b>{E(Ar(payLabel,payArabic))}</b></div>");
            if(PaymentModes.StampMention(s.PlannedPayment) is var (stampFr,stampAr))
                b.Append($"<p class=\"mention\" style=\"margin:6px 0\">{E(Ar(stampFr,stampAr))}</p>");
        }
        b.Append("</section>");
        if(invoiceCard){var confirm=SecondMeans()??(s.PaymentMethod??(s.Totals.ReceivedMinor>0?"Cash":null))switch{null=>null,"Transfer"=>PrintParts.Edition>=1?Ar("Carte / virement","بطاقة / تحويل"):Ar("Virement","تحويل"),"Cheque"=>Ar("Chèque","صك"),"Advance"=>Ar("Acomptes déjà versés","التسبيقات المدفوعة مسبقا"),_=>Ar("Espèces","نقدا")};b.Append(PrintParts.Terms(terms,s.Totals.DueMinor,confirm,d.Language));b.Append(PrintParts.Signatures(Ar("Le client (date et signature)","الزبون (التاريخ والتوقيع)"),Ar("Cachet et signature","الختم والتوقيع"),terms.StampDataUri));}
        var arDefault=arFont&&d.Language!="fr"&&d.Footer==TemplateRules.Default(d.Paper).Footer;var ct=arDefault?d with{Footer=Ar(d.Footer,"شكراً على زيارتكم.")}:d;
        b.Append(invoiceCard?PrintParts.Footer2(identity,d):PrintParts.Footer(identity,ct));
        if(!arFont)b.Append(!pack?$"<div class=\"archive\">{E(Ar("Modèle","النموذج"))} : {E(d.Name)} · v{t.Version}<br>{E(Ar("Généré le","أُنشئ في"))} : <bdi>{PrintParts.DtSec(at)}</bdi><br><bdi>{jobId:D}</bdi><br>{E(Ar("Montants historiques inchangés. Un aperçu ou une réimpression ne crée aucun règlement.","المبالغ التاريخية دون تغيير. المعاينة أو إعادة الطباعة لا تنشئ أي دفعة."))}</div>":$"<div class=\"archive\"><bdi>{PrintParts.DtSec(at)}</bdi>{(jobId==Guid.Empty?"":" · <bdi>"+jobId.ToString("N").Substring(0,8).ToUpperInvariant()+"</bdi>")}</div>");b.Append("</main></body></html>");
        return b.ToString();

        // The two means used.
        string? SecondMeans() => s.SecondMinor<=0||s.SecondMethod is null?null:$"{Word(s.PaymentMethod)} {Money(s.Totals.AppliedMinor-s.SecondMinor-s.VoucherMinor)} + {Word(s.SecondMethod)} {Money(s.SecondMinor)}";
        string Word(string? m)=>m switch{"Transfer"=>Ar("Carte / virement","بطاقة / تحويل"),"Cheque"=>Ar("Chèque","صك"),_=>Ar("Espèces","نقدا")};
        string Ar(string fr,string ar)=>d.Language=="ar"?ar:d.Language=="fr-ar"?fr+" / "+ar:fr;

        // Arabic tickets wrap amounts in a right-to-left isolate; other prints keep the plain format.
        string Money(long n)=>!arT?ReceiptRenderer.Money(n):"\u2067"+(n/100.0m).ToString("N2",Fr)+" دج\u2069";
        void Amt(string fr,string ar,long v,bool grand=false)=>b.Append($"<div class=\"amount{(grand?" grand":"")}\"><span>{E(Ar(fr,ar))}</span><b>{Money(v)}</b></div>");
        void PrintRates(System.Collections.Generic.IReadOnlyList<TaxRateTotal> rates)
        {
            foreach (var x in rates.OrderBy(x=>x.TaxBps).ThenBy(x=>x.Code))
            {
                var pct=x.TaxBps>0?$"{x.TaxBps/100.0m:0.##} %":x.Code=="FRANCHISE"?Ar("franchise","إعفاء"):x.Code=="EXONERE"?Ar("exonéré","معفى"):"0 %";
                Amt("Base HT à "+(x.TaxBps>0?pct:"0 % ("+pct+")"),"الأساس "+pct,x.NetMinor);
                if(x.TaxBps>0) Amt("TVA à "+pct,"الرسم "+pct,x.TaxMinor);
            }
        }
    }
}
