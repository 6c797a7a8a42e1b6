using System.Linq;

namespace Evsaria.Documents;

/// <summary>
/// Document presentation: the print stylesheet and the digit normalisation applied to the render.
/// </summary>
public static class PrintPresentation
{
    /// <summary>
    /// Document look: white sheet, var(--c) titles, boxes and rules, style variants (moderne, minimal,
    /// prestige), right-to-left adjustments and the A5 format.
    /// </summary>
    public const string Css = @"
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
";

    /// <summary>Extended Arabic-Indic digits U+06F0-06F9 and Arabic-Indic digits U+0660-0669 → ASCII U+0030-0039;
    /// every other character is kept as it is.</summary>
    public static string Digits(string value) =>
        new string(value.Select(c =>
            c is >= '۰' and <= '۹' ? (char)('0' + (c - '۰'))
            : c is >= '٠' and <= '٩' ? (char)('0' + (c - '٠'))
            : c).ToArray());
}
