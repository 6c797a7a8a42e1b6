/*
 * Immutable positional records carry the inputs for three transfer steps: create-and-send, mark in
 * transit, and receive. Each names the transfer by TransferDocumentId and carries expected version
 * numbers, and trailing optional parameters default to null.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Pairs a LineIndex with a received Quantity; the record itself checks neither value, so negative
/// or repeated indices pass through unchanged.
/// </summary>
internal sealed record HaTransferReceivedLine(int LineIndex, int Quantity);

internal sealed record CreateAndSendHabillementTransfer(
    Guid TransferDocumentId,
    int ExpectedTransferVersion,
    string Code,
    DateOnly Date,
    Guid FromShopDocumentId,
    Guid ToShopDocumentId,
    int ExpectedConfigurationVersion,
    IReadOnlyList<HaTransferExpectedModel> Models,
    IReadOnlyList<HaTransferSendLine> Lines,
    string? Carrier = null,
    string? Note = null);

internal sealed record MarkHabillementTransferInTransit(
    Guid TransferDocumentId,
    int ExpectedTransferVersion,
    int ExpectedLedgerVersion,
    string Carrier,
    TimeOnly? DepartureTime = null,
    string? Seal = null);

internal sealed record ReceiveHabillementTransfer(
    Guid TransferDocumentId,
    int ExpectedTransferVersion,
    int ExpectedLedgerVersion,
    IReadOnlyList<HaTransferReceivedLine> Lines,
    string ReceivedBy,
    string? Note = null);
