/*
 * Receives an import file into stock and books its debts inside one ExecuteAsync transaction tied
 * to the command id. The file is validated, version-checked and analyzed. Each analyzed party is
 * then resolved to a supplier, or a new one is created. A purchase order priced at goods value is
 * built, then received at landed unit cost. Each debt plan gets its own supplier invoice, paid
 * when flagged. Finally the file is marked received through a version-checked save.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>استلام الملف — إدخال إلى المخزون، فواتير الموردين والأداءات. / Réception du dossier : entrée en stock, factures fournisseurs et règlements.</summary>
    public Task<ImpFileView> ReceiveImportAsync(Scope scope, Guid commandId, ReceiveImport request, CancellationToken ct = default)
    {
        DemandImports(scope);
        return ExecuteAsync(scope, Permission.PurchasesReceive, commandId, "imports.received", request, async tx =>
    {
        await RequireImportsStockAsync(tx, ct);
        if (request is null || request.Id == Guid.Empty) throw new RuleException("INVALID_IMPORT", "Dossier invalide. / ملف غير صالح.", 422);
        // The per-file lock serializes concurrent receives of the same file before it is loaded
        // with locked: true.
        await tx.LockAsync("import:" + request.Id, ct);
        ImpFile f = await ImpLoadAsync(tx, request.Id, locked: true, ct);
        // This is an optimistic check. If the client's version is stale, the call fails with 409
        // instead of receiving over someone else's edit.
        if (f.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Le dossier a changé entre-temps. Rechargez la page. / تغير الملف في الأثناء. أعد تحميل الصفحة.", 409);
        ImpAnalysis an = await ImpAnalyzeAsync(tx, f, request, ct);
        // Only error-level issues go into Details, so warnings never block the receipt.
        if (!an.Ok) throw new RuleException("IMPORT_RECEIVE_BLOCKED", "L’entrée en stock est impossible : corrigez les points en rouge. / الإدخال إلى المخزون غير ممكن: صحح النقاط باللون الأحمر.", 409)
            { Details = an.Issues.Where(i => i.Level == "error").ToArray() };
        ImpResult cost = f.Result!;
        DateTimeOffset now = _timeProvider.GetUtcNow();
        string by = await WhoAsync(tx, scope, ct);

        // New suppliers are cached by normalized name, so two parties whose names normalize alike
        // share one supplier. New codes are appended to codes, so later generated codes avoid them
        // too.
        Dictionary<string, Supplier> created = new(StringComparer.Ordinal);
        List<string> codes = [.. (await tx.SuppliersAsync(ct)).Select(s => s.Code)];
        async Task<Supplier> SupplierForAsync(ImpParty p)
        {
            // A party that names an existing supplier reuses it, and fails with 404 if it no
            // longer exists.
            if (p.SupplierId is { } id) return await tx.SupplierAsync(id, false, ct) ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            string key = Rules.Normalize(p.Name);
            if (created.TryGetValue(key, out Supplier? c)) return c;
            string code = ImpReceiveRules.SupplierCode(p.Name, codes);
            codes.Add(code);
            Supplier s = PurchaseRules.Supplier(new(Guid.NewGuid(), code, p.Name, null, null, null));
            await tx.AddSupplierAsync(s, ct);
            created[key] = s;
            return s;
        }
        List<Supplier> parties = [];
        foreach (ImpParty party in an.Parties) parties.Add(await SupplierForAsync(party));
        // Parties line up by index with an.Debts, and the first one owns the goods purchase order.
        Supplier target = parties[0];

        // This is the goods price per whole unit from milli-quantities. For example, a value of
        // 12000 at quantity 3000 gives 4000. A zero quantity yields 0, and a duplicate ProductId
        // makes ToDictionary throw.
        Dictionary<Guid, long> unitGoods = cost.Lines.ToDictionary(l => l.ProductId,
            l => l.QuantityMilli > 0 ? Rules.Round((decimal)l.ValueMinor * 1000 / l.QuantityMilli) : 0L);
        PurchaseOrder order = await BuildPurchaseOrderAsync(tx,
            new(Guid.NewGuid(), target.Id, [.. cost.Lines.Select(l => new NewPurchaseOrderLine(l.ProductId, l.QuantityMilli, unitGoods[l.ProductId], 0))], null), ct);
        // The receipt uses the landed UnitCostMinor, while the order carries the goods-only price.
        PurchaseReceipt rec = await ReceiveCoreAsync(tx, new(order.Id, order.Version, f.Number,
            [.. cost.Lines.Select(l => new ReceiptLine(l.ProductId, l.QuantityMilli, l.UnitCostMinor))]), ct);
        // The order is reloaded because receiving changed it; the in-memory copy is the fallback.
        order = await tx.PurchaseOrderAsync(order.Id, false, ct) ?? order;

        // A null regime is passed on when fiscal setup is not ready.
        IReadOnlyList<FiscalRegimeEntry>? regime = await tx.FiscalReadyAsync(ct) ? await tx.FiscalRegimesAsync(ct) : null;
        List<ImpDebtDoc> debts = [];
        int charges = 0;
        int undone = f.Undone?.Count ?? 0;
        // For example, a file numbered X that was undone twice gets the document X-3.
        string doc = undone > 0 ? $"{f.Number}-{undone + 1}" : f.Number; // المشعبات تجدّد المستند كي لا يلتقي ملفاها
        for (int k = 0; k < an.Debts.Count; k++)
        {
            ImpDebtPlan d = an.Debts[k];
            Supplier s = parties[k];
            SupplierInvoice inv;
            Guid orderId;
            if (d.Key == "supplier")
            {
                SupplierInvoiceLine[] goods = [.. cost.Lines.Select(l => new SupplierInvoiceLine(l.ProductId, l.QuantityMilli, unitGoods[l.ProductId], 0, l.ValueMinor, 0, l.ValueMinor))];
                inv = new SupplierInvoice(Guid.NewGuid(), d.Number, s.Id, order.Id, DayStart(d.Day), DayStart(d.Due), "Unpaid", 1,
                    goods, goods.Sum(x => x.TotalMinor), 0, null, null, null, 0);
                orderId = order.Id;
            }
            else
            {
                // The shared fee product is created on first need.
                if (await tx.ProductAsync(ImpFeeProductId, false, ct) is null) await tx.AddProductAsync(ImpFeeProduct(), ct);
                charges++;
                orderId = Guid.NewGuid();
                string lbl = d.Label + " — " + f.Number;
                if (lbl.Length > HaLinksMax) lbl = lbl[..HaLinksMax];
                // Duties get suffix D, and other fees get F plus the running counter. Because
                // duties also bump that counter, the sequence duties then fee gives -D and -F2. A
                // quantity of 1000 milli is one flat unit.
                await tx.AddPurchaseOrderAsync(new PurchaseOrder(orderId, $"{doc}-{(d.Kind == "duties" ? "D" : "F" + charges)}",
                    s.Id, s.Name, now, "Received", 1, [new(ImpFeeProductId, "FRAIS-IMPORT", lbl, "forfait", 1000, d.NetMinor, d.TaxBps)], null), ct);
                inv = new SupplierInvoice(Guid.NewGuid(), d.Number, s.Id, orderId, DayStart(d.Day), DayStart(d.Due), "Unpaid", 1,
                    [new SupplierInvoiceLine(ImpFeeProductId, 1000, d.NetMinor, d.TaxBps, d.NetMinor, d.VatMinor, d.TotalMinor)], d.TotalMinor, 0, null, null, null, 0);
            }
            inv = ImportInvoiceWithRegime(inv, regime);
            await tx.AddSupplierInvoiceAsync(inv, ct);
            Guid? payId = null;
            // A payment is made only for paid plans with a positive total, and the reference
            // defaults to the file number.
            if (d.Paid && d.TotalMinor > 0) payId = (await PaySupplierCoreAsync(tx, scope,
                new(Guid.NewGuid(), inv.Id, d.TotalMinor, d.Method, d.Reference ?? "Dossier " + f.Number), ct)).Id;
            debts.Add(new(d.Key, s.Id, s.Name, orderId, inv.Id, inv.Number, inv.TotalMinor, payId));
        }
        Dictionary<Guid, Guid> suppliers = [];
        for (int i = 0; i < an.Debts.Count; i++) if (an.Debts[i].Kind == "charge")
            suppliers[Guid.Parse(an.Debts[i].Key["charge:".Length..])] = parties[i].Id;
        ImpFile saved = ImpReceiveRules.MarkReceived(f, f.Version, new(now, by, order.Id, order.Number, rec.Id, rec.Reference, debts),
            target.Id, suppliers, now, scope.UserId);
        // The save is conditional on f.Version, the version loaded under lock.
        await tx.SaveImpFileAsync(saved, f.Version, ct);
        // The id returned alongside the view is the saved file's id.
        return (await ImpViewAsync(tx, saved, ct), saved.Id);
    }, ct);
    }

    /// <summary>Annule la réception d’un dossier (sortie du stock, factures et règlements annulés).</summary>
    public Task<ImpFileView> UnreceiveImportAsync(Scope scope, Guid commandId, ImpStateChange request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.PurchasesManage, commandId, "imports.unreceived", request, tx => UnreceiveImportAsync(tx, scope, request, ct), ct);
}
