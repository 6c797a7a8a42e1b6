using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Représente un numéro de série renseigné sur une ligne de bon de livraison.
/// </summary>
public sealed record DeliverySerial(
    Guid ProductId,
    Guid SerialId,
    string Serial,
    string? Serial2,
    int Version
);

/// <summary>
/// Bon de livraison client rattaché à la commande.
/// Les numéros de série et le numéro d'origine sont omis de la sérialisation lorsqu'ils sont absents.
/// </summary>
public sealed record CustomerDelivery(
    Guid Id,
    Guid OrderId,
    Guid CustomerId,
    string? CustomerName,
    string Number,
    string Reference,
    DateTimeOffset DeliveredAt,
    IReadOnlyList<CustomerDeliveryLine> Lines,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<DeliverySerial>? Serials = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? OriginalNumber = null
);

/// <summary>
/// Ferme la commande client.
/// </summary>
public sealed record CloseCustomerOrder(
    Guid OrderId,
    int ExpectedVersion,
    string? Reason);

/// <summary>
/// État de la préparation d'une commande client :
/// tout ce qui a été livré, ce qui reste à livrer, et ce qui a été annulé.
/// </summary>
public sealed record CustomerOrderProgress(
    CustomerOrder Order,
    IReadOnlyList<DeliveryQuantity> Delivered,
    IReadOnlyList<DeliveryQuantity> Remaining,
    IReadOnlyList<DeliveryQuantity> Cancelled);
