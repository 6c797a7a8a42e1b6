/*
 * Edit request for a customer order's lines; a null Issue is omitted when serialized.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record EditCustomerOrder(Guid Id, int ExpectedVersion, IReadOnlyList<BasketLine> Lines, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocumentIssue? Issue = null);
