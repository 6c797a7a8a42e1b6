/*
 * Records describing stock sold beyond its recorded quantity, plus a joined display row and a view
 * for listing them. StockRegularization holds each event's product, sale, cashier, approver, stock
 * document and status, with quantities kept as long values. Its last six fields are optional and
 * are left out of JSON output when null. StockRegularizationRow pairs one such record with three
 * name strings, and StockRegularizationsView collects those rows.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// One stock item sold beyond its recorded stock, with its resolution state.
/// </summary>
public sealed record StockRegularization(
    Guid Id,
    int Version,
    DateTimeOffset At,
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long MissingMilli,
    long StockBeforeMilli,
    Guid SaleId,
    string SaleNumber,
    Guid CashierId,
    string Mode,
    Guid? ApproverId,
    Guid StockDocumentId,
    string Status,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? ResolvedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ResolvedBy = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ReversalDocumentId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DocumentKind = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? SaleLineId = null);

/// <summary>A regularization row joined with its people names for display.</summary>
public sealed record StockRegularizationRow(
    StockRegularization Item,
    string CashierName,
    string ApproverName,
    string ResolverName);

/// <summary>
/// Bundles the rows with an Installed flag, an Open count, the StockOverrideSettings and a list of
/// family strings; Open is stored apart from Items, so nothing here ties it to the number of rows.
/// </summary>
public sealed record StockRegularizationsView(
    bool Installed,
    int Open,
    IReadOnlyList<StockRegularizationRow> Items,
    StockOverrideSettings Settings,
    IReadOnlyList<string> Families);
