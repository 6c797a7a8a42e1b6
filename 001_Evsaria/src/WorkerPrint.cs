/*
 * Builds a printable A5 HTML receipt for a worker payment, in French or Arabic, from a
 * FabWorkerReceipt, the company profile and optional print settings. Receipt picks the title, the
 * body rows and the footer note from the payment's Kind: settlement cancellation, reversal,
 * settlement, or advance for any other value. It writes the page into one StringBuilder, opening
 * and closing tables as it goes, then returns the finished string. Each piece of text goes through
 * E, and each amount goes through M.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Evsaria.Core;
using Evsaria.Documents;

/// <summary>
/// Stateless helpers with a single entry point. The only shared state is the read-only French
/// culture.
/// </summary>
public static class WorkerPrint
{
    /// <summary>
    /// Null becomes an empty string, then passes through PrintPresentation.Digits before HTML
    /// encoding. Every caller-supplied text reaches the page through this helper.
    /// </summary>
    static string E(string s) => WebUtility.HtmlEncode(PrintPresentation.Digits(s ?? ""));
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Amounts are stored in minor units (hundredths), so 123456 prints with two decimals as 1
    /// 234,56 in the French format. The two Replace calls then swap the space characters used as
    /// the group separator.
    /// </summary>
    static string M(long m) => ((decimal)m / 100).ToString("N2", Fr).Replace(' ', ' ').Replace(' ', ' ');

    /// <summary>
    /// Any lang other than "ar" yields French. A null settings value is passed through to
    /// ServerPrintPresentation.Css unchanged.
    /// </summary>
    public static string Receipt(FabWorkerReceipt r, CompanyProfile c, string lang, DocSettings settings = null)
    {
        var b = r.Payment; var ar = lang == "ar";
        string L(string fr, string a) => ar ? a : fr;
        string DA() => L("DA", "دج");
        // The payment method gives a French and an Arabic label, and the language picks one later.
        var (src, srcAr) = PaymentModes.Label(b.Method);
        var (title, titleAr) = b.Kind switch
        {
            "SettlementCancel" => ("Annulation du règlement de l’ouvrière", "إلغاء تسديد أجر العاملة"),
            "Reversal" => ("Contre-passation d’avance", "قيد عكسي لتسبيق"),
            "Settlement" => ("Règlement de l’ouvrière", "تسديد أجر العاملة"),
            _ => ("Reçu d’avance", "وصل تسبيق")
        };
        var h = new StringBuilder();
        // The Arabic version also sets dir=rtl, so the text-align start and end rules in the
        // stylesheet flip with the language.
        h.Append($"<!doctype html><html lang=\"{(ar ? "ar" : "fr")}\" dir=\"{(ar ? "rtl" : "ltr")}\"><head><meta charset=\"utf-8\"><title>{E(L(title, titleAr))}</title><style>");
        h.Append("""
@page{size:A5;margin:10mm}body{font:11pt/1.4 'Segoe UI',Tahoma,Arial,sans-serif;color:#1d2a33;margin:0}main{max-width:128mm;margin:0 auto;padding:4mm 0}h1{font-size:15pt;margin:8px 0 2px;color:#1F3A5F}.co b{font-size:12pt}.muted{color:#56656e;font-size:9pt}table{width:100%;border-collapse:collapse;margin:8px 0}td,th{border-bottom:1px solid #d5dde1;padding:3px 4px;text-align:start}.n{text-align:end;white-space:nowrap}.tot td{font-weight:700}.neg{color:#b3261e}.sigs{display:flex;gap:10px;margin-top:18px}.sig{flex:1;border:1px solid #c9d3d8;min-height:22mm;padding:6px;color:#56656e}
""");
        // These styles come after the fixed rules, so equally specific selectors from the settings
        // override them.
        h.Append(ServerPrintPresentation.Css(settings, true));
        h.Append("</style></head><body><main>");
        // The timestamp is shifted to the Algiers offset before formatting. InvariantCulture keeps
        // the date layout the same in both languages.
        h.Append(ServerPrintPresentation.Header(c, lang, L(title, titleAr), b.Number, b.At.ToOffset(CashDayRules.Algiers).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)));
        // The phone number is wrapped in bdi so its digits keep their order inside Arabic text.
        h.Append($"<p><b>{E(L("Ouvrière", "العاملة"))} :</b> {E(r.WorkerName)}{(r.Phone is { Length: > 0 } ? " · <bdi>" + E(r.Phone) + "</bdi>" : "")}</p>");
        // Un règlement annulé le dit sur chacun de ses documents — il ne vaut plus
        // tant qu'un reçu d'annulation n'est pas signé. Silence = document bon à remettre.
        if (b.Kind == "Settlement" && r.Related is { Length: > 0 })
            h.Append($"<p class=\"neg\" data-cancelled><b>{E(L("Règlement annulé", "تسديد ملغى"))}</b> : {E(L("voir le reçu d’annulation", "انظر وصل الإلغاء"))} <bdi>{E(r.Related)}</bdi></p>");
        h.Append("<table>");
        if (b.Kind == "SettlementCancel")
        {
            // Related holds the number of the settlement this document cancels.
            h.Append($"<tr><td>{E(L("Règlement annulé", "التسديد الملغى"))}</td><td class=\"n\"><bdi>{E(r.Related ?? "")}</bdi></td></tr>");
            h.Append($"<tr><td>{E(L("Période rouverte", "الفترة المعاد فتحها"))}</td><td class=\"n\"><bdi>{b.From:dd/MM/yyyy}</bdi> → <bdi>{b.To:dd/MM/yyyy}</bdi></td></tr>");
            // Le sens se dit en clair : sur le même principe qu'un ticket de caisse, le montant
            // de la contrepassation est l'exact opposé de celui du règlement, signé.
            // Silencieux à 0 : le règlement ne rembourse rien.
            if (b.AmountMinor != 0)
            {
                h.Append($"<tr><td>{E(L("Mode de paiement", "طريقة الدفع"))}</td><td class=\"n\">{E(ar ? srcAr : src)}</td></tr>");
                // The sign is flipped for display, so a stored amount of -500000 prints as 5
                // 000,00 DA returned to the till or the account.
                h.Append($"<tr class=\"tot\"><td>{E(L(b.Method == "Cash" ? "Montant revenu dans la caisse" : "Montant revenu sur le compte", b.Method == "Cash" ? "المبلغ العائد إلى الصندوق" : "المبلغ العائد إلى الحساب"))}</td><td class=\"n\">{M(-b.AmountMinor)} {E(DA())}</td></tr>");
            }
            else h.Append($"<tr class=\"tot\"><td>{E(L("Montant", "المبلغ"))}</td><td class=\"n\">{M(0)} {E(DA())}</td></tr>");
            if (b.Note is { Length: > 0 }) h.Append($"<tr><td>{E(L("Motif", "السبب"))}</td><td class=\"n\" dir=\"auto\">{E(b.Note)}</td></tr>");
        }
        else if (b.Kind == "Settlement")
        {
            // This closes the period table early so the job-lines table can sit in between. A new
            // table opens right after, and the shared closing tag at the end of the method closes
            // that one.
            h.Append($"<tr><td>{E(L("Période", "الفترة"))}</td><td class=\"n\"><bdi>{b.From:dd/MM/yyyy}</bdi> → <bdi>{b.To:dd/MM/yyyy}</bdi></td></tr></table>");
            if (r.Lines.Count > 0)
            {
                h.Append($"<table><thead><tr><th>{E(L("Travail", "العمل"))}</th><th class=\"n\">{E(L("Quantité", "الكمية"))}</th><th class=\"n\">{E(L("Montant", "المبلغ"))}</th></tr></thead><tbody>");
                foreach (var l in r.Lines) h.Append($"<tr><td dir=\"auto\">{E(ar ? l.LabelAr : l.Label)}</td><td class=\"n\">{l.Quantity}</td><td class=\"n\">{M(l.AmountMinor)} {E(DA())}</td></tr>");
                h.Append("</tbody></table>");
            }
            h.Append("<table>");
            // The payment keeps only the amount paid: the jobs come from the receipt's lines, and what
            // they lost to advances and to the previous period's report is their difference.
            long jobsMinor = r.Lines.Sum(l => l.AmountMinor), heldMinor = jobsMinor - b.AmountMinor;
            // Example: two lines of 3000 and 2000 and a paid amount of 3500 give jobs of 50,00 and
            // 15,00 held, which prints as −15,00. When held is 0, the deduction row is left out.
            h.Append($"<tr><td>{E(L("Travaux de la période", "أعمال الفترة"))} ({r.Lines.Sum(l => l.Quantity)})</td><td class=\"n\">{M(jobsMinor)} {E(DA())}</td></tr>");
            if (heldMinor != 0) h.Append($"<tr><td>{E(L("Avances déduites et report de la période précédente", "التسبيقات المخصومة والترحيل من الفترة السابقة"))}</td><td class=\"n neg\">−{M(heldMinor)} {E(DA())}</td></tr>");
            h.Append($"<tr class=\"tot\"><td>{E(L("Montant payé", "المبلغ المدفوع"))}</td><td class=\"n\">{M(b.AmountMinor)} {E(DA())}</td></tr>");
            // Un règlement neutralisé sort à 0 DA — « Payé … » est alors
            // faux sur le reçu. Le silence vaut pour tous : ligne absente.
            if (b.AmountMinor > 0) h.Append($"<tr><td>{E(L("Mode de paiement", "طريقة الدفع"))}</td><td class=\"n\">{E(ar ? srcAr : src)}</td></tr>");
        }
        else
        {
            h.Append($"<tr><td>{E(L("Mode de paiement", "طريقة الدفع"))}</td><td class=\"n\">{E(ar ? srcAr : src)}</td></tr>");
            // A negative amount switches both the label to the returned-or-corrected wording and
            // the cell style to the red neg class.
            h.Append($"<tr class=\"tot\"><td>{E(L(b.AmountMinor < 0 ? "Montant rendu ou corrigé" : "Avance remise à l’ouvrière", b.AmountMinor < 0 ? "المبلغ المرجع أو المصحح" : "التسبيق المسلم للعاملة"))}</td><td class=\"n{(b.AmountMinor < 0 ? " neg" : "")}\">{M(b.AmountMinor)} {E(DA())}</td></tr>");
            // Reversals label the note as a reason, and advances label it as a plain note.
            if (b.Note is { Length: > 0 } reason) h.Append($"<tr><td>{E(L(b.Kind == "Reversal" ? "Motif" : "Note", b.Kind == "Reversal" ? "السبب" : "ملاحظة"))}</td><td class=\"n\" dir=\"auto\">{E(reason)}</td></tr>");
        }
        h.Append("</table>");
        // The footer note follows the same Kind mapping as the title, and unknown kinds get the
        // advance wording.
        var (note, noteAr) = b.Kind switch
        {
            "Settlement" => ("Paiement à la pièce et à la tâche (hors paie). La période ci-dessus est réglée : elle ne se modifie plus.", "دفع بالقطعة والمهمة (خارج الأجور). الفترة أعلاه مسددة: لم تعد تعدل."),
            "SettlementCancel" => ("Le règlement d’origine est annulé (jamais effacé) : la période est rouverte, ses travaux et avances seront repris au prochain règlement (hors paie).", "ألغي التسديد الأصلي (دون حذف): أعيد فتح الفترة، وتؤخذ أعمالها وتسبيقاتها في التسديد القادم (خارج الأجور)."),
            "Reversal" => ("L’avance d’origine est annulée par cette contre-passation : elle ne sera pas déduite du règlement de l’ouvrière (hors paie).", "ألغي التسبيق الأصلي بهذا القيد العكسي: لن يخصم من تسديد العاملة (خارج الأجور)."),
            _ => ("L’avance sera déduite du prochain règlement de l’ouvrière (hors paie).", "يخصم التسبيق من التسديد القادم للعاملة (خارج الأجور).")
        };
        h.Append($"<div class=\"muted\">{E(L(note, noteAr))}</div>");
        // ByName names whoever recorded the payment, or the cancellation when Kind is
        // SettlementCancel.
        h.Append($"<div class=\"muted\">{E(b.Kind == "SettlementCancel" ? L("Annulé par", "ألغاه") : L("Payé par", "دفعه"))} : {E(b.ByName)}</div>");
        // Two empty boxes give room for the worker's signature and the company stamp. The closing
        // main, body and html tags end the document here.
        h.Append($"<div class=\"sigs\"><div class=\"sig\">{E(L("Signature de l’ouvrière", "إمضاء العاملة"))}</div><div class=\"sig\">{E(L("Cachet et signature", "الختم والإمضاء"))}</div></div></main></body></html>");
        return h.ToString();
    }
}
