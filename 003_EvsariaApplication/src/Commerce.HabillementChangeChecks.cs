/*
 * Validates a batch of clothing-module document changes before they are accepted, throwing a
 * RuleException at the first broken rule. Order and transfer changes are checked for allowed
 * statuses and locked states. Each of their old and new versions is turned into expected stock
 * movements. Shop changes are then compared with those expectations, so stock that moves without
 * an order, a transfer or a matching rise in cumulative sales is refused. Finally, shop edits
 * demand the grid permission, and a new shop created with stock demands the sale permission.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Contrôle des changements de l'habillement avant acceptation : statuts des
    // commandes et des transferts, mouvements de stock, puis droits requis.
    private async Task EnrichirHebergementAsync(IUnitOfWork tx, List<TdChange> changes, Scope scope, CancellationToken ct)
    {
        // Grids start from the defaults. Any array stored under "v" in the grid document replaces
        // the default of the same name, and null entries are read as empty strings.
        var grids = new Dictionary<string, string[]>(HaGridsDefault);
        var grd = await DocAsync<TdItem>(tx, "ha.grids", SingleId, false, ct);
        if (grd is not null && Jr.Get(grd.Data, "v") is { ValueKind: JsonValueKind.Object } gv)
            foreach (var p in gv.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Array)
                    grids[p.Name] = (p.Value.EnumerateArray().Select(e => e.GetString() ?? "")).ToArray();

        // Models are indexed by id, and ToDictionary throws if two stored models share an id. The
        // TryAdd below adds the old version of a model changed in this batch only when its id is
        // missing, so stored data takes precedence.
        var models = (await DocsAsync<TdItem>(tx, "ha.models", ct))
            .Select(m => m.Data).ToDictionary(j => HaS(j, "id"), j => j);
        foreach (var m in changes.Where(c2 => c2.Kind == "ha.models" && c2.Before.HasValue))
            models.TryAdd(HaS(m.Before!.Value, "id"), m.Before.Value);
        // Holds the expected stock movement per shop and cell. The helpers add the old version
        // with sign -1 and the new one with +1, so an unchanged document cancels out.
        var expected = new Dictionary<(string Shop, string Model, int G, int C), int>();

        foreach (var c in changes)
        {
            if (c.Kind == "ha.orders")
            {
                string? ost = c.Before.HasValue ? HaS(c.Before.Value, "status") : null,
                    nst = c.After.HasValue ? HaS(c.After.Value, "status") : null;
                // A deleted order has no new status, so it skips this check.
                if (nst is not null and not ("brouillon" or "envoye" or "recu" or "annule"))
                    throw new RuleException("INVALID_STATUS",
                        "Statut de commande inconnu. / حالة طلبية غير معروفة.", 422);
                // A received or cancelled order may not be deleted, and no field other than id may
                // change.
                if (ost is "recu" or "annule" && (c.After is null ||
                    HaStrip(c.Before!.Value, "id") != HaStrip(c.After.Value, "id")))
                    throw new RuleException("ORDER_CLOSED",
                        "Commande déjà reçue ou annulée : elle ne se modifie plus. / الطلبية مستلمة أو ملغاة مسبقا: لا تعدل بعد الآن.", 409);
                // The lines are parsed only so that malformed lines are rejected; the result is
                // discarded.
                if (c.After is not null) HaLines(c.After, false); // lignes mal formées -> refus
                HaExpectOrder(c.Before, -1, grids, models, expected); HaExpectOrder(c.After, 1, grids, models, expected);
            }
            else if (c.Kind == "ha.transfers")
            {
                string? ost = c.Before.HasValue ? HaS(c.Before.Value, "status") : null,
                    nst = c.After.HasValue ? HaS(c.After.Value, "status") : null;
                if (nst is not null and not ("envoye" or "transit" or "recu" or "annule"))
                    throw new RuleException("INVALID_STATUS",
                        "Statut de transfert inconnu. / حالة تحويل غير معروفة.", 422);
                if (ost == "annule" && (c.After is null ||
                    HaStrip(c.Before!.Value, "id") != HaStrip(c.After.Value, "id")))
                    throw new RuleException("TRANSFER_CLOSED",
                        "Transfert annulé : il ne se modifie plus. / التحويل ملغى: لا يعدل بعد الآن.", 409);
                // When After is null, nst is null and differs from "recu", so the condition
                // short-circuits before After is dereferenced.
                if (ost == "recu" && (nst != "recu" ||
                    HaStrip(c.Before!.Value, "id", "gap", "closed", "recNote") !=
                    HaStrip(c.After!.Value, "id", "gap", "closed", "recNote")))
                    throw new RuleException("TRANSFER_CLOSED",
                        "Transfert reçu : seul le traitement de l’écart peut encore changer. / التحويل مستلم: لا يتغير إلا معالجة الفارق.", 409);
                // In transit, a transfer may not be deleted or sent back to "envoye". Only the
                // reception fields and status may change, and lines must keep the same model, quantity,
                // colour and size in the same order; extra line fields are ignored.
                if (ost == "transit" && (nst is null or "envoye" ||
                    HaStrip(c.Before!.Value, "id", "status", "lines", "recBy", "recNote", "rec", "by", "dep", "seal") !=
                    HaStrip(c.After!.Value, "id", "status", "lines", "recBy", "recNote", "rec", "by", "dep", "seal") ||
                    JsonSerializer.Serialize(HaLines(c.Before, true).Select(l => new { l.Model, l.Q, l.Ci, l.Size })) !=
                        JsonSerializer.Serialize(HaLines(c.After, true).Select(l => new { l.Model, l.Q, l.Ci, l.Size }))))
                    throw new RuleException("TRANSFER_LOCKED",
                        "Transfert en route : seule la réception (ou l’annulation) est possible. / التحويل في الطريق: الممكن فقط هو الاستلام (أو الإلغاء).", 409);
                HaExpectTransfer(c.Before, -1, grids, models, expected); HaExpectTransfer(c.After, 1, grids, models, expected);
            }
        }

        // Holds the observed stock change per shop and cell, keeping only non-zero differences.
        var deltas = new Dictionary<(string Shop, string Model, int G, int C), int>();
        // haMod marks a shop that is created, deleted or edited beyond stock and sales. haSale
        // marks a shop created with non-zero stock.
        bool haMod = false, haSale = false;
        var sold = new Dictionary<string, int>();   // Δ somme(sold) par boutique (clé Id)
        // Shops named by any order, in its old or new version, are left out of the stock
        // comparison below.
        var orderShops = changes.Where(c2 => c2.Kind == "ha.orders").Select(c2 => HaS((c2.After ?? c2.Before)!.Value, "shop")).ToHashSet();
        foreach (var c in changes.Where(c2 => c2.Kind == "ha.shops"))
        {
            if (c.After is { } ma)
            {
                Jr.Obj(ma, "Modèle");
                foreach (var kv in HaStock(ma))
                    if (kv.Value < 0)
                        throw new RuleException("NEGATIVE_STOCK",
                            "Stock négatif refusé : quantité supérieure au stock de la boutique. / المخزون السالب مرفوض: الكمية أكبر من مخزون المحل.", 409);
            }
            var shop = HaS((c.After ?? c.Before)!.Value, "id");
            // A created or deleted shop sets haMod and records no stock delta or sales change, so
            // its stock is never compared.
            if (c.Before is null) { haMod = true; if (HaStock(c.After).Values.Any(v => v != 0)) haSale = true; continue; }
            if (c.After is null) { haMod = true; continue; }
            if (HaStrip(c.Before.Value, "st", "sold") != HaStrip(c.After.Value, "st", "sold")) haMod = true;
            var b0 = HaStock(c.Before); var a0 = HaStock(c.After);
            foreach (var k in b0.Keys.Union(a0.Keys))
            {
                // Missing cells count as zero. A cell added with 4 gives d = 4, and a cell removed
                // with 4 gives d = -4.
                int d = a0.GetValueOrDefault(k) - b0.GetValueOrDefault(k);
                if (d is not 0) deltas[(shop, k.color, k.row, k.col)] = d;
            }
            int sa = Sold(c.After.Value), sb = Sold(c.Before.Value);
            if (sa != sb) sold[shop] = sa - sb;
        }

        // écart = Δstock observé moins Δstock attendu des commandes et transferts,
        // hors boutiques touchées par une commande.
        var expected2 = new Dictionary<(string Shop, string Var, int G, int C), int>();
        // The union covers both cells that moved without an expectation and expected moves that
        // did not happen.
        foreach (var k in deltas.Keys.Union(expected.Keys))
            if (!orderShops.Contains(k.Shop))
            {
                int dlt = deltas.GetValueOrDefault(k) - expected.GetValueOrDefault(k);
                if (dlt is not 0) expected2[k] = dlt;
            }
        foreach (var gr in expected2.GroupBy(kv => kv.Key.Shop))
        {
            int dec = -gr.Where(kv => kv.Value < 0).Sum(kv => kv.Value);
            int inc = gr.Where(kv => kv.Value > 0).Sum(kv => kv.Value);
            // Unexplained decreases minus increases must equal the rise in the shop's sales.
            // Example: one cell at -3 and another at +1 give dec 3 and inc 1, so sold must have
            // grown by exactly 2. Unexplained increases above 50 or decreases above 500 are
            // refused outright.
            if (dec - inc != sold.GetValueOrDefault(gr.Key) || inc > 50 || dec > 500)
                throw new RuleException("STOCK_DIRECT_EDIT",
                    "Le stock d’un modèle ne change que par une réception de commande, un transfert ou une vente en caisse. / مخزون الموديل لا يتغير إلا باستلام طلبية أو تحويل أو بيع في الصندوق.", 409);
            // After this removal, sold holds only shops whose sales changed without any
            // unexplained stock movement.
            sold.Remove(gr.Key);
        }
        // Such a leftover sales change is accepted only when some shop in the batch is created,
        // deleted or otherwise edited.
        if (sold.Count > 0 && !haMod)
            throw new RuleException("STOCK_DIRECT_EDIT",
                "Ventes cumulées modifiées sans vente : refusé. / المبيعات المتراكمة عدلت بدون بيع: مرفوض.", 409);
        // Permissions are demanded only after every rule has passed, so a rule error is reported
        // before a missing right.
        if (haMod) scope.Demand(Permission.HabillementGrids);
        if (haSale) scope.Demand(Permission.HabillementSale);
    }
}
