namespace Evsaria.Core;

/// <summary>
/// Panier à tarifer : lignes, client éventuel, remise panier (en bps ou en
/// montant) et indicateur de document.
/// </summary>
public sealed record CaissePriceRequest(
    IReadOnlyList<BasketLine> Lines,
    Guid? CustomerId = null,
    int BasketDiscountBps = 0,
    long BasketDiscountMinor = 0,
    string? BasketDiscountReason = null,
    bool Document = false);

/// <summary>
/// Priced basket; StampIfCashMinor is carried separately from Totals as the stamp applied only when
/// paying cash.
/// </summary>
public sealed record CaissePriced(
    IReadOnlyList<SaleLine> Lines, Totals Totals,
    long StampIfCashMinor,
    string? Regime = null,
    string? FiscalNote = null);

/// <summary>
/// One till-summary row per payment mode, holding the ticket count and summed amount in minor
/// units.
/// </summary>
public sealed record CaisseDayMode(string Mode, int Count, long AmountMinor);
public sealed record CaisseDay(
    DateOnly Day, int Tickets, long TotalMinor,
    IReadOnlyList<CaisseDayMode> Modes,
    int Cancelled, bool Mine);

/// <summary>Layout POS par défaut selon l'activité.</summary>
public static class CaisseRules
{
    /// <summary>
    /// Several activities share one layout: "tech" and "reparation" both open "electro".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> LayoutOfActivity =
        new Dictionary<string, string>
        {
            ["superette"] = "classique", ["gros"] = "classique-gros", ["pieces"] = "pieces",
            ["peintures"] = "peintures", ["tech"] = "electro", ["reparation"] = "electro",
            ["services"] = "services", ["restauration"] = "restauration",
            ["alimentaire"] = "alimentaire", ["specialise"] = "specialise",
            ["sante"] = "sante", ["habillement"] = "habillement",
        };

    /// <summary>
    /// Returns "classique" when the activity is null or not a key; matching is case-sensitive
    /// because the dictionary uses the default string comparer.
    /// </summary>
    public static string DefaultLayout(string? activity) =>
        activity is not null && LayoutOfActivity.TryGetValue(activity, out var l) ? l : "classique";

    /// <summary>Code de règlement interne → mode relevé de caisse (esp→cash …).</summary>
    public static string Mode(string pay) => pay switch
    {
        "esp" => "cash", "cb" => "card", "chq" => "cheque",
        "cred" => "credit",
        "bon" => "voucher",
        _ => "cash",
    };
}
