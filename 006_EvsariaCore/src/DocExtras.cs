namespace Evsaria.Core;

/// <summary>The bodyshop header of a quote PDF plus the end-of-work attestation.</summary>
public sealed record DocExtras(string? Vehicle = null, string? Plate = null, string? Km = null, string? Chassis = null, string? RepairOrder = null, string? EnteredOn = null, string? LeftOn = null, string? PeriodFrom = null, string? PeriodTo = null, string? Mission = null, int? WarrantyMonths = null, string? Note = null);
