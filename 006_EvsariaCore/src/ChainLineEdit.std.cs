namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Un changement de ligne dans une chaîne commerciale (<see cref="SalesChainEdit"/>) :
/// l'index qualifie la ligne visée, <see cref="OrderId"/> apparie la ligne
/// par sa commande, <see cref="Line"/> la portion voulue (null = supprimer).
/// </summary>
public sealed record ChainLineEdit(
    int? Index,
    BasketLine? Line,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? OrderId = null);
