/*
 * Data shapes for cancelling a receipt: the request names the order and stock documents with their
 * expected versions and a reason, and the result carries the new versions, the warehouse, and the
 * original and reversal stock documents.
 */
using System.Security.Cryptography;

namespace Evsaria.Core;

internal sealed record CancelHabillementReceipt(
    Guid OrderDocumentId,
    int ExpectedOrderVersion,
    Guid ReceiptStockDocumentId,
    int ExpectedLedgerVersion,
    string Reason);

internal sealed record HabillementReceiptCancellationResult(
    Guid OrderDocumentId,
    int OrderVersion,
    int LedgerVersion,
    Guid WarehouseId,
    Guid OriginalStockDocumentId,
    StockDocument ReversalStockDocument,
    DocCancel Cancel)
{
    /// <summary>
    /// Fixed tag identifying this result shape, unless an initializer overrides it.
    /// </summary>
    public string Kind { get; init; } = "ha.receipt.cancel.v1";
    /// <summary>
    /// Stays empty unless the code building the result sets it.
    /// </summary>
    public string SentOrderSha256 { get; init; } = "";
}

internal sealed record HaReceiptExpectedModel(Guid DocumentId, int Version);
