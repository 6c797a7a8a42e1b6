/*
 * Sealed records with value equality hold team, delivery and installment data; a delivery names
 * its team only by a Guid, not by an ElTeam reference.
 */
namespace Evsaria.Core;

public sealed record ElTeam(
    string Code,
    string Name,
    string? Ar,
    string? Truck,
    string? Phone,
    int Members,
    bool Clim);

public sealed record ElDelivery(
    string Number,
    DateOnly Date,
    string Slot,
    Guid Team,
    Guid Cl,
    string Addr,
    string Commune,
    string? CommuneAr,
    string? Item,
    string? Pose,
    decimal Cod,
    int? Floor,
    string? Lift,
    string? Instr,
    string? Vente,
    string Status,
    string? Note);

/// <summary>
/// Amt and Paid are separate decimals, and Pd may be null.
/// </summary>
public sealed record ElInst(
    int N,
    DateOnly Due,
    decimal Amt,
    decimal Paid,
    DateOnly? Pd,
    string Mode);
