/*
 * Builds one self-contained HTML print page for an import cost file, combining what the file
 * declares (v.File) with what the calculation produced (v.Result). Sheet appends every section in
 * a fixed order into a single StringBuilder: head and styles, header, state banners, file fields,
 * KPI boxes, the per-article table with its totals row, the declared charges, open issues, note,
 * disclaimer and calculation stamp. The local L picks French or Arabic text from the one lang
 * flag. The small helpers encode all text and format amounts, decimals and quantities with French
 * grouping and a decimal comma.
 */
using System.Linq;
using System.Net;
using System.Text;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Documents;

/// <summary>Print sheet of one cost-of-revenue file, RTL when the user reads Arabic: one row per article, the costs
/// apportioned to it, and the unit cost.</summary>
public static class ImportPrint
{
    /// <summary>
    /// Null becomes empty, digits pass through PrintPresentation.Digits, and the result is
    /// HTML-encoded, so every piece of user text goes through here before it reaches the markup.
    /// </summary>
    static string E(string? s) => WebUtility.HtmlEncode(PrintPresentation.Digits(s ?? ""));
    /// <summary>
    /// Amounts are held in minor units (hundredths), so 123456 prints as 1 234,56 with exactly two
    /// decimals; the Replace calls post-process the group separators the French culture emits.
    /// </summary>
    static string M(long m) => ((decimal)m / 100).ToString("N2", Fr).Replace(' ', ' ').Replace(' ', ' ');
    /// <summary>
    /// Prints up to max decimals and drops trailing zeros, so 12.50 with max 4 gives 12,5; TrimEnd
    /// removes any decimal comma left dangling on a whole value.
    /// </summary>
    static string D(decimal v, int max) => v.ToString("#,##0." + new string('#', max), Fr).Replace(' ', ' ').Replace(' ', ' ').TrimEnd(',');
    /// <summary>
    /// Quantities are stored in thousandths: 2500 becomes 2.5 and prints as 2,5.
    /// </summary>
    static string Q(long milli) => D(milli / 1000m, 3);

    /// <summary>
    /// Only lang "ar" gives Arabic text and a right-to-left page; any other value gives French.
    /// settings only affects the shared CSS.
    /// </summary>
    public static string Sheet(ImpFileView v, CompanyProfile c, string lang, DocSettings? settings = null)
    {
        // ar is captured by the local functions L and Pair declared at the end of this method.
        var f = v.File; var r = v.Result; var ar = lang == "ar";
        var b = new StringBuilder();
        b.Append($"<!doctype html><html lang=\"{(ar ? "ar" : "fr")}\" dir=\"{(ar ? "rtl" : "ltr")}\"><head><meta charset=\"utf-8\"><title>{E(L("Fiche de coût de revient", "بطاقة سعر التكلفة"))} {E(f.Number)}</title><style>");
        b.Append("@page{size:A4 landscape;margin:10mm}body{font:9.5pt/1.35 'Segoe UI',Tahoma,Arial,sans-serif;color:#1d2a33;margin:0}main{padding:2mm 0}h2{font-size:11pt;margin:10px 0 4px;color:#1F3A5F}.muted{color:#56656e;font-size:8.5pt}table{width:100%;border-collapse:collapse;margin:4px 0}td,th{border-bottom:1px solid #d5dde1;padding:3px 4px;text-align:start;vertical-align:top}th{background:#eef2f5;font-weight:600}.n{text-align:end;white-space:nowrap}.tot td{font-weight:700;border-top:2px solid #1F3A5F}.grid{display:grid;grid-template-columns:repeat(4,1fr);gap:2px 16px;margin:6px 0}.grid b{display:block;font-size:8pt;color:#56656e;font-weight:500}.warn{color:#9a5b00}.bad{color:#a00}.off{color:#888;text-decoration:line-through}.kpis{display:flex;gap:18px;flex-wrap:wrap;margin:6px 0}.kpis div{border:1px solid #d5dde1;border-radius:6px;padding:4px 10px}.kpis b{display:block;font-size:12pt}");
        // The shared print CSS comes after the sheet's own rules, so at equal specificity its
        // rules win.
        b.Append(ServerPrintPresentation.Css(settings, true));
        b.Append("</style></head><body><main>");
        // The date uses the invariant culture so the slashes stay fixed whatever the server
        // culture.
        b.Append(ServerPrintPresentation.Header(c, lang, L("Fiche de coût de revient", "بطاقة سعر التكلفة"), f.Number, f.Day.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)));
        // Only the "draft" and "cancelled" states get a banner; any other state prints none.
        if (f.State == "draft") b.Append($"<p class=\"warn\" data-imp-draft><b>{E(L("Brouillon — pas encore calculé : les chiffres peuvent encore changer.", "مسودة — لم يحسب بعد: قد تتغير الأرقام."))}</b></p>");
        if (f.State == "cancelled") b.Append($"<p class=\"bad\" data-imp-cancelled><b>{E(L("Dossier annulé", "ملف ملغى"))}</b> : <span dir=\"auto\">{E(f.CancelReason)}</span></p>");

        // === What the file says ==
        b.Append("<div class=\"grid\">");
        // Pair prints a dash when the value is null or whitespace, so optional fields never leave
        // an empty cell.
        b.Append(Pair("Fournisseur étranger", "المورد الأجنبي", f.SupplierName));
        b.Append(Pair("Devise et taux", "العملة وسعر الصرف", $"{f.Currency} · 1 {f.Currency} = {D(f.Rate, 4)} {L("DA", "دج")}"));
        b.Append(Pair("Incoterm", "شرط التسليم", f.Incoterm));
        b.Append(Pair("Conteneur", "الحاوية", f.Container));
        b.Append(Pair("Connaissement", "سند الشحن", f.BillOfLading));
        b.Append(Pair("N° de la D10", "رقم التصريح الجمركي", f.D10));
        b.Append(Pair("Arrivée", "الوصول", f.Arrival?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)));
        // The customs value is optional; when absent, Pair shows the dash.
        b.Append(Pair("Valeur en douane (D10)", "القيمة الجمركية", f.CustomsValueMinor is null ? null : M(f.CustomsValueMinor.Value) + " " + L("DA", "دج")));
        b.Append("</div>");

        // === Result KPIs ==
        b.Append("<div class=\"kpis\">");
        b.Append($"<div>{E(L("Marchandise", "السلع"))}<b>{D(r.GoodsForeign, 2)} {E(f.Currency)}</b><span class=\"muted\">{M(r.GoodsMinor)} {E(L("DA", "دج"))}</span></div>");
        // Fees and duties are added into one figure, while the percentage comes ready-made from
        // the result.
        b.Append($"<div>{E(L("Frais et droits", "المصاريف والحقوق"))}<b>{M(r.ChargesMinor + r.DutiesMinor)} {E(L("DA", "دج"))}</b><span class=\"muted\">{D(r.ChargesPercent, 2)} %</span></div>");
        b.Append($"<div>{E(L("Coût de revient total", "سعر التكلفة الإجمالي"))}<b>{M(r.TotalMinor)} {E(L("DA", "دج"))}</b></div>");
        b.Append($"<div>{E(L("Coefficient", "المعامل"))}<b>{D(r.Coefficient, 4)}</b><span class=\"muted\">{E(L("DA par " + f.Currency + " de marchandise", "دج لكل " + f.Currency + " من السلع"))}</span></div>");
        // When VAT is counted in the cost it is already inside the total, so the box shows 0
        // instead of the set-aside amount.
        b.Append($"<div>{E(r.VatInCost ? L("TVA comprise dans le coût", "الرسم على القيمة المضافة ضمن التكلفة") : L("TVA mise de côté (récupérable)", "الرسم على القيمة المضافة جانبا (قابل للاسترجاع)"))}<b>{M(r.VatInCost ? 0 : r.VatAsideMinor)} {E(L("DA", "دج"))}</b></div>");
        b.Append("</div>");

        // === Per item: the costs ==
        b.Append($"<h2>{E(L("Coût de revient par article", "سعر التكلفة لكل مادة"))}</h2><table><thead><tr><th>{E(L("Article", "المادة"))}</th><th class=\"n\">{E(L("Quantité", "الكمية"))}</th><th class=\"n\">{E(L("Prix", "السعر"))} ({E(f.Currency)})</th><th class=\"n\">{E(L("Valeur", "القيمة"))} ({E(f.Currency)})</th><th class=\"n\">{E(L("Valeur", "القيمة"))} ({E(L("DA", "دج"))})</th><th class=\"n\">{E(L("Frais", "المصاريف"))}</th><th class=\"n\">{E(L("Droits", "الحقوق"))}</th><th class=\"n\">{E(L("Coût total", "التكلفة الإجمالية"))}</th><th class=\"n\">{E(L("Coût unitaire", "تكلفة الوحدة"))}</th></tr></thead><tbody>");
        // Rows follow the order of the computed lines; the unit price is looked up in the declared
        // lines by id, and a missing match prints 0.
        foreach (var l in r.Lines)
        {
            var line = f.Lines.FirstOrDefault(x => x.Id == l.LineId);
            // The reference is wrapped in bdi only when non-empty, and a duty of zero or less
            // shows a dash.
            b.Append($"<tr><td dir=\"auto\">{(l.Reference.Length > 0 ? "<bdi>" + E(l.Reference) + "</bdi> · " : "")}{E(l.Name)}</td><td class=\"n\">{Q(l.QuantityMilli)} {E(l.Unit)}</td><td class=\"n\">{D(line?.UnitPrice ?? 0, 6)}</td><td class=\"n\">{D(l.ValueForeign, 2)}</td><td class=\"n\">{M(l.ValueMinor)}</td><td class=\"n\">{M(l.ChargesMinor)}</td><td class=\"n\">{(l.DutyMinor > 0 ? M(l.DutyMinor) : "—")}</td><td class=\"n\">{M(l.TotalMinor)}</td><td class=\"n\"><b>{M(l.UnitCostMinor)}</b> {E(L("DA", "دج"))}</td></tr>");
        }
        // The totals row takes its figures from the result's totals rather than summing the
        // printed rows; quantity, price and unit-cost cells stay blank.
        b.Append($"<tr class=\"tot\"><td>{E(L("Total", "المجموع"))}</td><td></td><td></td><td class=\"n\">{D(r.GoodsForeign, 2)}</td><td class=\"n\">{M(r.GoodsMinor)}</td><td class=\"n\">{M(r.ChargesMinor)}</td><td class=\"n\">{(r.DutiesMinor > 0 ? M(r.DutiesMinor) : "—")}</td><td class=\"n\">{M(r.TotalMinor)}</td><td></td></tr></tbody></table>");

        // === Declared charges ==
        if (f.Charges.Count > 0)
        {
            b.Append($"<h2>{E(L("Frais", "المصاريف"))}</h2><table><thead><tr><th>{E(L("Prestataire", "مقدم الخدمة"))}</th><th>{E(L("Nature", "النوع"))}</th><th>{E(L("Facture", "الفاتورة"))}</th><th class=\"n\">{E(L("Montant HT", "المبلغ دون رسم"))}</th><th class=\"n\">{E(L("TVA", "الرسم"))}</th><th>{E(L("Répartition", "التوزيع"))}</th><th class=\"n\">{E(L("Compté dans le coût", "المحسوب في التكلفة"))}</th></tr></thead><tbody>");
            // Each declared charge is paired with its computed counterpart by id; cc may be null
            // when the calculation has none.
            foreach (var ch in f.Charges)
            {
                var cc = r.Charges.FirstOrDefault(x => x.ChargeId == ch.Id);
                // When the nature entry's labels are null, the raw nature code is printed instead.
                var nat = ImpRules.Natures.FirstOrDefault(x => x.Item1 == ch.Nature);
                // The computed split takes precedence over the declared one; an unknown or null
                // split reads as apportioned by value.
                var how = (cc?.Split ?? ch.Split) switch { "weight" => L("selon le poids", "حسب الوزن"), "quantity" => L("selon la quantité", "حسب الكمية"), "line" => L("un seul article", "مادة واحدة"), _ => L("selon la valeur", "حسب القيمة") };
                // Charges entered in foreign currency show the file's currency, the rest show
                // dinars.
                var cu = ch.Foreign ? f.Currency : L("DA", "دج");
                // Charges already included in another invoice are struck through and lose their
                // split text; the cost column shows an amount only when the calculation counted
                // the charge.
                b.Append($"<tr{(ch.Included ? " class=\"off\"" : "")}><td dir=\"auto\">{E(ch.Provider.Length > 0 ? ch.Provider : "—")}</td><td>{E(L(nat.Item3 ?? ch.Nature, nat.Item4 ?? ch.Nature))}</td><td><bdi>{E(ch.Invoice ?? "")}</bdi></td><td class=\"n\">{D(ch.Amount, 4)} {E(cu)}</td><td class=\"n\">{(ch.Vat > 0 ? D(ch.Vat, 4) + " " + E(cu) : "—")}</td><td>{(ch.Included ? E(L("déjà compris dans une autre facture", "مدرج في فاتورة أخرى")) : E(how))}</td><td class=\"n\">{(cc is { Counted: true } ? M(cc.CostMinor) + " " + E(L("DA", "دج")) : "—")}</td></tr>");
            }
            b.Append("</tbody></table>");
        }

        // Only levels "error" and "warn" are printed, errors first; issues with any other level
        // are dropped.
        var bad = r.Issues.Where(i => i.Level == "error").ToArray();
        var warn = r.Issues.Where(i => i.Level == "warn").ToArray();
        if ((bad.Length + warn.Length) > 0)
        {
            b.Append($"<h2>{E(L("À vérifier", "للتحقق"))}</h2><ul>");
            foreach (var i in bad) b.Append($"<li class=\"bad\">{E(L(i.Fr, i.Ar))}</li>");
            foreach (var i in warn) b.Append($"<li class=\"warn\">{E(L(i.Fr, i.Ar))}</li>");
            b.Append("</ul>");
        }
        // The note is printed only when it has at least one character.
        if (f.Note is { Length: > 0 }) b.Append($"<p><b>{E(L("Note", "ملاحظة"))} :</b> <span dir=\"auto\">{E(f.Note)}</span></p>");
        b.Append($"<div class=\"muted\">{E(L("Calcul du coût de revient seulement : ce dossier ne change ni le stock, ni le coût des articles, ni la caisse.", "حساب سعر التكلفة فقط: هذا الملف لا يغير المخزون ولا تكلفة المواد ولا الصندوق."))}</div>");
        // Stamp: who calculated and when.
        if (f.ComputedAt is { } at)
            b.Append($"<div class=\"muted\">{E(L("Calculé par", "حسبه"))} : {E(f.ComputedByName)} · <bdi>{at.ToOffset(CashDayRules.Algiers).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)}</bdi></div>");
        b.Append("</main></body></html>");
        return b.ToString();

        // Returns the Arabic text when ar is set, otherwise the French.
        string L(string fr, string a) => ar ? a : fr;
        // Label over value; dir=auto lets mixed Arabic and Latin values lay out by their own first
        // strong character.
        string Pair(string fr, string arText, string? val) => $"<div><b>{E(L(fr, arText))}</b><span dir=\"auto\">{(string.IsNullOrWhiteSpace(val) ? "—" : E(val))}</span></div>";
    }

    /// <summary>
    /// The French culture supplies the digit grouping and decimal comma used by M and D.
    /// </summary>
    static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
}
