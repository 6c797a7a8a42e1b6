/*
 * Two immutable records describe a sales chain correction: a plan holding order lines, deliveries,
 * document changes and before/after totals, and a correction that links a source document to its
 * replacement and embeds that plan.
 */
namespace Evsaria.Core;

using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

/// <summary>
/// Amounts are long integers with before/after pairs side by side; the two trailing lists default
/// to null and are then left out of serialized JSON.
/// </summary>
public sealed record SalesChainPlan(string Snapshot, string PlanHash, IReadOnlyList<BasketLine> OrderLines,
    IReadOnlyList<ChainDeliveryPlan> Deliveries, IReadOnlyList<ChainDocumentChange> Changes,
    long PaidMinor, long ReallocatedMinor, long CreditMinor, long OrderedBeforeMilli, long OrderedAfterMilli,
    long DeliveredBeforeMilli, long DeliveredAfterMilli, IReadOnlyList<SaleLine> PricedOrderLines,
    QuoteTotals OrderTotals, string PricingMode,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ChainRecapPeriod>? RecapPeriods = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ContainerMovement>? ContainerAllocations = null);

/// <summary>
/// QuoteId may be absent, and TargetKind defaults to null and is omitted from JSON when null.
/// </summary>
public sealed record SalesChainCorrection(Guid Id, string Kind, Guid SourceId, string SourceNumber, Guid ReplacementId,
    string ReplacementNumber, Guid OrderId, Guid? QuoteId, IReadOnlyList<DocumentCorrectionLink> Links, SalesChainPlan Plan,
    DateTimeOffset At, Guid By, string Reason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TargetKind = null);
