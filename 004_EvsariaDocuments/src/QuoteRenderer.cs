using System.Globalization;
using System.Net;
using System.Text;
using Evsaria.Core;

namespace Evsaria.Documents;

public static class QuoteRenderer
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string Money(long n) =>
        (n / 100m).ToString("N2", Fr) + " DA";

    public static string Render(Quote q, TemplateVersion template, Guid id,
        DateTimeOffset at, PrintIdentity? identity = null,
        PrintTerms? terms = null,
        IReadOnlyList<PackHint>? packs = null,
        IReadOnlyList<LineDetail>? details = null, bool preview = false)
    {
        var layout = TemplateRules.Validate(template.Layout);
        var trial = PrintParts.Trial(identity);
        var hasTerms = terms is not null;
        var noVat = PrintParts.Edition >= 4
            && (FiscalRules.NoVat(q.FiscalRegime)
                || (q.Lines.Count > 0
                    && q.Lines.All(l => l.TaxCode == "NON_APPLICABLE")));
        var (mention, mentionAr) = FiscalRules.Mention(q.FiscalRegime)
            ?? ("Non assujetti à la TVA – régime IFU",
                "غير خاضع للرسم على القيمة المضافة – نظام الضريبة الجزافية الوحيدة");
        string L(string fr, string ar) => layout.Language == "ar" ? ar
            : layout.Language == "fr-ar" ? fr + " / " + ar : fr;
        string VariantLine(SaleLine l)
        {
            var detail = details?.FirstOrDefault(x => x.ProductId == l.ProductId);
            return (layout.ShowVariant ? LineExtras.VariantNote(detail, L) : "")
                 + (layout.ShowWeight ? LineExtras.WeightNote(detail, l.QuantityMilli,
                    l.Unit, L) : "");
        }
        string LineName(SaleLine l)
        {
            if (layout.ShowVariant && details?.FirstOrDefault(x => x.ProductId == l.ProductId)
                is { } d && d.Model is { } m)
                return m;
            return l.Name;
        }
        if (layout.Paper is not ("a4" or "a5"))
            throw new RuleException("QUOTE_PAPER", "L’édition du devis nécessite un modèle A4 ou A5. / طباعة عرض السعر تحتاج إلى نموذج A4 أو A5.", 422);
        var status = q.Status switch
        {
            "Issued" => L("À accepter", "بانتظار القبول"),
            "Accepted" => L("Accepté", "مقبول"),
            "Ordered" => L("Converti en commande", "تم تحويله إلى طلب"),
            "Converted" => L("Converti en vente", "تم تحويله إلى بيع"),
            "Cancelled" => L("ANNULÉ", "ملغى"),
            _ => throw new RuleException("QUOTE_STATUS", "État de devis inconnu. / حالة عرض السعر غير معروفة.", 422)
        };
        var b = new StringBuilder();
        b.Append($"<!doctype html><html lang=\"{(layout.Language == "ar" ? "ar" : "fr")}\" dir=\"{(layout.Language == "ar" ? "rtl" : "ltr")}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{E(L("Devis", "عرض سعر"))} {E(q.Number)}</title><style>");
        b.Append($"@page{{size:{(layout.Paper == "a5" ? "A5" : "A4")};margin:{layout.MarginMm}mm}}body{{margin:0;background:#edf2f4;color:#18332e;font:{layout.FontPt}pt/1.4 'Segoe UI',Tahoma,Arial,sans-serif}}.paper{{box-sizing:border-box;width:210mm;padding:{layout.MarginMm}mm;margin:20px auto;background:white;overflow-wrap:anywhere}}h1{{font-size:1.7em;margin:0}}h2{{font-size:1.2em}}.details,.footer{{white-space:pre-wrap}}.notice{{border:1px solid #8b784a;padding:10px;margin:15px 0}}.state{{font-weight:bold}}.cancel{{color:#9a2020;border:2px solid #9a2020;padding:10px}}table{{width:100%;border-collapse:collapse;table-layout:fixed}}th,td{{padding:8px 5px;text-align:start;border-bottom:1px solid #d5dfdb;vertical-align:top;overflow-wrap:anywhere}}thead{{display:table-header-group}}tr{{break-inside:avoid}}.number{{text-align:end;direction:ltr;unicode-bidi:isolate}}.small{{font-size:.8em}}.totals{{margin-top:20px;break-inside:avoid}}.amount{{display:flex;justify-content:space-between;gap:12px}}.grand{{font-size:1.2em;border-block:2px solid #426d5c;padding:10px 0;margin:8px 0}}.footer{{margin-top:20px;border-top:1px solid #a9bbb3;padding-top:12px}}.archive{{margin-top:20px;font-size:8pt;color:#53675e}}.toolbar{{text-align:center;padding:15px}}.toolbar button,.toolbar a{{padding:10px;margin:5px}}.signatures{{display:flex;justify-content:space-between;gap:20px;margin-top:25px;min-height:70px;break-inside:avoid}}@media print{{body{{background:white}}.paper{{width:auto;padding:0;margin:0}}.toolbar{{display:none}}}}");
        b.Append(".ph{display:flex;gap:14px;align-items:flex-start;justify-content:space-between;border-bottom:2px solid #275855;padding-bottom:10px;margin-bottom:12px}.ph-id{min-width:0}.ph-id h1{font-size:1.35em;margin:0 0 2px}.ph-id .legal{font-size:.86em;color:#33484f;white-space:pre-wrap}.ph-logo{max-height:26mm;max-width:60mm;object-fit:contain;flex:none}.party{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.party b{display:block;margin-bottom:2px}.party .small{font-size:.86em}.pf{margin-top:14px;border-top:1px solid #bacbcf;padding-top:8px;font-size:.82em;color:#33484f;white-space:pre-wrap}.words{margin:8px 0;font-style:italic}.ids{font-size:.86em;color:#33484f}");
        if (hasTerms)
            b.Append(".sig{display:grid;grid-template-columns:1fr 1fr;gap:14mm;margin-top:14px;break-inside:avoid}.sig>div{border:1px solid #bacbcf;border-radius:6px;min-height:32mm;padding:6px 10px;position:relative}.sig .small{font-size:.82em;color:#425960}.sig img{max-height:28mm;max-width:55mm;object-fit:contain;display:block;margin:4px auto 0}.terms{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.terms div{margin:2px 0}.terms table{margin-top:4px}.terms td,.terms th{padding:3px 4px}" +
                "@page{@bottom-center{content:\"Page \" counter(page) \" / \" counter(pages);font-size:8pt;color:#555}}");
        b.Append("</style><script type=\"module\" src=\"/print-action.mjs\"></script></head><body>");
        b.Append($"<div class=\"toolbar\"><a href=\"/devis.html?id={q.Id:D}\">{E(L("Retour au devis", "العودة إلى عرض السعر"))}</a><button id=\"print-document\">{E(L("Imprimer / enregistrer en PDF", "طباعة / حفظ PDF"))}</button></div><main class=\"paper\">{PrintParts.Header(identity, layout)}{Preview(preview, L)}"
            + (trial ? $"<div class=\"notice\">{E(L("DEVIS DE LABORATOIRE · DONNÉES FICTIVES", "عرض سعر تجريبي · بيانات غير حقيقية"))}<br>{E(L("Proposition commerciale : ce document n’est ni une facture ni un reçu de paiement.", "اقتراح تجاري: هذه الوثيقة ليست فاتورة ولا إيصال دفع."))}</div>" : $"<div class=\"notice\">{E(L("Proposition commerciale : ce document n’est ni une facture ni un reçu de paiement.", "اقتراح تجاري: هذه الوثيقة ليست فاتورة ولا إيصال دفع."))}</div>"));
        b.Append($"<h2>{E(L("Devis", "عرض سعر"))} <bdi>{E(q.Number)}</bdi></h2><p>{E(L("Émis le", "تاريخ الإصدار"))} : <bdi>{PrintParts.DtMin(q.IssuedAt)}</bdi><br>{E(L("Valable jusqu’au", "صالح حتى"))} : <bdi>{(PrintParts.Edition >= 1 ? q.ValidUntil.UtcDateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : $"{q.ValidUntil.UtcDateTime:yyyy-MM-dd HH:mm} UTC")}</bdi></p><p class=\"state{(q.Status == "Cancelled" ? " cancel" : "")}\">{E(L("État à l’édition", "الحالة عند الإصدار"))} : {E(status)}{(q.CancellationReason is null ? "" : "<br>" + E(q.CancellationReason))}{(q.OriginalNumber is { Length: > 0 } origin ? "<br>" + E(L("Ancien numéro (repris par la nouvelle version)", "الرقم السابق (استرجعته النسخة الجديدة)")) + " : <bdi>" + E(origin) + "</bdi>" : "")}</p>");
        if (q.Status == "Issued" && at >= q.ValidUntil)
            b.Append($"<p class=\"cancel\">{E(L("Validité dépassée à la date d’édition.", "انتهت الصلاحية عند إصدار الوثيقة."))}</p>");
        b.Append(identity?.Party is null
            ? $"<p>{E(L("Client", "الزبون"))} : <bdi>{E(q.CustomerName)}</bdi></p>"
            : PrintParts.Party(L("Client", "الزبون"), q.CustomerName, identity.Party, L("Client comptoir", "زبون عابر"),
                shown: identity?.Company?.PartyIds, lang: layout.Language));
        b.Append(!layout.PackColumns
            ? $"<table><colgroup><col style=\"width:35%\"><col style=\"width:14%\"><col style=\"width:19%\">{(noVat ? "" : "<col style=\"width:12%\">")}<col style=\"width:20%\"></colgroup><thead><tr><th>{E(L("Article", "المنتج"))}</th><th>{E(L("Quantité", "الكمية"))}</th><th>{E(noVat ? L("Prix", "السعر") : (q.PricingMode == "final" ? L("Prix TTC", "السعر بالرسوم") : L("Prix HT", "السعر دون رسوم")))}</th>{(noVat ? "" : "<th>" + E(L("TVA", "الرسم")) + "</th>")}<th>{E(noVat ? L("Total", "المجموع") : L("Total TTC", "المجموع"))}</th></tr></thead><tbody>"
            : $"<table><colgroup><col style=\"width:24%\"><col style=\"width:14%\"><col style=\"width:15%\"><col style=\"width:11%\"><col style=\"width:13%\">{(noVat ? "" : "<col style=\"width:7%\">")}<col style=\"width:16%\"></colgroup><thead><tr><th>{E(L("Article", "المنتج"))}</th><th>{E(L("Colis", "الطرود"))}</th><th>{E(L("Contenance", "السعة"))}</th><th>{E(L("Quantité", "الكمية"))}</th><th>{E(noVat ? L("Prix", "السعر") : (q.PricingMode == "final" ? L("Prix TTC", "السعر بالرسوم") : L("Prix HT", "السعر دون رسوم")))}</th>{(noVat ? "" : "<th>" + E(L("TVA", "الرسم")) + "</th>")}<th>{E(noVat ? L("Total", "المجموع") : L("Total TTC", "المجموع"))}</th></tr></thead><tbody>");
        var weightLines = layout.ShowWeight ? LineExtras.TotalGrams(q.Lines.Select(l => (l.ProductId, l.QuantityMilli, l.Unit)), details) : null;
        var totalWeight = weightLines is null ? "" : $"<div class=\"amount\"><span>{E(L("Poids total", "الوزن الإجمالي"))}</span><b>{LineExtras.Weight(weightLines.Value)}</b></div>";
        foreach (var line in q.Lines)
        {
            if (layout.PackColumns)
            {
                var (full, rest) = LineExtras.PackCells(packs, line.ProductId,
                    line.QuantityMilli, line.Unit);
                b.Append($"<tr><td><span dir=\"auto\">{E(LineName(line))}</span>{VariantLine(line)}{TariffMarkup.Render(line.TariffName, layout.Language)}{DiscountMarkup.Render(line.DiscountBps, layout.Language)}{(layout.ShowReference ? "<div class=\"small\"><bdi>" + E(line.Reference) + "</bdi></div>" : "")}</td><td><bdi>{E(full)}</bdi></td><td><bdi>{E(rest)}</bdi></td><td><bdi>{(line.QuantityMilli / 1000m).ToString("0.###", Fr)}</bdi>{(layout.ShowUnit ? " <bdi>" + E(line.Unit) + "</bdi>" : "")}</td><td class=\"number\">{Money(line.PriceMinor)}</td>{(noVat ? "" : "<td class=\"number\">" + (line.TaxBps / 100m).ToString("0.##", Fr) + " %</td>")}<td class=\"number\">{Money(line.TotalMinor)}</td></tr>");
            }
            else
            {
                b.Append($"<tr><td><span dir=\"auto\">{E(LineName(line))}</span>{VariantLine(line)}{TariffMarkup.Render(line.TariffName, layout.Language)}{DiscountMarkup.Render(line.DiscountBps, layout.Language)}{(layout.ShowReference ? "<div class=\"small\"><bdi>" + E(line.Reference) + "</bdi></div>" : "")}</td><td>{PackQty(packs, line.ProductId, line.QuantityMilli, line.Unit, layout.ShowUnit)}</td><td class=\"number\">{Money(line.PriceMinor)}</td>{(noVat ? "" : "<td class=\"number\">" + (line.TaxBps / 100m).ToString("0.##", Fr) + " %</td>")}<td class=\"number\">{Money(line.TotalMinor)}</td></tr>");
            }
        }
        b.Append($"</tbody></table><section class=\"totals\">{totalWeight}"
            + (noVat
                ? $"<div class=\"amount grand\"><b>{E(L("Total", "المجموع"))}</b><bdi>{Money(q.Totals.TotalMinor)}</bdi></div><p class=\"mention\" style=\"font-weight:600\">{E(L(mention, mentionAr))}</p>"
                : $"<div class=\"amount\"><span>{E(L("Total HT", "المجموع دون رسوم"))}</span><bdi>{Money(q.Totals.NetMinor)}</bdi></div><div class=\"amount\"><span>{E(L("Total TVA", "مجموع الرسوم"))}</span><bdi>{Money(q.Totals.TaxMinor)}</bdi></div><div class=\"amount grand\"><b>{E(L("Total TTC", "المجموع بالرسوم"))}</b><bdi>{Money(q.Totals.TotalMinor)}</bdi></div>")
            + "</section>"
            + (hasTerms
                ? QuoteV2(q, terms!, layout, L, noVat)
                : $"<div class=\"signatures\"><div>{E(L("Accord du client · date et signature", "موافقة الزبون · التاريخ والتوقيع"))}</div><div>{E(L("Signature de l’entreprise", "توقيع المؤسسة"))}</div></div>" + (layout.Language != "ar" ? PrintParts.AmountWords(q.Totals.TotalMinor, "le présent document") : ""))
            + (hasTerms ? PrintParts.Footer2(identity, layout) : PrintParts.Footer(identity, layout))
            + $"<div class=\"archive\">{E(L("Copie historique : vérifier l’état actuel du devis avant acceptation.", "نسخة تاريخية: تحقق من الحالة الحالية لعرض السعر قبل القبول."))}<br>{E(L("Édité le", "تاريخ الطباعة"))} <bdi>{PrintParts.DtSec(at)}</bdi> · {E(L("Version du devis", "نسخة عرض السعر"))} {q.Version}<br>{E(layout.Name)} · v{template.Version} · <bdi>{id:D}</bdi></div>");
        return b.ToString() + "</main></body></html>";
    }

    // «APERÇU NON ARCHIVÉ» banner shown on quote previews.
    internal static string Preview(bool preview, Func<string, string, string> L) =>
        preview ? "<div class=\"notice\" data-preview=\"1\" style=\"font-weight:700;color:#60471e\">" + E(L("APERÇU NON ARCHIVÉ", "معاينة غير محفوظة")) + "</div>" : "";

    // Payment layout for quotes with terms: offer validity in days, payment conditions,
    // the price basis line, the amount in words and the signature boxes.
    private static string QuoteV2(Quote q, PrintTerms t, Layout layout,
        Func<string, string, string> L, bool noVat = false)
    {
        var days = (int)Math.Round((q.ValidUntil - q.IssuedAt).TotalDays);
        var b = new StringBuilder("<div class=\"terms\">");
        b.Append($"<div>{E(L("Validité de l’offre", "صلاحية العرض"))} : <b>{days} {E(L("jours", "يوما"))}</b>, {E(L("jusqu’au", "حتى"))} <bdi>{q.ValidUntil.UtcDateTime:dd/MM/yyyy}</bdi></div>");
        if (!string.IsNullOrWhiteSpace(t.Conditions))
            b.Append($"<div dir=\"auto\">{E(L("Conditions de règlement", "شروط الدفع"))} : {E(t.Conditions)}</div>");
        b.Append(noVat
            ? "<div>" + E(L("Prix exprimés en dinars algériens, sans TVA.", "الأسعار بالدينار الجزائري، دون رسم على القيمة المضافة.")) + "</div></div>"
            : "<div>" + E(L("Prix exprimés en dinars algériens ; TVA au taux en vigueur à la date de facturation.", "الأسعار بالدينار الجزائري؛ الرسم حسب النسبة السارية عند الفوترة.")) + "</div></div>");
        if (layout.Language != "ar" || PrintParts.Edition >= 1)
            b.Append(PrintParts.AmountWords(q.Totals.TotalMinor, "le présent devis"));
        b.Append(PrintParts.Signatures(
            L("Bon pour accord : date, cachet et signature du client", "موافقة الزبون: التاريخ والختم والتوقيع"),
            L("Cachet et signature de l’entreprise", "ختم وتوقيع المؤسسة"),
            t.StampDataUri));
        return b.ToString();
    }

    // Re-renders the archived snapshot and rejects the job when its stored HTML or hash
    // no longer matches.
    public static void Verify(QuotePrintJob job)
    {
        if (job.Id == Guid.Empty || job.CreatedBy == Guid.Empty || TemplateRules.Hash(job.Html) != job.Sha256 ||
            PrintParts.Ed(job.Edition, () => Render(job.Snapshot, job.Template, job.Id, job.CreatedAt, job.Identity, job.Terms, job.Packs, job.Details)) != job.Html)
            throw new RuleException("DOCUMENT_ALTERED", "L’archive du devis ne correspond pas à son contenu enregistré. / أرشيف عرض السعر لا يطابق محتواه المسجل.", 409);
    }

    // Quantity cell of a quote line, with the pack breakdown when one applies.
    private static string PackQty(IReadOnlyList<PackHint>? packs, Guid productId,
        long qty, string unit, bool showUnit)
    {
        var plain = "<bdi>" + (qty / 1000m).ToString("0.###", Fr) + "</bdi>"
            + (showUnit ? " <bdi>" + E(unit) + "</bdi>" : "");
        var (full, rest) = PackagingRules.PrintQuantity(packs, productId, qty, unit);
        if (full is null) return rest is null ? plain : plain + "<div class=\"small\"><bdi>" + E(rest) + "</bdi></div>";
        return $"<bdi>{E(full)}</bdi><div class=\"small\"><bdi>{E(rest!)}</bdi></div>";
    }
}
