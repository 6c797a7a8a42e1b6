using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Dossier vue with the VAT decision resolved for the file's arrival day (a static mode ignores the day).</summary>
    private async Task<ImpFileView> ImpViewAsync(IUnitOfWork tx, ImpFile f, CancellationToken ct)
    {
        (bool vat, string regime) = await ImpVatAsync(tx, f.Day, ct);
        // Products missing from the catalogue are simply absent from the cost map.
        Dictionary<Guid, long> costs = [];
        foreach (Guid p in f.Lines.Select(l => l.ProductId).Distinct())
        {
            Product? d = await tx.ProductAsync(p, false, ct);
            if (d is not null) costs[p] = d.CostMinor;
        }
        bool frozen = f.State is "computed" or "received";
        // Once a file is computed or received, its stored result and its own VatInCost flag are
        // shown, so a later change to the regime table never rewrites a frozen dossier. Open or
        // cancelled files are recomputed live with today's regime decision for their day.
        ImpResult result = frozen && f.Result is not null ? f.Result : ImpRules.Compute(f, vat);
        bool withVat = frozen && f.Result is not null ? f.Result.VatInCost : vat;
        return new(f, result, withVat, regime, costs);
    }

    /// <summary>Binds a form's lines to the catalogue: the typed reference/name/unit are display-only, the product id is
    /// the truth (a line may have been built from a catalogue search).</summary>
    private static async Task<SaveImpFile> ImpCatalogAsync(IUnitOfWork tx, SaveImpFile r, CancellationToken ct)
    {
        // Null or empty line lists pass through unchanged, leaving the rules to reject them.
        if (r.Lines is not { Count: > 0 }) return r;
        List<ImpLine> lines = [];
        foreach (ImpLine l in r.Lines)
        {
            Product? p = await tx.ProductAsync(l.ProductId, false, ct);
            if (p is null) throw new RuleException("IMPORT_PRODUCT_MISSING", $"Article introuvable dans le catalogue : « {l.Name} ». Retirez la ligne et choisissez-le de nouveau. / المادة غير موجودة في الكتالوج: « {l.Name} ». احذف السطر واخترها من جديد.", 422);
            // Reference, name and unit are always taken from the catalogue, so a stale form cannot
            // store outdated labels.
            lines.Add(l with { Reference = p.Reference, Name = p.Name, Unit = p.Unit });
        }
        return r with { Lines = lines };
    }

    private static ImpListRow ImpRow(ImpFile f, bool vat)
    {
        // A stored result is preferred whatever the state, so list totals match what was last
        // computed.
        ImpResult r = f.Result ?? ImpRules.Compute(f, vat);
        return new(f.Id, f.Number, f.Day, f.State, f.SupplierName, f.Currency, r.GoodsForeign, r.TotalMinor, r.Coefficient, f.Lines.Count, f.Container, f.D10);
    }

    /// <summary>Import files for the Imports screen, optionally in a day-key window (<paramref name="from"/> and
    /// <paramref name="to"/>), each row with the VAT decision of its own day.</summary>
    public async Task<ImpListView> ImportsAsync(Scope scope, DateOnly? from, DateOnly? to, CancellationToken ct = default)
    {
        DemandImports(scope);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        // A result of (false, false) means imports are not installed, and (true, false) means they
        // are installed but switched off. Both return no rows.
        if (!await tx.ImportsReadyAsync(ct)) return new(false, false, []);
        if (!await ImportsEnabledAsync(tx, ct)) return new(true, false, []);
        IReadOnlyList<FiscalRegimeEntry> regimes = await tx.FiscalRegimesAsync(ct);
        IReadOnlyList<ImpFile> files = await tx.ImpFilesAsync(from, to, ct);
        // Each row resolves the regime in force on its own day. When no regime applies, NoVat
        // receives null.
        return new(true, true, [.. files.Select(f => ImpRow(f, FiscalRules.NoVat(FiscalRules.RegimeAt(regimes, f.Day)?.Regime)))]);
    }

    public async Task<ImpFileView> ImportAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        DemandImports(scope);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireImportsAsync(tx, ct);
        return await ImpViewAsync(tx, await ImpLoadAsync(tx, id, false, ct), ct);
    }

    /// <summary>What the landing cost of a dossier’s current lines would be: the stored rules are pure, so the form
    /// gets its result without saving. Today’s catalogue references, names and units overwrite the typed ones.</summary>
    public async Task<ImpResult> ImportPreviewAsync(Scope scope, SaveImpFile request, CancellationToken ct = default)
    {
        DemandImports(scope);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireImportsAsync(tx, ct);
        DateOnly today = CashDayRules.Day(_timeProvider.GetUtcNow());
        // The preview builds a throwaway file with version 0, no previous state and a fixed
        // placeholder number. Nothing is saved and no counter is consumed.
        ImpFile f = ImpRules.Save(await ImpCatalogAsync(tx, request, ct) with { ExpectedVersion = 0 }, null, "IMP-APERCU", today, _timeProvider.GetUtcNow(), scope.UserId);
        return ImpRules.Compute(f, (await ImpVatAsync(tx, f.Day, ct)).NoVat);
    }

    public async Task<ImpFileView> SaveImportAsync(Scope scope, Guid commandId, SaveImpFile request, CancellationToken ct = default)
        => (await SaveImpFileAsync(scope, request, ct)).Item1;

    public async Task<ImpFileView> ComputeImportAsync(Scope scope, Guid commandId, ImpStateChange request, CancellationToken ct = default)
        => (await ImpComputeVatAsync(scope, request, ct)).File;

    public async Task<ImpFileView> ReopenImportAsync(Scope scope, Guid commandId, ImpStateChange request, CancellationToken ct = default)
        => (await ImpReopenAsync(scope, request, ct)).File;

    public async Task<ImpFileView> CancelImportAsync(Scope scope, Guid commandId, ImpStateChange request, CancellationToken ct = default)
        => (await ImpCancelAsync(scope, request, ct)).File;

    /// <summary>
    /// The fee line uses a fixed id so every dossier's charges post against the same catalogue
    /// entry.
    /// </summary>
    private static Product ImpFeeProduct() => new(
        ImpFeeProductId, "FRAIS-IMPORT", "Frais d’importation / مصاريف الاستيراد", "forfait", false, 0, 0, 0, 1, [],
        new("Frais d’importation", null, null, null), null, null, true, null, null, null, null, null);

    /// <summary>Stock entry of import dossiers: lines entering stock, a second debt line under the dossier's provider and
    /// one debt line per charge under that charge's payee — one receipt, each layer its own accountable debt.</summary>
    private async Task RequireImportsStockAsync(IUnitOfWork tx, CancellationToken ct)
    {
        await RequireImportsAsync(tx, ct);
        // The 409 error signals that the stock-entry schema is not installed, even though imports
        // themselves are enabled.
        if (!await tx.ImportsStockReadyAsync(ct)) throw new RuleException("IMPORTS_STOCK_NOT_INSTALLED", "L’entrée en stock des dossiers s’installe avec la mise à jour (étape --init-imports). / إدخال الملفات إلى المخزون يُثبّت مع التحديث (المرحلة --init-imports).", 409);
    }

    /// <summary>A profit document the import dossier owns — refused from plain save, void, convert and cancel. Matters
    /// only on EXISTING installs: on a fresh one, pointing a brand-new voucher at an id that points at a dossier is
    /// indistinguishable from repointing it, and re-pointing is the ownership leak being closed. Checked before
    /// <c>Disposition</c> because a voucher's disposition reads its lines, which an import-owned voucher no longer has.</summary>
    internal static async Task RefuseImportDocumentAsync(IUnitOfWork tx, Guid documentId, CancellationToken ct)
    {
        // Documents with an empty id, and installs without imports, skip the lookup entirely. A
        // null owner means the document is free to edit.
        if (documentId == Guid.Empty || !await tx.ImportsReadyAsync(ct)) return;
        string? owner = await tx.ImpNumberOfDocumentAsync(documentId, ct);
        if (owner is not null) throw new RuleException("IMPORT_DOCUMENT", $"Ce document a été créé par le dossier d’importation {owner} : annulez-le depuis le dossier (« Annuler l’entrée en stock »). / أنشأ هذه الوثيقة ملف الاستيراد {owner}: ألغها من الملف (« إلغاء الإدخال إلى المخزون »).", 409);
    }

    private async Task<ImpAnalysis> ImpAnalyzeAsync(IUnitOfWork tx, ImpFile f, ReceiveImport req, CancellationToken ct)
    {
        ImpResult r = f.Result ?? ImpRules.Compute(f, (await ImpVatAsync(tx, f.Day, ct)).NoVat);
        List<ImpIssue> issues = ImpReceiveRules.FileIssues(f, r);
        (List<ImpDebtPlan> debts, List<ImpIssue> plan) = ImpReceiveRules.Plan(f, r, req, CashDayRules.Day(_timeProvider.GetUtcNow()));
        issues.AddRange(plan);
        void Block(string code, string fr, string ar) => issues.Add(new(code, "block", fr, ar, null, null));
        Dictionary<string, ImpLink> links = new(StringComparer.Ordinal);
        // A null link, a blank key or a key sent twice rejects the whole request rather than
        // silently keeping one of them.
        foreach (ImpLink v in req.Links ?? Array.Empty<ImpLink>())
        {
            if (v is null || string.IsNullOrWhiteSpace(v.Key) || !links.TryAdd(v.Key, v))
                throw new RuleException("INVALID_REQUEST", "Fournisseur en double dans la demande. / مورد مكرر في الطلب.", 422);
        }
        Supplier[] suppliers = [.. await tx.SuppliersAsync(ct)];
        List<ImpParty> parties = [];
        foreach (ImpDebtPlan d in debts)
        {
            // The "supplier" key maps to the dossier's provider, and a "charge:" key maps to the
            // payee of the charge with that key. Any other key, such as duties, starts unlinked.
            Guid? sid = d.Key == "supplier" ? f.SupplierId
                : d.Key.StartsWith("charge:", StringComparison.Ordinal) ? f.Charges.FirstOrDefault(c => ImpReceiveRules.ChargeKey(c.Id) == d.Key)?.SupplierId
                : null;
            ImpLink? link = links.GetValueOrDefault(d.Key);
            Supplier? matched = null;
            bool create = false;
            // Precedence runs as follows: an explicit supplier id in the link, then an explicit
            // create request, then the supplier stored on the file or charge, then the duties
            // default. An explicit id that does not exist fails the whole request with 404 instead
            // of becoming a block.
            if (link?.SupplierId is { } sid2)
                matched = suppliers.FirstOrDefault(s => s.Id == sid2) ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            else if (link?.Create == true) create = true;
            else if (sid is { } sid3) matched = suppliers.FirstOrDefault(s => s.Id == sid3);
            // Douanes par défaut : la fiche créée pour les droits à l'import est réutilisée d'un achat à l'autre,
            // pour que son solde – le vrai état du compte Douane – reste visible.
            if (matched is null && !create && d.Key == "duties")
            {
                // The duties default is matched by normalised name among active suppliers only.
                // When none exists, one is proposed for creation, so the same customs account is
                // reused every time.
                matched = suppliers.FirstOrDefault(s => s.Active && Rules.Normalize(s.Name) == Rules.Normalize(DutiesSupplierName));
                create = matched is null;
            }
            string name = d.Key == "supplier" ? f.SupplierName : d.Party;
            if (create && string.IsNullOrWhiteSpace(name)) Block("IMP_PARTY_NAME", "Un prestataire sans nom ne peut pas être créé : choisissez un fournisseur.", "لا يمكن إنشاء مقدم خدمة بلا اسم: اختر موردا.");
            if (matched is null && !create) Block("IMP_PARTY", $"Reliez « {name} » à un fournisseur de Evsaria (choisir ou créer).", $"اربط « {name} » بمورد في دوليسوفت (اختيار أو إنشاء).");
            // A name already held by an active fiche signals BEFORE the write: creating a second one
            // would fragment the provider's ledger (the form refuses too — this cross-checks stale clients).
            if (create && !string.IsNullOrWhiteSpace(name) && suppliers.Any(s => s.Active && Rules.Normalize(s.Name) == Rules.Normalize(name)))
                issues.Add(new("IMP_SAME_NAME", "warn", $"Un fournisseur « {name} » existe déjà : choisissez-le plutôt que d’en créer un deuxième.", $"المورد « {name} » موجود مسبقا: اختره بدل إنشاء مورد ثان.", null, null));
            if (matched is not null && !matched.Active) Block("SUPPLIER_INACTIVE", $"Le fournisseur {matched.Name} est archivé : réactivez sa fiche.", $"المورد {matched.Name} مؤرشف: أعد تفعيل بطاقته.");
            // Hints are computed only when no supplier has been matched.
            parties.Add(new(d.Key, name, matched?.Id, matched?.Name, create, matched is not null ? (IReadOnlyList<ImpSupplierHint>)[] : Hints(suppliers, name)));
        }
        // Invoice numbers are the warranty against keying an invoice twice.
        Dictionary<Guid, HashSet<string>> invoicesBySupplier = [];
        // The parties list is built in the same order as debts, one entry per debt, so index i
        // refers to the same debt in both lists.
        for (int i = 0; i < debts.Count; i++)
        {
            Guid? sid = parties[i].SupplierId;
            // A supplier that is still to be created has no id, so it is keyed by its normalised
            // name. Two new invoices to the same typed name can then still collide.
            string key = sid?.ToString() ?? "new:" + Rules.Normalize(parties[i].Name);
            if (sid is { } s && !invoicesBySupplier.ContainsKey(s))
                invoicesBySupplier[s] = [.. (await tx.SupplierInvoicesAsync(s, ct)).Where(x => x.Status != "Cancelled").Select(x => Rules.Normalize(x.Number))];
            if (sid is { } found && invoicesBySupplier[found].Contains(Rules.Normalize(debts[i].Number)))
                Block("IMP_INVOICE_EXISTS", $"La facture « {debts[i].Number} » de {parties[i].SupplierName} est déjà enregistrée : changez le numéro.", $"الفاتورة « {debts[i].Number} » لـ {parties[i].SupplierName} مسجلة مسبقا: غيّر الرقم.");
            // Only earlier debts are compared, so a repeated pair is flagged once, on the later
            // debt.
            if (debts.Take(i).Select((d, k) => (d, k)).Any(p => p.d.Number == debts[i].Number && (parties[p.k].SupplierId?.ToString() ?? "new:" + Rules.Normalize(parties[p.k].Name)) == key))
                Block("IMP_INVOICE_TWICE", $"Deux factures « {debts[i].Number} » pour le même fournisseur : changez un des numéros.", $"فاتورتان « {debts[i].Number} » لنفس المورد: غيّر أحد الرقمين.");
        }
        List<ImpStockRow> stock = [];
        string method = (await tx.StockSettingsAsync(ct)).CostMethod;
        foreach (ImpLineCost l in r.Lines)
        {
            Product? p = await tx.ProductAsync(l.ProductId, false, ct);
            // A missing product produces a block and no stock row, so the stock list can be
            // shorter than the result lines.
            if (p is null) { Block("ARTICLE_NOT_FOUND", $"« {l.Name} » n’existe plus dans le catalogue.", $"« {l.Name} » لم تعد موجودة في الكتالوج."); continue; }
            if (p.Archived) Block("ARTICLE_ARCHIVED", $"« {p.Name} » est archivé : réactivez-le dans Articles.", $"« {p.Name} » مؤرشفة: أعد تفعيلها في المواد.");
            if (!p.TrackStock) Block("SERVICE_STOCK", $"« {p.Name} » est une prestation : elle n’entre pas en stock.", $"« {p.Name} » خدمة: لا تدخل المخزون.");
            // Serial and lot checks run only where those features are installed. Products tracked
            // either way must be received through purchases instead.
            if (await tx.SerialsReadyAsync(ct) && (await tx.SerialProductAsync(p.Id, ct))?.Enabled == true)
                Block("IMP_SERIALS", $"« {p.Name} » est suivi par numéros de série : faites sa réception depuis Achat.", $"« {p.Name} » متابعة بالأرقام التسلسلية: استلمها من الشراء.");
            if (await tx.LotsReadyAsync(ct) && await tx.LotTrackedAsync(p.Id, ct))
                Block("IMP_LOTS", $"« {p.Name} » est suivi par lots : faites sa réception depuis Achat (les lots dans le dossier viendront plus tard).", $"« {p.Name} » متابعة بالحصص: استلمها من الشراء (الحصص في الملف لاحقا).");
            // The quantity on hand is read before this receipt, which is what the weighted cost
            // needs.
            long before = (await tx.StockBalanceAsync(p.Id, ct)).QuantityMilli;
            // A zero or negative unit cost keeps the product's current cost. The "Last" method
            // takes the import cost as it is, and any other method averages it with the current
            // cost, weighted by the quantity on hand before the entry.
            long future = l.UnitCostMinor <= 0 ? p.CostMinor : method == "Last" ? l.UnitCostMinor : StockSettingsRules.WeightedCost(before, p.CostMinor, l.QuantityMilli, l.UnitCostMinor);
            stock.Add(new(p.Id, p.Reference, p.Name, p.Unit, l.QuantityMilli, l.UnitCostMinor, before, p.CostMinor, future));
        }
        return new(parties, stock, debts, issues);
    }

    /// <summary>Up to five active fiches that look like a typed provider name (contains it or is contained in it):
    /// the form pre-selects one instead of inviting a duplicate.</summary>
    private static IReadOnlyList<ImpSupplierHint> Hints(IEnumerable<Supplier> all, string name)
    {
        string n = Rules.Normalize(name);
        // Names shorter than two characters after normalisation give no hints.
        if (n.Length < 2) return [];
        string first = n.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? n;
        // The && binds tighter than ||, so a fiche name contained in the typed name counts only
        // when it is at least three characters long. Matching on the first word also requires that
        // word to be at least three characters. Exact matches sort first, then the rest by name,
        // with at most five hints.
        return [.. all.Where(s => s.Active).Select(s => (s, k: Rules.Normalize(s.Name))).Where(x => x.k == n || x.k.Contains(n) || n.Contains(x.k) && x.k.Length >= 3 || first.Length >= 3 && x.k.Split(' ').Contains(first)).OrderBy(x => x.k == n ? 0 : 1).ThenBy(x => x.s.Name).Take(5).Select(x => new ImpSupplierHint(x.s.Id, x.s.Code, x.s.Name))];
    }
}
