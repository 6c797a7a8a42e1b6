/*
 * Defines immutable records: three commands that resolve or reopen a transfer gap or cancel a
 * transfer, each naming the transfer document and the transfer and ledger versions the caller
 * expects, plus a per-line quantity result.
 */
using System;

namespace Evsaria.Core;

internal sealed record ResolveHabillementTransferGap(
    Guid TransferDocumentId,
    int ExpectedTransferVersion,
    int ExpectedLedgerVersion,
    HaTransferGapDecision Decision,
    HaTransferGapReason Motif,
    string Responsible,
    string Note);

internal sealed record ReopenHabillementTransferGap(
    Guid TransferDocumentId,
    int ExpectedTransferVersion,
    int ExpectedLedgerVersion,
    string Reason);

internal sealed record CancelHabillementTransfer(
    Guid TransferDocumentId,
    int ExpectedTransferVersion,
    int ExpectedLedgerVersion,
    string Reason);

/// <summary>
/// Describes one transfer line, identified by line index, model, color index and size, with its
/// sent, received, returned, lost and remaining quantities.
/// </summary>
internal sealed record HaTransferLineResult(
    int LineIndex,
    Guid ModelDocumentId,
    string ModelKey,
    int ColorIndex,
    string Size,
    Guid ProductId,
    int Sent,
    int Received,
    int Returned,
    int Lost,
    int Remaining);
