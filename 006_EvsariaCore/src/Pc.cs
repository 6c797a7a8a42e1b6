/*
 * Positional records carrying stock counts keyed by string with their shipment lines, warranty
 * entries and one settings value; they hold data only, with no behaviour.
 */
namespace Evsaria.Core;

public sealed record PcCores(Guid Id, int Version, IReadOnlyDictionary<string, int> Stock, IReadOnlyList<PcCoreShip> Ships);
public sealed record PcCoreShip(DateOnly Date, string Type, int Quantity, long CreditMinor);
/// <summary>
/// SupplierId and CreditMinor are nullable, so any code that reads a warranty must handle either
/// one being absent.
/// </summary>
public sealed record PcWarranty(Guid Id, int Version, string Number, DateOnly Date, Guid ProductId, Guid? SupplierId, string Client, string Phone,
    DateOnly Sold, string Serial, string Reason, string Status, long? CreditMinor, string Note);
public sealed record PcSettings(int MinDepositPct);
