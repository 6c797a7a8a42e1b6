namespace Evsaria.Application;

// Second copy of an operation whose canonical form is built; moved unchanged.
public sealed partial class Commerce
{
    /// <summary>
    /// Devolución de un albarán de recepción: rechaza los documentos importados
    /// y revierte la recepción dentro de una transacción.
    /// </summary>
    public async Task<(PurchaseReceiptReversal Reversal, Guid Id)> ReverseAsync(
        ReversePurchaseReceipt request, CancellationToken ct = default)
    {
        // The permission check happens before the transaction opens.
        EnsureSupplierInvoiceRegisterPermission("d.devolucion");
        var scope = request.Scope;
        try
        {
            return await RunInTransactionAsync(async tx =>
            {
                // Runs first inside the transaction, so a receipt that came from an imported
                // document is refused before any reversal work starts.
                await RefuseImportDocumentAsync(tx, request.ReceiptId, ct);
                var r = await ReverseCoreAsync(tx, scope, request, ct);
                return (r, r.Id);
            }, ct);
        }
        catch (CoreException e) { throw Denied(e); }
    }
}
