using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>Logistik-Sicht eines Auftrags: Liefertag, Pick-Status, Tour, Zahlung.</summary>
public sealed record OrderLogistics(Guid OrderId, int Version, DateOnly DeliveryDate,
    string Pay, string Prep, Guid? PickerId, IReadOnlyList<OrderPick> Picks, Guid? TourId,
    string Delivery, long PaidMinor, string Reason, string Note,
    Guid? InvoiceId = null, Guid? DeliveryId = null);

/// <summary>Eine Zeile der Gros-Chefliste: Auftrag, Logistik, Stadt und Kreditrahmen-Höhe
/// des Kunden.</summary>
public sealed record GrosOrderRow(CustomerOrder Order, OrderLogistics Logistics,
    string City, long? LimitMinor);

/// <summary>Tour: Verband je Liefertag, Fahrzeug, Fahrer, Stopps.</summary>
public sealed record DeliveryTour(Guid Id, string Number, int Version, DateOnly Date,
    Guid ZoneId, Guid TruckId, Guid DriverId, string Helper, string Start, string Status,
    IReadOnlyList<Guid> Stops, string Note, DateTimeOffset? LeftAt = null,
    DateTimeOffset? ClosedAt = null);
