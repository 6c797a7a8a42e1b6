using System.Text.Json;

namespace Evsaria.Core;

/// <summary>
/// Active is a flag kept on the record, so an inactive driver stays in the saved dataset alongside
/// the active ones.
/// </summary>
public sealed record Driver(Guid Id, string Name, string Phone,
    string LicenceCategory, string LicenceNumber, DateOnly LicenceExpiry, bool Active);

/// <summary>
/// CapacityLines is a plain int with no range enforced here.
/// </summary>
public sealed record Picker(Guid Id, string Name, string Phone, string Shift,
    string Aisles, int CapacityLines, bool Active);

/// <summary>
/// The whole logistics dataset (trucks + drivers + pickers) is ONE kept document with a version for
/// optimistic concurrency — small, infrequently edited (e.g. adding a truck during allocation).
/// </summary>
public sealed record Logistics(int Version, IReadOnlyList<DeliveryZone> Zones,
    IReadOnlyList<Truck> Trucks, IReadOnlyList<Driver> Drivers, IReadOnlyList<Picker> Pickers);

/// <summary>Save the whole set with optimistic concurrency (ExpectedVersion).</summary>
public sealed record SaveLogistics(int ExpectedVersion, IReadOnlyList<DeliveryZone> Zones,
    IReadOnlyList<Truck> Trucks, IReadOnlyList<Driver> Drivers, IReadOnlyList<Picker> Pickers);

/// <summary>
/// PickedMilli is null until the product has been picked; once set, it is a millisecond timestamp
/// of when that order's product was picked.
/// </summary>
public sealed record OrderPick(Guid ProductId, long? PickedMilli);
