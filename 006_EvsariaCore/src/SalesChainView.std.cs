namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// La lecture serveur d'une chaîne commerciale. Un document absent de la
/// chaîne est null ; les collections peuvent rester vides (pas de livraison
/// encore).
/// </summary>
public sealed record SalesChainView(
    string Kind,
    Guid SourceId,
    string Snapshot,
    Quote? Quote,
    CustomerOrder? Order,
    IReadOnlyList<CustomerDelivery> Deliveries,
    IReadOnlyList<Sale> Invoices,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<CustomerOrder>? RelatedOrders = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<RecapInfo>? Recaps = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<Guid>? LinkedQuoteIds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<long>? SourceDiscountMinor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? SourceLineOrigins = null);
