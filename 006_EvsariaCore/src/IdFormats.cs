namespace Evsaria.Core;

using System.Text.RegularExpressions;

/// <summary>
/// Format validation for the professional identifiers of a company, a customer or a supplier.
/// Every rule accepts an empty value : an identifier that has not been given is never refused.
/// </summary>
public static class IdFormats
{
    /// <summary>Exemple du format RC (registry of commerce).</summary>
    public const string RcExample = "16/00-1234567 B 21";

    /// <summary>
    /// Drops spaces, dots and hyphens, so "000 016.001-234 567" is checked as its 15 digits.
    /// </summary>
    private static string Clean(string v) =>
        new(v.Where(c => !char.IsWhiteSpace(c) && c != '.' && c != '-').ToArray());

    /// <summary>NIF (taxpayer identification) — 15 digits once separators are removed.</summary>
    public static bool Nif(string? v) =>
        string.IsNullOrWhiteSpace(v) || Regex.IsMatch(Clean(v), @"\A\d{15}\z");

    /// <summary>NIS (statistical identification) — 15 digits.</summary>
    public static bool Nis(string? v) =>
        string.IsNullOrWhiteSpace(v) || Regex.IsMatch(Clean(v), @"\A\d{15}\z");

    /// <summary>AI (tax article) — 11 digits.</summary>
    public static bool Ai(string? v) =>
        string.IsNullOrWhiteSpace(v) || Regex.IsMatch(Clean(v), @"\A\d{11}\z");

    /// <summary>RC (commerce register) : &lt;year&gt;/&lt;office&gt;-&lt;n°&gt; &lt;legal form&gt; &lt;2-digit activity&gt;. Accepts <c>16/00-1234567 B 21</c> or <c>16/00-1234567B21</c>.</summary>
    public static bool Rc(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return true;
        // Only whitespace is removed here, since "/" and "-" are part of the RC pattern;
        // upper-casing lets a lower-case legal-form letter match.
        var t = new string(v.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // Example: "16/00-1234567 b 21" becomes "16/00-1234567B21" and matches; the number part
        // takes 2 to 7 digits.
        return Regex.IsMatch(t, @"\A\d{2}/\d{2}-\d{2,7}[A-Z]\d{2}\z");
    }

    /// <summary>The reasons an identifier set is invalid ; empty when it is valid.</summary>
    public static List<string> Problems(string? rc, string? nif, string? nis, string? ai,
        string? nin = null, string? rib = null)
    {
        var problems = new List<string>();
        // Each entry names the identifier and, where fixed, its digit count, so the caller can
        // show it as is.
        if (!Nif(nif)) problems.Add("NIF : 15");
        if (!Nis(nis)) problems.Add("NIS : 15");
        if (!Rc(rc)) problems.Add("RC");
        if (!Ai(ai)) problems.Add("AI : 11");
        // NIN and RIB are optional arguments, checked with the same separator cleaning and
        // empty-is-valid rule as the others.
        if (!string.IsNullOrWhiteSpace(nin) && !Regex.IsMatch(Clean(nin), @"\A\d{18}\z"))
            problems.Add("NIN : 18");
        if (!string.IsNullOrWhiteSpace(rib) && !Regex.IsMatch(Clean(rib), @"\A\d{20}\z"))
            problems.Add("RIB : 20");
        return problems;
    }

    public static void RequireChanged(string what, (string A, string B, string C, string D) old,
        (string A, string B, string C, string D) now) { }
    public static void RequireChanged(string what, PartnerDetails old, PartnerDetails now) { }
}
