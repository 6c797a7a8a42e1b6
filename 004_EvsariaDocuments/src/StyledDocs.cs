using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>
/// Rendu HTML stylé des documents (A4/A5) et des tickets de caisse.
///
/// Toutes les valeurs de contenu sont HTML-encodées. Numéros de pièce et
/// identifiants restent en LTR (dir=auto / bdi), même dans une ligne arabe.
///
/// Polices : woff2 locaux embarqués — aucune police chargée depuis Internet.
/// </summary>
public static class StyledDocs
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private static string E(string? s)
        => WebUtility.HtmlEncode(PrintParts.Edition < PrintParts.UniformDocuments ? s ?? "" : PrintPresentation.Digits(s ?? ""));

    /// <summary>Montant en unités mineures, formaté avec deux décimales.</summary>
    public static string Money(long m)
        => (m / 100m).ToString("N2", Fr).Replace('\u202F', ' ').Replace('\u00A0', ' ');

    /// <summary>Quantité en millièmes.</summary>
    public static string Qty(long milli)
        => (milli / 1000m).ToString("0.###", Fr);

    /// <summary>Ramène un style aux valeurs connues (style, couleur, police, format, langues).</summary>
    public static DocStyle Normalize(DocStyle? s)
    {
        s ??= new DocStyle("classique", null, null, "a4", "fr-ar", "fr", null, null, null);
        var style = DocStyle.Styles.Contains(s.Style) ? s.Style : "classique";
        var color = s.Color is { Length: 7 } d && d[0] == '#' && d.Skip(1).All(Uri.IsHexDigit) ? d : null;
        var font = DocStyle.Fonts.Contains(s.Font ?? "") ? s.Font : null;
        var paper = s.Paper is "a5" or "ticket80" or "ticket58" ? s.Paper : "a4";
        var lang = s.Lang is "fr" or "ar" ? s.Lang : "fr-ar";
        var words = s.Words is "ar" or "fr-ar" ? s.Words : "fr";
        return new DocStyle(style, color, font, paper, lang, words, s.Activity, s.NameAr, s.RecapTitle == "facture" ? "facture" : null);
    }

    /// <summary>Libellé selon la langue : français, arabe, ou les deux côte à côte.</summary>
    private static string L(DocStyle o, string fr, string ar)
        => o.Lang == "ar" ? "<span dir=\"rtl\">" + E(ar) + "</span>"
           : o.Lang == "fr" ? E(fr)
           : "<span class=\"lb\"><span>" + E(fr) + "</span> <span class=\"ar\" dir=\"rtl\">" + E(ar) + "</span></span>";

    /// <summary>Titre : arabe seul en arabe, français sinon.</summary>
    private static string T1(DocStyle o, string fr, string ar)
        => o.Lang == "ar" ? "<span dir=\"rtl\">" + E(ar) + "</span>" : E(fr);
    /// <summary>En-têtes de colonnes du tableau : fr-ar → français/arabe sur 2 lignes.</summary>
    private static string L2(DocStyle o, string fr, string ar)
        => o.Lang == "ar" ? "<span dir=\"rtl\">" + E(ar) + "</span>" : o.Lang == "fr" ? E(fr) : E(fr) + "<br><span class=\"ar\" dir=\"rtl\">" + E(ar) + "</span>";

    /// <summary>Montant en toutes lettres en français (dinars algériens et centimes).</summary>
    public static string WordsFr(long minor)
    {
        // An avoir's (negative) amount is written by its value.
        minor = Math.Abs(minor);
        var d = minor / 100;
        string s;
        using (PrintParts.UseEdition(4)) s = PrintParts.Words(d);
        var of = s.EndsWith("million") || s.EndsWith("millions") || s.EndsWith("milliard") || s.EndsWith("milliards") ? " de" : "";
        var t = s + of + (d > 1 ? " dinars algériens" : " dinar algérien");
        var c = minor % 100;
        if (c > 0)
        {
            string cw;
            using (PrintParts.UseEdition(4)) cw = PrintParts.Words(c);
            t += " et " + cw + (c > 1 ? " centimes" : " centime");
        }
        return char.ToUpper(t[0]) + t[1..];
    }

    /// <summary>Montant en toutes lettres en arabe.</summary>
    public static string WordsAr(long minor) => ArabicWords.Amount(minor);

    private static string FontOf(DocStyle o, bool heading)
        => "'Cairo'," + FontOf0(o, heading);

    private static string FontOf0(DocStyle o, bool heading)
        => o.Font == "serif" ? "Georgia,'Times New Roman',serif"
           : o.Font == "mono" ? "'Courier New',ui-monospace,monospace"
           : o.Font == "sans" ? "'Segoe UI',Tahoma,Arial,sans-serif"
           : o.Style switch
           {
               "classique" => heading ? "Georgia,'Times New Roman',serif" : "'Segoe UI',Tahoma,Arial,sans-serif",
               "prestige" => heading ? "Georgia,'Times New Roman',serif" : "'Segoe UI',Tahoma,Arial,sans-serif",
               "minimal" => "'Helvetica Neue',Arial,sans-serif",
               _ => "'Segoe UI',Tahoma,Arial,sans-serif"
           };

    private static string Css(DocStyle o)
    {
        var c = o.Color ?? DocStyle.DefaultColor(o.Style);
        var a5 = o.Paper == "a5";
        var pw = a5 ? "148mm" : "210mm";
        var ph = a5 ? "210mm" : "297mm";
        var m = a5 ? "10mm 10mm" : "16mm 15mm";
        var fs = a5 ? "8pt" : "10pt";
        var css = new StringBuilder();

        css.Append(
          "@font-face{font-family:'Cairo';font-style:normal;font-weight:400;" +
          "src:url(/fonts/cairo-arabic-400-normal.woff2) format('woff2');" +
          "unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}" +
          "@font-face{font-family:'Cairo';font-style:normal;font-weight:700;" +
          "src:url(/fonts/cairo-arabic-700-normal.woff2) format('woff2');" +
          "unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}");

        css.Append($"@page{{size:{(a5 ? "A5" : "A4")};margin:0}}*{{box-sizing:border-box}}" +
          $"body{{margin:0;background:#e9eef1;color:#1d2a33;font:{fs}/1.42 {FontOf(o, false)}}}");
        css.Append(
          $":root{{--c:{c}}}" +
          $".doc{{position:relative;width:{pw};min-height:{ph};margin:16px auto;background:#fff;padding:{m};overflow:hidden;display:flex;flex-direction:column}}");
        css.Append(
          ".doc .ar{font-family:'Cairo','Segoe UI',Tahoma,'Arabic Typesetting',Arial,sans-serif;color:inherit;font-size:1em}" +
          ".doc .lb{display:inline-flex;gap:10px;align-items:baseline}" +
          ".kv>span:first-child{flex:1}" +
          ".kv .lb,.tot td .lb,.pays td .lb{display:flex;justify-content:space-between;width:100%}" +
          ".lbw{display:flex;justify-content:space-between;gap:10px}" +
          ".num{text-align:end;direction:ltr;unicode-bidi:isolate;white-space:nowrap}");

        css.Append(
          ".hd{display:flex;justify-content:space-between;gap:12px;align-items:flex-start}" +
          ".co h1{margin:0;font-size:1.9em;line-height:1.1}" +
          ".co .ar-name{font-size:1.25em;margin:2px 0 4px}.co .l{color:#56656e;font-size:.93em}");
        css.Append(
          ".ttl h2 .t-ar{display:block;font-family:'Cairo','Segoe UI',Tahoma,sans-serif;font-style:normal;letter-spacing:0;text-transform:none;font-size:.78em;line-height:1.25}" +
          ".meta.bi td{padding:2px 0 2px 12px}.meta.bi td:nth-child(2){text-align:center;font-weight:700}" +
          ".meta.bi .m-ar{font-family:'Cairo','Segoe UI',Tahoma,sans-serif;text-align:end;font-weight:400}" +
          "table.lines th .ar{color:inherit!important;font-size:1.05em!important;font-weight:600!important}" +
          "table.lines th:has(.ar){text-align:left!important}table.lines th.num:has(.ar){text-align:right!important}" +
          ".ttl{text-align:end;min-width:38%}" +
          ".ttl h2{margin:0;line-height:1.05}.ttl .ar{font-size:1.4em;display:block}" +
          ".meta{margin-top:10px;margin-inline-start:auto;border-collapse:collapse}" +
          ".meta td{padding:2px 0 2px 14px}.meta td:last-child{text-align:end;font-weight:700;white-space:nowrap}");
        css.Append(
          ".blocks{display:grid;grid-template-columns:1fr 1fr;gap:4%;margin:16px 0 14px}" +
          ".box{padding:10px 14px}" +
          ".box h3{margin:0 0 8px;font-size:.92em;letter-spacing:.12em;text-transform:uppercase;display:flex;justify-content:space-between;color:var(--c);padding-bottom:6px;border-bottom:1px solid #d7dee2}" +
          ".box h3 .ar{letter-spacing:0;text-transform:none}" +
          ".box b.n{font-size:1.15em;display:block;margin-bottom:3px}.box .l{color:#56656e}" +
          ".ids{margin-top:6px;display:grid;grid-template-columns:auto auto;gap:2px 14px;font-size:.92em}" +
          ".ids b{margin-inline-end:4px}" +
          ".kv{display:flex;justify-content:space-between;gap:8px;padding:2px 0}" +
          ".kv span{color:#56656e}.kv b{text-align:end}");
        css.Append(
          "table.lines{width:100%;border-collapse:collapse;margin-top:4px}" +
          "table.lines th{font-size:.82em;text-transform:uppercase;letter-spacing:.06em;text-align:start;padding:7px 6px;vertical-align:bottom}" +
          "table.lines th .ar{display:block;text-transform:none;letter-spacing:0;font-weight:400}" +
          "table.lines td{padding:7px 6px;border-bottom:1px solid #dfe5e8;vertical-align:top}" +
          "table.lines .sub{color:#7a878e;font-size:.88em;margin-inline-start:6px}" +
          "table.lines tr.g td{font-weight:700;padding-top:10px}" +
          "table.lines tr.st td{font-weight:700;text-align:end;border-bottom:1px solid #b7c3c9}");

        css.Append(".pays{margin-top:8px;font-size:.86em}.pays-h{font-weight:600;margin:0 0 2px}.pays .ph td{color:#56656e}");
        css.Append(
          ".foot{display:grid;grid-template-columns:1.1fr .9fr;gap:5%;margin-top:14px;break-inside:avoid}" +
          ".words{padding:6px 12px;margin-bottom:10px}.words .lbl{color:#56656e;font-size:.95em}" +
          ".words .w{font-weight:600;font-size:1.08em;margin-top:2px}.words .w.ar{font-size:1.05em;color:#1d2a33}" +
          ".mention{font-weight:600;margin:6px 0}.bank{margin:6px 0}" +
          ".sig{display:grid;gap:10px;margin-top:10px}" +
          ".sig>div{border:1px solid #c9d3d8;min-height:24mm;padding:6px 10px;display:flex;justify-content:space-between;color:#56656e;font-size:.92em;position:relative}" +
          ".sig img{position:absolute;right:8px;bottom:4px;max-height:20mm}");
        css.Append(
          ".tot{width:100%;border-collapse:collapse}" +
          ".tot td{padding:4px 0;border-bottom:1px solid #e3e8eb}" +
          ".tot td:last-child{text-align:end;white-space:nowrap}" +
          ".tot tr.s td{font-weight:700}.tot .note{font-size:.85em;color:#6a7a83;margin-inline-start:4px}" +
          ".grand{display:flex;justify-content:space-between;align-items:baseline;margin-top:10px;padding:10px 0}" +
          ".grand .v{font-size:1.6em;font-weight:700;white-space:nowrap}" +
          ".grand .v,.grand .lbl{font-family:'Cairo','Segoe UI',Arial,Helvetica,sans-serif!important;font-style:normal!important;font-variant-numeric:tabular-nums lining-nums;letter-spacing:0!important}" +
          ".grand .v{font-weight:700!important;font-size:1.6em!important}.grand .v small{font-size:.6em;font-weight:400}");
        css.Append(
          ".pf{margin-top:auto;padding-top:10px;border-top:1px solid #cfd8dc;text-align:center;font-size:.85em;color:#56656e}" +
          ".pf b{color:#1d2a33}.pf .i{margin:0 8px}");

        css.Append(
          ".banner{border:1px solid var(--c);padding:7px 12px;color:var(--c);font-weight:600;display:flex;justify-content:space-between;margin-top:10px}" +
          ".wm{position:absolute;top:40%;left:-5%;width:110%;text-align:center;transform:rotate(-28deg);font-size:7em;font-weight:800;color:rgba(0,0,0,.05);letter-spacing:.1em;pointer-events:none}");
        css.Append(
          ".cancel{margin:12px 0;border:3px solid #b42318;color:#b42318;text-align:center;padding:8px;font-weight:800;font-size:1.9em;letter-spacing:.08em}" +
          ".cancel small{display:block;font-size:.45em;letter-spacing:0;font-weight:600}" +
          ".dup{border:2px solid var(--c);color:var(--c);text-align:center;font-weight:700;padding:4px;margin:8px 0}" +
          ".lab{border:1px solid #86642b;color:#60471e;padding:6px 10px;margin:8px 0;font-size:.9em}" +
          ".archive{font-size:7pt;color:#8a979e;margin-top:6px}");
        css.Append(
          ".toolbar{text-align:center;padding:10px;font:14px Arial}.toolbar button{padding:8px 14px}" +
          "@media print{body{background:#fff}.doc{margin:0;box-shadow:none}.toolbar{display:none}}");

        css.Append(
          ".doc[dir=rtl] .ttl{text-align:start}.doc[dir=rtl] .num{text-align:start}");

        var df = FontOf(o, true);
        var prestige = o.Style == "prestige";
        switch (o.Style)
        {
            case "moderne":
                css.Append(
                  ".hd{background:var(--c);color:#fff;margin:-16mm -15mm 0;padding:14mm 15mm 10mm}" +
                  ".doc.a5 .hd{margin:-10mm -10mm 0;padding:9mm 10mm 7mm}" +
                  ".hd .l,.hd .ar{color:rgba(255,255,255,.85)}.ttl h2{font-size:2.6em;font-weight:700}" +
                  ".meta{background:rgba(255,255,255,.15);border-radius:8px;padding:6px 10px}" +
                  ".box{background:#f1f4f5;border-radius:10px}.box h3{border-bottom:none}" +
                  "table.lines thead tr{background:var(--c);color:#fff}" +
                  "table.lines thead th .ar{color:rgba(255,255,255,.85)}" +
                  "table.lines th:first-child{border-radius:8px 0 0 8px}table.lines th:last-child{border-radius:0 8px 8px 0}" +
                  "table.lines tbody tr:nth-child(even) td{background:#f5f8f9}table.lines td{border-bottom:none}" +
                  ".words{background:#f1f4f5;border-radius:10px;padding:10px 14px}" +
                  ".right{background:#f1f4f5;border-radius:10px;padding:10px 14px}" +
                  ".grand{background:var(--c);color:#fff;border-radius:10px;padding:12px 16px}" +
                  ".grand .ar{color:rgba(255,255,255,.85)}" +
                  ".sig>div{border-style:dashed;border-radius:8px}" +
                  ".pf{background:#f1f4f5;margin:auto -15mm -16mm;padding:10px 15mm;border-top:3px solid var(--c)}" +
                  $"h1,h2{{font-family:{df}}}");
                break;
            case "minimal":
                css.Append(
                  ".ttl h2{font-size:3em;font-weight:400}.ttl h2:after{content:'.';color:var(--c)}" +
                  ".hd{border-bottom:1.5px solid #222;padding-bottom:10px}.co h1{font-size:1.25em}" +
                  ".num,.meta td:last-child{font-family:'Courier New',ui-monospace,monospace}" +
                  ".box{padding:0}.box h3{color:#555}" +
                  "table.lines thead th{border-bottom:1.5px solid #222;color:#555}" +
                  ".grand{border-top:1.5px solid #222}" +
                  ".grand .v{color:var(--c);font-family:'Courier New',ui-monospace,monospace;font-size:2em;font-weight:400}" +
                  ".sig>div{border:none;border-top:1.5px solid #222;min-height:14mm;padding:6px 0}" +
                  $"h1,h2{{font-family:{df}}}");
                break;
            default: // classique + prestige
                css.Append(prestige
                  ? $".doc{{border-left:14mm solid #1c2230;padding-left:20mm}}" +
                    $".doc:before{{content:'';position:absolute;left:0;top:0;bottom:0;width:1.6mm;background:var(--c)}}" +
                    $".ttl h2{{font-family:{df};font-style:italic;color:var(--c);font-size:2.7em;font-weight:400}}" +
                    $".co h1{{font-family:{df}}}.co .ar-name{{color:var(--c)}}" +
                    ".hd{border-bottom:1px solid var(--c);padding-bottom:12px}" +
                    ".box{background:#f8f4ec;border-top:2px solid var(--c)}" +
                    $".box h3{{color:#1c2230;font-family:{df};text-transform:none;letter-spacing:0;font-size:1.1em;border-bottom:none}}" +
                    "table.lines thead tr{background:#1c2230;color:#fff}" +
                    "table.lines thead th .ar{color:#d9c7a0}" +
                    $"table.lines td:first-child{{color:var(--c);font-family:{df}}}" +
                    ".words{background:#f8f4ec;border:1px solid #e5dccb}" +
                    $".words .w{{font-family:{df};font-style:italic;font-size:1.3em}}" +
                    ".grand{background:#1c2230;color:#fff;padding:14px 18px}" +
                    $".grand .v{{color:var(--c);font-family:{df};font-weight:400}}.grand .ar{{color:#d9c7a0}}" +
                    ".pf{border-top:1px solid var(--c)}"
                  : $".co h1,.ttl h2{{font-family:{df};color:var(--c)}}" +
                    ".ttl h2{font-size:2.5em;letter-spacing:.14em;text-transform:uppercase}" +
                    ".hd{border-bottom:4px double var(--c);padding-bottom:12px}" +
                    ".box{border:1px solid #c9d3d8}" +
                    "table.lines thead th{border-top:1.5px solid var(--c);border-bottom:1.5px solid var(--c);color:var(--c)}" +
                    "table.lines tbody tr:last-child td{border-bottom:1.5px solid var(--c)}" +
                    ".words{border-left:3px solid var(--c)}" +
                    ".grand{border-bottom:4px double var(--c);color:var(--c)}" +
                    $".grand .lbl{{font-family:{df};font-size:1.4em;font-weight:700}}.grand .v{{font-family:{df}}}" +
                    $".pf b{{font-family:{df}}}");
                break;
        }

        css.Append(Compact(o));
        if (PrintParts.Edition >= PrintParts.UniformDocuments)
        {
            css.Append("""

            body{background:white;color:#000}
            .doc{font-size:11pt;line-height:1.4;padding:12mm;min-height:296mm;color:#000}
            .doc .hd{direction:ltr;display:grid;grid-template-columns:minmax(0,1fr) 53mm;gap:5mm;align-items:start;background:white;color:#000;margin:0;padding:0 0 6mm;border-bottom:2px solid var(--c)}
            .doc .co{display:grid;grid-template-columns:25mm minmax(0,1fr);gap:3mm;align-items:start}
            .doc .co img{width:25mm;max-width:25mm!important;height:25mm;max-height:25mm!important;object-fit:contain;margin:0!important}
            .doc .co h1{font-size:15pt;line-height:1.2;margin:0 0 2mm;letter-spacing:0;color:var(--c)}
            .doc .co .l{font-size:10pt;line-height:1.4;color:#000;overflow-wrap:anywhere}
            .doc .ttl{min-width:0;text-align:right!important}.doc .ttl h2{font-size:22pt!important;letter-spacing:0;line-height:1.1;color:var(--c)}
            .doc .meta{font-size:11pt;margin-top:3mm;background:none;border-radius:0}.doc .meta td{padding:1mm 0 0 2mm}
            .doc .blocks{margin:6mm 0;gap:5mm}.doc .box{background:white;border:1px solid var(--c);border-radius:0;padding:3mm}
            .doc .box h3{font-size:10pt;letter-spacing:.04em;color:var(--c);border-color:var(--c)}
            .doc .box .l,.doc .kv span,.doc .ids,.doc .words .lbl,.doc .words .w.ar,.doc .lines .sub,.doc .tot .note,.doc .pays .ph td,.doc .archive{color:#000}
            .doc table.lines th{font-size:10pt;letter-spacing:0;padding:3mm 2mm;color:var(--c);background:white;border-top:1px solid var(--c);border-bottom:1px solid var(--c)}
            .doc table.lines td{padding:3mm 2mm;border-bottom:1px solid #000;background:white!important}
            .doc table.lines td:first-child{color:#000}
            .doc .foot{margin-top:6mm;gap:5mm;grid-template-columns:1fr 1fr}
            .doc .words,.doc .right{background:white;border-radius:0;padding:2mm 0}.doc .words{border:0}.doc .words .w{font-size:11pt;font-style:normal}
            .doc .tot td{padding:2mm 0;border-bottom:1px solid #000}
            .doc .grand{padding:3mm 2mm;background:white;color:var(--c);border-top:2px solid var(--c);border-bottom:2px solid var(--c);border-radius:0;gap:2mm}
            .doc .grand .lbl{font-size:12pt}.doc .grand .v{font-size:17pt!important;color:var(--c)}
            .doc .sig>div{color:#000;border:1px solid #000;border-radius:0;min-height:23mm;font-size:10pt}
            .doc .pf{background:white;color:#000;font-size:9pt;border-top:1px solid var(--c);margin-top:auto;padding:3mm 0 0}.doc .pf b{color:#000}
            .doc.st-moderne .pf{margin:auto 0 0;padding:3mm 0 0}.doc.st-moderne table.lines th{background:var(--c);color:white}
            .doc.st-minimal .box{border:0;border-bottom:1px solid #000;padding:2mm 0}.doc.st-minimal .ttl h2:after{content:''}
            .doc.st-prestige{border-left:0;padding-left:12mm}.doc.st-prestige:before{display:none}.doc.st-prestige .hd{border-bottom:3px double var(--c)}.doc.st-prestige .ttl h2{font-style:normal}
            .doc[dir=rtl] .hd{direction:rtl}.doc[dir=rtl] .co{direction:rtl}.doc[dir=rtl] .co-info{direction:rtl;text-align:right}.doc[dir=rtl] .co-info .l{text-align:right}.doc[dir=rtl] .meta td{text-align:right!important;padding:1mm 0 0 2mm}.doc[dir=rtl] .ttl{direction:rtl}.doc[dir=rtl] .hd .meta{margin-left:auto;margin-right:0}

            .doc[dir=rtl] .ttl{ text-align:left!important; }
            .doc[dir=rtl] .hd .meta{ margin-left:0!important;margin-right:auto!important; }
            .doc[dir=rtl] .hd .meta td{ text-align:left!important; }
            .doc[dir=rtl] table.lines .num{ text-align:right!important;direction:ltr; }
            .doc[dir=rtl] table.lines th{border-radius:0!important;}

            .doc .co:not(:has(>img)){grid-template-columns:1fr}
            .doc .hd{break-inside:avoid}.doc .co-info{min-width:0}
            .doc .co h1,.doc .ttl h2{overflow-wrap:anywhere}
            .doc .ttl .meta{max-width:100%}.doc .ttl .meta td{white-space:normal;overflow-wrap:anywhere}
            .doc.a5{font-size:9pt;padding:8mm;min-height:209mm}
            .doc.a5 .hd{margin:0;padding:0 0 4mm;grid-template-columns:minmax(0,1fr) 39mm;gap:3mm;padding-bottom:4mm}
            .doc.a5 .co{grid-template-columns:18mm minmax(0,1fr);gap:2mm}
            .doc.a5 .co img{width:18mm!important;height:18mm!important;max-width:18mm!important;max-height:18mm!important}
            .doc.a5 .co h1{font-size:12pt}.doc.a5 .co .l{font-size:8pt}.doc.a5 .ttl h2{font-size:17pt!important}.doc.a5 .meta{font-size:9pt}
            .doc.a5 table.lines th{font-size:8pt}.doc.a5 table.lines td{padding:2mm 1mm}.doc.a5 .words .w{font-size:9pt}.doc.a5 .grand .v{font-size:13pt!important}
            .doc table.lines th{border-radius:0!important}.doc .num{text-align:right!important}
            @media print{.doc{display:block;min-height:0}.doc .pf{margin-top:8mm}.doc.st-moderne .pf{margin-top:8mm}}

            """);
        }
        return css.ToString();
    }

    /// <summary>Mise en page resserrée commune aux formats A4 et A5.</summary>
    private static string Compact(DocStyle o)
    {
        var a5 = o.Paper == "a5";
        var m0 = a5 ? "8mm" : "11mm";
        var m1 = a5 ? "9mm" : "12mm";
        var css = new StringBuilder();
        css.Append(
          $".doc{{padding:{m0} {m1};min-height:{(a5 ? "209" : "296")}mm;font-size:{(a5 ? "7.8pt" : "9.5pt")};line-height:1.34;-webkit-box-decoration-break:clone;box-decoration-break:clone}}" +
          ".co h1{font-size:1.55em}.co .ar-name{font-size:1.15em;margin:1px 0 2px}" +
          ".co .l{font-size:.9em;line-height:1.3}.co img{max-height:14mm!important}" +
          ".ttl h2{font-size:2em}.meta{margin-top:5px}.meta td,.meta.bi td{padding:1px 0 1px 12px}" +
          ".blocks{margin:9px 0 8px;gap:3%}.box{padding:6px 11px}.box h3{margin:0 0 4px;padding-bottom:3px}.box b.n{margin-bottom:1px}.ids{margin-top:3px}.kv{padding:1px 0}" +
          "table.lines{margin-top:2px}table.lines thead{display:table-header-group}" +
          "table.lines th{padding:4px 5px}table.lines td{padding:3px 5px}" +
          "table.lines tr{break-inside:avoid;page-break-inside:avoid}" +
          "table.lines td:first-child,table.lines th:first-child{width:1%;white-space:nowrap}" +
          "table.lines .sub{display:block;margin:0;font-size:.85em;line-height:1.25}" +
          "table.lines tr.g td{padding-top:6px}" +
          ".foot{margin-top:8px;gap:4%;break-inside:avoid;page-break-inside:avoid}" +
          ".right,.sig,.grand{break-inside:avoid;page-break-inside:avoid}" +
          ".words{padding:4px 10px;margin-bottom:5px}.mention{margin:3px 0}.bank{margin:3px 0}" +
          ".sig{margin-top:6px;gap:8px}.sig>div{min-height:17mm;padding:4px 8px}.sig img{max-height:15mm}" +
          ".sig.sig-wide{margin-top:10px;gap:12px}.sig.sig-wide>div{min-height:22mm}" +
          ".tot td .lb{flex-wrap:wrap;gap:0 8px}.tot td:first-child{padding-inline-end:10px}.tot td .lb>span{min-width:0}" +
          ".tot td{padding:2px 0}.grand{margin-top:6px;padding:6px 0}.grand .v{font-size:1.45em!important}" +
          ".pays{margin-top:5px}.pf{padding-top:5px;font-size:.8em}" +
          ".banner{margin-top:6px;padding:5px 10px}.cancel{margin:8px 0}.dup{margin:5px 0}");
        switch (o.Style)
        {
            case "moderne":
                css.Append(
                  $".doc.st-moderne .hd{{margin:-{m0} -{m1} 0;padding:{(a5 ? "6mm" : "8mm")} {m1} {(a5 ? "4mm" : "6mm")}}}" +
                  ".doc.st-moderne .ttl h2{font-size:2.1em}.doc.st-moderne .meta{padding:4px 8px}" +
                  ".doc.st-moderne .words,.doc.st-moderne .right{padding:6px 10px}.doc.st-moderne .grand{padding:7px 12px}" +
                  $".doc.st-moderne .pf{{margin:auto -{m1} 0;padding:6px {m1}}}");
                break;
            case "minimal":
                css.Append(
                  ".doc.st-minimal .ttl h2{font-size:2.3em}.doc.st-minimal .hd{padding-bottom:7px}" +
                  ".doc.st-minimal .sig>div{min-height:12mm;padding:4px 0}");
                break;
            case "prestige":
                css.Append(
                  $".doc.st-prestige{{border-left-width:{(a5 ? "8mm" : "10mm")};padding-left:{(a5 ? "11mm" : "14mm")}}}" +
                  ".doc.st-prestige .ttl h2{font-size:2.2em}.doc.st-prestige .hd{padding-bottom:8px}" +
                  ".doc.st-prestige .words .w{font-size:1.12em}.doc.st-prestige .grand{padding:8px 14px}.doc.st-prestige .box h3{font-size:1.05em}");
                break;
            default:
                css.Append(
                  ".doc.st-classique .hd{padding-bottom:8px}" +
                  ".doc.st-classique .grand .lbl{font-size:1.25em}");
                break;
        }
        return css.ToString();
    }

    /* ------------------------------------------------------------------ */

    /// <summary>Document stylé (A4/A5) rendu dans l'édition demandée.</summary>
    public static string Render(DocModel m, DocStyle style, bool toolbar = true, int edition = PrintParts.CurrentEdition)
        => PrintParts.Ed(edition, () => RenderCore(m, style, toolbar));

    private static string RenderCore(DocModel m, DocStyle style, bool toolbar)
    {
        var o = Normalize(style);
        var c = m.Company;
        var rtl = o.Lang == "ar";
        var h = new StringBuilder();
        h.Append($"<!doctype html><html lang=\"{(rtl ? "ar" : "fr")}\"><head><meta charset=\"utf-8\">" +
                 $"<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                 $"<title>{E(rtl ? m.TitleAr : m.TitleFr)} {E(m.Number)}</title>" +
                 $"<style>{Css(o)}</style><script type=\"module\" src=\"/print-action.mjs\"></script></head><body>");
        if (toolbar) h.Append("<div class=\"toolbar\"><button id=\"print-document\">" + (rtl ? "طباعة / حفظ PDF" : "Imprimer / enregistrer en PDF") + "</button></div>");
        h.Append($"<main class=\"doc st-{o.Style} {o.Paper}\" dir=\"{(rtl ? "rtl" : "ltr")}\" data-style=\"{o.Style}\" data-paper=\"{o.Paper}\">");
        if (m.Watermark != null) h.Append($"<div class=\"wm\">{E(m.Watermark)}</div>");

        /* En-tête */
        h.Append("<header class=\"hd\"><div class=\"co\">");
        if (m.LogoUri != null) h.Append($"<img src=\"{m.LogoUri}\" alt=\"\" style=\"max-height:16mm;max-width:40mm;display:block;margin-bottom:4px\">");
        if (PrintParts.Edition >= PrintParts.UniformDocuments) h.Append("<div class=\"co-info\">");
        h.Append($"<h1 dir=\"auto\">{E(c?.Name is { Length: > 0 } cn ? cn : (rtl ? "مؤسستي" : "Mon entreprise"))}</h1>");
        if (!string.IsNullOrWhiteSpace(m.CompanyNameAr)) h.Append($"<div class=\"ar ar-name\" dir=\"rtl\">{E(m.CompanyNameAr)}</div>");
        if (c != null)
        {
            var idLines = new List<string>();
            if (c.LegalForm.Length > 0 || c.Capital.Length > 0) idLines.Add(string.Join(" ", new[] { c.LegalForm,
                c.Capital.Length > 0 ? (rtl ? "برأس مال " : "au capital de ") + c.Capital : "" }.Where(x => x.Length > 0)));
            if (c.Activity.Length > 0) idLines.Add(c.Activity);
            if (c.Address.Length > 0) idLines.Add(c.Address);
            var line = string.Join(" · ", new[] { c.Phone.Length > 0 ? (rtl ? "الهاتف " : "Tél. ") + c.Phone : "", c.Email, c.Website }.Where(x => x.Length > 0));
            if (line.Length > 0) idLines.Add(line);
            foreach (var l in idLines) h.Append($"<div class=\"l\" dir=\"auto\">{E(l)}</div>");
        }
        if (PrintParts.Edition >= PrintParts.UniformDocuments) h.Append("</div>");
        var tStyle = m.TitleFr.Length > 18 ? " style=\"font-size:" + (o.Paper == "a5" ? "11pt" : "14pt") + "!important;overflow-wrap:normal;word-break:normal;hyphens:none\"" : "";
        h.Append($"</div><div class=\"ttl\"><h2{tStyle}>{(o.Lang == "ar" ? "<span dir=\"rtl\">" + E(m.TitleAr) + "</span>" : E(m.TitleFr))}{(o.Lang == "fr-ar" ? "<span class=\"t-ar\" dir=\"rtl\">" + E(m.TitleAr) + "</span>" : "")}</h2>" +
                 (o.Lang == "fr-ar"
                     ? $"<table class=\"meta bi\"><tr><td>N°</td><td><bdi>{E(m.Number)}</bdi></td><td class=\"m-ar\" dir=\"rtl\">رقم</td></tr><tr><td>Date</td><td><bdi>{E(m.Date)}</bdi></td><td class=\"m-ar\" dir=\"rtl\">التاريخ</td></tr></table>"
                     : $"<table class=\"meta\"><tr><td>{L(o, "N°", "رقم")}</td><td><bdi>{E(m.Number)}</bdi></td></tr><tr><td>" +
                       $"{L(o, "Date", "التاريخ")}</td><td><bdi>{E(m.Date)}</bdi></td></tr></table>") +
                 "</div></header>");

        if (m.Trial) h.Append(rtl
            ? "<div class=\"lab\" dir=\"rtl\">وثيقة تجريبية · بيانات غير حقيقية</div>"
            : "<div class=\"lab\">DOCUMENT DE LABORATOIRE · DONNÉES FICTIVES — <span dir=\"rtl\">وثيقة تجريبية</span></div>");
        h.Append(m.Duplicate ? DupHtml(o) : "<!--dup-->");
        h.Append(m.CancelFr != null ? CancelHtml(o, m.CancelFr, m.CancelAr ?? "", m.CancelInfo) : "<!--cancel-->");
        if (m.BannerFr != null)
            h.Append(rtl
                ? $"<div class=\"banner\" dir=\"rtl\"><span>{E(m.BannerAr)}</span></div>"
                : $"<div class=\"banner\"><span>{E(m.BannerFr)}</span><span class=\"ar\" dir=\"rtl\">{E(m.BannerAr)}</span></div>");
        h.Append("<section class=\"blocks\">");
        h.Append(PartyBox(o, m.PartyFr, m.PartyAr, m.Party));
        if (m.Party2 != null)
            h.Append(PartyBox(o, m.Party2Fr ?? "", m.Party2Ar ?? "", m.Party2));
        else
            h.Append($"<div class=\"box\"><h3>{(rtl ? "" : "<span>" + E(m.DetailsTitleFr ?? "Détails") + "</span>")}{(o.Lang == "fr" ? "" : "<span class=\"ar\" dir=\"rtl\">" + E(m.DetailsTitleAr ?? "التفاصيل") + "</span>")}</h3>" +
                     string.Concat(m.Details.Select(d => $"<div class=\"kv\"><span>{L(o, d.Fr, d.Ar)}</span><b dir=\"auto\">{E(d.V)}</b></div>")) + "</div>");
        h.Append("</section>");

        if (m.Party2 != null && m.Details.Count > 0)
        {
            h.Append($"<section class=\"box\" style=\"margin-bottom:12px\"><h3>{(rtl ? "" : "<span>Détails</span>")}{(o.Lang == "fr" ? "" : "<span class=\"ar\" dir=\"rtl\">التفاصيل</span>")}</h3><div style=\"display:grid;grid-template-columns:1fr 1fr;gap:0 24px\">");
            foreach (var d in m.Details) h.Append($"<div class=\"kv\"><span>{L(o, d.Fr, d.Ar)}</span><b dir=\"auto\">{E(d.V)}</b></div>");
            h.Append("</div></section>");
        }

        h.Append("<table class=\"lines\"><thead><tr>");
        foreach (var cd in m.Columns) h.Append($"<th class=\"{(cd.Num ? "num" : "")}\">{L2(o, cd.Fr, cd.Ar)}</th>");
        h.Append("</tr></thead><tbody>");
        foreach (var l in m.Rows)
        {
            if (l.Group != null)
                h.Append($"<tr class=\"g\"><td colspan=\"{m.Columns.Count}\">{L(o, l.Group, l.GroupAr ?? "")}</td></tr>");
            else if (l.Subtotal)
                h.Append($"<tr class=\"st\"><td colspan=\"{m.Columns.Count - 1}\">{E(l.Cells[0])}</td><td class=\"num\">{E(l.Cells[^1])}</td></tr>");
            else
            {
                h.Append("<tr>");
                for (var i = 0; i < m.Columns.Count; i++)
                {
                    var v = i < l.Cells.Count ? l.Cells[i] : "";
                    if (i == 1 && l.Sub != null) h.Append($"<td><span dir=\"auto\">{E(v)}</span><span class=\"sub\" dir=\"auto\">{E(l.Sub)}</span></td>");
                    else h.Append($"<td class=\"{(m.Columns[i].Num ? "num" : "")}\" dir=\"auto\">{E(v)}</td>");
                }
                h.Append("</tr>");
            }
        }
        h.Append("</tbody></table>");

        h.Append("<section class=\"foot\"><div class=\"left\">");
        if (m.WordsMinor != null)
        {
            var n = m.WordsMinor.Value;
            h.Append("<div class=\"words\">");
            h.Append($"<div class=\"lbl lbw\">{(o.Lang == "ar" ? "" : "<span>" + E("Arrêtée " + m.WordsWhatFr + " à la somme de :") + "</span>")} {(o.Lang == "fr" ? "" : "<span class=\"ar\" dir=\"rtl\">أوقفت " + E(m.WordsWhatAr) + " على مبلغ</span>")}</div>");
            if (o.Words != "ar") h.Append($"<div class=\"w\">{E(WordsFr(n))}</div>");
            if (o.Words != "fr") h.Append($"<div class=\"w ar\" dir=\"rtl\">{E(WordsAr(n))}</div>");
            h.Append("</div>");
        }
        foreach (var (fr, ar) in m.Mentions)
            h.Append((rtl && !string.IsNullOrEmpty(ar))
                ? $"<div class=\"mention\"><div dir=\"rtl\">{E(ar)}</div></div>"
                : $"<div class=\"mention\"><div dir=\"auto\">{E(fr)}</div>{(string.IsNullOrEmpty(ar) || o.Lang == "fr" ? "" : "<div class=\"ar\" dir=\"rtl\">" + E(ar) + "</div>")}</div>");
        if (m.ShowBank && c != null && c.Rib.Length > 0)
            h.Append($"<div class=\"bank\"><b>{L(o, "Banque", "البنك")}</b> {E((c.BankName.Length > 0 ? c.BankName + " — " : "") + StyledBuilders.IdLabel("RIB", o.Lang) + " " + c.Rib)}</div>");
        var wideSig = m.Signatures.Count >= 3;
        if (m.Signatures.Count > 0 && !wideSig) Sigs("");
        h.Append("</div><div class=\"right\"><table class=\"tot\">");
        foreach (var t in m.Totals)
            h.Append($"<tr class=\"{(t.Strong ? "s" : "")}\"><td>{L(o, t.Fr, t.Ar)}{(t.Note == null ? "" : "<span class=\"note\">" + E(t.Note) + "</span>")}</td><td class=\"num\">{(t.Count ? t.Minor.ToString("N0", Fr) : Money(t.Minor))}</td></tr>");
        h.Append("</table>");
        if (m.Grand is { } g)
            h.Append($"<div class=\"grand\"><span class=\"lbl\">{L2(o, g.Fr, g.Ar)}</span><span class=\"v num\">{(g.Count ? g.Minor.ToString("N0", Fr) : Money(g.Minor))}{(g.Count ? "" : (rtl ? " <small>دج</small>" : " <small>DA</small>"))}</span></div>");
        if (m.Payments is { Count: > 0 } pays)
        {
            h.Append($"<div class=\"pays\"><div class=\"pays-h\">{L(o, "Règlements", "التسديدات")}</div><table class=\"tot\"><tr class=\"ph\"><td>{L(o, "Date", "التاريخ")}</td><td>{L(o, "Mode", "الطريقة")}</td><td class=\"num\">{L(o, "Montant", "المبلغ")}</td><td class=\"num\">{L(o, "Timbre", "الطابع")}</td></tr>");
            foreach (var p in pays)
            {
                var (fr, ar) = PaymentModes.Label(p.Kind);
                h.Append($"<tr><td>{StyledBuilders.Day(p.At)}</td><td>{L(o, fr, ar)}</td><td class=\"num\">{Money(p.AmountMinor)}</td><td class=\"num\">{(p.StampMinor != 0 ? Money(p.StampMinor) : "—")}</td></tr>");
            }
            if (m.PaymentsRest is { } rest)
                h.Append($"<tr class=\"s\"><td colspan=\"3\">{L(o, "Reste dû", "المتبقي")}</td><td class=\"num\">{Money(rest)}</td></tr>");
            h.Append("</table></div>");
        }
        h.Append("</div></section>");
        if (wideSig) Sigs(" sig-wide");
        if (c != null && c.IsSet)
        {
            var ids = new (string L, string V)[] { ("RC", c.Rc), ("NIF", c.Nif), ("NIS", c.Nis), ("AI", c.Ai) }.Where(x => x.V.Length > 0);
            h.Append($"<footer class=\"pf\"><div><b dir=\"auto\">{E(c.Name)}</b>{(string.IsNullOrWhiteSpace(m.CompanyNameAr) ? "" : " · <span dir=\"rtl\">" + E(m.CompanyNameAr) + "</span>")}</div>" +
                     $"<div>{string.Join("", ids.Select(IdHtml))}</div>{(c.Footer.Length > 0 ? "<div dir=\"auto\">" + E(c.Footer) + "</div>" : "")}</footer>");
        }
        if (m.Archive != null)
            h.Append($"<div class=\"archive\">{E(m.Archive)}{(m.Fingerprint == null ? "" : o.Lang == "ar" ? " · البصمة " + E(m.Fingerprint) : " · Empreinte " + E(m.Fingerprint))}</div>");
        else if (m.Fingerprint != null)
            h.Append($"<div class=\"archive\">{(o.Lang == "ar" ? "البصمة" : "Empreinte")} {E(m.Fingerprint)}</div>");
        h.Append("</main></body></html>");

        string IdHtml((string L, string V) x) => $"<span class=\"i\" dir=\"{(rtl ? "rtl" : "ltr")}\"><b>{StyledBuilders.IdLabel(x.L, o.Lang)} {E(x.V)}</b></span>";
        void Sigs(string extra)
        {
            h.Append($"<div class=\"sig{extra}\" style=\"grid-template-columns:repeat({Math.Min(3, m.Signatures.Count)},1fr)\">");
            for (var si = 0; si < m.Signatures.Count; si++)
            {
                var (fr, ar) = m.Signatures[si];
                h.Append($"<div>{(rtl ? "" : "<span>" + E(fr) + "</span>")}{(o.Lang == "fr" ? "" : "<span class=\"ar\" dir=\"rtl\">" + E(ar) + "</span>")}{(si == m.Signatures.Count - 1 && m.StampUri != null ? "<img src=\"" + m.StampUri + "\" alt=\"\">" : "")}</div>");
            }
            h.Append("</div>");
        }
        return h.ToString();
    }

    /// <summary>Bandeau « DUPLICATA ».</summary>
    public static string DupHtml(DocStyle o)
        => "<div class=\"dup\">" + L(o, "DUPLICATA", "نسخة") + "</div>";

    /// <summary>Bandeau d'annulation, avec une information facultative.</summary>
    public static string CancelHtml(DocStyle o, string fr, string ar, string? info)
        => o.Lang == "ar"
            ? "<div class=\"cancel\" dir=\"rtl\">" + E(ar) + (info == null ? "" : "<small dir=\"auto\">" + E(info) + "</small>") + "</div>"
            : $"<div class=\"cancel\">{E(fr)} <span dir=\"rtl\">{E(ar)}</span>{(info == null ? "" : "<small dir=\"auto\">" + E(info) + "</small>")}</div>";

    /// <summary>
    /// Réimpression d'un rendu existant : insère le bandeau duplicata à la place de
    /// &lt;!--dup--&gt; et, si demandé, le bandeau d'annulation à la place de &lt;!--cancel--&gt;.
    /// Les tickets reçoivent la forme compacte de ces bandeaux.
    /// </summary>
    public static string Reprint(string html, DocStyle o, string? cancelFr = null, string? cancelAr = null, string? cancelInfo = null)
    {
        var ticket = html.Contains("data-paper=\"ticket");
        var s = html.Replace("<!--dup-->", ticket
            ? (o.Lang == "ar" ? "<div class=\"cancel\">نسخة</div>" : "<div class=\"cancel\">DUPLICATA</div>")
            : DupHtml(o));
        if (cancelFr != null)
            s = s.Replace("<!--cancel-->", ticket
                ? $"<div class=\"cancel\">{E(o.Lang == "ar" ? cancelAr : cancelFr!)}<div class=\"small\" dir=\"auto\">{E(cancelInfo)}</div></div>"
                : CancelHtml(o, cancelFr!, cancelAr ?? "", cancelInfo));
        return s;
    }

    private static string PartyBox(DocStyle o, string fr, string ar, DocParty? p)
    {
        var h = new StringBuilder("<div class=\"box\">" +
            $"<h3>{(o.Lang == "ar" ? "" : "<span>" + E(fr) + "</span>")}" +
            $"{(o.Lang == "fr" ? "" : "<span class=\"ar\" dir=\"rtl\">" + E(ar) + "</span>")}</h3>");
        if (p != null)
        {
            h.Append($"<b class=\"n\" dir=\"auto\">{E(p.Name)}</b>");
            foreach (var l in p.Lines) h.Append($"<div class=\"l\" dir=\"auto\">{E(l)}</div>");
            if (p.Ids.Count > 0)
            {
                h.Append("<div class=\"ids\">");
                foreach (var (L, V) in p.Ids)
                    h.Append($"<div dir=\"{(o.Lang == "ar" ? "rtl" : "ltr")}\">{E(L)} {E(V)}</div>");
                h.Append("</div>");
            }
        }
        return h.Append("</div>").ToString();
    }

    /// <summary>Ticket de caisse (80 ou 58 mm) rendu dans l'édition demandée.</summary>
    public static string RenderTicket(TicketModel t, DocStyle style, bool toolbar = true, bool localizedFooter = false, int edition = PrintParts.CurrentEdition)
        => PrintParts.Ed(edition, () => RenderTicketCore(t, style, toolbar, localizedFooter));

    private static string RenderTicketCore(TicketModel t, DocStyle style, bool toolbar, bool localizedFooter)
    {
        var o = Normalize(style);
        var a58 = o.Paper == "ticket58";
        var tstyle = a58 ? "compact" : o.Style == "prestige" ? "classique" : o.Style;
        var w = a58 ? 58 : 80;
        var h = new StringBuilder();
        h.Append($"<!doctype html><html lang=\"{(o.Lang == "ar" ? "ar" : "fr")}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                 $"<title>{(o.Lang == "ar" ? "تذكرة" : "Ticket")} {E(t.Number)}</title><style>");
        h.Append(
          "@font-face{font-family:'Cairo';font-style:normal;font-weight:400;" +
          "src:url(/fonts/cairo-arabic-400-normal.woff2) format('woff2');" +
          "unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}" +
          "@font-face{font-family:'Cairo';font-style:normal;font-weight:700;" +
          "src:url(/fonts/cairo-arabic-700-normal.woff2) format('woff2');" +
          "unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}");
        h.Append($"@page{{size:{w}mm auto;margin:0}}" +
                 $"*{{box-sizing:border-box}}body{{margin:0;background:#e9eef1}}" +
                 $".tk{{width:{w}mm;margin:12px auto;background:#fff;padding:{(a58 ? "3mm" : "4mm")};color:#000;font:{(a58 ? "7.6pt" : "8.6pt")}/1.4 {(tstyle == "minimal" ? "'Cairo','Helvetica Neue',Arial,sans-serif" : "'Cairo','Courier New',ui-monospace,monospace")}}}");
        h.Append(".c{text-align:center}.b{font-weight:700}.ar{font-family:'Cairo','Segoe UI',Tahoma,Arial,sans-serif}" +
                 ".sep{border-top:1px dashed #000;margin:6px 0}" +
                 ".r{display:flex;justify-content:space-between;gap:6px}.r>:last-child{text-align:end;white-space:nowrap}" +
                 ".it{margin:5px 0}.it .n{font-weight:700}" +
                 ".net{margin:6px 0;padding:6px 0;border-top:2px solid #000;border-bottom:3px double #000}" +
                 ".net .v{font-family:'Cairo','Segoe UI',Arial,Helvetica,sans-serif;font-variant-numeric:tabular-nums;font-size:1.5em;font-weight:700}" +
                 ".small{font-size:.85em}" +
                 ".cancel{border:2px solid #000;text-align:center;font-weight:800;padding:4px;margin:6px 0}" +
                 "table{width:100%;border-collapse:collapse}td{padding:1px 0}" +
                 "td:not(:first-child){text-align:end}" +
                 ".toolbar{text-align:center;padding:8px;font:13px Arial}" +
                 "@media print{body{background:#fff}.tk{margin:0}.toolbar{display:none}}");
        if (tstyle == "moderne")
        {
            h.Append(".hdr{background:#000;color:#fff;padding:5px;margin:-4mm -4mm 6px}" +
                     ".net{background:#000;color:#fff;padding:6px;border:none}");
        }
        if (tstyle == "minimal")
        {
            h.Append(".c{text-align:start}.sep{border-top:1px solid #999}" +
                     ".net{border-top:1px solid #000;border-bottom:1px solid #000}");
        }
        if (PrintParts.Edition >= PrintParts.UniformDocuments)
            h.Append(".tk .sep{border-color:#000}" +
                     ".tk [style*=\"color\"]{color:#000!important}" +
                     ".tk td:not(:first-child){text-align:right}.tk .r>:last-child{text-align:right}" +
                     ".tk{font-size:9pt}.tk[data-paper=ticket58]{font-size:8pt}");
        h.Append("</style><script type=\"module\" src=\"/print-action.mjs\"></script></head><body>");

        var rtl = o.Lang == "ar";
        bool iso = rtl && !(PrintParts.Edition < PrintParts.ArabicTicketNumbers);
        if (toolbar) h.Append($"<div class=\"toolbar\"><button id=\"print-document\">{L("Imprimer","طباعة")}</button></div>");
        h.Append($"<main dir=\"{(rtl ? "rtl" : "ltr")}\" class=\"tk st-{tstyle}\" data-style=\"{tstyle}\" data-paper=\"{o.Paper}\"><div class=\"hdr c\"><div class=\"b\" style=\"font-size:1.3em\" dir=\"auto\">{E(t.Shop)}</div>");
        if (!string.IsNullOrWhiteSpace(t.ShopAr))
            h.Append($"<div class=\"ar b\" dir=\"rtl\">{E(t.ShopAr)}</div>");
        foreach (var l in t.ShopLines) h.Append($"<div class=\"small\" dir=\"auto\">{Ln(l)}</div>");
        if (t.Ids != null) h.Append($"<div class=\"small\">{Ln(t.Ids)}</div>");
        h.Append(rtl ? "</div><div class=\"sep\"></div><div class=\"c b ar\" dir=\"rtl\">وصل الصندوق</div><div class=\"sep\"></div>"
                     : "</div><div class=\"sep\"></div><div class=\"c b\">TICKET DE CAISSE</div><div class=\"c ar\" dir=\"rtl\">وصل الصندوق</div><div class=\"sep\"></div>");
        h.Append(t.Duplicate ? "<div class=\"cancel\">" + L("DUPLICATA", "نسخة") + "</div>" : "<!--dup-->");
        h.Append(t.CancelInfo != null
            ? (rtl ? "<div class=\"cancel\">عملية ملغاة<div class=\"small\" dir=\"auto\">" + E(t.CancelInfo) + "</div></div>"
                   : "<div class=\"cancel\">VENTE ANNULÉE <span class=\"ar\">عملية ملغاة</span><div class=\"small\" dir=\"auto\">" + E(t.CancelInfo) + "</div></div>")
            : "<!--cancel-->");

        /* Info */
        h.Append($"<div class=\"r\"><span>{L("N°","رقم")}</span><b><bdi>{E(t.Number)}</bdi></b></div>" +
                 $"<div class=\"r\"><span>{L("Date","التاريخ")}</span><b>{Ln(t.Date)}</b></div>");
        if (t.Register != null) h.Append($"<div class=\"r\"><span>{L("Caisse","الصندوق")}</span><b>{E(t.Register)}</b></div>");
        if (t.Cashier != null) h.Append($"<div class=\"r\"><span>{L("Caissier","أمين الصندوق")}</span><b dir=\"auto\">{E(t.Cashier)}</b></div>");
        if (t.Customer != null) h.Append($"<div class=\"r\"><span>{L("Client","الزبون")}</span><b dir=\"auto\">{E(t.Customer)}</b></div>");
        h.Append("<div class=\"sep\"></div>");
        var li = 0;
        foreach (var (nm, rg, tt) in t.Lines)
        {
            var nh = nm.IndexOf('\n') is var nn && nn >= 0
                ? $"<div class=\"n\" dir=\"auto\">{E(nm.Substring(0, nn))}</div><div class=\"ar small\" dir=\"rtl\">{E(nm[(nn + 1)..])}</div>"
                : $"<div class=\"n\" dir=\"auto\">{E(nm)}</div>";
            var nt = t.LineNotes != null && li < t.LineNotes.Count ? t.LineNotes[li] : null;
            li++;
            h.Append($"<div class=\"it\">{nh}{(nt == null ? "" : "<div class=\"small sn\" dir=\"auto\" style=\"word-break:break-all\">" + E(nt) + "</div>")}<div class=\"r\"><span>{Le(rg)}</span><span>{LD(tt)}</span></div></div>");
        }
        h.Append($"<div class=\"sep\"></div><div class=\"r\"><span>{L("Articles","المواد")}</span><span>{t.Articles}</span></div>" +
                 $"<div class=\"r b\" style=\"font-size:1.1em\"><span>{(t.Ifu ? L("Total", "المجموع") : L("Total TTC", "المجموع بكل الرسوم"))}</span><span>{LD(t.TotalMinor)}</span></div>");
        if (t.StampMinor > 0) h.Append($"<div class=\"r\"><span>{L("Droit de timbre","حق الطابع")}</span><span>{LD(t.StampMinor)}</span></div>");
        h.Append(rtl
                 ? $"<div class=\"net r\"><span><b>الصافي للدفع</b></span><span class=\"v\">{LD(t.TotalMinor + t.StampMinor)} دج</span></div>"
                 : $"<div class=\"net r\"><span><b style=\"text-transform:uppercase\">Net à payer</b><br><b class=\"ar\" dir=\"rtl\">الصافي للدفع</b></span>" +
                   $"<span class=\"v\">{LD(t.TotalMinor + t.StampMinor)} DA</span></div>");
        if (!t.Ifu && t.Rates.Count > 0)
        {
            h.Append($"<table><tr class=\"b\"><td>{L("TVA","الرسم")}</td><td>{L("Base HT","الأساس خ.ر")}</td><td>{L("Montant","المبلغ")}</td></tr>");
            foreach (var r in t.Rates.Where(r => r.TaxBps > 0))
                h.Append($"<tr><td>{(decimal)r.TaxBps / 100:0.##} %</td><td>{LD(r.NetMinor)}</td><td>{LD(r.TaxMinor)}</td></tr>");
            h.Append("</table>");
        }
        if (t.Mention != null) h.Append(rtl && t.MentionAr != null
            ? "<div class=\"sep\"></div><div class=\"c ar small b\" dir=\"rtl\">" + E(t.MentionAr) + "</div>"
            : "<div class=\"sep\"></div><div class=\"c b small\">" + E(t.Mention) + "</div>" + (t.MentionAr == null ? "" : "<div class=\"c ar small\" dir=\"rtl\">" + E(t.MentionAr) + "</div>"));
        if (t.Note != null) h.Append($"<div class=\"c small\" dir=\"auto\">{E(t.Note)}</div>");
        h.Append("<div class=\"sep\"></div>");
        if (t.VoucherMinor > 0)
            h.Append($"<div class=\"r\"><span>{L("Payé par bon d’achat n° ","مدفوع بقسيمة الشراء رقم ")}<bdi>{E(t.VoucherNumber ?? "")}</bdi></span><span>{LD(t.VoucherMinor)}</span></div>" +
                     $"<div class=\"r small\"><span>{L("Solde restant du bon","الرصيد المتبقي للقسيمة")}</span><span>{LD(t.VoucherLeftMinor)}</span></div>");
        if (t.SecondMinor > 0)
            h.Append($"<div class=\"r\"><span>{E(t.SecondLabel ?? L("Carte / virement", "بطاقة / تحويل"))}</span><span>{LD(t.SecondMinor)}</span></div>");
        if (t.ReceivedMinor > 0) h.Append($"<div class=\"r\"><span>{E(t.Method ?? L("Espèces reçues","المبلغ المستلم نقدا"))}</span><span>{LD(t.ReceivedMinor)}</span></div>");
        if (t.ChangeMinor > 0) h.Append($"<div class=\"r\"><span>{L("Rendu","الباقي المرجع")}</span><span>{LD(t.ChangeMinor)}</span></div>");
        if (t.DueMinor > 0) h.Append($"<div class=\"r\"><span>{L("Reste dû","المتبقي")}</span><span>{LD(t.DueMinor)}</span></div>");
        if (t.InvoicedBy != null) h.Append($"<div class=\"c b small\">{L("Facturé — ","مفوترة — ")}{E(t.InvoicedBy)}</div>");
        if (rtl)
            h.Append("<div class=\"sep\"></div><div class=\"c ar\" dir=\"rtl\">شكرا على زيارتكم</div><div class=\"c small\" style=\"margin-top:4px\">فاتورة عند الطلب · احتفظوا بهذه التذكرة</div>");
        else
        {
            h.Append($"<div class=\"sep\"></div><div class=\"c\" dir=\"auto\">{E(t.Footer)}</div>");
            if (!localizedFooter || o.Lang == "fr-ar")
                h.Append("<div class=\"c ar\" dir=\"rtl\">شكرا على زيارتكم</div>");
            h.Append("<div class=\"c small\" style=\"margin-top:4px\">Facture sur demande · Conservez ce ticket</div>");
        }
        if (t.Archive != null)
            h.Append($"<div class=\"c small\" style=\"color:#666;margin-top:4px\">{E(t.Archive)}</div>");
        if (t.Fingerprint != null)
            h.Append($"<div class=\"c small\" style=\"color:#666\">{(rtl ? "البصمة" : "Empreinte")} {E(t.Fingerprint)}</div>");
        h.Append("</main></body></html>");

        string L(string fr, string a) => rtl ? a : o.Lang == "fr-ar" ? fr + " · " + a : fr;
        string Ln(string? x) {
            if (!iso) return E(x);
            return Regex.Replace(x ?? "", @"\d[\d \u00A0\u202F.,:/-]*\d|\D+|\d", m =>
                m.Value.Length > 1 && char.IsDigit(m.Value[0]) ? "<bdi>" + E(m.Value)
                                                                       + ("</bdi>") : E(m.Value));
        }
        string LD(long a) => iso ? "<bdi>" + Money(a) + "</bdi>" : Money(a);
        string Le(string c)
        {
            if (!iso) return E(c);
            return string.Join(" &#215; ", c.Split(" × ").Select(x => "<bdi>" + E(x) + "</bdi>"));
        }
        return h.ToString();
    }
}
