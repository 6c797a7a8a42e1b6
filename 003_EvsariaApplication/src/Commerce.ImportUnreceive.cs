/*
 * Turns landed-cost import lines into purchase order and supplier invoice lines, and undoes the
 * stock entry of a received import dossier. The undo cancels, inside the caller's unit of work,
 * the payments, invoices and extra purchase orders recorded against the dossier's debts. It then
 * reverses the stock receipt, cancels the main order and saves the dossier as unreceived. It also
 * stores a user's interface choice, either for the caller or for another listed account.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evsaria.Core;
namespace Evsaria.Application;
public sealed partial class Commerce
{
    /// <summary>
    /// The unit goods cost comes from the dictionary indexer, so a product missing from unitGoods
    /// throws instead of giving zero.
    /// </summary>
    private static NewPurchaseOrderLine ImportOrderLine(ImpLineCost l, Dictionary<Guid, long> unitGoods)
    {
        return new NewPurchaseOrderLine(l.ProductId, l.QuantityMilli, unitGoods[l.ProductId], 0);
    }

    /// <summary>
    /// With a null regime list the invoice is returned unchanged; otherwise the entry in force on
    /// the invoice's day is looked up, and if none matches, a null regime is passed to WithFiscal.
    /// </summary>
    private static SupplierInvoice ImportInvoiceWithRegime(SupplierInvoice i, IReadOnlyList<FiscalRegimeEntry> regime)
    {
        if (regime != null)
        {
            return PurchaseFinanceRules.WithFiscal(i, FiscalRules.RegimeAt(regime, CashDayRules.Day(i.InvoiceDate))?.Regime);
        }
        return i;
    }

    private static SupplierInvoiceLine ImportInvoiceLine(ImpLineCost l, Dictionary<Guid, long> unitGoods)
    {
        return new SupplierInvoiceLine(l.ProductId, l.QuantityMilli, unitGoods[l.ProductId], 0, l.ValueMinor, 0L, l.ValueMinor);
    }

    /// <summary>
    /// Checks run in a fixed order: import permission, purchases permission and stock availability,
    /// then the request, the lock and the version and state of the dossier.
    /// </summary>
    private async Task<(ImpFileView, Guid)> UnreceiveImportAsync(IUnitOfWork tx, Scope scope, ImpStateChange request, CancellationToken ct)
    {
        DemandImports(scope);
        scope.Demand(Permission.PurchasesManage);
        await RequireImportsStockAsync(tx, ct);
        if (request is null || request.Id == Guid.Empty)
        {
            throw new RuleException("INVALID_IMPORT", "Dossier invalide. / ملف غير صالح.", 422);
        }
        var reason = ImpReceiveRules.Reason(request.Reason);
        // The dossier is locked before it is loaded, so two concurrent unreceive requests take
        // turns and the second then fails the version check.
        await tx.LockAsync("import:" + request.Id.ToString(), ct);
        var file = await ImpLoadAsync(tx, request.Id, true, ct);
        if (file.Version != request.ExpectedVersion)
        {
            throw new RuleException("VERSION_CONFLICT", "Le dossier a changé entre-temps. Rechargez la page. / تغير الملف في الأثناء. أعد تحميل الصفحة.", 409);
        }
        if (file.State != "received" || file.Received is null)
        {
            throw new RuleException("IMPORT_STATE", "Ce dossier n’est pas entré en stock. / هذا الملف لم يدخل المخزون.", 409);
        }
        var who = await WhoAsync(tx, scope, ct);
        var note = "Dossier " + file.Number + " : " + reason;
        // The cancel note is cut to 240 characters; e.g. a 300-character note keeps its first 240.
        var cancel = new DocCancel(_timeProvider.GetUtcNow(), scope.UserId, who, note.Length > 240 ? note.Substring(0, 240) : note, null, null);
        var received = file.Received;
        // Payments and invoices already cancelled, and orders already marked Cancelled, are
        // skipped, so a partly undone dossier can still be unreceived.
        foreach (var debt in received.Debts)
        {
            if (debt.PaymentId is Guid paymentId)
            {
                var payment = await Pcu(tx).SupplierPaymentAsync(paymentId, false, ct);
                if (payment is not null && payment.Cancel is null)
                {
                    await CancelSupplierPaymentAsync(tx, scope, paymentId, cancel, ct);
                }
            }
            var invoice = await tx.SupplierInvoiceAsync(debt.InvoiceId, false, ct);
            if (invoice is not null && invoice.Status != "Cancelled")
            {
                await CancelSupplierInvoiceAsync(tx, debt.InvoiceId, cancel, ct);
            }
            // Debts tied to an order other than the dossier's own order cancel that order here;
            // the main order is cancelled only after the receipt is reversed.
            if (debt.OrderId != received.OrderId)
            {
                var other = await tx.PurchaseOrderAsync(debt.OrderId, true, ct);
                if (other is not null && other.Status != "Cancelled")
                {
                    await tx.UpdatePurchaseOrderAsync(other with { Status = "Cancelled", Version = other.Version + 1 }, other.Version, ct);
                }
            }
        }
        await ReverseCoreAsync(tx, scope, new ReversePurchaseReceipt(received.ReceiptId, cancel.Reason), ct);
        var order = await tx.PurchaseOrderAsync(received.OrderId, true, ct);
        if (order is not null && order.Status != "Cancelled")
        {
            await tx.UpdatePurchaseOrderAsync(order with { Status = "Cancelled", Version = order.Version + 1 }, order.Version, ct);
        }
        // The save uses the loaded version as the expected one, which matches the version the
        // request was checked against.
        var updated = ImpReceiveRules.MarkUnreceived(file, file.Version, reason, cancel.At, scope.UserId, who);
        await tx.SaveImpFileAsync(updated, file.Version, ct);
        return (await ImpViewAsync(tx, updated, ct), updated.Id);
    }

    private async Task<(InterfaceState, Guid)> SetOwnInterfaceChoiceAsync(IUnitOfWork tx, Scope scope, IEnumerable<Guid> builtIns, string choice, CancellationToken ct)
    {
        // A null choice removes the entry for the caller, and any other value overwrites it.
        var written = await UiWriteAsync(tx, scope, builtIns, doc =>
        {
            if (choice == null)
            {
                doc.Users.Remove(scope.UserId);
                return;
            }
            doc.Users[scope.UserId] = choice;
        }, ct);
        return (UiState(scope.UserId, written), scope.UserId);
    }

    private async Task<(InterfaceAdmin, Guid)> SetUserInterfaceChoiceAsync(IUnitOfWork tx, Scope scope, IEnumerable<Guid> builtIns, InterfaceUserChoice request, string choice, CancellationToken ct)
    {
        // Only accounts in the list from UiAccountsAsync can be changed; any other id is rejected
        // with a 404 before anything is written.
        if (!(await UiAccountsAsync(tx, scope, builtIns, ct)).Contains(request.UserId))
        {
            throw new RuleException("UNKNOWN_USER", "Compte inconnu. / حساب غير معروف.", 404);
        }
        var written = await UiWriteAsync(tx, scope, builtIns, doc =>
        {
            if (choice == null)
            {
                doc.Users.Remove(request.UserId);
                return;
            }
            doc.Users[request.UserId] = choice;
        }, ct);
        return (new InterfaceAdmin(written.Item1, written.Item2, written.Item3), request.UserId);
    }
}
