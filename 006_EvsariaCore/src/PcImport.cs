/*
 * Immutable header of one supplier statement: identity, version, number, date, supplier and four
 * line counts. The constructor and Deconstruct take the same nine values in the same order.
 */
using System;

namespace Evsaria.Core;

/// <summary>
/// En-tête d'un relevé fournisseur.
/// </summary>
public sealed record PcImport
{
    public Guid Id { get; init; }
    public int Version { get; init; }
    public string Number { get; init; }
    /// <summary>
    /// DateOnly keeps only the calendar date, with no time of day or time zone.
    /// </summary>
    public DateOnly Date { get; init; }
    public Guid SupplierId { get; init; }
    /// <summary>
    /// The four counts are stored as given, with no range check.
    /// </summary>
    public int Lines { get; init; }
    public int Match { get; init; }
    public int Equiv { get; init; }
    public int New { get; init; }

    public PcImport(Guid Id, int Version, string Number, DateOnly Date, Guid SupplierId,
        int Lines, int Match, int Equiv, int New)
    {
        this.Id = Id;
        this.Version = Version;
        this.Number = Number;
        this.Date = Date;
        this.SupplierId = SupplierId;
        this.Lines = Lines;
        this.Match = Match;
        this.Equiv = Equiv;
        this.New = New;
    }

    /// <summary>
    /// Allows var (id, version, number, date, supplierId, lines, match, equiv, newCount) = import;
    /// </summary>
    public void Deconstruct(out Guid Id, out int Version, out string Number, out DateOnly Date, out Guid SupplierId,
        out int Lines, out int Match, out int Equiv, out int New)
    {
        Id = this.Id;
        Version = this.Version;
        Number = this.Number;
        Date = this.Date;
        SupplierId = this.SupplierId;
        Lines = this.Lines;
        Match = this.Match;
        Equiv = this.Equiv;
        New = this.New;
    }
}
