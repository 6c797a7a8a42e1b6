using System;

namespace Evsaria.Core;

/// Annuler un bon de livraison client, en gardant au besoin la commande ouverte.
public sealed record CancelCustomerDelivery(
    Guid DeliveryId, string Reason, bool KeepOrderOpen = false);

/// Annuler une commande client.
public sealed record CancelCustomerOrder(
    Guid OrderId, int ExpectedVersion, string Reason);
