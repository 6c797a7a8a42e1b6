using System.Net;
using System.Globalization;
using Evsaria.Core;
namespace Evsaria.Documents;
/// <summary>Conditionnements, numéros de série et lots insérés sous la ligne dans les documents imprimés.</summary>
public static class LineExtras
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Quantities are held in thousandths: 2500 prints as "2,5", and 1234567 as "1234,567" with no
    /// thousands separator.
    /// </summary>
    static string Q(long m) => ((decimal)m / 1000).ToString("0.###", Fr);
    /// <summary>Le colis principal d'un article (plus grand colis qui ne dépasse pas la quantité) : « 2 Carton + 5 pcs » sur la facture. « — » s'il n'y en a pas.</summary>
    public static (string Packages, string Each) PackCells(IReadOnlyList<PackHint>? hints, Guid productId, long qtyMilli, string unit)
    {
        var packs = hints?.FirstOrDefault(h => h.ProductId == productId)?.Packagings;
        if (packs is null || packs.Count == 0 || qtyMilli <= 0) return ("—", "—");
        // Largest packaging that fits in the quantity; if none fits, the smallest one is used and
        // count below is 0, so only the raw quantity is shown.
        var pk = packs.OrderByDescending(p => p.QuantityMilli).FirstOrDefault(p => p.QuantityMilli <= qtyMilli)
                 ?? packs.OrderBy(p => p.QuantityMilli).First();
        // Example: 29000 milli with a 12000 carton gives count 2, rem 5000, printed "2 Carton + 5
        // pcs". Packaging quantities are assumed above zero, otherwise this divides by zero.
        var count = qtyMilli / pk.QuantityMilli; var rem = qtyMilli - count * pk.QuantityMilli;
        return (count > 0 ? $"{count} {pk.Name}" + (rem > 0 ? " + " + Q(rem) + " " + unit : "") : Q(qtyMilli) + " " + unit,
            $"{Q(pk.QuantityMilli)} {unit} / {pk.Name}");
    }
    public static string PackNote(IReadOnlyList<PackHint>? hints, Guid productId, long qtyMilli, string unit, Func<string, string, string> L)
    {
        var (pkg, each) = PackCells(hints, productId, qtyMilli, unit);
        // "—" is the marker PackCells returns when there is nothing to show.
        if (pkg == "—") return "";
        return $"<div class=\"small\">{E(L("Colis", "الطرود"))} : <bdi>{E(pkg)}</bdi> · <bdi>{E(each)}</bdi></div>";
    }
    public static string SerialNote(IReadOnlyList<LineSerial>? serials, Guid productId, Func<string, string, string> L)
    {
        var mine = serials?.Where(x => x.ProductId == productId).ToArray();
        return mine is { Length: > 0 } ? $"<div class=\"small\">{E(L("N° de série", "الرقم التسلسلي"))} : <bdi>{E(string.Join(", ", mine.Select(x => SerialRules.Display(x.Serial, x.Serial2))))}</bdi></div>"
            : "";
    }
    /// <summary>Poids de la ligne en grammes : directement si l'unité de vente est un poids (kg ou g), sinon poids unitaire de la fiche produit fois la quantité.</summary>
    /// <returns>null si le poids n'est pas connu (aucune fiche produit).</returns>
    public static long? LineGrams(LineDetail? det, long qtyMilli, string unit)
    {
        var u = (unit ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        // Weight units return qtyMilli as grams, since 1 kg in thousandths equals 1000 g; 2.05 kg
        // is 2050 milli and 2050 g. Matching uses the trimmed, lowercased unit with any trailing
        // dot removed.
        if (u is "kg" or "كغ" or "kgs" or "كلغ" or "kilo" or "كيلو" or "kilos" or "kilogramme" or "kilogrammes") return qtyMilli;
        // For grams, the integer division drops fractions: 1500 milli is 1 g.
        if (u is "g" or "gr" or "gramme" or "grammes" or "غ") return qtyMilli / 1000;
        if (det?.WeightGrams is not int w) return null;
        // Example: 3500 milli at 200 g each gives 700 g, rounded down.
        return qtyMilli * w / 1000;
    }
    /// <summary>« 2,05 kg » ou « 350 g » : en kilos pour la lisibilité dès 1 kg.</summary>
    public static string Weight(long grams) => grams >= 1000
        ? "<bdi>" + ((decimal)grams / 1000).ToString("0.###", Fr) + " kg</bdi>"
        : "<bdi>" + grams.ToString("N0", Fr) + " g</bdi>";
    public static string WeightNote(LineDetail? det, long qtyMilli, string unit, Func<string, string, string> L)
    {
        var g = LineGrams(det, qtyMilli, unit);
        // Unknown, zero or negative weights print nothing.
        if (g is not > 0) return "";
        // The per-unit weight is shown only when the unit is not itself a weight, so "kg / kg"
        // never appears.
        var perUnit = LineGrams(null, qtyMilli, unit) is null && det?.WeightGrams is int pw ? Weight(pw) + " / " + E(unit) + " · " : "";
        return $"<div class=\"small\">{E(L("Poids net", "الوزن الصافي"))} : {perUnit}{Weight(g.Value)}</div>";
    }
    /// <summary>Poids net d'une commande entière, null si aucun article n'a de poids connu.</summary>
    public static long? TotalGrams(IEnumerable<(Guid P, long Q, string Unit)> lines, IReadOnlyList<LineDetail>? details)
    {
        long total = 0; bool any = false;
        foreach (var l in lines)
        {
            // Only the first detail per product is used; lines with the same product each add
            // their own weight.
            var g = LineGrams(details?.FirstOrDefault(x => x.ProductId == l.P), l.Q, l.Unit);
            if (g is > 0) { total += g.Value; any = true; }
            // sans poids connu la ligne ne pèse pas (article au poids, aucun colis indiqué) au lieu de bloquer tout le bordereau
        }
        return any ? total : null;
    }
    public static string VariantNote(LineDetail? det, Func<string, string, string> L)
    {
        var d = det?.Values;
        if (d is not { Count: > 0 }) return "";
        // Axis names pair with values by position; values beyond the axes list are shown without a
        // label.
        var parts = d.Select((x, i) => (det!.Axes is { } ax && i < ax.Count ? E(ax[i]) + " : " : "") + "<bdi>" + E(x) + "</bdi>");
        return "<div class=\"small\">" + string.Join(" · ", parts) + "</div>";
    }
    public static string LotNote(IReadOnlyList<LineLot>? lots, Guid productId, bool expiry, Func<string, string, string> L)
    {
        var mine = lots?.Where(l => l.ProductId == productId).ToArray();
        if (mine is not { Length: > 0 }) return "";
        var parts = mine.Select(l => E(L("Lot", "الحصة")) + " <bdi>" + E(l.Number) + "</bdi>"
            + (mine.Length > 1 ? " (<bdi>" + Q(l.QuantityMilli) + "</bdi>)" : "")
            + (expiry && l.ExpiryDate is { } ed ? $" · {E(L("pér.", "صلاحية"))} <bdi>{ed:dd/MM/yyyy}</bdi>" : ""));
        return "<div class=\"small\">" + string.Join(" ; ", parts) + "</div>";
    }
}
public sealed record JobSummary(Guid Id, Guid SaleId, string SaleNumber, string TemplateName, int TemplateVersion, DateTimeOffset CreatedAt, string Sha256);
