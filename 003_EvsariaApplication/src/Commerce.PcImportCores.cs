/*
 * Handles parts-counter work in Commerce: importing a supplier's price rows into the catalogue,
 * special orders, deposits on returned old parts (consignes) with their core stock, warranties,
 * and a read-only back-office stock view. Each command runs its body through ExecuteAsync with a
 * permission, the command id and an event name, and receives a unit of work tx. Documents are
 * written with SaveDocAsync, which takes the new version and the expected previous version. Core
 * stock is one document under CoresId: CoresAsync reads it, Bump computes new counts and
 * SaveCoresAsync writes it, and the consigne actions "back" and "delete" both go through these
 * three steps.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public Task<PcImportResult> ApplyPcImportAsync(Scope scope, Guid commandId, ApplyPcImport request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Catalogue, commandId, PcImp, request, async tx =>
        {
            // Trade documents and the wholesale catalogue must both be available before the import
            // touches anything.
            await RequireTradeDocsAsync(tx, ct);
            await RequireCatalogueGrosAsync(tx, ct);
            var sup = await tx.SupplierAsync(request.SupplierId, false, ct)
                ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            // A null Rows list is treated as empty, and rows marked "err" are dropped. If nothing
            // is left, the whole import is refused with 422.
            var rows = (request.Rows ?? []).Where(h => h.Status != "err").ToArray();
            if (rows.Length == 0) throw new RuleException("NOTHING", "Aucune ligne sélectionnée. / لم يحدد أي سطر.", 422);
            // Both collections are locked before they are read. The in-memory extras and equivs
            // lists are then kept in step with every document saved below, so later rows in the
            // same import see earlier additions.
            await tx.LockAsync(PcArt, ct); await tx.LockAsync(PcEq, ct);
            var extras = await DocsAsync<PcArticleExtra>(tx, PcArt, ct);
            var equivs = await DocsAsync<PcEquiv>(tx, PcEq, ct);
            var grid = await tx.BoGrosProductsAsync(ct);
            // Finds the highest numeric suffix among existing "CP-" references. "CP-0042" gives
            // 42, a suffix that does not parse counts as 0, and no such references gives 0. Each
            // created article then takes the next number.
            int used = grid.Select(t => t.Product.Reference).Where(r => r.StartsWith("CP-"))
                .Select(r => int.TryParse(r[3..], out var s) ? s : 0).DefaultIfEmpty(0).Max();
            int upd = 0, cre = 0, eqn = 0, skip = 0, nMatch = 0, nEquiv = 0, sheets = 0;
            var at = _timeProvider.GetUtcNow();
            foreach (var row in rows)
            {
                // Rows with a zero or negative price are counted as skipped before Rules.Money
                // validates the amount.
                if (row.PriceMinor <= 0) { skip++; continue; }
                Rules.Money(row.PriceMinor);
                var brand = Brand(row.SupplierRef, sup);
                string? reference = null;
                Guid pid;
                // When a row already points at a product, the product is locked and loaded. The
                // row is counted as an equivalent or a direct match according to its status, and
                // no new article is created.
                if (row.ProductId is { } pid0)
                {
                    pid = pid0;
                    await tx.LockAsync("product:" + pid0, ct);
                    var p = await tx.ProductAsync(pid0, true, ct)
                        ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                    reference = p.Reference;
                    if (row.Status == "equiv") nEquiv++; else nMatch++;
                    // Rounds the price to a whole multiple of 100 minor units, using decimal
                    // midpoint-to-even. 123456 gives 123500, 12350 gives 12400 and 12250 gives
                    // 12200. The cost is only rewritten when UpdateCosts is set and the value
                    // differs, with an optimistic check on p.Version.
                    var cost = (long)Math.Round(row.PriceMinor / 100m) * 100;
                    if (request.UpdateCosts && p.CostMinor != cost)
                    { await tx.UpdateProductAsync(p with { CostMinor = cost, Version = p.Version + 1 }, p.Version, ct); upd++; }
                }
                else
                {
                    // The new article gets a fresh id and the next CP number. The buy price is
                    // rounded the same way as above.
                    pid = Guid.NewGuid();
                    used++;
                    var buy = (long)Math.Round(row.PriceMinor / 100m) * 100;
                    // The retail price is the supplier price plus 45 percent, rounded up to a
                    // multiple of 5000. 123456 × 1.45 = 179011.2, divided by 5000 is 35.80, which
                    // rounds up to 36 and gives 180000.
                    var retail = (long)Math.Ceiling(row.PriceMinor * 1.45m / 5000m) * 5000;
                    var name = Rules.Text(row.Name, "Désignation", 120);
                    // Without an OEM value, the supplier reference with the brand removed is used.
                    // If an existing article sheet already carries the same normalized OEM, the
                    // row is skipped instead of creating a duplicate.
                    var oem = string.IsNullOrWhiteSpace(row.Oem) ? RefWithoutBrand(row.SupplierRef) : row.Oem.Trim();
                    if (extras.Any(p => PcRules.Norm(p.Oem) == PcRules.Norm(oem))) { skip++; continue; }
                    await ApplySheetAsync(tx, scope, new ProductSheet(pid, 0, $"CP-{used:0000}", name, retail, buy,
                        1900, [], new ProductClassification(Fam(name)), [], null, "pièce", true), null, ct);
                    // Links the new product to the supplier with the raw supplier price and the
                    // supplier reference, which is limited to 40 characters.
                    await tx.SaveWholesaleInfoAsync(CatalogueGrosRules.Info(pid, new WholesaleInfoInput(null, brand, 0, 0L, null, null, null, [
                        new ProductSupplierLink(sup.Id, Rules.Text(row.SupplierRef, "Réf.", 40), row.PriceMinor, null, true)], null, null), 1, at, scope.UserId), 0, ct);
                    var extra = new PcArticleExtra(pid, 1, oem, null, []);
                    await SaveDocAsync(tx, PcArt, pid, 1, extra, 0, ct); extras.Add(extra);
                    cre++;
                }
                // Matched products may have no article sheet yet. One is created from the product
                // reference, or from the supplier reference when reference is null, and counted in
                // sheets.
                var currentExtra = extras.FirstOrDefault(t => t.Id == pid)!;
                if (currentExtra is null)
                {
                    currentExtra = new PcArticleExtra(pid, 1, Rules.Text(reference ?? row.SupplierRef, "Référence OEM", 60), null, []);
                    await SaveDocAsync(tx, PcArt, pid, 1, currentExtra, 0, ct); extras.Add(currentExtra); sheets++;
                }
                // équivalent : référence fournisseur distincte de l'OEM deviendra équiv. commercial
                if (!equivs.Any(u => PcRules.Norm(u.Ref) == PcRules.Norm(RefWithoutBrand(row.SupplierRef)) || PcRules.Norm(u.Ref) == PcRules.Norm(row.SupplierRef))
                    && PcRules.Norm(row.SupplierRef) != PcRules.Norm(currentExtra.Oem))
                {
                    // Brands matching the pattern are tagged "pm" and all others "adapt".
                    var e = new PcEquiv(Guid.NewGuid(), 1, currentExtra.Oem, brand, RefWithoutBrand(row.SupplierRef),
                        Regex.IsMatch(brand, @"Valeo|Bosch|NGK|KYB|Gates|SNVI") ? "pm" : "adapt", null);
                    await SaveDocAsync(tx, PcEq, e.Id, 1, e, 0, ct); equivs.Add(e); eqn++;
                }
            }
            var id = request.Id;
            // The import record gets its own IMP number. It stores the match, equivalent and
            // created counts, while the returned result also reports updates, equivalences, skips
            // and sheets.
            var number = await NextNumberAsync(tx, PcImp, "IMP", ct);
            var imp = new PcImport(id, 1, number, Today(), sup.Id, request.Lines, nMatch, nEquiv, cre);
            await SaveDocAsync(tx, PcImp, imp.Id, 1, imp, 0, ct);
            return (new PcImportResult(imp, upd, cre, eqn, skip, sheets), imp.Id);
        }, ct);

    /// <summary>
    /// All special-order validation and persistence is handled by SpecialOrderSave.
    /// </summary>
    public Task<PcSpecial> SavePcSpecialAsync(Scope scope, Guid commandId, PcSpecial request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "pc.special.saved", request,
            tx => new SpecialOrderSave { request = request, ct = ct, commerce = this, scope = scope }.SaveAsync(tx), ct);

    public Task<PcSpecial> PcSpecialActionAsync(Scope scope, Guid commandId, PcSpecialAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "pc.special." + request?.Action, request,
            tx => ApplyPcSpecialActionAsync(tx, scope, request, ct), ct);

    private async Task<PcCores> CoresAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // When no core document exists yet, a version-0 default is returned with a zero count for
        // every type in PcRules.Types and no shipments.
        var c = await DocAsync<PcCores>(tx, PcCore, CoresId, true, ct);
        return c ?? new(CoresId, 0, PcRules.Types.ToDictionary(t => t, _ => 0), []);
    }

    private static async Task SaveCoresAsync(IUnitOfWork tx, PcCores c, IReadOnlyDictionary<string, int> stock,
        IReadOnlyList<PcCoreShip> ships, CancellationToken ct)
    {
        // Writes version c.Version + 1 and expects c.Version, so a document changed by another
        // caller in the meantime fails the save.
        var next = c with { Stock = stock, Ships = ships, Version = c.Version + 1 };
        await SaveDocAsync(tx, PcCore, CoresId, next.Version, next, c.Version, ct);
    }

    /// <summary>
    /// Builds a fresh dictionary over PcRules.Types only, so keys outside that list are not carried
    /// over. The type must be one of PcRules.Types, otherwise the indexer throws
    /// KeyNotFoundException. Counts are clamped at zero: a stock of 0 bumped by -1 stays 0.
    /// </summary>
    private static Dictionary<string, int> Bump(PcCores c, string type, int d)
    {
        var stock = PcRules.Types.ToDictionary(t => t, t => c.Stock.TryGetValue(t, out var v) ? v : 0);
        stock[type] = Math.Max(0, stock[type] + d);
        return stock;
    }

    public Task<PcConsigne> SavePcConsigneAsync(Scope scope, Guid commandId, PcConsigne request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "pc.consigne.saved", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var id = request.Id;
            var c = await DocAsync<PcConsigne>(tx, PcCons, id, true, ct) ?? throw new RuleException("NOT_FOUND", "Consigne introuvable. / الكفالة غير موجودة.", 404);
            // The client must send the version it loaded, otherwise the save is refused with 409.
            if (c.Version != request.Version) throw new RuleException("VERSION_CONFLICT", "Cette consigne a été modifiée entre-temps. Rechargez la page. / عدلت هذه الكفالة في الأثناء. أعد تحميل الصفحة.", 409);
            // The status moves only through PcConsigneActionAsync, so a refunded deposit cannot be
            // set back to due and refunded again.
            if (request.Status != c.Status) throw new RuleException("STATUS_BY_ACTION",
                "Carcasse rendue ou consigne facturée : utilisez les boutons « Rendue » ou « Facturer ». / القطعة القديمة أعيدت أو الكفالة فوترت: استعمل زري « أعيدت » أو « فوترة ».", 409);
            // All other fields are taken from the request, and the version is advanced by one.
            var next = request with { Version = c.Version + 1 };
            await SaveDocAsync(tx, PcCons, id, next.Version, next, c.Version, ct);
            return (next, id);
        }, ct);

    public Task<PcConsigne> PcConsigneActionAsync(Scope scope, Guid commandId, PcConsigneAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "pc.consigne." + request?.Action, request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var today = Today();
            var c = await DocAsync<PcConsigne>(tx, PcCons, request.Id, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Consigne introuvable. / الكفالة غير موجودة.", 404);
            // Every action checks the version the client expects before changing anything.
            if (c.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Cette consigne a été modifiée entre-temps. Rechargez la page. / عدلت هذه الكفالة في الأثناء. أعد تحميل الصفحة.", 409);
            PcConsigne next;
            switch (request.Action)
            {
                case "back":
                    // A returned part moves the deposit from due to rendue. It adds one to core
                    // stock for that type and records a cash withdrawal for the deposit amount as
                    // the refund.
                    if (c.Status != "due") throw new RuleException("STATE", "Consigne déjà soldée. / الكفالة مسددة مسبقا.", 409);
                    next = c with { Status = "rendue", Back = today };
                    var cr = await CoresAsync(tx, ct);
                    await SaveCoresAsync(tx, cr, Bump(cr, c.Type, 1), cr.Ships, ct);
                    await CashMoveAsync(tx, scope, "Withdrawal", c.AmountMinor, "Remboursement consigne " + c.Number, ct);
                    break;
                case "bill":
                    if (c.Status != "due") throw new RuleException("STATE", "Consigne déjà soldée. / الكفالة مسددة مسبقا.", 409);
                    // Billing is allowed only once the due date is strictly past. A deposit due
                    // today cannot be billed yet.
                    if (c.Due >= today) throw new RuleException("NOT_DUE", "Échéance pas encore dépassée. / الاستحقاق لم يحل بعد.", 409);
                    next = c with { Status = "facturee" };
                    break;
                case "delete":
                    // Deleting a deposit whose part was already returned takes that part back out
                    // of core stock before the document is removed. The deleted document is
                    // returned unchanged.
                    if (c.Status == "rendue")
                    {
                        var crc = await CoresAsync(tx, ct);
                        await SaveCoresAsync(tx, crc, Bump(crc, c.Type, -1), crc.Ships, ct);
                    }
                    await tx.DeleteTradeDocAsync(PcCons, c.Id, c.Version, ct);
                    return (c, c.Id);
                default: throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422);
            }
            next = next with { Version = c.Version + 1 };
            await SaveDocAsync(tx, PcCons, next.Id, next.Version, next, c.Version, ct);
            return (next, next.Id);
        }, ct);

    public Task<PcCores> ReturnPcCoresAsync(Scope scope, Guid commandId, PcCoreReturn request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Cashier, commandId, "pc.cores.returned", request, tx => ReturnCoresAsync(tx, request, ct), ct);

    public Task<PcWarranty> SavePcWarrantyAsync(Scope scope, Guid commandId, PcWarranty request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Cashier, commandId, "pc.warranty.saved", request, tx => SaveWarrantyAsync(tx, request, ct), ct);

    public Task<PcWarranty> PcWarrantyActionAsync(Scope scope, Guid commandId, PcWarrantyAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Cashier, commandId, "pc.warranty." + request?.Action, request,
            tx => ApplyPcWarrantyActionAsync(tx, request.Id, request.ExpectedVersion, request.Action, ct), ct);

    /// <summary>
    /// Builds the back-office stock screen from one read transaction and writes nothing.
    /// </summary>
    public async Task<BoStockData> BoStockAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var now = _timeProvider.GetUtcNow();
        var suppliers = await tx.AllSuppliersAsync(ct);
        var orders = await tx.PurchaseOrdersAsync(ct);
        var receipts = await tx.BoReceiptsAsync(now.AddDays(-90), KioskMax, ct);
        var due = await tx.BoSupplierDueAsync(ct);
        var open = orders.Where(o => o.Status is "Ordered" or "PartiallyReceived").ToArray();
        var drafts = await tx.PurchaseDraftsAsync(ct);

        // Each supplier's total is the value received over the last 90 days, counting at most
        // KioskMax receipts. Each line is worth unit cost × received thousandths / 1000, so a cost
        // of 2500 with 1500 received gives 3750. The open count adds purchase drafts to orders
        // that are ordered or partly received.
        var bo = suppliers.Select(s => new BoSupplier(s,
            receipts.Where(r => r.Receipt.SupplierId == s.Id)
                .Sum(r => r.Receipt.Lines.Sum(l => Rules.Round(l.UnitCostMinor * l.ReceivedMilli / 1000m))),
            due.GetValueOrDefault(s.Id),
            open.Count(o => o.SupplierId == s.Id) + drafts.Count(d => d.SupplierId == s.Id)))
            .ToArray();
        // Shows the HaLinksMax most recent orders plus every open order, and removes duplicates by
        // id.
        var shown = orders.OrderByDescending(o => o.OrderedAt).Take(HaLinksMax).Concat(open).DistinctBy(o => o.Id).ToArray();
        var received = await tx.BoReceivedByOrderAsync(shown.Select(o => o.Id).ToArray(), ct);
        // Recent receipts cover the last 366 days, limited to 40, and each carries its value
        // computed the same way.
        var rec = (await tx.BoReceiptsAsync(now.AddDays(-366), 40, ct)).Select(r =>
            new BoReceipt(r.Receipt, r.OrderNumber, r.SupplierName, r.Receipt.Lines.Sum(l => Rules.Round(l.UnitCostMinor * l.ReceivedMilli / 1000m)))).ToArray();
        // Orders with no receipts get an empty received map instead of being left out.
        var ordersUi = shown.Select(o => new BoOrder(o,
            received.TryGetValue(o.Id, out var got) ? got : new Dictionary<Guid, long>())).ToArray();
        var prods = await tx.BoStockProductsAsync(ct);
        var lots = await tx.LotsReadyAsync(ct);
        return new BoStockData(true, bo, ordersUi, drafts, rec, prods, lots);
    }

}
