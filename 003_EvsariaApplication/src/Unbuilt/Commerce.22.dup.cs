// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.22.cs (built copy: DocumentPartyAsync in Commerce.165.cs):193
    private async Task<(bool Found, Guid? CustomerId, Guid? SupplierId)> DocumentPartyAsync(
        IUnitOfWork tx, object result, CancellationToken ct, int depth = 0)
    {
        // The depth limit stops the nested dispatch lookups from recursing forever.
        if (depth > 5) return (false, null, null);
        switch (result)
        {
            case Sale sale: return (true, sale.CustomerId, null);
            case Refund refund:
                if (refund.ReturnId is { } returnId &&
                    await tx.ReturnAsync(returnId, ct) is { } pairedSale) return (true, pairedSale.CustomerId, null);
                return (false, null, null);
            case CustomerReceipt receipt: return (true, receipt.CustomerId, null);
            case SupplierPayment payment: return (true, null, payment.SupplierId);
            case Return returns: return (true, returns.CustomerId, null);
            case Writeoff: return (true, null, null);
            case CustomerOrder order: return (true, order.CustomerId, null);
            case CustomerDelivery delivery: return (true, delivery.CustomerId, null);
            case PurchaseOrder order: return (true, null, order.SupplierId);
            case Quote quote: return (true, quote.CustomerId, null);
            case TimeOff timeOff: return (true, null, timeOff.SupplierId);
            case ProductLot lot: return (true, null, lot.SupplierId);
            case OngoingPurchase purchase: return (true, null, purchase.SupplierId);
            case OngoingPurchaseDispatch purchase:
                var b = await DocumentPartyAsync(tx, purchase.Purchase, ct, depth + 1);
                var d = purchase.Deliveries ?? [];
                // A dispatch keeps the purchase's supplier only when every delivery has that same
                // supplier. A mixed dispatch gives no party.
                if (b.Found && (b.SupplierId is not { } one || d.All(x => x.SupplierId == one))) return b;
                return (false, null, null);
            case ReorderOrdersResult orders:
                var products = await tx.ProductsAsync(ct);
                var ids = orders.Orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct();
                Guid? one2 = null;
                foreach (var id in ids)
                {
                    var supplier = products.FirstOrDefault(x => x.Id == id)?.PreferredSupplierId;
                    // A reorder names a supplier only if every product has the same preferred
                    // supplier. One product with no supplier, or with a different one, gives no
                    // party.
                    if (supplier is null || one2 is not null && one2 != supplier) return (false, null, null);
                    one2 = supplier;
                }
                return (true, null, one2);
            case PurchaseRequest request:
                var lines = new List<PurchaseRequestLine>(request.Lines);
                if (request.Fulfillments is { Count: > 0 } rounds) lines.AddRange(rounds.SelectMany(round => round.Lines));
                var requests = lines.Select(l => l.AcceptedSupplierId).Where(x => x is not null).Cast<Guid>().Distinct().ToArray();
                // A purchase request counts its accepted suppliers across its own lines and all
                // fulfilment rounds. It names a party only when exactly one distinct supplier is
                // found.
                return requests.Length == 1 ? (true, null, requests[0]) : (false, null, null);
            default: return (false, null, null);
        }
    }

    // from second copy on another numbering model (request.Settings); built: runs Commerce.119's SaveNumberingAsync:268
    public Task<DocumentNumberingView> ChangeDocumentNumberingAsync(Scope scope, Guid commandId,
        ChangeDocumentNumbering request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageSettings, commandId, "numbering.changed", request, async tx =>
        {
            var at = cok.GetUtcNow();
            if (!await tx.NumberingReadyAsync(ct))
                throw new RuleException("NUMBERING_NOT_INSTALLED", "Applications ordered.sql, 86.sql, 110.sql puis 117.sql. / ordered.sql و86.sql و110.sql و117.sql.", 409);
            // The caller must send back the version it read. The save below also fails on a
            // concurrent write, so the conflict is reported both before and after the reset work.
            if (request.ExpectedVersion != request.Settings.Version) throw new RuleException("CONFLICT", "Paramètres changés. Relisez-les. / تغيرت الإعدادات.", 409);
            // Turning ReleaseNumbers on or off needs the fiscal right and a reason under the DV
            // wording. Any other change needs the same right and a reason under the CC wording. So
            // every numbering change needs ManageFiscal on top of ManageSettings.
            if (request.ReleaseNumbers ^ (await tx.DocumentNumberingAsync(ct)).ReleaseNumbers)
                RequireSkipRight(scope, request, "DV", "le déblocage des numéros ou le réemploi d’un numéro libre", "فك الحجز أو إعادة استعمال الرقم الحر");
            else RequireSkipRight(scope, request, "CC", "modifier le prochain numéro", "تغيير الرقم الموالي");
            var year = AlgYear(at);
            foreach (var (kind, _, _) in DocumentNumbers.Kinds)
            {
                var format = DocumentNumbers.For(request.Settings, kind);
                // The yearly scope is skipped when the format's period for this year is not zero;
                // the all-time scope (0) is always checked. Whenever the stored next number
                // differs from the new start number, a RESET marker is claimed for that kind and
                // scope.
                foreach (var numberScope in new[] { year, 0 })
                    if (numberScope != 0 && DocumentNumbers.Period(format, year) != 0) continue;
                    else if (await tx.NumberingNextAsync(kind, numberScope, year, ct) != format.StartNumber)
                        await tx.ClaimFiscalNumberAsync(kind, "RESET:" + kind + ":" + numberScope, ct);
            }
            // The version goes up by exactly one from the expected value. A false return means
            // another writer saved first, and a 409 is raised.
            if (!await tx.SaveDocumentNumberingAsync(request.Settings with { Version = request.ExpectedVersion + 1, UpdatedAt = at }, ct))
                throw new RuleException("CONFLICT", "Paramètres changés. Relisez-les. / تغيرت الإعدادات.", 409);
            var value = await ViewAsync(tx, year, ct);
            await tx.AddCommandAsync(commandId, "numbering.changed", value, at, value.Version, ct);
            await tx.AuditAsync("numbering.changed", new { value.Version }, ct);
            return (value, Guid.Empty);
        }, ct);

    // from Commerce.22:RequireIssueClockAsync (historical-book form: DocumentIssue.History/RegisteredAt/PerformedAt/Book, BusinessClock, HistoricalBook, page tables exist nowhere; built copy keeps the clock lock on Core's DocumentIssue):43
    /// <summary>
    /// Every issue takes the shared clock lock first. Only then are the dates checked against pages
    /// already issued, so two concurrent writers cannot slip past each other's checks.
    /// </summary>
    private static async Task RequireIssueClockAsync(IUnitOfWork tx, DateTimeOffset at,
        DocumentIssue issue, CancellationToken ct)
    {
        // Une date future bloquée à la création pouvait être atteinte par correction :
        // chaque émission crée donc un petit point d'horloge partagé avec l'import des archives.
        await tx.LockAsync("documents:historical-clock:v1", ct);
        // Tout point d'horloge est réservé et serialise l'écriture : un acte de l'ancienne
        // horloge ne peut passer après une date antérieure à elle que l'instance aurait
        // considérée possible.
        if (issue.History)
        {
            // For a historical entry, the registration date may not be later than the issue time,
            // and the operation date may not be later than the registration date.
            if (issue.RegisteredAt is { } registration
                && !BusinessClock.AcceptsNotAfter(registration, at))
                throw new RuleException("TIME_GO_BACK",
                    "Une date d’enregistrement ne peut remonter sous une opération déjà réservée ou horodatée. / لا يمكن خفض تاريخ القيد تحت عملية محجوزة أو مؤرخة.");
            if (issue.PerformedAt is { } performed
                && !BusinessClock.AcceptsNotAfter(performed, issue.RegisteredAt))
                throw new RuleException("TIME_GO_BACK",
                    "La date d’opération ne peut dépasser l’enregistrement ou remonter sous une opération déjà réservée ou horodatée. / لا يمكن لتاريخ العملية أن يتجاوز القيد أو ينخفض تحت عملية محجوزة أو مؤرخة.");
            var book = new HistoricalBook(issue.Book);
            if (await tx.HistoricalPageIssuedAfterAsync(book.Fiscal, at, ct))
                throw new RuleException("TIME_GO_BACK",
                    "Une date d’enregistrement ne peut remonter sous une opération déjà réservée ou horodatée. / لا يمكن خفض تاريخ القيد تحت عملية محجوزة أو مؤرخة.");
            if (book.Restrictive && await tx.BarredPageIssuedAfterAsync(at, ct))
                throw new RuleException("TIME_GO_BACK",
                    "Une date d’émission ne peut dépasser ou remonter sous une opération journal déjà réservée ou horodatée. / لا يمكن لتاريخ الإصدار أن يتجاوز أو ينخفض تحت عملية يومية محجوزة أو مؤرخة.");
        }
        else
        {
            // For a current entry, a missing operation date defaults to the issue time. A date
            // more than MaxFutureSkew after the issue time is refused with 422.
            var performedAt = issue.PerformedAt is { } dated ? BusinessClock.Normalize(dated) : at;
            if (performedAt > at + BusinessClock.MaxFutureSkew)
                throw new RuleException("TIME_TOO_FAR",
                    "Saisie archivée : la date mentionnée est trop tardive. Opérations courantes : aujourd’hui.", 422);
        }
        // The page checks also run for current entries, not only for historical ones.
        var pageBook = new HistoricalBook(issue.Book);
        if (await tx.HistoricalPageIssuedAfterAsync(pageBook.Fiscal, at, ct))
            throw new RuleException("TIME_GO_BACK",
                "Une date d’enregistrement ne peut remonter sous une opération déjà réservée ou horodatée. / لا يمكن خفض تاريخ القيد تحت عملية محجوزة أو مؤرخة.");
        if (pageBook.Restrictive && await tx.BarredPageIssuedAfterAsync(at, ct))
            throw new RuleException("TIME_GO_BACK",
                "Une date d’émission ne peut dépasser ou remonter sous une opération journal déjà réservée ou horodatée. / لا يمكن لتاريخ الإصدار أن يتجاوز أو ينخفض تحت عملية يومية محجوزة أو مؤرخة.");
    }
}
