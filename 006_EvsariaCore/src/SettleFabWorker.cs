/*
 * Immutable records: a settlement request whose account, reference and expected rest default to
 * null, and a single line item.
 */
namespace Evsaria.Core;

public sealed record SettleFabWorker(
    Guid WorkerId, int ExpectedVersion, DateOnly To, long ExpectedAmountMinor, string Method,
    Guid? AccountId = null, string? Reference = null, long? ExpectedRestMinor = null);

/// <summary>
/// Amounts are whole minor units held in a long.
/// </summary>
public sealed record FabWorkerLine(string Label, string LabelAr, string Kind, int Quantity, long AmountMinor);
