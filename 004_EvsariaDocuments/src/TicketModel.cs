/*
 * Carries the values of one receipt as init-only properties set in a single object initializer.
 * Money amounts are held as long integers and shop and item data as strings. The lists default to
 * empty, except LineNotes, which stays null until it is set.
 */
using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>Data model of the receipt.</summary>
public sealed class TicketModel
{
    public string Number { get; init; } = "";

    public string Date { get; init; } = "";

    public string Shop { get; init; } = "";

    public string? ShopAr { get; init; }

    public IReadOnlyList<string> ShopLines { get; init; } = [];

    public string? Ids { get; init; }

    public bool Ifu { get; init; }

    public string? Register { get; init; }

    public string? Cashier { get; init; }

    /// <summary>
    /// Each line holds its text, a quantity kept as a string, and its total as a long.
    /// </summary>
    public IReadOnlyList<(string Fr, string Qty, long TotalMinor)> Lines { get; init; } = [];

    public long Articles { get; init; }

    public long TotalMinor { get; init; }

    public string? Method { get; init; }

    public long ReceivedMinor { get; init; }

    public string? SecondLabel { get; init; }

    public long SecondMinor { get; init; }

    public long ChangeMinor { get; init; }

    public long DueMinor { get; init; }

    public long StampMinor { get; init; }

    public string? Customer { get; init; }

    public string? Mention { get; init; }

    public string? MentionAr { get; init; }

    public IReadOnlyList<string>? LineNotes { get; init; }

    public IReadOnlyList<TaxRateTotal> Rates { get; init; }
        = [];

    /// <summary>
    /// Unlike the other strings, this one has a non-empty default.
    /// </summary>
    public string Footer { get; init; } = "Merci de votre visite";

    public string? InvoicedBy { get; init; }

    public string? Note { get; init; }

    public string? VoucherNumber { get; init; }

    public long VoucherMinor { get; init; }

    public long VoucherLeftMinor { get; init; }

    public bool Duplicate { get; init; }

    public string? CancelInfo { get; init; }

    public string? Archive { get; init; }

    /// <summary>
    /// As in DocModel, this is the one property with a public setter, so it can be set after
    /// construction.
    /// </summary>
    public string? Fingerprint { get; set; }
}
