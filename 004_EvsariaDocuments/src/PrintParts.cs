using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Evsaria.Documents;

/// <summary>
/// The composable HTML blocks the print documents are made of: seller header and footers, buyer block,
/// payment terms, signatures, dates and amounts spelled out in French.
/// </summary>
public static class PrintParts
{
    /// <summary>Styles of the seller header, the buyer block, the footer, the words line and the legal numbers.</summary>
    public const string Css = ".ph{display:flex;gap:14px;align-items:flex-start;justify-content:space-between;border-bottom:2px solid #275855;padding-bottom:10px;margin-bottom:12px}.ph-id{min-width:0}.ph-id h1{font-size:1.35em;margin:0 0 2px}.ph-id .legal{font-size:.86em;color:#33484f;white-space:pre-wrap}.ph-logo{max-height:26mm;max-width:60mm;object-fit:contain;flex:none}.party{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.party b{display:block;margin-bottom:2px}.party .small{font-size:.86em}.pf{margin-top:14px;border-top:1px solid #bacbcf;padding-top:8px;font-size:.82em;color:#33484f;white-space:pre-wrap}.words{margin:8px 0;font-style:italic}.ids{font-size:.86em;color:#33484f}";

    /// <summary>Styles of the signature boxes, the terms block and the page counter.</summary>
    public const string Css2 = ".sig{display:grid;grid-template-columns:1fr 1fr;gap:14mm;margin-top:14px;break-inside:avoid}.sig>div{border:1px solid #bacbcf;border-radius:6px;min-height:32mm;padding:6px 10px;position:relative}.sig .small{font-size:.82em;color:#425960}.sig img{max-height:28mm;max-width:55mm;object-fit:contain;display:block;margin:4px auto 0}.terms{border:1px solid #bacbcf;border-radius:6px;padding:8px 10px;margin:10px 0;break-inside:avoid}.terms div{margin:2px 0}.terms table{margin-top:4px}.terms td,.terms th{padding:3px 4px}@page{@bottom-center{content:\"Page \" counter(page) \" / \" counter(pages);font-size:8pt;color:#555}}";

    /// <summary>Cairo font faces (regular and bold) limited to the Arabic ranges.</summary>
    public const string CairoFace = "@font-face{font-family:'Cairo';font-style:normal;font-weight:400;src:url(/fonts/cairo-arabic-400-normal.woff2) format('woff2');unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}@font-face{font-family:'Cairo';font-style:normal;font-weight:700;src:url(/fonts/cairo-arabic-700-normal.woff2) format('woff2');unicode-range:U+0600-06FF,U+0750-077F,U+0870-08FF,U+FB50-FDFF,U+FE70-FEFC}";

    /// <summary>
    /// Edition numbers that gate rendering changes; Edition is compared against these thresholds,
    /// so existing values must keep their meaning.
    /// </summary>
    public const int TicketWithoutArchiveFooter = 8;
    public const int UniformDocuments = 9;
    public const int ArabicTicketNumbers = 10;
    public const int ReturnPaperFromTemplate = 11;
    public const int CurrentEdition = 11;

    static string E(string s) =>
        WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Signature + stamp block (2 boxes). `stampUri` null → no image.
    /// </summary>
    public static string Signatures(string left, string right, string? stampUri) =>
        $"<div class=\"sig\"><div><span class=\"small\">{E(left)}</span></div>"
        + $"<div><span class=\"small\">{E(right)}</span>{(stampUri == null ? "" : "<img src=\"" + stampUri + "\" alt=\"\">")}</div></div>";

    // Numbers ---------------------------------------------------------------

    static string Money(long n) =>
        (n / 100m).ToString("N2", Fr) + " DA";

    // Per-locale label: the French, the Arabic or the "French / Arabic" phrase.
    static string Lg(string? lang, string fr, string ar)
    {
        // Before edition 2 every label is French, whatever the requested language.
        if (Edition < 2)
        {
            return fr;
        }

        if (lang == "ar")
        {
            return ar;
        }

        if (lang == "fr-ar")
        {
            return $"{fr} / {ar}";
        }
        return fr;
    }

    // Short labels: French, or Arabic when the document is in Arabic.
    static string Ls(string? lang, string fr, string ar)
    {
        return Edition < 2 || lang != "ar" ? fr : ar;
    }

    // Label followed by its value; in Arabic the value is isolated left-to-right.
    static string Lv(string? lang, string fr, string ar, string value)
    {
        // LRI and PDI isolate the value so numbers and Latin text keep their left-to-right order
        // inside an Arabic line.
        return Edition < 2 || lang != "ar" ? fr + value : ar + "\u2066" + value + "\u2069";
    }

    // Services ---------------------------------------------------------------

    /// <summary>
    /// Payment terms block: payment method, conditions, then what remains due — settled, split into
    /// instalments, or due on a single date — and the cash stamp-duty note while an amount is still due.
    /// </summary>
    public static string Terms(Evsaria.Core.PrintTerms t, long dueMinor, string? method, string? lang = null)
    {
        var sb = new StringBuilder("<div class=\"terms\">");
        // Only a fully Arabic document gets the Arabic comma; "fr-ar" keeps the Latin one.
        var ar = Edition >= 2 && lang == "ar";
        if (method != null)
        {
            sb.Append($"<div>{E(Lg(lang, "Mode de règlement", "طريقة الدفع"))} : <b>{E(method)}</b></div>");
        }

        if (!string.IsNullOrWhiteSpace(t.Conditions))
        {
            sb.Append($"<div dir=\"auto\">{E(Lg(lang, "Conditions de règlement", "شروط الدفع"))} : {E(t.Conditions)}</div>");
        }

        // Zero or negative due means settled; instalments and the due date are then ignored.
        if (dueMinor <= 0)
        {
            sb.Append($"<div>{E(Lg(lang, "Réglée à la date de la facture.", "مسددة بتاريخ الفاتورة."))}</div>");
        }
        else if (t.Instalments is { Count: > 0 } inst)
        {
            sb.Append($"<div>{E(Lg(lang, "Reste à payer", "المتبقي للدفع"))} : <b><bdi>{Money(dueMinor)}</bdi></b>{(ar ? "، " : ", ")}{E(Lg(lang, "selon l’échéancier", "حسب جدول الأقساط"))} :</div>"
                    + $"<table><thead><tr><th>{E(Lg(lang, "Échéance", "تاريخ الاستحقاق"))}</th><th class=\"number\">{E(Lg(lang, "Montant", "المبلغ"))}</th></tr></thead><tbody>");
            foreach (var i in inst)
            {
                sb.Append($"<tr><td><bdi>{i.DueOn:dd/MM/yyyy}</bdi></td><td class=\"number\">{Money(i.AmountMinor)}</td></tr>");
            }

            sb.Append("</tbody></table>");
        }
        else if (t.DueOn is DateOnly due)
        {
            sb.Append($"<div>{E(Lg(lang, "Reste à payer", "المتبقي للدفع"))} : <b><bdi>{Money(dueMinor)}</bdi></b> · {E(Lg(lang, "échéance le", "تاريخ الاستحقاق"))} <b><bdi>{due:dd/MM/yyyy}</bdi></b></div>");
        }

        // Stamp-duty note (2025 finance law), printed only while an amount is still due.
        if (dueMinor > 0 && t.StampNote)
        {
            sb.Append($"<div class=\"small\">{E(Lg(lang, "Règlement en espèces : droit de timbre en sus (loi de finances 2025).", "الدفع نقدا: يضاف حق الطابع (قانون المالية 2025)."))}</div>");
        }
        sb.Append("</div>");
        return sb.ToString();
    }

    // Seller identity ---------------------------------------------------------

    /// <summary>
    /// Trial mode: not licensed, and the company profile is missing, not filled in or marked as trial.
    /// </summary>
    public static bool Trial(Evsaria.Core.PrintIdentity? id) =>
        id?.Licensed != true && (id?.Company == null || !id.Company.IsSet || id.Company.TrialMode);

    /// <summary>
    /// Seller identity block from the company profile: name, legal form and capital, activity, address,
    /// contact line, legal numbers and logo. Nothing filled → the layout's company name and details.
    /// </summary>
    public static string Header(Evsaria.Core.PrintIdentity? id, Layout d)
    {
        var c = id?.Company;
        // An unset profile falls back to the layout's name and details, and the logo is then
        // skipped too.
        if (c is not { IsSet: true })
        {
            return $"<div class=\"ph\"><div class=\"ph-id\"><h1 dir=\"auto\">{E(d.Company)}</h1>"
                + $"<div class=\"legal\" dir=\"auto\">{E(d.Details)}</div></div></div>";
        }

        var sb = new StringBuilder("<div class=\"ph\"><div class=\"ph-id\">");
        sb.Append($"<h1 dir=\"auto\">{E(c.Name)}</h1>");
        var lines = new List<string>();
        // Legal form and capital share one line; whichever is empty is dropped so no dangling
        // separator remains.
        if (c.LegalForm.Length > 0 || c.Capital.Length > 0)
        {
            lines.Add(string.Join(" · ", new[]
            {
                c.LegalForm,
                c.Capital.Length > 0 ? Lv(d.Language, "Capital : ", "رأس المال: ", c.Capital) : ""
            }.Where(x => x.Length > 0)));
        }

        if (c.Activity.Length > 0)
        {
            lines.Add(c.Activity);
        }

        if (c.Address.Length > 0)
        {
            lines.Add(c.Address);
        }

        var contact = string.Join(" · ", new[]
        {
            c.Phone.Length > 0 ? Lv(d.Language, "Tél. ", "الهاتف ", c.Phone) : "", c.Email, c.Website
        }.Where(x => x.Length > 0));
        if (contact.Length > 0)
        {
            lines.Add(contact);
        }

        // Lines are joined with newlines and encoded as one text; the .legal class uses pre-wrap
        // so the breaks still show.
        sb.Append($"<div class=\"legal\" dir=\"auto\">{E(string.Join("\n", lines))}</div>");
        // The buyer's NIN is never printed for the seller.
        var ids = Ids(c.Rc, c.Nif, c.Nis, c.Ai, null);
        if (ids.Length > 0)
        {
            sb.Append($"<div class=\"ids\">{ids}</div>");
        }

        sb.Append("</div>");
        // c is set here, which means id was not null, so the null-forgiving operator holds.
        if (id!.LogoDataUri != null)
        {
            // The logo URI is inserted without encoding and must already be a valid attribute
            // value.
            sb.Append($"<img class=\"ph-logo\" src=\"{id.LogoDataUri}\" alt=\"\">");
        }

        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// RC · NIF · NIS · AI · NIN — from edition 1 on, each legal number is kept on one line.
    /// </summary>
    static string Ids(string? rc, string? nif, string? nis, string? ai, string? nin)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(rc))
        {
            parts.Add("RC " + E(rc));
        }

        if (!string.IsNullOrEmpty(nif))
        {
            parts.Add("NIF " + E(nif));
        }

        if (!string.IsNullOrEmpty(nis))
        {
            parts.Add("NIS " + E(nis));
        }

        if (!string.IsNullOrEmpty(ai))
        {
            parts.Add("AI " + E(ai));
        }

        if (!string.IsNullOrEmpty(nin))
        {
            parts.Add("NIN " + E(nin));
        }

        return string.Join(" · ",
            parts.Select(p => Edition >= 1 ? "<bdi style=\"white-space:nowrap\">" + p + "</bdi>" : "<bdi>" + p + "</bdi>"));
    }

    /// <summary>
    /// Buyer block: title, name (or `fallback`), code, address, phone and e-mail, then the activity, the legal
    /// numbers and the RIB that the `shown` rule lets through.
    /// </summary>
    public static string Party(string title, string name, Evsaria.Core.PrintParty? p, string fallback, string? shown = null, string? lang = null)
    {
        // The shown rule decides, by key, which of ACT, RC, NIF, NIS, AI, NIN and RIB appear; any
        // other key has no effect.
        var show = Evsaria.Core.PartyIdRules.Shown(shown);
        bool S(string k) => show.Contains(k);

        // A blank name is replaced by the fallback, which is printed as given.
        var sb = new StringBuilder($"<div class=\"party\"><span class=\"small\">{E(title)}</span><b dir=\"auto\">{E(string.IsNullOrWhiteSpace(name) ? fallback : name)}</b>");
        if (p is not null)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(p.Code))
            {
                lines.Add(Lv(lang, "Code ", "الرمز ", p.Code));
            }

            if (!string.IsNullOrEmpty(p.Address))
            {
                lines.Add(p.Address);
            }

            var contact = string.Join(" · ", new[]
            {
                p.Phone == null ? "" : Lv(lang, "Tél. ", "الهاتف ", p.Phone), p.Email ?? ""
            }.Where(x => x.Length > 0));
            if (contact.Length > 0)
            {
                lines.Add(contact);
            }

            if (lines.Count > 0)
            {
                // Newlines are turned into <br> after encoding, since this block has no pre-wrap
                // style.
                sb.Append($"<div class=\"small\" dir=\"auto\">{E(string.Join("\n", lines)).Replace("\n", "<br>")}</div>");
            }

            if (S("ACT") && !string.IsNullOrEmpty(p.Activity))
            {
                sb.Append($"<div class=\"small\" dir=\"auto\">{E(p.Activity)}</div>");
            }

            var ids = Ids(S("RC") ? p.Rc : null, S("NIF") ? p.Nif : null, S("NIS") ? p.Nis : null,
                S("AI") ? p.Ai : null, S("NIN") ? p.Nin : null);
            if (S("RIB") && !string.IsNullOrEmpty(p.Rib))
            {
                // The RIB is added after Ids, so it is not wrapped in the nowrap style from
                // edition 1.
                ids = (ids.Length > 0 ? ids + " · " : "") + "<bdi>RIB " + E(p.Rib) + "</bdi>";
            }

            if (ids.Length > 0)
            {
                sb.Append($"<div class=\"ids\">{ids}</div>");
            }
        }

        sb.Append("</div>");
        return sb.ToString();
    }

    // Lower-case letters and digits only, to compare footer texts.
    static string Norm(string? x) =>
        new string((x ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Document footer: the layout's footer text (skipped from edition 7 when the company footer already holds
    /// it), then the payment terms, the bank details, the company footer and the name with RC / NIF / NIS / AI.
    /// </summary>
    public static string Footer(Evsaria.Core.PrintIdentity? id, Layout d)
    {
        var c = id?.Company;
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(d.Footer))
        {
            // From edition 7, the layout footer is dropped when its normalized text already
            // appears in the company footer, so it is not printed twice.
            if (Edition < 7 || c is not { IsSet: true } || !Norm(c.Footer).Contains(Norm(d.Footer)))
            {
                sb.Append($"<div class=\"footer\" dir=\"auto\">{E(d.Footer)}</div>");
            }
        }

        if (c is { IsSet: true })
        {
            var lines = new List<string>();
            if (c.PaymentTerms.Length > 0)
            {
                lines.Add(Lg(d.Language, "Conditions de règlement", "شروط الدفع") + " : " + c.PaymentTerms);
            }

            if (c.Rib.Length > 0)
            {
                lines.Add((c.BankName.Length > 0 ? c.BankName + " · " : "") + "RIB " + c.Rib);
            }

            if (c.Footer.Length > 0)
            {
                lines.Add(c.Footer);
            }

            var ids = new[]
            {
                c.Rc.Length > 0 ? "RC " + c.Rc : "", c.Nif.Length > 0 ? "NIF " + c.Nif : "",
                c.Nis.Length > 0 ? "NIS " + c.Nis : "", c.Ai.Length > 0 ? "AI " + c.Ai : ""
            }.Where(x => x.Length > 0);
            var idLine = string.Join(" · ", ids);
            if (idLine.Length > 0)
            {
                // The legal numbers line is printed only when at least one number is filled in;
                // the name alone never gets a line.
                lines.Add(c.Name + " · " + idLine);
            }

            if (lines.Count > 0)
            {
                sb.Append($"<div class=\"pf\" dir=\"auto\">{E(string.Join("\n", lines))}</div>");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Footer variant: the layout's footer text, the bank details, the company footer, then the legal name
    /// with its capital and a single RC / NIF / NIS / AI line.
    /// </summary>
    public static string Footer2(Evsaria.Core.PrintIdentity? id, Layout d)
    {
        var c = id?.Company;
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(d.Footer))
        {
            if (Edition < 7 || c is not { IsSet: true } || !Norm(c.Footer).Contains(Norm(d.Footer)))
            {
                sb.Append($"<div class=\"footer\" dir=\"auto\">{E(d.Footer)}</div>");
            }
        }

        if (c is { IsSet: true })
        {
            var lines = new List<string>();
            if (c.Rib.Length > 0)
            {
                lines.Add((c.BankName.Length > 0 ? c.BankName + " · " : "") + "RIB " + c.Rib);
            }

            if (c.Footer.Length > 0)
            {
                lines.Add(c.Footer);
            }

            var ids = new[]
            {
                c.Rc.Length > 0 ? "RC " + c.Rc : "", c.Nif.Length > 0 ? "NIF " + c.Nif : "",
                c.Nis.Length > 0 ? "NIS " + c.Nis : "", c.Ai.Length > 0 ? "AI " + c.Ai : ""
            }.Where(x => x.Length > 0);
            var idPart = string.Join(" · ", ids);
            if (idPart.Length > 0)
            {
                // The same applies here: without any legal number, the legal name and capital are
                // not printed at all.
                lines.Add(c.LegalName + (c.Capital.Length > 0 ? Lv(d.Language, " au capital de ", " برأس مال ", c.Capital) : "") + " · " + idPart);
            }

            if (lines.Count > 0)
            {
                sb.Append($"<div class=\"pf\" dir=\"auto\">{E(string.Join("\n", lines))}</div>");
            }
        }

        return sb.ToString();
    }

    /// <summary>Document edition in force for the current async flow (0 unless a scope is open).</summary>
    public static int Edition => EditionLocal.Value;

    /// <summary>Sets the edition for the current async flow until the returned scope is disposed.</summary>
    public static IDisposable UseEdition(int edition)
    {
        var before = EditionLocal.Value;
        EditionLocal.Value = edition;
        // Restores the previous value, not zero, so nested scopes unwind correctly; scopes should
        // be disposed in reverse order of opening.
        return new Restore(() => EditionLocal.Value = before);
    }

    /// <summary>Renders with the given edition.</summary>
    public static string Ed(int edition, Func<string> render)
    {
        // The scope is disposed even if render throws, so the edition does not leak into later
        // renders on this flow.
        using var scope = UseEdition(edition);
        return render();
    }

    /// <summary>Algiers is UTC+1 all year long.</summary>
    public static readonly TimeSpan Algiers = TimeSpan.FromHours(1);

    /// <summary>dd/MM/yyyy HH:mm.</summary>
    public static string DtMin(DateTimeOffset x) =>
        Edition < 1 ? $"{x.UtcDateTime:yyyy-MM-dd HH:mm} UTC"
        : x.ToOffset(Algiers).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>dd/MM/yyyy HH:mm:ss.</summary>
    public static string DtSec(DateTimeOffset x) =>
        Edition < 1 ? $"{x.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC"
        : x.ToOffset(Algiers).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>dd/MM/yyyy.</summary>
    public static string DtDay(DateTimeOffset x) =>
        Edition < 1 ? $"{x.UtcDateTime:yyyy-MM-dd}"
        : x.ToOffset(Algiers).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>DUPLICATA stamp, or nothing.</summary>
    public static string Duplicate(bool duplicate)
    {
        if (!duplicate)
        {
            return "";
        }

        return "<div class=\"cancel\" style=\"border-color:#275855;color:#275855\">DUPLICATA</div>";
    }

    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Index 0 to 19; callers must pass at most 19 here, and Below1000 passes hundreds 2 to 9.
    /// </summary>
    static readonly string[] U =
    {
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix",
        "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf"
    };

    /// <summary>
    /// 70 and 90 reuse soixante and quatre-vingt, with 10 to 19 added to them by Below100.
    /// </summary>
    static readonly string[] T =
        { "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt" };

    static string Below100(long n, bool plural = true)
    {
        if (n < 20)
        {
            return U[n];
        }

        var d = n / 10;
        var u = n % 10;
        // 71 gives "soixante et onze", 77 gives "soixante-dix-sept" and 91 gives
        // "quatre-vingt-onze", with no "et".
        if (d is 7 or 9)
        {
            var r = n - ((d - 1) * 10);
            return T[d] + (r == 11 && d == 7 ? " et onze" : "-" + U[r]);
        }

        if (u == 0)
        {
            // Only 80 takes the plural s, and it is dropped when plural is false, as in
            // "quatre-vingt mille".
            return T[d] + (d == 8 & plural ? "s" : "");
        }

        // 81 gives "quatre-vingt-un" with no "et".
        if (u == 1 && d != 8)
        {
            return T[d] + " et un";
        }
        return T[d] + "-" + U[u];
    }

    static string Below1000(long n, bool plural = true)
    {
        if (n < 100)
        {
            return Below100(n, plural);
        }

        var h = n / 100;
        var r = n % 100;
        var head = h == 1 ? "cent" : U[h] + " cent";
        if (r == 0)
        {
            // 200 gives "deux cents" and 300 000 gives "trois cent mille": the s drops when a
            // multiplier follows or plural is false.
            return head + (h > 1 & plural ? "s" : "");
        }

        // Inside a hundred the plural flag is passed down, so with plural false 280 gives "deux
        // cent quatre-vingt".
        return head + " " + Below100(r, plural);
    }

    /// <summary>French spelling of an integer ("deux mille trois cent dix-neuf" … "un million deux cent trente-quatre mille cinq cent soixante-deux").</summary>
    public static string Words(long n)
    {
        // Only non-negative values are supported; a negative n adds no words and comes out empty.
        if (n == 0)
        {
            return "zéro";
        }

        var parts = new List<string>();
        foreach (var (value, sing, plural) in new[]
                 {
                     (1_000_000_000L, "un milliard", "milliards"), (1_000_000, "un million", "millions"),
                     (1_000, "mille", "mille")
                 })
        {
            // Groups above 999 milliards index past the U array and throw.
            var q = n / value;
            if (q == 0)
            {
                continue;
            }

            n %= value;
            // One thousand is "mille", never "un mille". From edition 1, the group before mille
            // drops its plural s, so 80 000 is "quatre-vingt mille"; before it, "quatre-vingts
            // mille".
            parts.Add(q == 1 ? sing : Below1000(q, Edition < 1 || value != 1_000L) + " " + plural);
        }

        if (n > 0)
        {
            parts.Add(Below1000(n));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Amount in words under a document: «Arrêté {what} à la somme de … dinars et … centimes». A `what` starting
    /// with «la » gives «Arrêtée».
    /// </summary>
    public static string AmountWords(long minor, string what = "le présent document")
    {
        var dearly = minor / 100;
        var centimes = minor % 100;
        var w = Words(dearly);
        // From edition 1, round millions and milliards take "de", as in "un million de dinars".
        var de = Edition >= 1 && (w.EndsWith("million") || w.EndsWith("millions") || w.EndsWith("milliard") || w.EndsWith("milliards"))
            ? " de"
            : "";
        // The plural s starts at 2 dinars; 0 and 1 stay singular. When centimes are zero, the "et
        // … centimes" part is left out.
        var phrase = "Arrêté" + (what.StartsWith("la ") ? "e " : " ") + what + " à la somme de " + w + de + " dinar" + (dearly > 1 ? "s" : "");
        if (centimes > 0)
        {
            phrase += " et " + Words(centimes) + " centime" + (centimes > 1 ? "s" : "");
        }

        return $"<p class=\"words\" dir=\"auto\">{E(phrase)}.</p>";
    }

    static readonly System.Threading.AsyncLocal<int> EditionLocal = new();

    sealed class Restore(Action a) : IDisposable
    {
        public void Dispose() => a();
    }
}
