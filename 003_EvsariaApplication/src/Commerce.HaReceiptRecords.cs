/*
 * Declares immutable records describing a warehouse receipt of an order: a trace of one receipt,
 * cycles that pair each receipt with an optional cancellation, and ledger state combining a
 * document, a root trace and its cycles.
 */
namespace Evsaria.Application;
using System;
using System.Collections.Generic;
using Evsaria.Core;
public sealed partial class Commerce
{
  /// <summary>
  /// The positional members fix the receipt's identity; the init properties below are outside the
  /// constructor, so any left out of an initializer keep their defaults.
  /// </summary>
  private sealed record HaReceiptTrace(
    Guid OrderDocumentId,
    string OrderKey,
    int OrderVersion,
    Guid WarehouseId,
    string WarehouseCode,
    int ConfigurationVersion,
    IReadOnlyList<Guid> LinkIds,
    Guid StockDocumentId,
    DateTimeOffset At,
    Guid By,
    IReadOnlyList<HaReceiptModelResult> Models)
  {
    public int LedgerFormatVersion { get; init; }
    public int ReceiptLedgerVersion { get; init; }
    public string ReceivedOrderSha256 { get; init; }
    public IReadOnlyList<HaReceiptCycle> Cycles { get; init; }
  }

  /// <summary>
  /// A null Cancellation marks a cycle with no cancellation event.
  /// </summary>
  private sealed record HaReceiptCycle(HaReceiptTrace Receipt, HaReceiptCancellationEvent? Cancellation);

  /// <summary>
  /// Holds the root trace separately from the full cycle list.
  /// </summary>
  private sealed record HaReceiptLedgerState(TdItem Document, HaReceiptTrace Root, IReadOnlyList<HaReceiptCycle> Cycles);

  private sealed partial record HaLockedReceipt(
    IUnitOfWork Transaction,
    Scope Scope,
    Guid CommandId,
    TdItem Order,
    IReadOnlyList<TdItem> Models,
    Guid WarehouseId,
    string WarehouseCode,
    int ConfigurationVersion,
    IReadOnlyList<Guid> LinkIds,
    IReadOnlyList<StockDocumentLine> StockLines,
    IReadOnlyDictionary<Guid, long> SecondaryAfter,
    HaReceiptLedgerState Ledger);
}
