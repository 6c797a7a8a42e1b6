/*
 * Validates changes to commerce records before they are applied: gold purchases, melts and the
 * broken-gold stock, delivery notes, articles, school-list orders, and made-to-order furniture
 * with its payments. Each rule method receives the batch of before/after pairs for one operation,
 * picks its collections with Of, and throws a RuleError carrying a code and an HTTP-style status
 * as soon as a rule fails. Some rules demand a permission from the scope instead of rejecting.
 * Several checks compare records across collections in the same batch, so related records must be
 * changed together. Imports relax some checks.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Règles métier des entités de commerce : or, bons de livraison, articles, listes scolaires et meubles sur mesure.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Or : tout achat, rectification, annulation ou fonte met à jour le stock d’or cassé dans la même opération.
    /// Le journal des ajustements ne se modifie pas ; chaque nouvel ajustement exige un motif et le responsable.
    /// </summary>
    private static void SpGoldRules(Scope scope, List<TdChange> ch)
    {
        // Running change in broken gold per title, starting at zero. Purchases add weight to it
        // and melts remove weight; the stock record must then match it.
        var att = GoldT.ToDictionary(t => t, _ => decimal.Zero);
        var purchAdjust = false;
        foreach (var c in Of(ch, "sp.goldBuys"))
        {
            // A cancelled purchase counts as absent. Cancelling a 10 g purchase therefore takes 10
            // g back off its title, and restoring it adds the 10 g again.
            var b = c.Before is { } gb && !Has(c.Before, "cancelled");
            var a = c.After is { } ga && !Has(c.After, "cancelled");
            if (b && att.ContainsKey(Gt(c.Before))) att[Gt(c.Before)] -= Gw(c.Before);
            // Editing a purchase from 18 to 21 carats moves its weight from one title to the
            // other: it is subtracted under 18 and added under 21.
            if (a && att.ContainsKey(Gt(c.After))) att[Gt(c.After)] += Gw(c.After);
        }
        foreach (var c in Of(ch, "sp.fontes"))
        {
            if (c.After is { } fa)
            {
                Jr.Str(fa, "id", "Lot de fonte", 20, true);
                Jr.Date(fa, "date", "Date", true);
                if (!GoldT.Contains(Gt(fa))) throw RuleError("INVALID_VALUE", "Titre : 18, 21 ou 24 carats. / العيار: 18 أو 21 أو 24 قيراط.", 400);
                // The lower bound is 0.01 g, given as a decimal with scale 2; the upper bound is
                // 100000 g.
                Money(fa, "weight", "Poids", new decimal(1, 0, 0, false, 2), new decimal(100000), true);
                if (Has(fa, "status")) Jr.In(fa, "status", "Statut", ["envoye", "lingot"]);
            }
            // A melt works in the opposite direction to a purchase: creating one consumes broken
            // gold and deleting one returns it.
            if (c.Before is { } fb && att.ContainsKey(Gt(fb))) att[Gt(fb)] += Gw(fb);
            if (c.After is { } fc && att.ContainsKey(Gt(fc))) att[Gt(fc)] -= Gw(fc);
            // Any change in weight or title of a melt forces a stock update, even when the
            // per-title totals net to zero.
            if (Gw(c.Before) != Gw(c.After) || Gt(c.Before) != Gt(c.After)) purchAdjust = true;
        }
        // Only the last stock change in the batch is checked.
        var sx = Of(ch, "sp.goldStock").LastOrDefault();
        if (sx == null)
        {
            // Without a stock change the batch passes only if no melt changed weight or title and
            // the purchases net to zero for every title. For example, rectifying a purchase
            // without changing its weight passes.
            if (purchAdjust || att.Values.Any(x => x != decimal.Zero))
                throw RuleError("GOLD_STOCK", "Achat, rectification, annulation ou fonte : le stock d’or cassé doit être mis à jour dans la même opération. / الشراء أو التصحيح أو الإلغاء أو الصهر: يجب تحديث مخزون الذهب المكسور في نفس العملية.", 409);
            return;
        }
        var before = V(sx.Before);
        var after = V(sx.After);
        if (!after.HasValue || after.Value.ValueKind != JsonValueKind.Object)
            throw RuleError("INVALID_VALUE", "Stock d’or illisible. / مخزون الذهب غير مقروء.", 400);
        JsonElement prev;
        // With no prior stock object, an import only needs the Administration permission and skips
        // all checks; otherwise the stock starts from the serialized defaults of GoldStock.
        if (before is { ValueKind: JsonValueKind.Object } pb) prev = pb;
        else if (TdImport) { scope.Demand(Permission.Administration); return; }
        else prev = JsonSerializer.SerializeToElement(new GoldStock(), (JsonSerializerOptions?)null);
        var baseEl = prev;
        var unchanged = false;
        // Each title is checked on its own, and every title must be present in the new stock.
        foreach (var t in GoldT)
        {
            var p = Jr.Get(baseEl, t);
            var a = Jr.Get(after.Value, t) ?? throw RuleError("INVALID_VALUE", "Stock d’or : titre manquant. / مخزون الذهب: العيار ناقص.", 400);
            var n0 = Nz(p, "neuf"); var l0 = Nz(p, "casse");
            var n = Money(a, "neuf", "Or neuf", decimal.Zero, new decimal(1000000), true);
            var l = Money(a, "casse", "Or cassé", decimal.Zero, new decimal(1000000), true);
            var pl = Items(p.HasValue ? Jr.Get(p.Value, "log") : null);
            var al = Items(Jr.Get(a, "log"));
            // The log is append-only. Every earlier entry must be present at the same position and
            // be canonically identical, so edits, reordering and removals are rejected.
            if (al.Count < pl.Count || pl.Where((y, i) => TdCanon(y) != TdCanon(al[i])).Any())
                throw RuleError("GOLD_STOCK", "Stock d’or : le journal des ajustements ne se modifie pas. / مخزون الذهب: سجل التعديلات لا يعدل.", 409);
            // A title with exactly one new log entry skips the balance check below, so its new and
            // broken amounts may take any value within range. Such an entry needs a reason of at
            // least five non-blank characters.
            if (al.Count == pl.Count + 1)
            {
                var last = al[^1];
                if (HaS(last, "motif").Trim().Length < 5)
                    throw RuleError("NOTE_REQUIRED", "Ajustement du stock d’or : motif obligatoire. / تعديل مخزون الذهب: السبب إجباري.", 400);
                unchanged = true;
                continue;
            }
            // More than one new log entry on a title is rejected.
            if (al.Count != pl.Count)
                throw RuleError("GOLD_STOCK", "Stock d’or : un ajustement à la fois. / مخزون الذهب: تعديل واحد في كل مرة.", 409);
            // Sans ajustement, l’or cassé suit les achats et les fontes, et ne devient jamais négatif.
            var lAfter = l0 + att[t];
            // The tolerance of half a hundredth absorbs rounding. For example, 3 g in stock less a
            // 5 g melt gives −2 and is rejected.
            if (lAfter < -0.005m) throw RuleError("GOLD_STOCK_LOW",
                $"Or cassé {t} carats insuffisant ({l0.ToString("0.##", Inv)} g en stock) : une fonte ne dépasse pas le stock ; après une fonte, une annulation ou une rectification à la baisse passe d’abord par un ajustement motivé du stock (responsable). / الذهب المكسور {t} قيراط غير كاف ({l0.ToString("0.##", Inv)} غ في المخزون): الصهر لا يتجاوز المخزون؛ بعد الصهر، يمر الإلغاء أو التصحيح بالنقصان أولا بتعديل مبرر للمخزون (المسؤول).", 409);
            // New gold must stay unchanged, and broken gold must land within 0.011 of the expected
            // value. For example, a stock of 12 g plus a 10 g purchase must be recorded as roughly
            // 22 g.
            if (n != n0 || Math.Abs(l - lAfter) > 0.011m)
                throw RuleError("GOLD_STOCK", "Le stock d’or ne change que par un achat, une rectification, une annulation, une fonte ou un ajustement motivé. / مخزون الذهب لا يتغير إلا بشراء أو تصحيح أو إلغاء أو صهر أو تعديل مبرر.", 409);
        }
        // A flag is raised whenever any title received a motivated adjustment, and that flag makes
        // the whole operation require the Administration permission.
        if (unchanged) scope.Demand(Permission.Administration);
    }

    /// <summary>
    /// Shape of a delivery note: the required identity fields and slot, a status taken from the
    /// fixed list, and 1 to 50 load lines.
    /// </summary>
    private static void SpDeliveryShape(JsonElement e)
    {
        Jr.Str(e, "id", "N° de BL", 20, true);
        Jr.Date(e, "date", "Date", true);
        Jr.Str(e, "slot", "Créneau", 5, true);
        Jr.Str(e, "truck", "Camion", 20, true);
        Jr.Str(e, "site", "Chantier", 20, true);
        Jr.In(e, "status", "Statut", ["planifie", "prevu", "charge", "en_route", "livre", "annule"]);
        var lines = Jr.Arr(e, "lines", "Chargement", 1, 50);
        // Each load line must be an array whose second element is a quantity strictly above zero
        // and at most 1000000. The first element is not checked here.
        foreach (var line in lines.EnumerateArray())
            if (line.ValueKind != JsonValueKind.Array || line.GetArrayLength() < 2
                || line[1].ValueKind != JsonValueKind.Number || line[1].GetDecimal() <= decimal.Zero
                || line[1].GetDecimal() > new decimal(1000000))
                throw RuleError("INVALID_LINE", "Chargement : matériau et quantité positive. / التحميل: المادة الأولية وكمية موجبة.", 400);
    }

    /// <summary>
    /// Shape of an article: the code and name, a price from 0.01, and a whole stock between 0 and
    /// 1000000.
    /// </summary>
    private static void SpArticleShape(JsonElement e)
    {
        Jr.Str(e, "id", "Code", 10, true);
        Jr.Str(e, "name", "Article", 80, true);
        Money(e, "price", "Prix", new decimal(0.01), new decimal(1000000), true);
        Int(e, "stock", "Stock", 0, 1000000, true);
    }

    /// <summary>
    /// Commande de liste scolaire : n° de commande, client, liste, nombre de kits, statut, acompte et manquants.
    /// </summary>
    private static void SpSchoolOrderShape(JsonElement e)
    {
        Jr.Str(e, "id", "N° de commande", 20, true);
        Jr.Str(e, "client", "Client", 80, true);
        Jr.Str(e, "list", "Liste", 20, true);
        // Between 1 and 10 kits per order.
        Int(e, "kits", "Nombre de kits", 1, 10, true);
        Jr.In(e, "status", "Statut", ["recue", "incomplete", "prete", "retiree"]);
        // The deposit is optional; when present it must be a non-negative amount.
        if (Has(e, "deposit")) Money(e, "deposit", "Acompte", decimal.Zero, new decimal(10000000), true);
        // Missing items are pairs holding an item and a positive quantity. An empty list is
        // allowed, and the upper limit comes from HaLinksMax.
        foreach (var m in Jr.Arr(e, "missing", "Manquants", 0, HaLinksMax).EnumerateArray())
            if (m.ValueKind != JsonValueKind.Array || m.GetArrayLength() < 2
                || m[1].ValueKind != JsonValueKind.Number || m[1].GetDecimal() <= decimal.Zero)
                throw RuleError("INVALID_LINE", "Manquants illisibles. / النواقص غير مقروءة.", 400);
    }

    /// <summary>
    /// Stock tenu par une commande de liste préparée : les articles de la liste (avec leurs substitutions)
    /// multipliés par le nombre de kits, moins les manquants. Les listes introuvables ne tiennent rien.
    /// </summary>
    private static Dictionary<string, decimal> SpHeld(JsonElement? o, Dictionary<string, JsonElement> lists)
    {
        var held = new Dictionary<string, decimal>();
        // Orders that are only received, and deleted orders, hold no stock.
        if (o is not { } x || HaS(x, "status") is not ("prete" or "incomplete" or "retiree")) return held;
        if (!lists.TryGetValue(HaS(x, "list"), out var l)) return held;
        // Worked example: a list with item A ×2, an order of 3 kits and missing A ×1 holds 2×3−1 =
        // 5 of A.
        var k = Nz(x, "kits");
        var cut = Jr.Get(l, "subs");
        foreach (var it in Items(Jr.Get(l, "items")))
        {
            var id = Lit(it[0]);
            // When the list has a "subs" map entry for the item, the quantity is counted under the
            // substitute's id instead of the listed id.
            var k0 = cut is { } s0 && Jr.Get(s0, id) is { } sx ? Lit(sx) : id;
            held[k0] = held.GetValueOrDefault(k0) + it[1].GetDecimal() * k;
        }
        foreach (var m in Items(Jr.Get(x, "missing")))
        {
            var k0 = Lit(m[0]);
            // Missing quantities are subtracted and can push an entry below zero; nothing clamps
            // the value.
            held[k0] = held.GetValueOrDefault(k0) - m[1].GetDecimal();
        }
        return held;
    }

    /// <summary>
    /// Préparation de liste : le mouvement du stock des articles suit les quantités sorties par les commandes
    /// modifiées ; toute autre modification d’article exige la gestion du stock.
    /// </summary>
    private static async Task SpSchoolRulesAsync(IUnitOfWork tx, Scope scope, List<TdChange> ch, CancellationToken ct)
    {
        // Lists are loaded once and keyed by id. ToDictionary throws if two lists share an id.
        var lists = (await AllAsync(tx, "sp.lists", ct)).ToDictionary(x => HaS(x, "id"), x => x);
        var d = new Dictionary<string, decimal>();
        foreach (var c in Of(ch, "sp.schoolOrders"))
        {
            if (Sx(c.Before, "status") == "retiree")
            {
                // A withdrawn order must stay exactly as it was. Deleting it counts as a change
                // and is rejected.
                if (c.After is not { } at0 || HaStrip(c.Before.Value, []) != HaStrip(at0, [])) throw RuleError("ORDER_CLOSED", "Commande retirée : elle ne se modifie plus. / الطلبية مسحوبة: لا تعدل بعد الآن.", 409);
            }
            if (c.Before is not { } b0) continue;
            // Once an order is prepared, its list and kit count are frozen, because they determine
            // the stock it takes.
            if (Sx(c.Before, "status") is "prete" or "incomplete" or "retiree")
            {
                if (c.After is { } af && (HaS(af, "list") != Sx(c.Before, "list") || Nz(af, "kits") != Nz(c.Before, "kits")))
                    throw RuleError("ORDER_LOCKED", "Commande préparée : liste et nombre de kits figés. / الطلبية محضرة: القائمة وعدد الحزم مجمدة.", 409);
            }
            // The deposit rule is skipped on imports and on deletions.
            if (c.After is { } af3 && !TdImport) DepositRule(scope, b0, af3, "Commande de liste");
            var prev = Taken(c.Before); var now = Taken(c.After);
            foreach (var id in prev.Keys.Union(now.Keys))
                d[id] = d.GetValueOrDefault(id) - (now.GetValueOrDefault(id) - prev.GetValueOrDefault(id));
        }
        var stock = false; var touched = new HashSet<string>();
        foreach (var c in Of(ch, "sp.articles"))
        {
            var id = Sx(c.After ?? c.Before, "id"); touched.Add(id);
            // Creating or deleting an article, or changing anything besides its stock, requires
            // the StockManagement permission.
            if (c.Before == null || c.After == null || HaStrip(c.Before.Value, ["stock"]) != HaStrip(c.After.Value, ["stock"])) { stock = true; continue; }
            // A stock change that differs from what the orders explain also requires
            // StockManagement. For example, d = 0 with a +5 stock change.
            if (Nz(c.After, "stock") - Nz(c.Before, "stock") != d.GetValueOrDefault(id)) stock = true;
        }
        // Every article whose expected change is nonzero must itself be changed in the same batch.
        foreach (var q in d) if (q.Value != decimal.Zero && !touched.Contains(q.Key))
            throw RuleError("STOCK_MISMATCH", "Préparation de liste : le stock des articles doit être mis à jour en même temps. / تحضير القائمة: يجب تحديث مخزون المواد في نفس الوقت.", 409);
        foreach (var c in Of(ch, "sp.articles").Where(x => x.Before != null && x.After != null && HaStrip(x.Before.Value, ["stock"]) == HaStrip(x.After.Value, ["stock"])))
        {
            var id = Sx(c.After!.Value, "id");
            var delta = Nz(c.After!.Value, "stock") - Nz(c.Before!.Value, "stock");
            var ex = d.GetValueOrDefault(id);
            // When orders do explain a change, the article's stock must move by exactly that
            // amount; a manager cannot override it. For example, d = −2 with a stock change of −3
            // is rejected.
            if (ex != decimal.Zero && delta != ex) throw RuleError("STOCK_MISMATCH", "Préparation de liste : quantité sortie différente du stock déduit. / تحضير القائمة: الكمية الخارجة مختلفة عن المخزون المخصوم.", 409);
        }
        if (stock) scope.Demand(Permission.StockManagement);
    }

    /// <summary>
    /// Sums the amounts of all payments, counting reversals as negative. A missing record or a
    /// missing payment array gives zero.
    /// </summary>
    private static decimal Paid(JsonElement? f)
    {
        var pays = f.HasValue ? Jr.Get(f.Value, "pays") : null;
        return Items(pays).Sum(p => Nz(p, "amount"));
    }

    private static void SpFurnitureShape(JsonElement e)
    {
        Jr.Str(e, "id", "N° de commande", 20, true);
        Jr.Str(e, "client", "Client", 80, true);
        // The agreed price runs from 1 to 100000000, and the stage from 0 to 4.
        var price = Money(e, "price", "Prix convenu", decimal.One, new decimal(100000000), true);
        Int(e, "stage", "Étape", 0, 4, true);
        var paid = decimal.Zero;
        foreach (var pay in Jr.Arr(e, "pays", "Paiements", 0, HaLinksMax).EnumerateArray())
        {
            Jr.Obj(pay, "Paiement"); Jr.Date(pay, "date", "Date du paiement", true);
            // Negative amounts are reversals. Zero is rejected, and a reversal needs a reason of
            // at least five characters.
            var amount = Money(pay, "amount", "Montant du paiement", new decimal(-100000000), new decimal(100000000), true);
            if (amount == decimal.Zero) throw RuleError("INVALID_AMOUNT", "Paiement : montant non nul. / الدفع: مبلغ غير معدوم.", 400);
            if (amount < decimal.Zero && HaS(pay, "motif").Trim().Length < 5) throw RuleError("NOTE_REQUIRED", "Contre-passation d’un paiement : motif obligatoire. / قيد عكسي لدفعة: السبب إجباري.", 400);
            paid += amount;
        }
        // The net total after reversals must stay between zero and the agreed price. For example,
        // a price of 1000 with payments of 600 and 500 is overpaid.
        if (paid > price) throw RuleError("OVERPAID", "Les paiements dépassent le prix convenu. / الدفعات تتجاوز السعر المتفق عليه.", 400);
        if (paid < 0) throw RuleError("INVALID_AMOUNT", "Contre-passation supérieure aux paiements encaissés. / القيد العكسي أكبر من الدفعات المحصلة.", 400);
    }

    /// <summary>
    /// Commandes de meubles sur mesure : les paiements encaissés sont figés, la contre-passation est réservée au
    /// responsable, un acompte de 30 % précède toute étape après « Dessin » et le solde précède la livraison.
    /// </summary>
    private static void SpFurnitureRules(Scope scope, List<TdChange> ch, DateOnly today)
    {
        foreach (var c in Of(ch, "sp.furniture"))
        {
            var f0 = c.Before; var f1 = c.After;
            if (f0 != null)
            {
                // Commande livrée ou annulée : plus de modification.
                if (Tr(f0, "delivered") || Has(f0, "cancelled"))
                {
                    // A delivered or cancelled order may only be resubmitted unchanged. Deleting
                    // it counts as a change and is rejected.
                    if (f1 == null || HaStrip(f0.Value, []) != HaStrip(f1.Value, []))
                        throw RuleError("ORDER_CLOSED", "Commande livrée ou annulée : elle ne se modifie plus. / الطلبية مسلمة أو ملغاة: لا تعدل بعد الآن.", 409);
                }
            }
            // Une commande avec acomptes encaissés s’annule, elle ne se supprime pas.
            if (f1 == null) { if (Paid(f0) > decimal.Zero) throw RuleError("ORDER_PAID", "Acomptes encaissés : annulez la commande (elle reste au dossier), ne la supprimez pas. / تسبيقات محصلة: ألغ الطلبية (تبقى في الملف)، لا تحذفها.", 409); continue; }
            var pats = Items(Jr.Get(f1.Value, "pays"));
            var patb = Items(f0.HasValue ? Jr.Get(f0.Value, "pays") : null);
            if (!TdImport)
            {
                // Existing payments must keep their position and their canonical content, so only
                // appends pass. Imports skip all checks in this block.
                if (pats.Count < patb.Count || patb.Where((x, i) => TdCanon(x) != TdCanon(pats[i])).Any())
                    throw RuleError("PAYMENT_LOCKED", "Paiement encaissé : il ne se modifie ni ne se supprime (contre-passation tracée par le responsable). / الدفعة المحصلة: لا تعدل ولا تحذف (قيد عكسي متتبع من طرف المسؤول).", 409);
                // Only newly appended payments are checked for their date against today, and for
                // the reversal role.
                foreach (var np in pats.Skip(patb.Count))
                {
                    var pd = Jr.Date(np, "date", "Date du paiement", true);
                    if (pd > today) throw RuleError("INVALID_DATE", "Paiement daté dans le futur. / دفعة بتاريخ مستقبلي.", 400);
                    // Only the Admin role may add a reversal; this failure is raised as a
                    // RuleException instead of through RuleError.
                    if (Nz(np, "amount") < 0 && scope.Role != Role.Admin)
                        throw new RuleException("FORBIDDEN", "Contre-passation d’un paiement : réservée au responsable. / قيد عكسي لدفعة: من صلاحية المسؤول.", 403);
                }
                // Toute création débute à l’étape « Dessin », ni livrée ni annulée.
                if (f0 == null && (Nz(f1, "stage") != 0 || Tr(f1, "delivered") || Has(f1, "cancelled")))
                    throw RuleError("ORDER_STATUS", "Nouvelle commande sur mesure : étape « Dessin », ni livrée ni annulée. / طلبية جديدة على المقاس: المرحلة « التصميم »، غير مسلمة وغير ملغاة.", 400);
            }
            // The remaining checks compare against the previous version, so creations stop here.
            if (f0 is not { } fx) continue;
            var price = Nz(f1, "price"); var sumAfter = Paid(f1);
            if (Tr(f1, "delivered"))
            {
                // Handing over requires the full price paid and stage 4. For example, a price of
                // 1000 with 999 paid is refused.
                if (sumAfter < price || Nz(f1, "stage") < 4) throw RuleError("ORDER_UNPAID", "Remise au client : solde encaissé et étape « Livraison » d’abord. / التسليم للزبون: الباقي محصل والمرحلة « التسليم » أولا.", 409);
            }
            // L’acompte est contrôlé sur la rectification, y compris pour un prix modifié.
            if (Nz(f1, "stage") > 0 && (Nz(f1, "stage") != Nz(f0, "stage") || Paid(f0) != sumAfter || Nz(f0, "price") != price))
            {
                if (sumAfter < price * 0.3m - 0.005m) throw RuleError("DEPOSIT_REQUIRED", "Acompte inférieur à 30 % : la commande reste à l’étape « Dessin ». / التسبيق أقل من 30 %: تبقى الطلبية في مرحلة « التصميم ».", 409);
            }
        }
    }

    /// <summary>
    /// Builds a key from the day derived from "time" by DayOf, the "svc" value and the "srv" value,
    /// joined with "|". Two records on the same day with the same svc and srv produce equal keys.
    /// </summary>
    private static string RsKey(JsonElement x) => DayOf(HaS(x, "time")) + "|" + HaS(x, "svc") + "|" + HaS(x, "srv");
}
