/*
 * Four immutable positional records with no behaviour; equality compares each field, so PtTint
 * instances holding separate Recipe lists are unequal even when the doses match.
 */
namespace Evsaria.Core;

/// <summary>
/// Omitting the last two arguments gives Undercoat false and ProductId null.
/// </summary>
public sealed record PtProduct(
    string Name, string Ar, string Brand,
    decimal Rend, decimal P1,
    decimal? P5, decimal? P25,
    bool Undercoat = false, Guid? ProductId = null);

public sealed record PtTint(
    string Number, DateOnly Date,
    Guid? Client, string Chantier, string Ref,
    string Name, string Ar, string Hex,
    Guid Prod, string Base, decimal Vol,
    IReadOnlyList<PtDose> Recipe, string Op);

public sealed record PtCalib(
    DateOnly Date, string Code,
    decimal Target, decimal Meas,
    string Op, string Note);

/// <summary>
/// Tva is 19 unless a caller passes another value.
/// </summary>
public sealed record PtMachine(
    string Machine, string Sn,
    decimal Res, decimal Tol,
    int CalEvery, string Svc, int Tva = 19);
