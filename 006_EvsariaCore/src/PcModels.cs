namespace Evsaria.Core;

/// <summary>
/// Y2 null means the vehicle range is open-ended.
/// </summary>
public record PcVehicle(Guid Id, string Code, string Brand, string? BrandAr, string Model, string? ModelAr, int Y1, int? Y2, string? Engine, string? Fuel, string NameAr, bool Active);
public record PcEquiv(Guid Id, Guid VehicleId, Guid ItemId, string Ref, string Oem, string Brand, string? BrandAr, string Quality, string? Note);
public record PcSpecial(Guid Id, DateOnly? DateCmd, Guid CustomerId, Guid ItemId, string Status, Guid? DocId, string? Note, string? CustomerName, string? CustomerPhone, string? ItemName, string? ItemNameAr, string? DocRef);
/// <summary>
/// ExpectedVersion is carried with the action for an optimistic version check.
/// </summary>
public sealed record PcWarrantyAction(Guid Id, int ExpectedVersion, string Action);
