/*
 * Immutable records describe a purchase request with its lines and history, a change command aimed
 * at one request, and a supplier quote whose answer fields stay null until set.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core
{
    public sealed record PurchaseRequest(Guid Id, int Version, string Description, string Status,
        DateTimeOffset CreatedAt, IReadOnlyList<NewPurchaseOrderLine> Lines, IReadOnlyList<ExpenseEvent> History,
        Guid? PurchaseOrderId = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<SupplierQuote>? Quotes = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<RequestOrder>? Orders = null);
    /// <summary>
    /// Every field after Action defaults to null, so a command sets only the fields it needs.
    /// </summary>
    public sealed record ChangePurchaseRequest(Guid Id, int ExpectedVersion, string Action, string? Description = null,
        IReadOnlyList<NewPurchaseOrderLine>? Lines = null, Guid? SupplierId = null, string? Reason = null);
    public sealed record SupplierQuote(Guid SupplierId, string SupplierCode, string SupplierName, string Status,
        DateTimeOffset RequestedAt, DateTimeOffset? AnsweredAt = null, string? Reference = null, DateOnly? ValidUntil = null,
        int? DelayDays = null, string? Note = null, IReadOnlyList<QuoteLine>? Lines = null);
}
