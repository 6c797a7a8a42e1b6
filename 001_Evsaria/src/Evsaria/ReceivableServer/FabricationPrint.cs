/*
 * Builds a complete A5 HTML page for one deposit movement on a fabrication order, in French or in
 * Arabic. Receipt picks the language, chooses a title from the movement kind, and then appends in
 * order the head and local styles, the shared presentation CSS and header, a customer and order
 * paragraph, a table of amounts, notes and a signature box. Every piece of text goes through E
 * before it is written, and every amount goes through M.
 */
using Evsaria.Core;
using Evsaria.Documents;

namespace Evsaria.ReceivableServer;

/// <summary>
/// Reçu d’acompte d’une commande de fabrication, en HTML A5, en français
/// ou en arabe : mode de paiement, montant versé, prix convenu, total des
/// acomptes et reste à payer à la livraison.
/// </summary>
public static class FabricationPrint
{
    public static string Receipt(FabReceipt r, CompanyProfile c, string lang, DocSettings? settings = null)
    {
        // Only the exact value "ar" selects Arabic and right-to-left layout; any other value,
        // including null or "AR", gives French left-to-right.
        bool ar = lang == "ar";
        // Each label is written once as a French and Arabic pair, and L keeps the side that
        // matches the chosen language.
        string L(string fr, string a) => ar ? a : fr;
        (string fr, string ar) m = r.Method == "Card" ? ("Carte bancaire", "بطاقة بنكية") : PaymentModes.Label(r.Method);
        string title, titleAr;
        // A Kind value not listed below, null included, falls to the plain deposit receipt title.
        switch (r.Kind)
        {
            case "Reversal": (title, titleAr) = ("Contre-passation d’acompte", "قيد عكسي لتسبيق"); break;
            case "Refund": (title, titleAr) = ("Remboursement d’acompte", "إرجاع تسبيق"); break;
            case "Legacy": (title, titleAr) = ("Acompte d’avant la 1.10.50", "تسبيق من قبل الإصدار 1.10.50"); break;
            default: (title, titleAr) = ("Reçu d’acompte", "وصل تسبيق"); break;
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html lang=\"").Append(ar ? "ar" : "fr")
          .Append("\" dir=\"").Append(ar ? "rtl" : "ltr").Append("\"><head><meta charset=\"utf-8\"><title>")
          .Append(E(L(title, titleAr))).Append("</title><style>")
          .Append("@page{size:A5;margin:10mm}body{font:11pt/1.4 'Segoe UI',Tahoma,Arial,sans-serif;color:#1d2a33;margin:0}")
          .Append("main{max-width:128mm;margin:0 auto;padding:4mm 0}h1{font-size:15pt;margin:8px 0 2px;color:#1F3A5F}.co b{font-size:12pt}")
          .Append(".muted{color:#56656e;font-size:9pt}table{width:100%;border-collapse:collapse;margin:8px 0}td,th{border-bottom:1px solid #d5dde1;padding:3px 4px;text-align:start}.n{text-align:end;white-space:nowrap}.tot td{font-weight:700}.neg{color:#b3261e}.sig{margin-top:18px;border:1px solid #c9d3d8;min-height:22mm;padding:6px;color:#56656e}");
        // The shared CSS comes after the local rules, so by cascade order its rules win over local
        // ones of equal specificity.
        sb.Append(ServerPrintPresentation.Css(settings, small: true));
        sb.Append("</style></head><body><main>");
        // The timestamp is moved to the CashDayRules.Algiers offset and formatted with the
        // invariant culture, so the printed time does not depend on the server's time zone or
        // culture.
        sb.Append(ServerPrintPresentation.Header(c, lang, L(title, titleAr), r.Number,
            r.At.ToOffset(CashDayRules.Algiers).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
        // The order number is wrapped in bdi so that its character direction stays isolated inside
        // right-to-left text.
        sb.Append("<p><b>").Append(E(L("Client", "الزبون"))).Append(" :</b> ").Append(E(r.CustomerName)).Append("<br>")
          .Append("<b>").Append(E(L("Commande de fabrication", "طلبية التصنيع"))).Append(" :</b> <bdi>").Append(E(r.OrderNumber))
          .Append("</bdi> — ").Append(E(r.Product)).Append("</p>");
        sb.Append("<table>");
        // The reference is added after a separator only when it is non-empty; null or "" prints
        // the payment mode alone.
        sb.Append("<tr><td>").Append(E(L("Mode de paiement", "طريقة الدفع"))).Append("</td><td class=\"n\">")
          .Append(E(ar ? m.ar : m.fr)).Append(r.Reference is { Length: > 0 } ? " · " + E(r.Reference) : "").Append("</td></tr>");
        // A negative amount switches the label to the returned-or-corrected wording and adds the
        // neg class, while M keeps the minus sign. A zero amount still counts as paid.
        sb.Append("<tr class=\"tot\"><td>").Append(E(L(r.AmountMinor < 0 ? "Montant rendu ou corrigé" : "Montant versé",
            r.AmountMinor < 0 ? "المبلغ المرجع أو المصحح" : "المبلغ المدفوع"))).Append("</td><td class=\"n")
          .Append(r.AmountMinor < 0 ? " neg" : "").Append("\">").Append(M(r.AmountMinor)).Append(" ").Append(E(L("DA", "دج"))).Append("</td></tr>");
        // The reason row appears only when a reason is given, and dir="auto" lets the browser set
        // its direction from the reason text itself.
        if (r.Reason is { Length: > 0 })
        {
            sb.Append("<tr><td>").Append(E(L("Motif", "السبب"))).Append("</td><td class=\"n\" dir=\"auto\">").Append(E(r.Reason)).Append("</td></tr>");
        }
        // The agreed price, the running total and the remainder are printed as the record holds
        // them, with no arithmetic done here.
        sb.Append("<tr><td>").Append(E(L("Prix convenu", "السعر المتفق عليه"))).Append("</td><td class=\"n\">")
          .Append(M(r.PriceMinor)).Append(" ").Append(E(L("DA", "دج"))).Append("</td></tr>");
        sb.Append("<tr><td>").Append(E(L("Total des acomptes après ce reçu", "مجموع التسبيقات بعد هذا الوصل"))).Append("</td><td class=\"n\">")
          .Append(M(r.PaidAfterMinor)).Append(" ").Append(E(L("DA", "دج"))).Append("</td></tr>");
        sb.Append("<tr class=\"tot\"><td>").Append(E(L("Reste à payer à la livraison", "الباقي للدفع عند التسليم"))).Append("</td><td class=\"n\">")
          .Append(M(r.RestAfterMinor)).Append(" ").Append(E(L("DA", "دج"))).Append("</td></tr></table>");
        sb.Append("<div class=\"muted\">").Append(E(L("Ce reçu n’est pas une facture : la facture est établie à la livraison, acomptes déduits. Droit de timbre éventuel calculé sur la facture.",
            "هذا الوصل ليس فاتورة: تحرر الفاتورة عند التسليم مع خصم التسبيقات. يحسب حق الطابع إن وجد على الفاتورة.")))
          .Append("</div><div class=\"muted\">").Append(E(L("Encaissé par", "حصّله"))).Append(" : ").Append(E(r.ByName)).Append("</div>");
        sb.Append("<div class=\"sig\">").Append(E(L("Cachet et signature", "الختم والإمضاء"))).Append("</div></main></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// The fr-FR culture is fetched once and reused for every amount.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Null is treated as an empty string, passed through PrintPresentation.Digits, and then
    /// HTML-encoded so the text cannot inject markup.
    /// </summary>
    private static string E(string? s) => System.Net.WebUtility.HtmlEncode(PrintPresentation.Digits(s ?? ""));
    /// <summary>
    /// Minor units are divided by 100 as a decimal, then narrow and regular no-break spaces are
    /// replaced with plain spaces; for example 123456 gives "1 234,56" and -5000 gives "-50,00".
    /// </summary>
    private static string M(long m) => (m / 100m).ToString("N2", Fr).Replace('\u202F', ' ').Replace('\u00A0', ' ');
}
