/*
 * Records a partner's opening balance inside the caller's unit of work, and returns without
 * writing when OpeningThereAsync finds an existing one. Customers get a posted basket, a one-line
 * sale whose totals all equal the amount, a "ticket" chain entry and a single-instalment schedule.
 * Suppliers get the opening product if it is missing, then either a new received order with an
 * unpaid invoice, or a rewrite of both when the invoice already exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Module Commerce : ventes (tickets), encaissements, ordres de fabrication, composition.</summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Le solde initial d'un partenaire, inscrit une seule fois : pour un client, une vente postée
    /// sur le produit neutre avec son panier et son échéancier ; pour un fournisseur, une commande
    /// reçue et sa facture impayée, créées ou remises à la date d'ouverture.
    /// </summary>
    private async Task PostOpeningBalanceAsync(IUnitOfWork tx, bool customers, OpeningPlan op, CancellationToken ct)
    {
        if (await OpeningThereAsync(tx, customers, op.PartnerId, ct) is not null) return;
        var at = OpeningBalanceRules.At(op.On);
        var number = OpeningBalanceRules.Number(op.Code);
        if (customers)
        {
            var product = await CustomerOpeningProductAsync(tx, ct);
            var (_, opening) = await CustomerOpeningAsync(tx, op.PartnerId, ct);
            // The opening count also feeds the ids, and a count above 1 suffixes the number; for
            // example, a count of 3 turns the number into number + "-3".
            if (opening > 1) number += "-" + opening;
            var draftId = GenId("vente", opening, op.PartnerId);
            var basketId = GenId("panier", opening, op.PartnerId);
            // Uses the same quantity, 1000L, as the basket line, and puts op.Minor in the three
            // positions that the Totals below also fill with op.Minor.
            var line = new SaleLine(product.Id, product.Reference, "Solde initial / رصيد افتتاحي",
                product.Unit, 1000L, op.Minor, 0,
                op.Minor, 0, op.Minor, false);
            // The basket is saved before the sale because the sale refers to basketId.
            await tx.SaveDraftAsync(new Draft(basketId, 2, "Posted", op.Name,
                [new BasketLine(product.Id, 1000L, product.Version)],
                op.PartnerId), ct);
            var sale = new Sale(draftId, basketId, number, at, op.Name, "Posted",
                [line], new Totals(op.Minor, 0, op.Minor, 0, 0, 0, op.Minor, 0),
                null, null, op.PartnerId);
            await tx.SaveSaleAsync(sale, ct);
            await ChainSaleAsync(tx, "ticket", sale, ct);
            // The schedule is keyed by draftId, the sale's id, and holds a single instalment for
            // the whole amount, due on op.DueOn.
            await tx.AddCustomerScheduleAsync(new CustomerSchedule(draftId, op.PartnerId, clock.GetUtcNow(),
                0, op.Minor, [new Instalment(op.DueOn, op.Minor)], 0), ct);
        }
        else
        {
            // Creates the product only when it is absent, so the lines below can refer to
            // OpeningProductId.
            if (await tx.ProductAsync(OpeningProductId, false, ct) is null)
                await tx.AddProductAsync(SupplierOpeningProduct(), ct);
            // Both keys are built from a fixed prefix and the partner id only, so the invoice
            // lookup below can find an invoice from an earlier call.
            var serviceId = StableId("solde-initial-commande|" + op.PartnerId);
            var invoiceId = StableId("solde-initial|" + op.PartnerId);
            var line = new SupplierInvoiceLine(OpeningProductId, 1000L, op.Minor, 0,
                op.Minor, 0, op.Minor);
            var invoice = await tx.SupplierInvoiceAsync(invoiceId, true, ct);
            if (invoice is null)
            {
                await tx.AddPurchaseOrderAsync(new PurchaseOrder(serviceId, number, op.PartnerId,
                    op.Name, at, "Received", 1,
                    [SupplierOpeningLine(op.Minor)]), ct);
                await tx.AddSupplierInvoiceAsync(new SupplierInvoice(invoiceId, number, op.PartnerId, serviceId,
                    at, OpeningBalanceRules.At(op.DueOn), "Unpaid", 1, [line], op.Minor), ct);
            }
            else
            {
                // An existing invoice without its order aborts the call with NOT_FOUND (404).
                var service = await tx.PurchaseOrderAsync(serviceId, true, ct)
                    ?? throw new RuleException("NOT_FOUND", "Commande du solde initial introuvable. / طلبية الرصيد الافتتاحي غير موجودة.", 404);
                // Passes the current version as the expected one and stores it plus 1.
                await tx.UpdatePurchaseOrderAsync(service with
                {
                    OrderedAt = at,
                    Lines = [SupplierOpeningLine(op.Minor)],
                    Version = service.Version + 1
                }, service.Version, ct);
                await tx.UpdateSupplierInvoiceAsync(invoice with
                {
                    InvoiceDate = at,
                    DueDate = OpeningBalanceRules.At(op.DueOn),
                    Lines = [line],
                    TotalMinor = op.Minor,
                    Status = "Unpaid",
                    Version = invoice.Version + 1
                }, invoice.Version, ct);
            }
        }

        // Fires on both paths, after all writes for this partner.
        _faults.Hit("after-opening-balance");
    }
}
