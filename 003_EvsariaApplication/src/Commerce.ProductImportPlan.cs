/*
 * Builds a product import plan by walking the rows in file-line order and checking each one
 * against earlier rows (reference and barcode uniqueness) and then against the database (barcode
 * owners, the existing article with that reference, the tax regime, the catalogue ceiling). Each
 * row ends as a creation, an update, an unchanged or ignored line, or a refusal, and every outcome
 * adds exactly one report line. The local functions share the method's lists and counters: Refuse
 * bumps the error count, and RuleFromRowAsync builds stock-minimum rules. Module, regime,
 * readiness and rule lookups are cached in nullable locals so each runs at most once per import.
 * The planned creations, updates and minimum rules go back to the caller in an ImportPlan together
 * with the counted ImportResult.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>The commercial document side of the application.</summary>
public sealed partial class Commerce
{
    /// <summary>Checks every row of a product import against the file itself and the database, and plans
    /// the articles to create and to update, the stock minimums to record and one report line per row.</summary>
    private async Task<ImportPlan> PlanImportAsync(
        IUnitOfWork tx, Scope scope, ImportProducts request, CancellationToken ct)
    {
        var lines = new List<ImportLine>();
        var creates = new List<(Product Sheet, long Opening)>();
        var updates = new List<(Product Before, Product After)>();
        // Normalized reference mapped to the file line that first used it, so a duplicate's
        // message can name that earlier line.
        var seenRefs = new Dictionary<string, int>();
        // Normalized barcode mapped to the file line that claimed it, covering both main and extra
        // barcodes of accepted rows.
        var seenCodes = new Dictionary<string, int>();
        // Counters for the ImportResult; errors is only incremented through Refuse.
        int created = 0, updated = 0, unchanged = 0, errors = 0;
        (bool Pending, bool Setup)? realReg = null;
        // Minimum-stock rules from created and updated rows, returned separately from the article
        // changes.
        var minRules = new List<ReorderRule>();

        // Null means not yet looked up; each of these is filled on first need and reused for later
        // rows.
        bool? reorderReady = null;
        IReadOnlyList<ReorderRule>? allRules = null;
        bool? packOn = null;

        var pricing = await EffectivePricingAsync(tx, ct);
        // Prices are read tax-included in the "final" and "exempt" modes; only "final" has VAT
        // added back, and "exempt" also drops the VAT rate from the creation report text.
        bool ttcStored = pricing.Mode is "final" or "exempt";
        bool addVat = pricing.Mode == "final";
        bool noVat = pricing.Mode == "exempt";

        // Rows are sorted by their file line so the first occurrence of a duplicate wins; OrderBy
        // is stable, so equal line numbers keep their input order.
        foreach (var r in request.Rows.OrderBy(x => x.Line))
        {
            string? reference = ImportRules.Clean(r.Reference);
            if (reference is null)
            {
                Refuse(r, "La référence est obligatoire. / المرجع إلزامي.");
                continue;
            }
            // Duplicates are compared on the normalized form, so two references that normalize to
            // the same key collide.
            string key = Rules.Normalize(reference);
            if (seenRefs.TryGetValue(key, out int firstRow))
            {
                Refuse(r, $"Référence déjà présente à la ligne {firstRow} du fichier. / المرجع موجود مسبقا في السطر {firstRow} من الملف.");
                continue;
            }
            // The reference is reserved as soon as it passes this check, even if a later check
            // refuses the row, so a later row with the same reference is still reported as a
            // duplicate of this line.
            seenRefs[key] = r.Line;

            string? barcode = ImportRules.Clean(r.Barcode);
            if (barcode is not null)
            {
                string code = Rules.Normalize(barcode);
                if (seenCodes.TryGetValue(code, out int other))
                {
                    Refuse(r, $"Code-barres déjà utilisé à la ligne {other} du fichier. / الرمز الشريطي مستعمل مسبقا في السطر {other} من الملف.");
                    continue;
                }
                // The main barcode is reserved before the extra barcodes are checked, so it stays
                // claimed even if the row is then refused for an extra one.
                seenCodes[code] = r.Line;
            }
            var extra = new List<string>();
            string? extraError = null;
            // Extra barcodes that are blank, equal to the main barcode or repeated within the row
            // are dropped silently; only a clash with another row is an error, and the first clash
            // found is the one reported.
            foreach (string v in r.Barcodes ?? [])
            {
                string? v2 = ImportRules.Clean(v);
                if (v2 is null) continue;
                string code = Rules.Normalize(v2);
                if (barcode is not null && code == Rules.Normalize(barcode)) continue;
                if (extra.Any(x => Rules.Normalize(x) == code)) continue;
                if (seenCodes.TryGetValue(code, out int other))
                {
                    extraError ??= $"Code-barres {v2} déjà utilisé à la ligne {other} du fichier. / الرمز الشريطي {v2} مستعمل مسبقا في السطر {other} من الملف.";
                    continue;
                }
                extra.Add(v2);
            }
            if (extraError is not null) { Refuse(r, extraError); continue; }
            // Extra barcodes are reserved only once all of them have passed, so a refused row does
            // not block them for later rows.
            foreach (string v in extra) seenCodes[Rules.Normalize(v)] = r.Line;

            if (r.Packagings is not null && r.Packagings.Count > 0)
            {
                // When the module tables are not ready the packaging check is treated as passed;
                // the answer is cached after the first row that has packagings.
                packOn ??= !await tx.ModulesReadyAsync(ct) || (await tx.ModuleSettingsAsync(ct)).Enabled.Contains("packaging");
                if (packOn is not true)
                {
                    Refuse(r, "Des colonnes de conditionnement sont présentes mais le module « Conditionnement » n’est pas activé — activez-le, puis relancez l’aperçu. / أعمدة التعبئة موجودة لكن وحدة « التعبئة » غير مفعلة — فعلها ثم أعد المعاينة.");
                    continue;
                }
            }

            if (r.TaxBps is int bps && !ImportRules.Taxes.Contains(bps))
            {
                Refuse(r, $"Code TVA 2 choisi = {bps}. Attendu : 1900, 900 ou 0. / رمز الرسم 2 المختار = {bps}. المنتظر: 1900 أو 900 أو 0.");
                continue;
            }
            // A missing opening stock passes this check; only an explicit negative value is
            // refused.
            if (r.StockMilli is < 0)
            {
                Refuse(r, "Le stock d’ouverture ne peut pas être négatif. / المخزون الافتتاحي لا يمكن أن يكون سالبا.");
                continue;
            }

            // A RuleException thrown by any lookup or rule inside this block refuses just this row
            // and the loop moves on; other exceptions are not caught here.
            try
            {
                var existing = await tx.ProductByReferenceAsync(reference, ct);
                if (barcode is not null)
                {
                    // A barcode already owned by the same existing article is accepted; for a new
                    // article any owner refuses the row.
                    Guid? byB = await tx.BarcodeOwnerAsync(barcode, ct);
                    if (byB is { } made && made != existing?.Id)
                    { Refuse(r, $"Le code-barres {barcode} appartient déjà à un autre article. / الرمز الشريطي {barcode} يخص مادة أخرى."); continue; }
                }
                string? ownErr = null;
                foreach (string v in extra)
                {
                    Guid? byV = await tx.BarcodeOwnerAsync(v, ct);
                    if (byV is { } made && made != existing?.Id)
                    { ownErr = $"Le code-barres {v} appartient déjà à un autre article. / الرمز الشريطي {v} يخص مادة أخرى."; break; }
                }
                if (ownErr is not null) { Refuse(r, ownErr); continue; }

                string? family = ImportRules.Clean(r.Family);

                // No article with this reference exists, so the row must carry everything a new
                // article needs.
                if (existing is null)
                {
                    string? name = ImportRules.Clean(r.Name);
                    if (name is null) { Refuse(r, "Le nom est obligatoire pour créer un article. / الاسم إلزامي لإنشاء مادة."); continue; }
                    // A row without a tax rate is created at 1900 basis points, shown as 19 % in
                    // the report through tax / 100.
                    int tax = r.TaxBps ?? 1900;
                    long? price = ImportRules.PriceHt(r, tax, ttcStored, addVat);
                    if (price is null) { Refuse(r, "Le prix de vente doit être un nombre positif. / سعر البيع يجب أن يكون عددا موجبا."); continue; }
                    // Articles are stock-managed unless the row says otherwise, and a non-stocked
                    // article may not carry an opening stock.
                    bool stocked = r.Stocked ?? true;
                    if (!stocked && r.StockMilli > 0) { Refuse(r, "Un article non géré en stock ne peut pas avoir de stock d’ouverture. / المادة غير المسيرة في المخزون لا يمكن أن يكون لها مخزون افتتاحي."); continue; }
                    var tariffs = ImportRules.TariffsOf(r, tax, ttcStored, addVat);
                    var packs = ImportRules.PackagingsOf(r, tax, ttcStored, addVat);
                    // The main barcode, when present, comes first, followed by the extra barcodes
                    // in row order.
                    var all = new List<Identifier>(new[] { new Identifier("barcode", barcode, "") }.Where(_ => barcode is not null))
                        .Concat(extra.Select(v => new Identifier("barcode", v, "")));
                    // A new sheet starts at version 0 with a fresh id, and the unit defaults to
                    // "pièce" when the row leaves it blank.
                    var sheet = new ProductSheet(Guid.NewGuid(), 0, reference, name, price.Value, r.CostMinor ?? 0, tax, all.ToArray(),
                        new ProductClassification(family, null, null, null), tariffs, null, ImportRules.Clean(r.Unit) ?? "pièce", stocked,
                        0, packs.Count > 0 ? packs : null);
                    var p = ProductSheetRules.Create(sheet);
                    // The tax code is applied after creation; a CB-06 failure gets a dedicated
                    // message and any other RuleException is reported with its own text.
                    if (r.TaxCode is { Length: > 0 })
                        try { p = ProductSheetRules.TaxCodeOf(p, r.TaxCode, null); }
                        catch (RuleException ex) { Refuse(r, ex.Code == "CB-06"
                            ? "Code TVA « EXONERE » : la référence du texte légal se saisit dans la fiche article ; importez l’article avec un autre code, puis complétez sa fiche. / رمز الرسم « EXONERE »: مرجع النص القانوني يُدخل في بطاقة المادة؛ استورد المادة برمز آخر ثم أكمل بطاقتها."
                            : ex.Message); continue; }
                    // The regime is fetched once and shared with the update path below.
                    var regNew = realReg ??= await RealRegimeAsync(tx, ct);
                    if (ArticleTaxError(regNew, scope, p, null) is { } to)
                    { Refuse(r, to.Code == "CB-06"
                        ? "Article à 0 % : au régime réel, la référence légale d’exonération se saisit dans la fiche article (importez-le à 19 % ou 9 %, ou créez-le depuis la fiche). / مادة بنسبة 0 %: في النظام الحقيقي، المرجع القانوني للإعفاء يُدخل في بطاقة المادة (استوردها بنسبة 19 % أو 9 %، أو أنشئها من البطاقة)."
                        : to.Message); continue; }
                    // matching is false because a new article has no rule to inherit, so its rule
                    // starts at version 1.
                    var (ruleNew, refuseNew) = await RuleFromRowAsync(r, p.Id, stocked, matching: false);
                    if (refuseNew is not null) { Refuse(r, refuseNew); continue; }
                    if (ruleNew is not null) minRules.Add(ruleNew);
                    // An absent opening stock is planned as 0.
                    creates.Add((p, r.StockMilli ?? 0));
                    created++;
                    // The report line is built in French and Arabic; for example a price of 12550
                    // prints as 125.5 DA and a StockMilli of 2500 prints as 2.5.
                    lines.Add(new ImportLine(r.Line, reference, "Création",
                        (stocked ? "Article stocké" : "Prestation")
                        + $", {(decimal)price.Value / 100:0.##} DA {HtSuffix()}"
                        + (noVat ? "" : $", TVA {tax / 100} %")
                        + (r.StockMilli is > 0 ? $", stock d’ouverture {r.StockMilli / 1000m:0.###}" : "")
                        + (tariffs.Count > 0 ? $", {tariffs.Count} tarif(s)" : "")
                        + string.Concat(packs.Select(k => $", {k.Name} de {k.QuantityMilli / 1000m:0.###}"))
                        + (extra.Count > 0 ? $", {extra.Count} code(s)-barres en plus" : "")
                        + (ruleNew is not null ? $", stock minimum {ruleNew.MinMilli / 1000m:0.###}" : "")
                        + " / "
                        + (stocked ? "مادة مخزنة" : "خدمة")
                        + $"، {(decimal)price.Value / 100:0.##} دج {HtSuffixCity()}"
                        + (noVat ? "" : $"، الرسم على القيمة المضافة {tax / 100} %")
                        + (r.StockMilli is > 0 ? $"، المخزون الافتتاحي {r.StockMilli / 1000m:0.###}" : "")
                        + (tariffs.Count > 0 ? $"، {tariffs.Count} تعريفة" : "")
                        + string.Concat(packs.Select(k => $"، {k.Name} من {k.QuantityMilli / 1000m:0.###}"))
                        + (extra.Count > 0 ? $"، {extra.Count} رمز شريطي إضافي" : "")
                        + (ruleNew is not null ? $"، الحد الأدنى للمخزون {ruleNew.MinMilli / 1000m:0.###}" : ""), p.Id));
                    continue;
                }

                // Without UpdateExisting an existing article is only counted as unchanged, though
                // the barcode ownership checks above may still have refused the row.
                if (!request.UpdateExisting)
                {
                    unchanged++;
                    lines.Add(new ImportLine(r.Line, reference, "Ignoré",
                        "Article déjà existant (mise à jour non demandée). / المادة موجودة مسبقا (التحديث غير مطلوب)."));
                    continue;
                }
                // Each field the row gives overrides the article; a missing or unusable price
                // keeps the stored one.
                int existingTax = r.TaxBps ?? existing.TaxBps;
                long existingPrice = ImportRules.PriceHt(r, existingTax, ttcStored, addVat) ?? existing.PriceMinor;
                // Barcodes are only ever added and are compared on their normalized value, so the
                // count comparison further down detects additions.
                var identifiers = existing.Identifiers.ToList();
                if (barcode is not null && !identifiers.Any(i => i.Kind == "barcode" && Rules.Normalize(i.Value) == Rules.Normalize(barcode)))
                    identifiers.Add(new Identifier("barcode", barcode, ""));
                foreach (string v in extra)
                    if (!identifiers.Any(i => i.Kind == "barcode" && Rules.Normalize(i.Value) == Rules.Normalize(v)))
                        identifiers.Add(new Identifier("barcode", v, ""));
                var tariffsNext = ImportRules.MergeTariffs(existing.Tariffs, ImportRules.TariffsOf(r, existingTax, ttcStored, addVat));
                // Packagings are merged only when the row brings some; otherwise null is passed to
                // the sheet.
                IReadOnlyList<ProductPackaging> packsNext = ImportRules.PackagingsOf(r, existingTax, ttcStored, addVat),
                    packsMerged = packsNext.Count > 0 ? ImportRules.MergePackagings(existing.Packagings, packsNext) : null;
                // Only the family is replaced; the other classification fields stay as stored.
                var classification = existing.Classification ?? new ProductClassification(null, null, null, null);
                if (family is not null) classification = classification with { Family = family };
                // The reference, id and version are taken from the existing article, not from the
                // row.
                var sheetNext = new ProductSheet(existing.Id, existing.Version, existing.Reference,
                    ImportRules.Clean(r.Name) ?? existing.Name, existingPrice, r.CostMinor ?? existing.CostMinor, existingTax,
                    identifiers,
                    classification,
                    tariffsNext, null, null, null, 0, packsMerged);
                var next = ProductSheetRules.Edit(existing, sheetNext);
                if (r.TaxCode is { Length: > 0 })
                    try { next = ProductSheetRules.TaxCodeOf(next, r.TaxCode, existing.TaxRef); }
                    catch (RuleException ex) { Refuse(r, ex.Code == "CB-06"
                        ? "Code TVA « EXONERE » : la référence du texte légal se saisit dans la fiche article. / رمز الرسم « EXONERE »: مرجع النص القانوني يُدخل في بطاقة المادة."
                        : ex.Message); continue; }
                // The catalogue ceiling is checked only when the price actually changes.
                if (next.PriceMinor != existing.PriceMinor)
                    try { await CheckCatalogueCeilingAsync(tx, next, ct); }
                    catch (RuleException ex) { Refuse(r, ex.Message); continue; }
                var reg = realReg ??= await RealRegimeAsync(tx, ct);
                // The existing article is passed so the tax check can compare the new state with
                // the current one.
                if (ArticleTaxError(reg, scope, next, existing) is { } te)
                { Refuse(r, te.Code == "CB-06"
                    ? "Passage à 0 % : au régime réel, la référence légale d’exonération se saisit dans la fiche article. / الانتقال إلى 0 %: في النظام الحقيقي، المرجع القانوني للإعفاء يُدخل في بطاقة المادة."
                    : te.Message); continue; }

                var notes = new List<string>();
                var notesAr = new List<string>();
                if (next.Name != existing.Name) { notes.Add("nom"); notesAr.Add("الاسم"); }
                if (next.PriceMinor != existing.PriceMinor) { notes.Add($"prix {existing.PriceMinor / 100m:0.##} → {next.PriceMinor / 100m:0.##} DA {HtSuffix()}"); notesAr.Add($"السعر {existing.PriceMinor / 100m:0.##} ← {next.PriceMinor / 100m:0.##} دج {HtSuffixCity()}"); }
                if (next.CostMinor != existing.CostMinor) { notes.Add("coût d’achat"); notesAr.Add("تكلفة الشراء"); }
                if (next.TaxBps != existing.TaxBps) { notes.Add("TVA"); notesAr.Add("الرسم على القيمة المضافة"); }
                // A tax-code change is only reported when the row itself supplied a code.
                if (next.TaxCode != existing.TaxCode && r.TaxCode is { Length: > 0 }) { notes.Add("code TVA"); notesAr.Add("رمز الرسم"); }
                if (identifiers.Count != existing.Identifiers.Count) { notes.Add("code-barres ajouté"); notesAr.Add("أضيف رمز شريطي"); }
                if (family is not null && family != existing.Classification?.Family) { notes.Add("famille"); notesAr.Add("العائلة"); }
                if (!ImportRules.SameTariffs(next.Tariffs, existing.Tariffs)) { notes.Add("tarifs"); notesAr.Add("التعريفات"); }
                if (!ImportRules.SamePackagings(next.Packagings, existing.Packagings)) { notes.Add("conditionnement"); notesAr.Add("التعبئة"); }
                // The article's current stock setting decides whether a minimum is allowed,
                // because the update path does not change it.
                var (ruleCur, refuseCur) = await RuleFromRowAsync(r, existing.Id, existing.TrackStock, matching: true);
                if (refuseCur is not null) { Refuse(r, refuseCur); continue; }
                // dirty is taken before the stock-minimum note, so a row that only sets a minimum
                // is counted as updated and adds a rule but plans no article update.
                bool dirty = notes.Count > 0;
                if (ruleCur is not null) { notes.Add("stock minimum"); notesAr.Add("الحد الأدنى للمخزون"); }
                // Any non-zero stock on an existing article is ignored and noted in the report,
                // because stock is only set for new articles here.
                string stockNote = r.StockMilli is not null and not 0
                    ? " Le stock n’est pas modifié par l’import : utilisez un ajustement de stock." : "";
                string stockNoteAr = stockNote.Length > 0 ? " الاستيراد لا يغير المخزون: استعمل تعديل المخزون." : "";
                // Nothing differs and no rule was produced, so the row is reported as unchanged,
                // with the stock note if one applies.
                if (notes.Count == 0)
                {
                    unchanged++;
                    lines.Add(new ImportLine(r.Line, reference, "Inchangé", "Aucune différence." + stockNote + " / لا يوجد اختلاف." + stockNoteAr)); continue;
                }
                if (dirty) updates.Add((existing, next));
                updated++;
                if (ruleCur is not null) minRules.Add(ruleCur);
                lines.Add(new ImportLine(r.Line, reference, "Mise à jour", "Modifié : " + string.Join(", ", notes) + "." + stockNote + " / تم التعديل: " + string.Join("، ", notesAr) + "." + stockNoteAr));
            }
            catch (RuleException ex)
            {
                Refuse(r, ex.Message);
            }
        }

        // The dry-run flag is copied from the request.
        var result = new ImportResult(request.DryRun, created, updated, unchanged, errors, lines);
        return new ImportPlan(result, creates, updates, minRules);

        // Every refusal counts one error and adds a "Refusée" line; the reference is left empty
        // when the row has none.
        void Refuse(ImportRow r, string message)
        {
            errors++;
            lines.Add(new ImportLine(r.Line, ImportRules.Clean(r.Reference) ?? "", "Refusée", message));
        }

        // Label placed after the currency: prices are read tax-included or tax-excluded by pricing mode.
        string HtSuffix() => ttcStored ? "TTC" : "HT";
        // The Arabic label is empty for tax-excluded prices.
        string HtSuffixCity() => ttcStored ? "شامل الرسم" : "";

        // Looked up once per run.
        async Task<bool> ReadyAsync() => reorderReady ??= await tx.ReorderReadyAsync(ct);

        // The row's stock-minimum columns: a ready rule, a refusal text, or neither.
        // `matching`: the row updates an existing article, whose current rule supplies what the row leaves out.
        async Task<(ReorderRule? Rule, string? Refuse)> RuleFromRowAsync(ImportRow r, Guid productId, bool stocked, bool matching)
        {
            // A missing or zero minimum yields neither a rule nor a refusal; only a positive
            // minimum goes on to the checks below.
            if (r.StockMinMilli is < 0) return (null, "Le stock minimum ne peut pas être négatif. / الحد الأدنى للمخزون لا يمكن أن يكون سالبا.");
            if (r.StockMinMilli is not > 0) return (null, null);
            if (!stocked) return (null, "Un article non géré en stock ne peut pas avoir de seuil de réapprovisionnement. / المادة غير المسيرة في المخزون لا يمكن أن يكون لها عتبة تموين.");
            // Readiness is checked only for rows that actually set a positive minimum.
            if (!await ReadyAsync()) return (null, "Des colonnes de stock mini ou de « peut-s’approvisionner » sont présentes mais les réglages ne sont pas encore prêts — relancez quand l’écran des options a été ouvert au moins une fois (ou retirez les deux colonnes si vous n’utilisez pas ces réglages). / أعمدة الحد الأدنى للمخزون أو « يمكن تموينه » موجودة لكن الإعدادات غير جاهزة بعد — أعد المحاولة بعد فتح شاشة الخيارات مرة واحدة على الأقل (أو احذف العمودين إن لم تستعمل هذه الإعدادات).");
            // An existing article keeps its rule's target level and supplier; the row sets the minimum.
            ReorderRule? prior = matching ? (allRules ??= [.. await tx.ListReorderRulesAsync(ct)]).FirstOrDefault(x => x.ProductId == productId) : null;
            long minMilli = r.StockMinMilli.Value;
            // The target level is never below the minimum: a prior target of 5000 with a row
            // minimum of 8000 gives 8000, and a new article's target equals its minimum.
            var input = new ReorderRuleInput(productId, prior?.Version ?? 0, minMilli, Math.Max(prior?.TargetMilli ?? 0, minMilli), prior?.SupplierId);
            // A validation failure becomes the row's refusal text rather than an exception.
            try { ReorderRules.Validate(input); }
            catch (RuleException ex) { return (null, ex.Message); }
            // The rule's version is one above the prior rule's, or 1 for an article without one,
            // and it is stamped with the current UTC time and the scope's user.
            return (new ReorderRule(productId, input.MinMilli, input.TargetMilli, input.SupplierId, (prior?.Version ?? 0) + 1, _timeProvider.GetUtcNow(), scope.UserId), null);
        }
    }
}
