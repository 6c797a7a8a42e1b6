using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>Le style du document, au choix du vendeur.</summary>
/// <param name="RecapTitle">Le titre du récapitulatif : défaut, ou bien celui du réglage « récap page 1 ».</param>
public sealed record DocStyle(string Style = "classique", string? Color = null, string? Font = null,
    string Paper = "a4", string Lang = "fr-ar", string Words = "fr", string? Activity = null,
    string? NameAr = null, string? RecapTitle = null)
{
    /// <summary>Les quatre styles proposés.</summary>
    public static readonly string[] Styles = ["classique", "moderne", "minimal", "prestige"];
    /// <summary>
    /// Font keys the seller can choose, listed in the order they are offered.
    /// </summary>
    public static readonly string[] Fonts = ["defaut", "serif", "sans", "mono"];

    /// <summary>
    /// Any style not listed, "classique" included, falls back to the classique colour, so an
    /// unknown or mistyped style still gets a colour.
    /// </summary>
    public static string DefaultColor(string style) => style switch
    {
        "moderne" => "#0B6E79",
        "minimal" => "#D9480F",
        "prestige" => "#A8834A",
        _ => "#1F3A5F",
    };
}

/// <summary>Un bloc d'identification d'un document : nom, lignes d'adresse et identifiants.</summary>
public sealed record DocParty(string Name, IReadOnlyList<string> Lines, IReadOnlyList<(string Label, string Value)> Ids);

/// <summary>Une colonne du tableau principal, bilingue.</summary>
public sealed record DocCol(string Fr, string Ar, bool Num = false);

/// <summary>Une ligne du tableau principal, déjà mise en forme, avec d’éventuelles lignes dessous (lot, n° de série).</summary>
/// <param name="Group">Si non nul, la ligne est un en-tête de groupe et pas un produit.</param>
public sealed record DocRow(IReadOnlyList<string> Cells, string? Sub = null, string? Group = null,
    string? GroupAr = null, bool Subtotal = false);

/// <summary>Une ligne de totaux.</summary>
public sealed record DocAmount(string Fr, string Ar, long Minor, bool Strong = false, string? Note = null,
    bool Count = false);
