using System.Globalization;
using System.Net;
using System.Text;
using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>French/Arabic invoice-correction rendering, independent from quote wording.</summary>
public static class CreditRenderer
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    static string E(string value) => WebUtility.HtmlEncode(value ?? "");
    static string Money(long value) => (value / 100m).ToString("N2", Fr) + " DA";

    public static string Render(Sale sale, CustomerCredit credit, TemplateVersion template, Guid id,
        DateTimeOffset at, PrintIdentity? identity = null, PrintTerms? terms = null, bool preview = false)
    {
        var layout = TemplateRules.Validate(template.Layout);
        var branded = terms is not null;
        if (layout.Paper is not ("a4" or "a5"))
            throw new RuleException("CREDIT_PAPER", "L’avoir nécessite un modèle A4 ou A5. / الإشعار الدائن يحتاج إلى نموذج A4 أو A5.", 422);
        if (sale.Id != credit.SaleId || sale.CustomerId != credit.CustomerId || sale.Status != "Posted"
            || credit.Id == Guid.Empty || credit.IssuedBy == Guid.Empty
            || credit.At < sale.PostedAt || at < credit.At || credit.Lines.Count == 0
            || credit.Lines.Select(l => l.ProductId).Distinct().Count() != credit.Lines.Count)
            throw new RuleException("CREDIT_DOCUMENT_INVALID", "Origine de l’avoir incohérente. / مصدر الإشعار الدائن غير متطابق.", 422);
        // Check integers before string building: a malformed stored credit cannot allocate huge markup.
        foreach (var line in credit.Lines)
        {
            var source = sale.Lines.SingleOrDefault(l => l.ProductId == line.ProductId);
            if (source is null || line.QuantityMilli <= 0 || line.QuantityMilli > source.QuantityMilli
                || line.NetMinor < 0 || line.TaxMinor < 0
                || line.NetMinor > source.NetMinor || line.TaxMinor > source.TaxMinor
                || line.TotalMinor != checked(line.NetMinor + line.TaxMinor)
                || line.Reference != source.Reference || line.Name != source.Name
                || line.Unit != source.Unit || line.PriceMinor != source.PriceMinor
                || line.TaxBps != source.TaxBps || line.TrackStock != source.TrackStock
                || line.TariffName != source.TariffName
                || line.DiscountBps != source.DiscountBps || line.DiscountReason != source.DiscountReason)
            {
                throw new RuleException("CREDIT_DOCUMENT_INVALID", "Ligne d’avoir incohérente avec la facture. / سطر الإشعار الدائن لا يتطابق مع الفاتورة.", 422);
            }
        }
        if (credit.TotalMinor != credit.Lines.Sum(l => l.TotalMinor))
            throw new RuleException("CREDIT_DOCUMENT_INVALID", "Total d’avoir incohérent. / مجموع الإشعار الدائن غير متطابق.", 422);
        var priced = PrintParts.Edition >= 3 && sale.PricingMode == "final";
        var murabaha = PrintParts.Edition >= 4 && FiscalRules.NoVat(sale.FiscalRegime);
        var html = new StringBuilder();
        string Pj(string fr, string ar) => layout.Language == "ar" ? ar : (layout.Language == "fr-ar" ? fr + " / " + ar : fr);
        void Amount(string fr, string ar, long value, bool grand = false)
            => html.Append($"<div class=\"amount{(grand ? " grand" : "")}\"><span>{E(Pj(fr, ar))}</span><bdi>{Money(value)}</bdi></div>");
        html.Append($"""<!doctype html><html lang="{(layout.Language == "ar" ? "ar" : "fr")}" dir="{(layout.Language == "ar" ? "rtl" : "ltr")}"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>{E(Pj("Avoir client", "إشعار دائن"))} {E(credit.Number)}</title><style>""");
        html.Append($$$"""@page{size:{{{(layout.Paper == "a5" ? "A5" : "A4")}}};margin:{{{layout.MarginMm}}}mm}body{margin:0;background:#edf2f4;color:#18332e;font:{{{layout.FontPt}}}pt/1.4 'Segoe UI',Tahoma,Arial,sans-serif}.paper{box-sizing:border-box;width:210mm;padding:{{{layout.MarginMm}}}mm;margin:20px auto;background:white;overflow-wrap:anywhere}h1{font-size:1.7em;margin:0}h2{font-size:1.2em}.details,.footer{white-space:pre-wrap}.notice{border:1px solid #8b784a;padding:10px;margin:15px 0}table{width:100%;border-collapse:collapse;table-layout:fixed}th,td{padding:8px 5px;text-align:start;border-bottom:1px solid #d5dfdb;vertical-align:top;overflow-wrap:anywhere}thead{display:table-header-group}tr{break-inside:avoid}.number{text-align:end;direction:ltr;unicode-bidi:isolate}.small{font-size:.8em}.totals{margin-top:20px;break-inside:avoid}.amount{display:flex;justify-content:space-between;gap:12px}.grand{font-size:1.2em;border-block:2px solid #426d5c;padding:10px 0;margin:8px 0}.footer{margin-top:20px;border-top:1px solid #a9bbb3;padding-top:12px}.archive{margin-top:20px;font-size:8pt;color:#53675e}.toolbar{text-align:center;padding:15px}.toolbar button,.toolbar a{padding:10px;margin:5px}@media print{body{background:white}.paper{width:auto;padding:0;margin:0}.toolbar{display:none}}""");
        html.Append(".ph{display:flex;gap:14px;align-items:flex-start;justify-content:space-between;border-bottom:2px solid #275855;padding-bottom:10px;margin-bottom:12px}.ph-id{min-width:0}.ph-id h1{font-size:1.35em;margin:0 0 2px}.ph-id .legal{font-size:.86em;color:#33484f;white-space:pre-wrap}.ph-logo{max-height:26mm;max-width:60mm;object-fit:contain;flex:none}.party{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.party b{display:block;margin-bottom:2px}.party .small{font-size:.86em}.pf{margin-top:14px;border-top:1px solid #bacbcf;padding-top:8px;font-size:.82em;color:#33484f;white-space:pre-wrap}.words{margin:8px 0;font-style:italic}.ids{font-size:.86em;color:#33484f}"
            + (branded ? ".sig{display:grid;grid-template-columns:1fr 1fr;gap:14mm;margin-top:14px;break-inside:avoid}.sig>div{border:1px solid #bacbcf;border-radius:6px;min-height:32mm;padding:6px 10px;position:relative}.sig .small{font-size:.82em;color:#425960}.sig img{max-height:28mm;max-width:55mm;object-fit:contain;display:block;margin:4px auto 0}.terms{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.terms div{margin:2px 0}.terms table{margin-top:4px}.terms td,.terms th{padding:3px 4px}@page{@bottom-center{content:\"Page \" counter(page) \" / \" counter(pages);font-size:8pt;color:#555}}" : ""));
        html.Append("""</style><script type="module" src="/print-action.mjs"></script></head><body>""");
        html.Append($"""<div class="toolbar"><a href="/?sale={sale.Id:D}">{E(Pj("Retour au compte client", "العودة إلى حساب الزبون"))}</a><button id="print-document">{E(Pj("Imprimer / enregistrer en PDF", "طباعة / حفظ PDF"))}</button></div><main class="paper">{PrintParts.Header(identity, layout)}{QuoteRenderer.Preview(preview, Pj)}{(PrintParts.Trial(identity) ? "<div class=\"notice\">" + E(Pj("AVOIR DE LABORATOIRE · DONNÉES FICTIVES", "إشعار دائن تجريبي · بيانات غير حقيقية")) + "</div>" : "")}""");
        html.Append($"""<h2>{E(Pj("Avoir client", "إشعار دائن"))} <bdi>{E(credit.Number)}</bdi></h2><p>{E(Pj("Émis le", "تاريخ الإصدار"))} : <bdi>{PrintParts.DtMin(credit.At)}</bdi><br>{E(Pj("Facture d’origine", "الفاتورة الأصلية"))} : <bdi>{E(sale.Number)}</bdi> · <bdi>{PrintParts.DtDay(sale.PostedAt)}</bdi>{(branded ? "" : $"<br>{E(Pj("Client", "الزبون"))} : <bdi>{E(sale.CustomerId is null ? Pj("Client comptoir sans fiche", "زبون دون حساب") + (string.IsNullOrWhiteSpace(sale.CustomerName) ? "" : " — " + sale.CustomerName) : sale.CustomerName)}</bdi>")}<br>{E(Pj("Référence", "المرجع"))} : <bdi>{E(credit.Reference)}</bdi><br>{E(Pj("Motif", "السبب"))} : <span dir="auto">{E(credit.Reason)}</span></p>""");
        if (branded) html.Append(PrintParts.Party(Pj("Client", "الزبون"), sale.CustomerId is null ? Pj("Client comptoir sans fiche", "زبون دون حساب") + (string.IsNullOrWhiteSpace(sale.CustomerName) ? "" : " — " + sale.CustomerName) : sale.CustomerName, identity?.Party, Pj("Client comptoir", "زبون عابر"), identity?.Company?.PartyIds, layout.Language));
        html.Append($"<table><colgroup><col style=\"width:34%\"><col style=\"width:14%\"><col style=\"width:19%\">{(murabaha ? "" : "<col style=\"width:13%\">")}<col style=\"width:20%\"></colgroup><thead><tr><th>{E(Pj("Article", "المنتج"))}</th><th>{E(Pj("Quantité", "الكمية"))}</th><th>{E(murabaha ? Pj("Prix", "السعر") : (priced ? Pj("Prix TTC", "السعر بالرسم") : Pj("Prix HT", "السعر دون رسوم")))}</th>{(murabaha ? "" : "<th>" + E(Pj("TVA", "الرسم")) + "</th>")}<th>{E(murabaha ? Pj("Crédit", "المبلغ الدائن") : Pj("Crédit TTC", "المبلغ الدائن"))}</th></tr></thead><tbody>");
        foreach (var line in credit.Lines)
        {
            html.Append($"<tr><td><span dir=\"auto\">{E(line.Name)}</span>{TariffMarkup.Render(line.TariffName, layout.Language)}{DiscountMarkup.Render(line.DiscountBps, layout.Language)}{(layout.ShowReference ? "<div class=\"small\"><bdi>" + E(line.Reference) + "</bdi></div>" : "")}</td><td><bdi>{(line.QuantityMilli / 1000m).ToString("0.###", Fr)}</bdi>{(layout.ShowUnit ? " <bdi>" + E(line.Unit) + "</bdi>" : "")}</td><td class=\"number\">{Money(line.PriceMinor)}</td>{(murabaha ? "" : "<td class=\"number\">" + (line.TaxBps / 100m).ToString("0.##", Fr) + " %</td>")}<td class=\"number\">{Money(line.TotalMinor)}</td></tr>");
        }
        html.Append("</tbody></table><section class=\"totals\">");
        if (murabaha)
        {
            Amount("Montant de l’avoir", "إجمالي الإشعار الدائن", credit.TotalMinor, true);
            var mention = FiscalRules.Mention(sale.FiscalRegime);
            if (mention is { } m) html.Append($"<p class=\"mention\" style=\"font-weight:600\">{E(Pj(m.Item1, m.Item2))}</p>");
        }
        else if (priced)
        {
            Amount("Montant de l’avoir (TVA comprise)", "إجمالي الإشعار الدائن (بالرسم)", credit.TotalMinor, true);
            Amount("dont TVA créditée", "منها الرسوم الدائنة", credit.Lines.Sum(l => l.TaxMinor));
            Amount("soit hors taxes", "أي دون رسوم", credit.Lines.Sum(l => l.NetMinor));
        }
        else
        {
            Amount("Total HT crédité", "المبلغ الدائن دون رسوم", credit.Lines.Sum(l => l.NetMinor));
            Amount("TVA créditée", "الرسوم الدائنة", credit.Lines.Sum(l => l.TaxMinor));
            Amount("Montant de l’avoir TTC", "إجمالي الإشعار الدائن", credit.TotalMinor, true);
        }
        html.Append($$"""</section><p>{{E(Pj("Cet avoir diminue le montant facturé. Il ne constitue ni une preuve de remboursement ni un reçu de retour de marchandises.", "يخفض هذا الإشعار المبلغ المفوتر ولا يثبت رد الأموال أو استلام البضائع المرتجعة."))}}</p>{{(branded ? (layout.Language != "ar" ? PrintParts.AmountWords(credit.TotalMinor, "le présent avoir") : "") + PrintParts.Signatures(Pj("Le client (date et signature)", "الزبون (التاريخ والتوقيع)"), Pj("Cachet et signature", "الختم والتوقيع"), terms!.StampDataUri) : "")}}{{(branded ? PrintParts.Footer2(identity, layout) : PrintParts.Footer(identity, layout))}}<div class="archive">{{E(Pj("Copie historique · montants et modèle conservés à l’édition.", "نسخة تاريخية تحتفظ بالمبالغ والنموذج عند الإصدار."))}}<br>{{E(Pj("Édité le", "تاريخ الطباعة"))}} <bdi>{{PrintParts.DtSec(at)}}</bdi><br>{{E(layout.Name)}} · v{{template.Version}} · <bdi>{{id:D}}</bdi></div></main></body></html>""");
        return html.ToString();
    }

    /// <summary>Regenerate the stored HTML; malformed/edited archive bytes never reach a tab.</summary>
    public static void Verify(CreditPrintJob job)
    {
        if (job.Id == Guid.Empty || job.CreatedBy == Guid.Empty
            || TemplateRules.Hash(job.Html) != job.Sha256
            || PrintParts.Ed(job.Edition, () => Render(job.Sale, job.Credit, job.Template, job.Id, job.CreatedAt, job.Identity, job.Terms)) != job.Html)
            throw new RuleException("DOCUMENT_ALTERED", "L’archive de l’avoir ne correspond pas à son contenu enregistré. / أرشيف الإشعار الدائن لا يطابق محتواه المسجل.", 409);
    }
}
