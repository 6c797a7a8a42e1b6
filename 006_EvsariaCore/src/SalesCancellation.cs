/*
 * Immutable record of one cancelled sales document and its delivery lines; JSON output leaves out
 * CancelledByName when it is null.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;
public sealed record SalesCancellation(
    Guid Id, string Kind, Guid DocumentId, string Number, Guid OrderId,
    string Reason, DateTimeOffset At, Guid CancelledBy,
    IReadOnlyList<CustomerDeliveryLine> Lines,
    string? OrderStatus = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CancelledByName = null);
