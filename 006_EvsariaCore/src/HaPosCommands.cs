/*
 * Declares immutable record types: four carry a sale id, an expected ledger version and a reason,
 * and one holds per-line sold, returned and cancelled counts.
 */
namespace Evsaria.Core;

internal sealed record ReceiveHabillementPosReturn(
  Guid SaleId, int ExpectedLedgerVersion, string? Reference, string Reason,
  IReadOnlyList<HaPosReturnLine> Lines);

internal sealed record ReverseHabillementPosReturn(
  Guid SaleId, int ExpectedLedgerVersion, Guid ReturnId, string Reason);

/// <summary>
/// Method is the only optional parameter here and defaults to null when omitted.
/// </summary>
internal sealed record BoHabillementPosReturn(
  Guid SaleId, int ExpectedLedgerVersion, long ExpectedCreditedMinor,
  IReadOnlyList<HaPosReturnLine> Lines, string Reason, string Mode, bool Restock,
  string? Method = null);

internal sealed record CancelHabillementSale(
  Guid SaleId, int ExpectedLedgerVersion, string Reason);

/// <summary>
/// These counts are independent fields, and nothing here checks how they relate.
/// </summary>
internal sealed record HaPosLineState(
  Guid LineId, Guid ModelDocumentId, string ModelKey, int ColorIndex, string Size,
  Guid ProductId, int Sold, int Returned, int Cancelled);
