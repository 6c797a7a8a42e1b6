namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// La définition de la nouvelle chaîne commerciale : quoi, de qui, contre
/// quelle lecture (<see cref="Snapshot"/>), intention, devis liés explicites,
/// plans de livraison et changements de lignes de la source.
/// </summary>
public sealed record SalesChainEdit(
    string Kind,
    Guid SourceId,
    string Snapshot,
    Guid? QuoteId,
    NewSalesDocument Document,
    string Reason,
    DateTimeOffset? ValidUntil = null,
    string? PlanHash = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<Guid>? LinkedQuoteIds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ChainLineEdit>? SourceLineEdits = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ChainDeliveryPlan>? OverrideDeliveries = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? KeepNumbers = null);
