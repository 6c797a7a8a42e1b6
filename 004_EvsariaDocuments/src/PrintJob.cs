using System.Text.Json.Serialization;
using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>
/// A generated PDF. <see cref="Html"/> is the exact input that was rendered;
/// <see cref="Sha256"/> is the integrity mark for it.
/// </summary>
public sealed record PrintJob(
    Guid Id,
    Guid SaleId,
    string SaleNumber,
    string SaleStatusAtGeneration,
    Guid TemplateId,
    int TemplateVersion,
    Layout Layout,
    DateTimeOffset CreatedAt,
    Guid CreatedBy,
    string Html,
    string Sha256,
    // The values the Html was built from, carried so a reprint rebuilds it identically instead of
    // re-reading the live (since-paid-or-cancelled) sale.
    Sale? Snapshot = null,
    string? OrderNumber = null,
    string? DeliveryNumber = null,
    PrintIdentity? Identity = null,
    bool Duplicate = false,
    PrintTerms? Terms = null,
    IReadOnlyList<PackHint>? Packs = null,
    IReadOnlyList<LineLot>? Lots = null,
    IReadOnlyList<LineSerial>? Serials = null,
    IReadOnlyList<LineDetail>? Details = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Edition = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocStyle? Style = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocExtras? Extras = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RecapInfo? Recap = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Cashier = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InvoicedBy = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Fingerprint = null,
    // The payments as they stood, and what was left.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PrintPayment>? Payments = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? PaymentsRest = null,
    // The shop name's Arabic half.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ShopNameAr = null);
