using System.Net;
using Evsaria.Core;
using static Evsaria.Documents.PrintPresentation;

namespace Evsaria.ReceivableServer;

public static class ServerPrintPresentation
{
    private static string E(string s) => WebUtility.HtmlEncode(Evsaria.Documents.PrintPresentation.Digits(s ?? ""));

    public static string Css(DocSettings settings, bool small = false)
    {
        var style = Evsaria.Documents.StyledDocs.Normalize(new(settings?.Style ?? "classique", settings?.Color, settings?.Font, "a4", "fr-ar", "fr", null, null, null));
        var color = style.Color ?? Evsaria.Documents.DocStyle.DefaultColor(style.Style);
        var font = style.Font == "serif" ? "Georgia,serif" : style.Font == "mono" ? "Consolas,monospace" : "'Segoe UI',Tahoma,Arial,sans-serif";
        return "@font-face{font-family:'Cairo';font-style:normal;font-weight:400;src:url(/fonts/cairo-arabic-400-normal.woff2) format('woff2');unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}@font-face{font-family:'Cairo';font-style:normal;font-weight:700;src:url(/fonts/cairo-arabic-700-normal.woff2) format('woff2');unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}"
        + $":root{{--pc:{color}}}body{{color:#000;font-family:'Cairo',{font}}}"
        + $" .up-head{{display:grid;grid-template-columns:minmax(0,1fr) {(small ? "43mm" : "65mm")};gap:4mm;border-bottom:2px solid var(--pc);padding-bottom:4mm;margin-bottom:5mm;break-inside:avoid}}.up-company{{display:flex;gap:3mm;min-width:0}}.up-logo{{width:{(small ? "18mm" : "25mm")};height:{(small ? "18mm" : "25mm")};object-fit:contain;flex:none}}.up-info{{min-width:0;overflow-wrap:anywhere;font-size:{(small ? "9pt" : "10pt")}}}.up-info b{{font-size:14pt;color:var(--pc)}}.up-title{{text-align:right;min-width:0}}.up-title h1{{font-size:{(small ? "16pt" : "20pt")};color:var(--pc);overflow-wrap:anywhere;margin:0 0 2mm}}.up-title div{{font-size:10pt}}[dir=rtl] .up-title{{text-align:left}}"
        + ".muted,.per,.note,ul.notes,footer,.sig,.kpi span,tr.muted td{color:#000}td,th,footer,.sig,.kpi{border-color:#000}th,tfoot td{background:#fff}td.n,th.n{text-align:right;direction:ltr;unicode-bidi:isolate}.up-head~table{font-size:" + (small ? "10pt" : "9.5pt") + "}thead{display:table-header-group}tr{break-inside:avoid}" + (style.Style == "moderne" ? "thead th{background:var(--pc);color:white}" : style.Style == "prestige" ? ".up-head{border-bottom:3px double var(--pc)}.up-title h1{font-family:Georgia,serif}" : "");
    }

    public static string Header(CompanyProfile c, string lang, string title, string number, string date)
    {
        var ar = lang == "ar";
        var logo = c != null && !string.IsNullOrEmpty(c.LogoHash) ? $"<img class=\"up-logo\" alt=\"\" src=\"/api/company/logo?v={WebUtility.UrlEncode(c.LogoHash)}\">" : "";
        var info = c == null ? "" : $"<b>{E(c.LegalName)}</b><div>{E(c.Activity)}</div><div>{E(c.Address)}</div><div><bdi>{E(string.Join(" · ", new[] { c.Phone, c.Email, c.Website }.Where(x => x.Length > 0)))}</bdi></div><div>{E(string.Join(" · ", new[] { ("RC", c.Rc), ("NIF", c.Nif), ("NIS", c.Nis), ("AI", c.Ai) }.Where(x => x.Item2.Length > 0).Select(x => x.Item1 + " " + x.Item2)))}</div>";
        return $"<header class=\"up-head\"><div class=\"up-company\">{logo}<div class=\"up-info\">{info}</div></div><div class=\"up-title\"><h1>{E(title)}</h1>{(string.IsNullOrEmpty(number) ? "" : $"<div>{(ar ? "رقم" : "N°")} <bdi>{E(number)}</bdi></div>")}<div><bdi>{E(date)}</bdi></div></div></header>";
    }
}
