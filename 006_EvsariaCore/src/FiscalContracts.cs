/*
 * Declares immutable positional records that carry data for fiscal regime changes, fiscal
 * parameters, order recalculation, previews, imports and per-rate tax totals.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// With System.Text.Json, InitialRegimeId is left out of serialized output when it is null, while
/// the other optional members are still written.
/// </summary>
public sealed record SetFiscalRegime(
    string Regime, string LegalForm, string? Activity = null, DateOnly? EffectiveFrom = null,
    string? Comment = null, DateOnly? ExemptFrom = null, DateOnly? ExemptTo = null,
    bool ConfirmIrreversible = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? InitialRegimeId = null);

public sealed record CancelPendingRegime(Guid Id);

public sealed record AddFiscalParam(string Code, JsonElement Value, DateOnly? EffectiveFrom = null, string? Source = null);

public sealed record RecalcOrderNoVat(Guid OrderId, int ExpectedVersion);

public sealed record StampPreview(
    Guid? SaleId = null, long TotalMinor = 0, long CashMinor = 0, long SecondMinor = 0);

/// <summary>
/// DryRun defaults to true, so a caller must pass false explicitly for anything other than a dry
/// run.
/// </summary>
public sealed record ImportFiscalParams(JsonElement Document, bool DryRun = true);

public sealed record TaxRateTotal(int TaxBps, string Code, long NetMinor, long TaxMinor, long TotalMinor);
