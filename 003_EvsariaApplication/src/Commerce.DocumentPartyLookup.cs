/*
 * Works out which customer or supplier a commerce document belongs to, picks the POS pricing mode
 * from today's fiscal regime, and builds a preview of an "el" contract with its schedule.
 * DocumentPartyAsync maps each recognised document type to its party, reading a linked order or
 * quote through the unit of work when the document holds only a reference, and recurses into
 * corrections, native results and selected nested properties. All three methods read through the
 * IUnitOfWork the caller passes in.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Numerics;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using Evsaria.Core;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Returns Known=false when the object is not recognised; when Known is true, at most one of
    /// Customer and Supplier is set. depth only limits the reflective probing near the end of the
    /// switch.
    /// </summary>
    private async Task<(bool Known, Guid? Customer, Guid? Supplier)> DocumentPartyAsync(IUnitOfWork tx, object main, CancellationToken ct, int depth = 0)
    {
        switch (main)
        {
            case Sale s:
                return (
                    true, s.CustomerId, null
                );
            case Quote q:
                return (
                    true, q.CustomerId, null
                );
            case CustomerOrder o:
                return (
                    true, o.CustomerId, null
                );
            case CustomerDelivery delivery:
                return (
                    true, delivery.CustomerId, null
                );
            case CustomerOrderProgress progress:
                return (
                    true, progress.Order.CustomerId, null
                );
            case CustomerCredit credit:
                return (
                    true, credit.CustomerId, null
                );
            case CustomerReturn ret:
                return (
                    true, ret.CustomerId, null
                );
            case PosReturn posReturn:
                return (
                    true, posReturn.CustomerId, null
                );
            case TicketInvoice invoice:
                return (
                    true, invoice.CustomerId, null
                );
            case PurchaseOrder po:
                return (
                    true, null, po.SupplierId
                );
            case PurchaseReceipt grn:
                return (
                    true, null, grn.SupplierId
                );
            case SupplierInvoice invoice:
                return (
                    true, null, invoice.SupplierId
                );
            case SupplierReturn ret:
                return (
                    true, null, ret.SupplierId
                );
            case SupplierCredit credit:
                return (
                    true, null, credit.SupplierId
                );
            // A reorder draft is recognised but carries no party, so it returns Known with both
            // ids null.
            case ReorderOrdersResult draft:
                return (
                    true, null, null
                );
            // A request without a linked purchase order does not match here and falls through to
            // the reflective probe below; if the linked order cannot be loaded, Supplier is null
            // but Known stays true.
            case PurchaseRequest request when request.PurchaseOrderId is { } orderId:
                return (
                    true, null, (await tx.PurchaseOrderAsync(orderId, false, ct))?.SupplierId
                );
            case SalesDocumentCorrection correction:
                return await DocumentPartyAsync(tx, correction.Document, ct, depth + 1);
            // An empty OrderId sends the correction to the quote-based case that follows.
            case SalesChainCorrection correction when correction.OrderId != Guid.Empty:
                var sold = await tx.CustomerOrderAsync(correction.OrderId, false, ct);
                return (
                    true, sold?.CustomerId, null
                );
            case SalesChainCorrection correction:
                // Uses QuoteId when present and falls back to ReplacementId otherwise.
                var quote = await tx.QuoteAsync(correction.QuoteId ?? correction.ReplacementId, false, ct);
                return (
                    true, quote?.CustomerId, null
                );
            case Proforma proforma:
                var linked = await tx.QuoteAsync(proforma.QuoteId, false, ct);
                return (
                    true, linked?.CustomerId, null
                );
            case SalesDocumentResult result:
                var saleOrder = await tx.CustomerOrderAsync(result.OrderId, false, ct);
                return (
                    true, saleOrder?.CustomerId, null
                );
            case PurchaseDocumentResult result:
                var purchaseOrder = await tx.PurchaseOrderAsync(result.OrderId, false, ct);
                return (
                    true, null, purchaseOrder?.SupplierId
                );
            case IHabillementPosNativeResult native:
            {
                return await DocumentPartyAsync(
                    tx,
                    native.NativeObject,
                    ct,
                    depth + 1
                );
            }
            // Only objects reached at depth 0 or 1 are probed. The named properties are tried in
            // order and the first one that resolves wins. For example, a wrapper at depth 0 whose
            // Sale property holds a Sale resolves at depth 1 to that sale's customer.
            case not null when depth < 2:
                foreach (var name in new[] { "Sale", "Receipt", "Invoice", "Order", "Credit" })
                {
                    var nested = main.GetType().GetProperty(name);
                    // Indexers are skipped because GetValue with no index arguments cannot read
                    // them.
                    if (nested is null || nested.GetIndexParameters().Length != 0) continue;
                    // A null property value matches no case, so it reaches default and returns
                    // Known=false, and the loop moves on to the next name.
                    var found = await DocumentPartyAsync(tx, nested.GetValue(main)!, ct, depth + 1);
                    if (found.Known) return found;
                }
                return (
                    false, null, null
                );
            default:
                return (
                    false, null, null
                );
        }
    }

    private async Task<PosPricing> PricingAsync(IUnitOfWork tx, CancellationToken ct)
    {
        var pricing = await tx.PosPricingAsync(ct);
        // Until fiscal setup is ready, the stored pricing is returned unchanged.
        if (!await tx.FiscalReadyAsync(ct)) return pricing;
        var regime = FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), Today(_timeProvider))?.Regime;
        // The mode is only corrected when it contradicts the regime. A no-VAT regime with Mode
        // "final" becomes "exempt", and a VAT regime with Mode "exempt" becomes "final". Every
        // other combination is returned as stored.
        return regime is null
            ? pricing
            : FiscalRules.NoVat(regime) && pricing.Mode != "exempt"
                ? pricing with { Mode = "exempt" }
                : !FiscalRules.NoVat(regime) && pricing.Mode == "exempt"
                    ? pricing with { Mode = "final" }
                    : pricing;
    }

    private async Task<JsonElement> ElPreviewAsync(IUnitOfWork tx, JsonElement e, Guid id)
    {
        var input = ElRules.ContractFields(R<ElContract>(e));
        var current = await ElCurAsync<ElContract>(
            tx,
            "el.contract",
            id
        );
        // Once any installment has a paid amount, the stored financial terms and schedule override
        // the submitted ones, so a preview cannot change a contract that is already being paid.
        if (current is not null && (current.Sched ?? Array.Empty<ElInst>()).Sum(s => s.Paid) > 0)
            return J(input with { Number = current.Number, Price = current.Price, Deposit = current.Deposit, Months = current.Months, Rate = current.Rate, Monthly = current.Monthly, Start = current.Start, Sched = current.Sched });
        // keepRate is true for a new contract, or when the stored schedule total differs from
        // Monthly times Months. For example, Monthly 100 over 12 months with installments summing
        // to 1200 gives false.
        var keepRate = current is null || (current.Sched ?? Array.Empty<ElInst>()).Sum(s => s.Amt) != current.Monthly * current.Months;
        var sched = ElRules.Schedule(
            input.Price,
            input.Deposit,
            input.Months,
            input.Start,
            out var rate,
            out var monthly,
            keepRate
        );
        // An existing contract keeps its number; only a new one is given a generated number with
        // the "ECH-" prefix.
        input = input with
        {
            Number = current?.Number ?? await ElNumberAsync<ElContract>(
                tx,
                "el.contract",
                "ECH-",
                x => x.Number,
                1040
            ),
            Rate = rate,
            Monthly = monthly,
            Sched = sched,
        };
        ElRules.Financing(input);
        return J(input);
    }
}
