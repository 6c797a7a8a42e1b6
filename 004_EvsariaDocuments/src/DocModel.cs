/*
 * Holds every value the A4 document PDFs need as init-only properties, so a model is filled in one
 * object initializer. Collection properties default to empty lists rather than null, and the
 * title, party and words-reference fields default to invoice wording, so a caller sets only what
 * differs. Most text comes as French and Arabic pairs.
 */
using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>Data model shared by the A4 document PDFs.</summary>
public sealed class DocModel
{
    /// <summary>
    /// Each entry pairs a French label and an Arabic label with one value. The default empty list
    /// means no details.
    /// </summary>
    public IReadOnlyList<(string Fr, string Ar, string V)> Details { get; init; } = [];

    public IReadOnlyList<DocCol> Columns { get; init; } = [];

    public IReadOnlyList<DocRow> Rows { get; init; } = [];

    public IReadOnlyList<DocAmount> Totals { get; init; } = [];

    public CompanyProfile? Company { get; init; }

    public string? CompanyNameAr { get; init; }

    public string? LogoUri { get; init; }

    public string Kind { get; init; } = "facture";

    public string TitleFr { get; init; } = "Facture";

    public string TitleAr { get; init; } = "فاتورة";

    public string Number { get; init; } = "";

    public string Date { get; init; } = "";

    public string PartyFr { get; init; } = "Client";

    public string PartyAr { get; init; } = "الزبون";

    public DocParty? Party { get; init; }

    /// <summary>
    /// Party2Fr, Party2Ar and Party2 are all nullable and have no defaults, unlike the first
    /// party's labels.
    /// </summary>
    public string? Party2Fr { get; init; }

    public string? Party2Ar { get; init; }

    public DocParty? Party2 { get; init; }

    public string? DetailsTitleFr { get; init; }

    public string? DetailsTitleAr { get; init; }

    public DocAmount? Grand { get; init; }

    public long? WordsMinor { get; init; }

    public string? BannerFr { get; init; }

    public string? BannerAr { get; init; }

    /// <summary>What the amount in words refers to. Defaults to "la présente facture" /
    /// "هذه الفاتورة".</summary>
    public string WordsWhatFr { get; init; } = "la présente facture";

    public string WordsWhatAr { get; init; } = "هذه الفاتورة";

    public bool ShowBank { get; init; } = true;

    /// <summary>
    /// Each mention is one French segment with its Arabic counterpart. The list is empty by
    /// default.
    /// </summary>
    public IReadOnlyList<(string FrSegment, string ArSegment)> Mentions { get; init; }
        = [];

    /// <summary>
    /// Unlike the other lists, this one defaults to null rather than an empty list, so null and
    /// empty are distinct states.
    /// </summary>
    public IReadOnlyList<PrintPayment>? Payments { get; init; }

    public long? PaymentsRest { get; init; }

    public string? Watermark { get; init; }

    public string? CancelFr { get; init; }

    public string? CancelAr { get; init; }

    public string? CancelInfo { get; init; }

    public string? StampUri { get; init; }

    public bool Duplicate { get; init; }

    public bool Trial { get; init; }

    public string? Archive { get; init; }

    /// <summary>
    /// This is the only property with a public setter, so it can be assigned after the model is
    /// built.
    /// </summary>
    public string? Fingerprint { get; set; }

    /// <summary>
    /// Defaults to a single French and Arabic signature pair. Assigning an empty list leaves no
    /// signatures.
    /// </summary>
    public IReadOnlyList<(string Fr, string Ar)> Signatures { get; init; } =
    [
        ("Cachet et signature", "الختم والإمضاء"),
    ];

}
