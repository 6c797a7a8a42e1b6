// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy, written on another ticket-invoice model (PriceMode/TaxRegime/AccountingMode); built: forwards to Commerce.TicketInvoicing's InvoiceTicketsAsync:242
    /// <summary>Facture de tickets regroupés (n° numérique dédié). Chaque ticket ne peut être
    /// inclus que dans une seule facture active à la fois.</summary>
    public Task<TicketInvoice> CreateTicketInvoiceAsync(Scope scope, Guid commandId,
        CreateTicketInvoice request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.CreateSales, commandId, "ticket.invoiced", request, async tx =>
        {
            // Counting distinct ids means a request listing the same sale twice, such as [A, A],
            // counts as 1 and is refused with 422 before any lock is taken or any customer is
            // read.
            if (request.SaleIds.Distinct().Count() < 2)
                throw new RuleException("TOO_FEW", "Au moins deux tickets sont nécessaires. / يلزم ورقتان على الأقل.", 422);
            // The named "ticket-invoice" lock is taken before pricing and numbering, so two ticket
            // invoices cannot be built in the same transaction window at once.
            await tx.LockAsync("ticket-invoice", ct);
            var customer = await tx.CustomerAsync(request.CustomerId, ct)
                ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // Only the literal "TtcAuto" mode is priced through PriceTicketsAutoAsync, which also
            // receives the tax regime; every other mode passes PriceMode to PriceTicketsAsync.
            // Both give net, tax, per-rate totals and ok, the value stored on the invoice.
            var (net, tax, byRate, ok) = request.PriceMode == "TtcAuto"
                ? await PriceTicketsAutoAsync(tx, request.SaleIds, request.TaxRegime, ct)
                : await PriceTicketsAsync(tx, request.SaleIds, request.PriceMode, ct);
            var allowCR = request.AccountingMode == AccountingMode.CashRegister;
            // The credit limit is checked against net alone, before tax is added.
            CustomerCredit.Enforce(tx, customer, net, request.OverrideCreditLimit);
            // The number comes from the "TICKET-INVOICE" series for the current UTC year of the
            // injected clock.
            var number = await tx.NextDocumentNumberAsync("TICKET-INVOICE", cok.GetUtcNow().Year, ct);
            var ticket = new TicketInvoice(Guid.NewGuid(), number, customer.Id, customer.Name, ok,
                net, tax, net + tax, request.AccountingMode, allowCR);
            await tx.SaveTicketInvoiceAsync(ticket, ct);
            await tx.AuditAsync($"ticket-invoice.created {number} {ok.Length}", ticket.Id, ct);
            var journalReference = $"Ticket {number}";
            var date = cok.GetUtcNow();
            // The journal account and aged-balance name depend on the mode. CashRegister posts to
            // the cash-register profile's counter sales account with no customer name. Any other
            // mode uses the profile from the customer's SalesMode and the customer's book, and
            // passes the customer name.
            var id = await AddAutomaticJournalAsync(tx, "SALES", date,
                request.AccountingMode == AccountingMode.CashRegister
                    ? ProfileAccount(AccountingProfiles.CashRegister, "7111-Ventes au comptoir")
                    : ProfileAccount(AccountingProfiles.FromText(customer.Details?.SalesMode),
                        AccountingBook.Customer(customer)),
                ticket.Id, journalReference, ticket.Total, null, $"Client : {customer.Name}",
                request.AccountingMode == AccountingMode.CashRegister ? "CashRegister" : "CustomerFiles", false,
                customerAgedName: request.AccountingMode == AccountingMode.CashRegister ? null : customer.Name,
                ct);
            // With zero tax no tax line is written, and the journal holds only the header and the
            // closing line for the total.
            if (tax > 0)
            {
                var rates = (IEnumerable<TaxRateTotal>)(byRate ?? []);
                // The per-rate split applies only to the France regime with TTC pricing. The
                // dictionary maps each rate in basis points to its tax code, and fiscal then
                // yields account and amount pairs for each rate's net and tax.
                var fiscal = request.TaxRegime == TaxRegime.France
                    && request.PriceMode == Core.PriceMode.TTC
                    ? await FrenchTaxIdsAsync(tx, rates.Select(total => total.TaxBps), ct,
                        rates.ToDictionary(total => total.TaxBps, total => total.TaxCode))
                    : null;
                if (fiscal is not null)
                    foreach (var total in rates)
                    {
                        foreach (var (sub, amount) in fiscal(total.TaxBps, total.NetMinor, total.TaxMinor))
                            await AddAccountingLineAsync(tx, id, sub.Account, 0, amount, null, ct);
                    }
                else
                {
                    // Otherwise all tax goes to one 4457 account, "NORM" for France and "STD" for
                    // other regimes. The profile follows the request mode, falling back to the
                    // customer's SalesMode when the request gives none.
                    var tvaSuffix = request.TaxRegime == TaxRegime.France ? "NORM" : "STD";
                    await AddAccountingLineAsync(tx, id,
                        ProfileAccount((request.AccountingMode ?? customer.Details?.SalesMode) == AccountingMode.CashRegister
                            ? AccountingProfiles.CashRegister : AccountingProfiles.CustomerFiles, $"4457-TVA-{tvaSuffix}"),
                        0, tax, "TVA collectée", ct);
                }
            }
            // The closing line carries ticket.Total in the other amount column from the tax lines,
            // on the cash register account or the customer's book.
            await AddAccountingLineAsync(tx, id,
                request.AccountingMode == AccountingMode.CashRegister
                ? CashRegisterAccount(request.CashRegisterReference) : AccountingBook.Customer(customer), ticket.Total, 0,
                $"Client : {customer.Name}", ct);
            return (ticket, ticket.Id);
        }, ct);
}
