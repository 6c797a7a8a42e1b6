/*
 * Holds repair job card records: part lines with milli quantities, minor-unit prices and tax in
 * basis points, plus status events.
 */
namespace Evsaria.Core;

// Repair job cards: part lines and the event log.
public sealed record RepairLine(Guid ProductId, string Reference, string Name, string Unit,
    long QuantityMilli, long PriceMinor, int TaxBps, bool TrackStock, int ProductVersion);

/// <summary>
/// Note is left out of JSON output when null.
/// </summary>
public sealed record RepairEvent(DateTimeOffset At, Guid By, string ByName, string Status,
    string Label, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Note = null);
