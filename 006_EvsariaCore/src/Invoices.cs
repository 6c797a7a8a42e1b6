/*
 * Defines immutable supplier invoice data: lines with milli-unit quantities and minor-unit
 * amounts, an invoice header carrying status, version, paid amount and optional fiscal details,
 * and a command that posts an invoice against a purchase order with an optional stamp. Optional
 * header members are left out of JSON when null, and the stamp when zero.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

// ─── Facture fournisseur ───────────────────────────────────────────────────────

/// <summary>Ligne de facture fournisseur.</summary>
public sealed record SupplierInvoiceLine(
    Guid ProductId, long QuantityMilli, long UnitCostMinor,
    int TaxBps, long NetMinor, long TaxMinor, long TotalMinor);

/// <summary>
/// Facture fournisseur.
/// </summary>
public sealed record SupplierInvoice(
    Guid Id, string Number, Guid SupplierId, Guid PurchaseOrderId,
    DateTimeOffset InvoiceDate, DateTimeOffset DueDate,
    string Status,
    int Version,
    IReadOnlyList<SupplierInvoiceLine> Lines,
    long TotalMinor,         // lignes + timbre fiscal
    long PaidMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FiscalRegime = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<TaxRateTotal>? Deductible = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocCancel? Cancel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long StampMinor = 0)
{
    /// <summary>
    /// TotalMinor includes the fiscal stamp, so subtracting it leaves the lines alone; for example,
    /// 10500 total with a 500 stamp gives 10000. JsonIgnore keeps this derived value out of
    /// serialized output.
    /// </summary>
    [JsonIgnore] public long LinesTotalMinor => TotalMinor - StampMinor;
}

/// <summary>
/// Commande de création d'une facture fournisseur liée à un bon de commande.
/// </summary>
public sealed record PostSupplierInvoice(
    Guid Id,
    Guid PurchaseOrderId,
    string Number,
    DateTimeOffset InvoiceDate,
    DateTimeOffset DueDate,
    IReadOnlyList<InvoiceInputLine> Lines,
    long StampMinor = 0);
