/*
 * Declares what cancelling a purchase needs within one unit of work: lookups of stock documents,
 * supplier returns and supplier payments, each optionally locked, plus writes that mark records
 * cancelled, add a payment reversal and free an invoice number.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>What purchase cancellation reads and writes inside its unit of work.</summary>
public interface IPurchaseCancellationUnit
{
    Task<bool> SupplierPaymentReversalsReadyAsync(CancellationToken ct);

    Task<StockDocument?> StockDocumentAsync(Guid id, bool locked, CancellationToken ct);

    Task<SupplierReturn?> SupplierReturnAsync(Guid id, bool locked, CancellationToken ct);

    Task<SupplierPayment?> SupplierPaymentAsync(Guid id, bool locked, CancellationToken ct);

    /// <summary>Locks the reception for write.</summary>
    Task<WarehouseDocument?> WarehouseDocumentLockedAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// The target is named by a table string and an id, so this one method can mark any of these
    /// record kinds cancelled.
    /// </summary>
    Task MarkCancelledAsync(string table, Guid id, DocCancel cancel, CancellationToken ct);

    Task AddSupplierPaymentReversalAsync(SupplierPayment reversal, CancellationToken ct);

    Task FreeSupplierInvoiceNumberAsync(Guid id, CancellationToken ct);
}
