/*
 * Builds a standalone HTML page for a payment receipt. The page is in French, or in Arabic with
 * right-to-left direction when lang is "ar". Html writes, in order: base CSS, the shared print
 * styles, a header, the payment rows, a table of per-invoice allocations, an optional account
 * balance line and a signature box. Amounts arrive as integer minor units and are shown with
 * French digit grouping, and caller text goes through E before it is written.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Evsaria.Core;
using Evsaria.Documents;
namespace Evsaria.ReceivableServer;

/// Document imprimable d'un reçu de règlement.
public static class ReceiptPrint
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Text is passed through PrintPresentation.Digits and then HTML-encoded; null becomes an empty
    /// string.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(PrintPresentation.Digits(s ?? ""));
    /// <summary>
    /// Converts minor units to two decimals with fr-FR grouping, replacing narrow and regular
    /// non-breaking spaces with plain spaces, so 123456 becomes "1 234,56".
    /// </summary>
    private static string M(long m) => (m / 100m).ToString("N2", Fr).Replace('\u202F', ' ').Replace('\u00A0', ' ');

    public static string Html(ReceiptView b, CompanyProfile c, string lang, string? cancel = null, DocSettings? settings = null)
    {
        // Any lang value other than "ar" falls back to French.
        var ar = lang == "ar";
        string L(string fr, string a) => ar ? a : fr;
        var mode = PaymentModes.Label(b.Method);
        var sb = new StringBuilder();
        sb.Append($"<!doctype html><html lang=\"{(ar ? "ar" : "fr")}\" dir=\"{(ar ? "rtl" : "ltr")}\"><head><meta charset=\"utf-8\"><title>{E(L("Reçu de règlement", "وصل تسديد"))}</title><style>" +
                  "@page{size:A5;margin:10mm}body{font:11pt/1.4 'Segoe UI',Tahoma,Arial,sans-serif;color:#1d2a33;margin:0}" +
                  "main{max-width:128mm;margin:0 auto;padding:4mm 0}h1{font-size:15pt;margin:8px 0 2px;color:#1F3A5F}" +
                  ".co b{font-size:12pt}.muted{color:#56656e;font-size:9pt}table{width:100%;border-collapse:collapse;margin:8px 0}" +
                  "td,th{border-bottom:1px solid #d5dde1;padding:3px 4px;text-align:start}.n{text-align:end;white-space:nowrap}" +
                  ".tot td{font-weight:700}.sig{margin-top:18px;border:1px solid #c9d3d8;min-height:22mm;padding:6px;color:#56656e}");
        // These styles are appended after the base rules, so they win on equal selectors.
        sb.Append(ServerPrintPresentation.Css(settings, small: true)); // styles du document imprimé, appliqués après la base
        sb.Append("</style></head><body><main>");
        // cancel holds a title and an optional detail split at the first '|' only, so
        // "Annulé|Erreur|x" gives the title "Annulé" and the detail "Erreur|x".
        if (cancel is not null){var p = cancel.Split('|', 2);
            sb.Append($"<div class=\"cancel\" data-cancel style=\"border:2px solid #b3261e;color:#b3261e;padding:6px 8px;margin:6px 0;font-weight:700\">{E(p[0])}<div style=\"font-weight:400;font-size:9pt\" dir=\"auto\">{E(p.Length > 1 ? p[1] : "")}</div></div>");}
        // The date is shifted to the Algiers offset and formatted with invariant digits.
        sb.Append(ServerPrintPresentation.Header(c, lang, L("Reçu de règlement", "وصل تسديد"), b.Number, b.At.ToOffset(CashDayRules.Algiers).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)));
        sb.Append($"<p><b>{E(L("Reçu de", "استلمنا من"))} :</b> {E(b.CustomerName)}{(b.CustomerCode is {Length: > 0} code ? " (" + E(code) + ")" : "")}</p>");
        sb.Append("<table>");
        sb.Append($"<tr><td>{E(L("Mode de paiement", "طريقة الدفع"))}</td><td class=\"n\">{E(ar ? mode.Ar : mode.Fr)}{(b.Reference is {Length: > 0} r ? " · " + E(r) : "")}</td></tr>");
        sb.Append($"<tr><td>{E(L("Montant réglé", "المبلغ المسدد"))}</td><td class=\"n\">{M(b.AmountMinor)}</td></tr>");
        // A positive stamp gets its own amount row. Otherwise non-cash methods show "not
        // applicable", and "Cash" with no stamp shows no stamp row.
        if (b.StampMinor > 0) sb.Append($"<tr><td>{E(L("Droit de timbre (espèces)", "حق الطابع (نقدا)"))}</td><td class=\"n\">{M(b.StampMinor)}</td></tr>");
        else if (b.Method != "Cash") sb.Append($"<tr><td>{E(L("Droit de timbre", "حق الطابع"))}</td><td class=\"n\">{E(L("non applicable", "غير مطبق"))}</td></tr>");
        // The total handed over is the settled amount plus the stamp.
        sb.Append($"<tr class=\"tot\"><td>{E(L("Total remis", "المجموع المسلم"))}</td><td class=\"n\">{M(b.AmountMinor + b.StampMinor)} {E(L("DA", "دج"))}</td></tr></table>");
        sb.Append($"<table><tr><th>{E(L("Facture", "الفاتورة"))}</th><th class=\"n\">{E(L("Réglé", "المسدد"))}</th><th class=\"n\">{E(L("Reste dû", "المتبقي"))}</th></tr>");
        foreach (var a in b.Allocations)
            sb.Append($"<tr><td>{E(a.SaleNumber)}</td><td class=\"n\">{M(a.AmountMinor)}</td><td class=\"n\">{M(a.DueAfterMinor)}</td></tr>");
        sb.Append("</table>");
        // The balance line appears only when both the before and after values are present.
        if (b.DueBeforeMinor is { } before && b.DueAfterMinor is { } after)
            sb.Append($"<div class=\"muted\">{E(L("Solde du compte : avant", "رصيد الحساب: قبل"))} {M(before)} · {E(L("après", "بعد"))} {M(after)}</div>");
        sb.Append($"<div class=\"sig\">{E(L("Cachet et signature", "الختم والإمضاء"))}</div></main></body></html>");
        return sb.ToString();
    }
}
