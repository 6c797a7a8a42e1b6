using System.Text.Json.Serialization;

namespace Evsaria.Core;

// Modèles du Récapitulatif (résumé mensuel).
// Le client ayant des suspensions, la période peut couvrir plusieurs dates
// de début de cycle → l'endpoint reçoit From/To explicites.
public sealed record RecapInfo(
    Guid SaleId, string Number, Guid CustomerId, DateOnly From, DateOnly To,
    string? AuthNumber, DateOnly? AuthDate, IReadOnlyList<RecapDelivery> Deliveries,
    DateTimeOffset At, Guid By);

// Body de POST …/recaps. DeliveryIds absent ⇒ couvre le créneau d'actifs éligibles ; sinon exact.
// ReceivedMinor 0 ⇒ créance (PartiallyDelivered) ; PaymentMode requis si reçu > 0 (le total est
// inconnu côté client).
public sealed record CreateRecap(
    Guid CustomerId, DateOnly From, DateOnly To,
    IReadOnlyList<Guid>? DeliveryIds = null,
    long ReceivedMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PaymentMode = null);

// Candidat au préassemblage (GET …/recaps/preassembly) : un BL d'actifs livrés de la période,
// avec son éligibilité après application des suspensions.
public sealed record RecapCandidate(
    Guid DeliveryId, Guid OrderId, string Number, string OrderNumber, DateTimeOffset DeliveredAt,
    long NetMinor, long TaxMinor, long TotalMinor, bool Eligible, string Reason);

// Alerte récapitulatifs (GET …/recaps/alert) : livraisons vivantes du mois {Month} sans récapitulatif.
public sealed record RecapAlert(int Count, string Month, IReadOnlyList<string> Customers);
