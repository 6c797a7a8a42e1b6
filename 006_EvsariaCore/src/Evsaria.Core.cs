/*
 * Declares immutable data-only records: tickets carrying a quote and a dated history list, plus a
 * separate center record.
 */
namespace Evsaria.Core;

public sealed record ElHist(DateOnly Date, string Status, string Text);

/// <summary>
/// Ok is a nullable bool, so it can hold true, false or no value at all.
/// </summary>
public sealed record ElQuote(decimal Amt, bool? Ok);

/// <summary>
/// Record equality compares Hist as a list reference, so two tickets with identical history entries
/// in different list instances are not equal.
/// </summary>
public sealed record ElTicket(
    string Number,
    DateOnly In,
    Guid Cl,
    string Cat,
    string Brand,
    string Model,
    string Sn,
    string Imei,
    string Issue,
    string Etat,
    string Acc,
    DateOnly Buy,
    string Fact,
    bool War,
    int WarM,
    string Status,
    Guid? Center,
    DateOnly? Sent,
    ElQuote Quote,
    DateOnly Due,
    string Tech,
    string Obs,
    System.Collections.Generic.IReadOnlyList<ElHist> Hist);

/// <summary>
/// Being a positional record, changes are made with a with-expression, which yields a new copy.
/// </summary>
public sealed record ElCenter(
    string Name,
    string Ar,
    string City,
    string Phone,
    string Brands,
    int Days,
    string Contact);
