/*
 * Dispenses prescribed medicines against a sale and records them in the prescription register.
 * SaDispensePlanAsync checks the request, picks the stock lots to draw from and lists what is
 * short. SaDispenseAsync either runs that plan in a read transaction for a dry run, or runs it as
 * a write command through ExecuteAsync. On the write path, SaDispenseCoreAsync rebuilds the plan
 * inside the locked transaction. It then writes the register entry, psychotropic out-movements,
 * lot stock updates and an optional third-party claim in a single TdApplyAsync batch, and closes
 * the sale's pending record, if one exists, with the register number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application
{
/// <summary>
/// صرف الوصفات في الصيدلية: التحقق، الحصص، سجل الوصفات والطرف الدافع.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>تحقق الصرف وحلّ الحصص قبل العملية.</summary>
    private async Task<DispPlan> SaDispensePlanAsync(IUnitOfWork tx, SaDispense q, CancellationToken ct)
    {
        // The 80-character limit is checked on the trimmed name, so surrounding spaces neither
        // count nor get stored.
        if (string.IsNullOrWhiteSpace(q.Patient) || q.Patient.Trim().Length > 80)
            throw RuleError("INVALID_VALUE",
                "Patient : nom obligatoire (80 caractères au plus). / المريض: الاسم إجباري (80 حرفا على الأكثر).", 400);
        // A null line list is rejected with the same error as an empty list or one with more than
        // 40 lines.
        if (q.Lines == null || q.Lines.Count is < 1 or > 40)
            throw RuleError("INVALID_LINE",
                "Délivrance : 1 à 40 médicaments. / الصرف: من 1 إلى 40 دواء.", 400);
        // Medicines are keyed by their "id" field; if several documents share an id, the first one
        // wins instead of the dictionary throwing.
        var meds = (await AllAsync(tx, "sa.meds", ct)).GroupBy(x => HaS(x, "id"))
            .ToDictionary(g => g.Key, g => g.First());
        foreach (var l in q.Lines)
        {
            // This loop checks every line before any lookup below, so the later meds[l.Med]
            // accesses cannot miss.
            if (l == null || !meds.ContainsKey(l.Med ?? ""))
                throw RuleError("UNKNOWN_MED", "Délivrance : médicament inconnu. / الصرف: دواء غير معروف.", 400);
            if (l.Qty is < 1 or > 999)
                throw RuleError("INVALID_QUANTITY",
                    "Délivrance : quantité entière de 1 à 999. / الصرف: كمية صحيحة من 1 إلى 999.", 400);
        }
        // Repeated lines for the same medicine are summed, so two lines of 3 and 4 give a need of
        // 7.
        var need = q.Lines.GroupBy(l => l.Med).ToDictionary(g => g.Key, g => (decimal)g.Sum(x => x.Qty));
        // Psychotropic quantities are also summed per medicine; they later become the
        // out-movements in the psychotropic register.
        var psyLines = q.Lines.Where(l => Tr(meds[l.Med], "psy"))
            .GroupBy(l => l.Med).Select(g => (g.Key, g.Sum(x => x.Qty))).ToList();
        // Spaces are removed before the ID pattern is tested, so "AB 123 456" is checked as
        // "AB123456". No ID is required when no psychotropic is dispensed.
        if (psyLines.Count > 0 && !IdNoRx.IsMatch((q.IdNo ?? "").Replace(" ", "")))
            throw RuleError("ID_REQUIRED",
                "Psychotrope : pièce d’identité du patient obligatoire (6 à 18 lettres ou chiffres). / مؤثر عقلي: وثيقة هوية المريض إجبارية (من 6 إلى 18 حرفا أو رقما).", 400);
        var claim = q.Claim;
        // A claim is optional; when present, it needs a known body, a positive total that passes
        // the Cents check, and a rate from 0 to 100 inclusive.
        if (claim != null && (!SaOrgs.Contains(claim.Org) || claim.Total <= 0 || !Cents(claim.Total)
            || claim.Rate is < 0 or > 100))
            throw RuleError("INVALID_AMOUNT",
                "Tiers payant : organisme, montant ou taux invalide. / الطرف الدافع: الهيئة أو المبلغ أو النسبة غير صالحة.", 400);
        var takes = new List<(TdItem it, decimal qty)>();
        var shortL = new List<(string med, decimal miss)>();
        // Lot selection runs only when lots are supplied; otherwise the plan has no takes and no
        // shortages.
        if (q.Lots is { Count: > 0 })
        {
            // The "yyyy-MM-dd" form lets expiry dates be compared as ordinal strings.
            var today = Today().ToString("yyyy-MM-dd", Inv);
            var lots = await DocsAsync<TdItem>(tx, "sa.lots", ct);
            var byId = lots.GroupBy(x => HaS(x.Data, "id")).ToDictionary(g => g.Key, g => g.First());
            // حصة سبق إرجاعها أو سحبها — لا تُباع أبدا.
            var retours = await AllAsync(tx, "sa.retours", ct);
            // The first element of each return line is taken as the lot id. Every lot in any
            // return counts as returned, and a lot in a return whose reason is "rappel" also
            // counts as recalled.
            var returned = retours.SelectMany(r => Items(Jr.Get(r, "lines")))
                .Where(l => l.ValueKind == JsonValueKind.Array && l.GetArrayLength() > 0).Select(l => Lit(l[0])).ToHashSet();
            var recalled = retours.Where(r => HaS(r, "why") == "rappel").SelectMany(r => Items(Jr.Get(r, "lines")))
                .Where(l => l.ValueKind == JsonValueKind.Array && l.GetArrayLength() > 0).Select(l => Lit(l[0])).ToHashSet();
            // Why a lot cannot be dispensed (recalled, returned, expired), null when it can; its stock
            // is what earlier takes of this dispense left, else the stored "qty".
            string? InvalidLot(TdItem it) => recalled.Contains(HaS(it.Data, "id")) ? "rappelé"
                : returned.Contains(HaS(it.Data, "id")) ? "retourné"
                : HaS(it.Data, "exp") is { Length: > 0 } exp && string.CompareOrdinal(exp, today) < 0 ? "périmé" : null;
            var left = new Dictionary<string, decimal>();
            decimal LotStock(TdItem it) => left.TryGetValue(HaS(it.Data, "id"), out var rest) ? rest : Nz(it.Data, "qty");
            foreach (var l in q.Lots)
            {
                // This loop checks every requested lot before the grouping below indexes byId with
                // l.Id!.
                if (l == null || !byId.TryGetValue(l.Id ?? "", out var it) || l.Take < 1)
                    throw RuleError("UNKNOWN_LOT", "Délivrance : lot introuvable. / الصرف: الحصة غير موجودة.", 400);
                if (!need.ContainsKey(HaS(it.Data, "med")))
                    throw RuleError("UNKNOWN_LOT", "Délivrance : lot d’un autre médicament. / الصرف: حصة لدواء آخر.", 400);
                var why = InvalidLot(it);
                if (why != null)
                    throw RuleError("LOT_INVALID",
                        $"Lot {HaS(it.Data, "lot")} : {why} — il ne se délivre pas. / الحصة {HaS(it.Data, "lot")}: {why} — لا تصرف.", 409);
            }
            // Only medicines that have requested lots are checked here. For those, the requested
            // takes must add up exactly to the dispensed quantity: a need of 10 met by takes of 6
            // and 3 is rejected.
            foreach (var g in q.Lots.GroupBy(l => HaS(byId[l.Id!].Data, "med")))
                if (g.Sum(x => (decimal)x.Take) != need[g.Key])
                    throw RuleError("LOT_QTY", $"{HaS(meds[g.Key], "name")} : les lots sortis ({g.Sum(x => x.Take)}) doivent faire la quantité délivrée ({need[g.Key]}). / {HaS(meds[g.Key], "name")}: الحصص الخارجة ({g.Sum(x => x.Take)}) يجب أن تساوي الكمية المصروفة ({need[g.Key]}).", 400);
            foreach (var l in q.Lots)
            {
                var it = byId[l.Id];
                var med = HaS(it.Data, "med");
                var want = (decimal)l.Take;
                var st = LotStock(it);
                // A take is capped at the stock still left in the lot. Example: want 10 from a lot
                // holding 6 takes 6, records 0 left and carries 4 forward.
                var take = Math.Min(st, want);
                // The remaining-stock map is read when later takes are computed, so a lot drawn
                // more than once sees only what earlier takes left.
                if (take > 0) { left[HaS(it.Data, "id")] = st - take; takes.Add((it, take)); want -= take; }
                // The remainder is drawn from valid "don" lots of the same medicine, earliest
                // expiry first. Continuing the example, a donated lot holding 3 covers 3, which
                // leaves 1.
                foreach (var e in lots.Where(x => HaS(x.Data, "med") == med
                    && (x.Data.TryGetProperty("kind", out var k) && k.GetString() == "don")
                    && InvalidLot(x) == null)
                    .OrderBy(x => HaS(x.Data, "exp"), StringComparer.Ordinal))
                {
                    var est = LotStock(e);
                    var et = Math.Min(est, want);
                    if (et > 0) { left[HaS(e.Data, "id")] = est - et; takes.Add((e, et)); want -= et; }
                }
                // Whatever neither the lot nor the donated lots could cover is recorded as a
                // shortage for that medicine, for example (med, 1).
                if (want > 0) shortL.Add((med, want));
            }
        }
        // The plan makes no changes to stored data; callers decide whether to only report it or to
        // write it.
        return new DispPlan(meds, takes, shortL, psyLines);
    }

    /// <summary>Validation + simulation sans réservation. Elles lisent de manière transactionnelle les mêmes
    /// informations que la commande et ne laissent aucun délai de réservation à l’appelant.</summary>
    public async Task<SaDispenseResult> SaDispenseAsync(Scope scope, Guid commandId, SaDispense request,
        CancellationToken ct = default)
    {
        if (request == null)
            throw new RuleException("INVALID_REQUEST", "Délivrance incomplète. / صرف ناقص.", 422);
        // A dry run still requires write permission, but it only reads. It returns sequence 0, no
        // claim and the shortage list, with the dry-run flag set to true.
        if (request.DryRun)
        {
            scope.Demand(Permission.Write);
            await using var tx = await _dataStore.BeginReadAsync(scope, ct);
            using (TdBegin(scope, false))
            {
                // The dry run checks readiness directly, while the write path calls
                // RequireTradeDocsAsync instead.
                if (!await tx.TradeDocsReadyAsync(ct))
                    throw RuleError("NOT_READY", "Base métier non installée. / قاعدة النشاط غير مثبتة.", 409);
                var pl = await SaDispensePlanAsync(tx, request, ct);
                // Each shortage is shown as "name : missing quantity", formatted with no decimals.
                return new SaDispenseResult(0, null,
                    pl.Short.Select(x => HaS(pl.Meds[x.med], "name") + " : " + x.miss.ToString("0", Inv)).ToList(), true);
            }
        }
        return await ExecuteAsync(scope, Permission.Write, commandId, "sa.dispense", request, async tx =>
        {
            using var _ = TdBegin(scope, false);
            await RequireTradeDocsAsync(tx, ct);
            await TdLocksAsync(tx, SaDispKinds, ct);
            // The sale is resolved before anything is written, because its number both identifies
            // the register entry and links the claim and the pending record.
            var sale = await SaSaleAsync(tx, request.Sale, ct);
            var saleNo = sale.Number;
            // رقم البيع هوية سطر سجل الوصفات — لا سطران لبيع واحد.
            if ((await AllAsync(tx, "sa.ordo", ct)).Any(o => string.Equals(HaS(o, "vente"), saleNo, StringComparison.OrdinalIgnoreCase)))
                throw RuleError("SALE_DISPENSED",
                    $"Vente {saleNo} : délivrance déjà inscrite à l’ordonnancier. / البيع {saleNo}: الصرف مسجل مسبقا في سجل الوصفات.", 409);
            // The command id is returned alongside the result to ExecuteAsync.
            return (await SaDispenseCoreAsync(tx, scope, request, sale, ct), commandId);
        }, ct);
    }

    private async Task<SaDispenseResult> SaDispenseCoreAsync(IUnitOfWork tx, Scope scope, SaDispense q,
        Sale sale, CancellationToken ct)
    {
            // الخطة تعاد داخل العملية.
            var pl = await SaDispensePlanAsync(tx, q, ct);
            // A single timestamp is shared by the register entry and every psychotropic movement
            // in this dispense.
            var now = Cx.NowIso;
            var ops = new List<TdOp>();
            // This id is generated up front so the stored register entry can be read back after
            // the batch is applied.
            var ordoId = Guid.NewGuid();
            // سطر سجل الوصفات: الهوية اختيارية.
            var ord = new JsonObject
            {
                ["n"] = 1, ["date"] = now, ["patient"] = q.Patient.Trim(),
                ["ar"] = string.IsNullOrWhiteSpace(q.Ar) ? q.Patient.Trim() : q.Ar.Trim(),
                ["idNo"] = (q.IdNo ?? "").Replace(" ", ""), ["chifa"] = q.Chifa,
                ["presc"] = q.Presc ?? "", ["rxDate"] = q.RxDate ?? "",
                ["lines"] = new JsonArray([..q.Lines.Select(l => (JsonNode)new JsonArray([l.Med, l.Qty]))]), ["notes"] = new JsonArray(),
                ["vente"] = sale.Number, ["venteAt"] = IsoNorm(sale.PostedAt),
            };
            // Each take is stored as [lot id, lot number, quantity]; a lot drawn more than once
            // appears once per take.
            if (pl.Takes.Count > 0)
                ord["lots"] = new JsonArray([.. pl.Takes.Select(t => (JsonNode)new JsonArray([HaS(t.it.Data, "id"), HaS(t.it.Data, "lot"), t.qty]))]);
            if (pl.Short.Count > 0) ord["short"] = new JsonArray([.. pl.Short.Select(x => (JsonNode)new JsonArray([x.med, x.miss]))]);
            ops.Add(new TdOp("sa.ordo", ordoId, 0, TdEl(ord), false));
            // One psychotropic document carries one "out" movement per psychotropic medicine,
            // using the summed quantities from the plan.
            if (pl.Psy.Count > 0) // حركة خروج في سجل المؤثرات العقلية
                ops.Add(new TdOp(PsyOpsK, Guid.NewGuid(), 0, TdEl(new JsonObject
                {
                    ["adds"] = new JsonArray([.. pl.Psy.Select(x => (JsonNode)new JsonObject
                    {
                        ["date"] = now, ["prod"] = x.med, ["type"] = "out",
                        ["qty"] = x.qty, ["ref"] = "Ordonnancier n° 1",
                    })]),
                }), false));
            // Takes are grouped per lot, so a lot drawn twice gets a single update whose new qty
            // is its stored qty minus the sum of its takes. The lot's version is passed with that
            // update.
            foreach (var g in pl.Takes.GroupBy(t => t.it.Id))
            {
                var it = g.First().it;
                var nd = JsonNode.Parse(it.Data.GetRawText())!.AsObject();
                nd["qty"] = Nz(it.Data, "qty") - g.Sum(x => x.qty);
                ops.Add(new TdOp("sa.lots", it.Id, it.Version, TdEl(nd), false));
            }
            // ملف الطرف الدافع برقم تتابعي TP-.
            string? claimId = null;
            if (q.Claim is { } cl)
            {
                // The claims key is locked before the highest number is read, so two dispenses in
                // parallel do not compute the same next number.
                await tx.LockAsync("tdkey:sa.claims", ct);
                // Only ids starting with "TP-" are counted; a suffix that does not parse counts as
                // 0, and with no claims at all the maximum is 0.
                var repoNo = (await AllAsync(tx, "sa.claims", ct)).Select(x => HaS(x, "id"))
                    .Where(x => x.StartsWith("TP-")).Select(x => int.TryParse(x[3..], out var v) ? v : 0)
                    .DefaultIfEmpty(0).Max();
                // The next number is zero-padded to four digits: after TP-0007 comes TP-0008, and
                // the first claim is TP-0001.
                claimId = "TP-" + (repoNo + 1).ToString("0000", Inv);
                ops.Add(new TdOp("sa.claims", Guid.NewGuid(), 0, TdEl(new JsonObject
                {
                     ["id"] = claimId, ["org"] = cl.Org, ["bord"] = null,
                     ["date"] = Today().ToString("yyyy-MM-dd", Inv), ["rate"] = cl.Rate,
                    ["chifa"] = cl.Chifa ?? "", ["total"] = cl.Total, ["reason"] = "", ["status"] = "a_envoyer",
                    ["patient"] = cl.Patient ?? q.Patient.Trim(), ["ar"] = cl.Ar, ["vente"] = sale.Number,
                }), false));
            }
            await TdApplyAsync(tx, scope, ops, ct);
            var ordo = await DocAsync<TdItem>(tx, "sa.ordo", ordoId, false, ct);
            // The sequence number returned is the "n" of the stored register entry read back after
            // the batch, not the literal written above; a missing entry gives 0.
            var seq = (long)Nz(ordo?.Data, "n");
            // The pending record is looked up by an id derived from the sale number; when none
            // exists, this step is skipped.
            var claim2 = await DocAsync<TdItem>(tx, "sa.pending", SaPendingId(sale.Number), true, ct);
            if (claim2 != null) // إغلاق البيع المعلق برقم سجل الوصفات
            {
                var p = (JsonObject)JsonNode.Parse(claim2.Data.GetRawText())!;
                // The pending record is marked done and stamped with the register number and the
                // time it was closed.
                p["status"] = "done"; p["n"] = seq; p["doneAt"] = Cx.NowIso;
                await TdPutAsync(tx, "sa.pending", claim2, p, ct);
            }
            // On success, the result carries the register number, the claim id, which is null when
            // there was no claim, and the same shortage text as the dry run, with the dry-run flag
            // set to false.
            return new SaDispenseResult(seq, claimId,
                pl.Short.Select(x => HaS(pl.Meds[x.med], "name") + " : " + x.miss.ToString("0", Inv)).ToList(), false);
    }
}
}
