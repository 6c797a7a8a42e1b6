/*
 * Runs sales and stock back-office commands inside `InTransactionAsync`, each taking the caller's
 * `Scope` and returning the saved record with its id. Resolving a stock regularization checks the
 * decision, locks the record and checks its version, and for a reversal may write an issue
 * document before saving the new status. Cancelling a stocktake closes it with its progress
 * recomputed from the stored lines. Two static helpers build stocktake line views and the
 * dashboard's day-bound watch lists.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public Task<(SalesCancellation Cancellation, Guid Id)> CancelCustomerAsync(CancelCustomerDelivery request, Scope scope, CancellationToken ct) => InTransactionAsync(scope, async (tx) =>
    {
        // The core method does all the work in the shared transaction; this wrapper only pairs its
        // result with its id.
        var made = await CancelCustomerDeliveryCoreAsync(tx, scope, request, ct);
        return (made, made.Id);
    }, ct);

    public Task<(StockRegularization Regularization, Guid Id)> ResolveStockRegularizationAsync(ResolveStockRegularization request, Scope scope, CancellationToken ct) => InTransactionAsync(scope, async (IUnitOfWork tx) =>
    {
        // This runs before any null check, so a null request reaches it with `Guid.Empty` as the
        // id.
        await HaLocalGuardNativeResolveAsync(tx, request?.Id ?? Guid.Empty, ct);
        if (request == null || !StockOverrideRules.Decisions.Contains(request.Decision)) throw new RuleException("INVALID_DECISION", "Choisissez : garder l'entrée de stock, l'annuler, ou clore sans mouvement. / اختر: الإبقاء على دخول المخزون، أو إلغاؤه، أو الغلق بدون حركة.", 422);
        // The row is read locked, so a competing resolution waits here and then fails the version
        // check below.
        var r = await tx.StockRegularizationAsync(request.Id, locked: true, ct) ?? throw new RuleException("NOT_FOUND", "Régularisation introuvable. / التسوية غير موجودة.", 404);
        // Both a stale version and a record no longer `Open` map to one 409, so an already
        // resolved regularization cannot be resolved twice.
        if (r.Version != request.ExpectedVersion || r.Status != "Open") throw new RuleException("VERSION_CONFLICT", "Cette régularisation a déjà été traitée. Rechargez la page. / تمت معالجة هذه التسوية مسبقا. أعد تحميل الصفحة.", 409);
        // A blank note is stored as null rather than passed through `Rules.Text`.
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Remarque", 240);
        var at = clock.GetUtcNow();
        Guid? reversalId = null;
        if (request.Decision == "Reverse")
        {
            // The product is locked too, so the balance read next cannot shift before the issue
            // document is written.
            var product = await tx.ProductAsync(r.ProductId, locked: true, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
            var balance = await tx.StockBalanceAsync(product.Id, ct);
            // Whatever was counted since the overdraw settled the cell for good: a re-issue now would
            // empty it under the inventory. The operator takes the right exit — keep or close.
            var counted = (await tx.BoMovementsAsync(r.At, product.Id, 500, ct)).Movements.Any(m => m.At > r.At && StockOverrideRules.CountKinds.Contains(m.Kind));
            // Only movements strictly after the regularization's own time count; one at exactly
            // `r.At` does not block the reversal.
            if (counted) throw new RuleException("STOCK_COUNTED_SINCE", $"Un inventaire de « {product.Name} » a été saisi après cette vente : le stock est déjà juste. Choisissez « Garder » ou « Clore sans mouvement ». / أُدخل جرد لـ « {product.Name} » بعد هذا البيع: المخزون صحيح مسبقا. اختر « الإبقاء » أو « الغلق بدون حركة ».", 409);
            // The main warehouse on hand — the count the gap was settled against; the other warehouse's
            // own stock is never the operator's business here and never part of this figure.
            var main = balance.QuantityMilli;
            // When warehouses are not ready the secondary figure is zero and the whole balance is
            // treated as held; e.g. a balance of 5000 with 2000 in the secondary warehouse gives
            // 3000 held.
            var secondary = await tx.WarehousesReadyAsync(ct) ? await tx.SecondaryWarehouseQuantityAsync(product.Id, ct) : 0;
            var heldMilli = main - secondary;
            // With 3000 held and 3500 missing the reversal is refused; with 3500 or more it goes
            // ahead.
            if (heldMilli < r.MissingMilli) throw new RuleException("INSUFFICIENT_STOCK", $"Le stock du dépôt principal pour « {product.Name} » ({StockOverrideRules.Qty(heldMilli, product.Unit)}) est inférieur aux {StockOverrideRules.Qty(r.MissingMilli, product.Unit)} à retirer. Saisissez d'abord la réception de la marchandise, puis annulez la régularisation. / مخزون المستودع الرئيسي لـ « {product.Name} » ({StockOverrideRules.Qty(heldMilli, product.Unit)}) أقل من {StockOverrideRules.Qty(r.MissingMilli, product.Unit)} المطلوب سحبها. أدخل أولا استلام السلعة، ثم ألغ التسوية.", 409);
            // The line's target quantity is the full balance less the missing amount, e.g. 5000 −
            // 3000 = 2000, not the main-warehouse figure checked above.
            var document = new StockDocument(Guid.NewGuid(), "Issue", at, scope.UserId, scope.DeviceId, $"Annulation de la régularisation caisse (vente {r.SaleNumber}) : réception saisie{(note == null ? "" : " — " + note)}", [StockRules.Line(product, balance, balance.QuantityMilli - r.MissingMilli)]);
            await WriteStockDocumentAsync(tx, document, ct);
            // Only a reversal records a document id; Keep and Close leave it null.
            reversalId = document.Id;
        }
        r = r with
        {
            Version = r.Version + 1,
            Status = request.Decision == "Keep" ? "Kept" : request.Decision == "Close" ? "Closed" : "Reversed",
            Note = note,
            ResolvedAt = at,
            ResolvedBy = scope.UserId,
            ReversalDocumentId = reversalId,
        };
        // The expected version the client sent is passed to the update, so the version check is
        // repeated at write time.
        await tx.UpdateStockRegularizationAsync(r, request.ExpectedVersion, ct);
        return (r, request.Id);
    }, ct);

    private static IReadOnlyList<StocktakeLineView> View(IEnumerable<StocktakeLine> lines, Scope scope, IReadOnlyDictionary<Guid, string[]> barcodes, bool showExpected, bool manager, IReadOnlyDictionary<Guid, long> current) => lines.Select(l =>
    {
        // Products with no barcodes get an empty array, and products absent from `current` get a
        // null current quantity rather than zero.
        var view = StocktakeRules.View(l, barcodes.GetValueOrDefault(l.ProductId) ?? [], showExpected, manager, current.TryGetValue(l.ProductId, out var q) ? q : null);
        // An assistant's working list shows no system figure at all (not the zero a null would paint).
        return view with { PreparedCount = scope.Can(Permission.PrepareStocktakes) ? l.PreparedCount : null };
    }).ToList();

    public Task<(Stocktake Stocktake, Guid Id)> CancelStocktakeAsync(CloseStocktake request, Scope scope, string who, CancellationToken ct) => InTransactionAsync(scope, async (IUnitOfWork tx) =>
    {
        await RequireStocktakesAsync(tx, ct);
        // A missing request and an empty id are rejected alike, before the reason is validated.
        if (request == null || request.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Inventaire requis. / الجرد مطلوب.", 422);
        var reason = Rules.Text(request.Reason, "Motif de l’annulation", 240);
        var held = await OpenStocktakeAsync(tx, request, ct);
        // Cancelled is a clean close, and a cancellation saves NO lines: a line-replacing Update
        // would erase the damaged choices with the counts still on disk.
        var goneClean = held with
        {
            Version = held.Version + 1,
            Status = "Cancelled",
            ClosedAt = clock.GetUtcNow(),
            ClosedBy = scope.UserId,
            ClosedByName = who,
            CancelReason = reason,
            Result = StocktakeRules.Progress(await tx.StocktakeLinesAsync(held.Id, ct), true),
        };
        await tx.SaveStocktakeAsync(goneClean, ct);
        return (goneClean, goneClean.Id);
    }, ct);

    /// <summary>The dashboard's day-bound watch lists, each read against the operating day.</summary>
    private static (List<Promotion> Running, List<PcConsigne> ConsignesDue, List<ElTicket> TicketsLate, List<ElDelivery> DeliveriesDue, List<ElContract> ContractsBehind, List<SvLeave> Off, List<SvAppt> ApptsTomorrow, List<SvCarnet> CarnetsExpiring, List<Lot> ExpiringSoon) Watch(DateOnly day, IEnumerable<Promotion> promotions, IEnumerable<PcConsigne> consignes, IEnumerable<ElTicket> tickets, IEnumerable<ElDelivery> deliveries, IEnumerable<ElContract> contracts, IEnumerable<SvLeave> leaves, IEnumerable<SvAppt> appts, IEnumerable<SvCarnet> carnets, IEnumerable<Lot> lots, IEnumerable<Guid> freshProducts)
    {
        // `tomorrow` is used only by the appointment list.
        var tomorrow = day.AddDays(1);
        // A running offer per product, its own [from..to] window.
        var running = promotions.Where(p => PromotionRules.Running(p, day)).ToList();
        // A received consignment still sitting in the caisse's deferred queue.
        var pending = consignes.Where(x => x.Status == "due" && x.Due < day).ToList();
        // Repair tickets still mid-bench and past their announced date.
        var late = tickets.Where(t => t.Status is "recu" or "diag" or "piece" && t.Due < day).ToList();
        // Deliveries of this day still to trip.
        var due = deliveries.Where(x => x.Date == day && x.Status is "prevu" or "encours").ToList();
        // Service contracts behind their own billing schedule.
        var billed = contracts.Where(c => (c.Sched ?? []).Any(s => s.Due < day && s.Paid < s.Amt)).ToList();
        // Both leave bounds are inclusive, so a leave starting or ending on the day is listed.
        var off = leaves.Where(l => l.From <= day && l.To >= day).ToList();
        // Only confirmed appointments for the next day whose `Rem` flag is still false are kept.
        var rendezVous = appts.Where(x => x.Date == tomorrow && x.Status == "ok" && !x.Rem).ToList();
        // Carnets with uses left and expiry from the day through 30 days later are listed; expiry
        // at day number +30 is in, +31 is out, and past expiry is out.
        var expiringCarnets = carnets.Where(c => c.Used.Count < c.Total && c.Exp >= day && c.Exp.DayNumber - day.DayNumber <= 30).ToList();
        List<Lot> expiring;
        {
            // The product ids become a set once, so each lot check is a hash lookup.
            var fresh = freshProducts.ToHashSet();
            // Lots already past expiry also pass, as long as stock remains and the product is in
            // the fresh set.
            expiring = lots.Where(l => l.RemainingMilli > 0 && fresh.Contains(l.ProductId) && l.ExpiryDate is { } x && x <= day.AddDays(1)).ToList();
        }
        return (running, pending, late, due, billed, off, rendezVous, expiringCarnets, expiring);
    }
}
