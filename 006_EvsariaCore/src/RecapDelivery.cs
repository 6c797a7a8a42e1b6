using System;

namespace Evsaria.Core;

/// <summary>The delivery-recap document data.</summary>
public sealed record RecapDelivery(System.Guid DeliveryId, System.Guid OrderId, string Number, System.DateTimeOffset DeliveredAt, long NetMinor, long TaxMinor, long TotalMinor);
