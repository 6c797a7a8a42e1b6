namespace Evsaria.Core;

/// <summary>A delivery zone — a name, its communes and its delivery days.</summary>
public sealed record DeliveryZone(Guid Id, string Name, string NameAr, IReadOnlyList<string> Communes, IReadOnlyList<int> Days);

/// <summary>A truck, with its payload, volume and inspection due date.</summary>
public sealed record Truck(Guid Id, string Name, string Plate, string Body, int PayloadKg, int VolumeDm3, DateOnly InspectionDue, bool Active);
