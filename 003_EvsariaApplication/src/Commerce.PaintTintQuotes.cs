/*
 * Computes and stores paint-and-works quotes and colorant calibrations, and holds lookup,
 * numbering and team-validation helpers for the electrical side. PtCalc turns a draft's rooms into
 * a material cost plus rounded VAT. PtConvertAsync reruns that calculation, rejects a client total
 * that no longer matches, then takes the number lock and saves a new quote. PtShotAsync records
 * every calibration weighing and rescales the colorant factor only when the measured volume falls
 * outside the machine tolerance. The numbering code locks a per-kind key before it scans existing
 * documents for their highest number.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evsaria.Core;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // ---------- Peinture & Travaux ----------
    private static (double Base, double Tva, double Total) PtCalc(PtDraft q, List<(Guid Id, PtProduct P)> prods, int tva)
    {
        // An unknown id yields a default tuple with a null P, so the lookup falls back to the
        // first product. The count check on the next line is what keeps prods[0] valid.
        PtProduct Pr(Guid id) => prods.FirstOrDefault(x => x.Id == id).P ?? prods[0].P;
        if (prods.Count == 0) throw new RuleException("NO_PRODUCT", "Ajoutez d’abord vos produits. / أضف منتجاتك أولا.");
        // ids keeps the order in which products first appear. agg accumulates, per product,
        // surface times coats and the litres this needs at that product's yield.
        var ids = new List<Guid>(); var agg = new Dictionary<Guid, (double s, double l)>();
        foreach (var r in q.Rooms)
        {
            double m = (double)r.S, actifs = r.C;
            if (!agg.ContainsKey(r.P)) { agg[r.P] = (0, 0); ids.Add(r.P); }
            var v = agg[r.P]; agg[r.P] = (v.s + m * actifs, v.l + m * actifs / (double)Pr(r.P).Rend);
        }
        double g = (double)q.Waste;
        double mat = 0;
        foreach (var pid in ids)
        {
            // The waste percentage inflates the litres before packing. For example, 20 litres with
            // 10 waste gives 22 litres.
            double q2 = agg[pid].l * (1 + g / 100);
            mat += PtPacks(q2, Pr(pid)).Cost;
        }
        double mc = q.Rooms.Sum(r => (double)r.S);
        // The undercoat is priced once on the flagged surfaces, not multiplied by coats, and only
        // if some product is marked Undercoat.
        double murRobinets = q.Rooms.Where(r => r.Under).Sum(r => (double)r.S);
        var sous = prods.FirstOrDefault(x => x.P.Undercoat).P;
        if (q.Under && murRobinets > 0 && sous != null)
        {
            mat += PtPacks(murRobinets / (double)sous.Rend * (1 + g / 100), sous).Cost;
        }
        if (q.AccOn && mc > 0)
        {
            foreach (var it in PtAcc)
            {
                // Each accessory needs at least one lot, even for a tiny area. For example, 45 m²
                // with a lot of 20 gives ceil(2.25) = 3 lots.
                var q2 = Math.Max(1, Math.Ceiling(mc / it.Lot));
                mat += q2 * it.Taux;
            }
        }
        // VAT is rounded half-up to a whole unit, and the base is left unrounded. For example,
        // 1234 at 19 gives floor(234.46 + 0.5) = 234, so the total is 1468.
        double tn = Math.Floor(mat * tva / 100 + .5);
        return (mat, tn, mat + tn);
    }

    private static async Task<(TdItem Row, PtColorant Colorant)> ColorantAsync(IUnitOfWork tx, string code, CancellationToken ct)
    {
        // The lock is taken before the scan, so the row returned here can be rewritten later in
        // the same transaction. Codes are matched exactly.
        await tx.LockAsync("pt.colorant", ct);
        foreach (var row in await DocsAsync<TdItem>(tx, "pt.colorant", ct))
        {
            var c = R<PtColorant>(row.Data);
            if (c.Code == code) return (row, c);
        }
        throw new RuleException("NOT_FOUND", "Colorant introuvable. / الملون غير موجود.", 404);
    }

    public Task<TdItem> PtShotAsync(Scope scope, Guid commandId, PtShotRequest request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.TradeWrite, commandId, "pt.shot", request, async tx =>
    {
        await RequireTradeDocsAsync(tx, ct);
        // The colorant is resolved before the inputs are checked, so an unknown code reports 404
        // even when the inputs are also invalid.
        var (item, c) = await ColorantAsync(tx, request.Code, ct);
        if (request.Target <= 0 || request.Target > 100) throw new RuleException("INVALID_TARGET", "Volume cible invalide. / الحجم المطلوب غير صالح.");
        if (request.Grams <= 0) throw new RuleException("INVALID_WEIGHT", "Saisissez la pesée. / أدخل الوزن.");
        // ml = pesée ÷ densité
        var md = await DocAsync<TdItem>(tx, "pt.machine", SingleId, false, ct);
        var machine = md != null ? R<PtMachine>(md.Data) : new PtMachine("Teinteuse", null, 0.077m, 2m, 30, null, 19);
        // For example, 12 g at a density of 1.1 gives 10.91 ml. With a 10 ml target, the deviation
        // is about +9.1 %.
        decimal ml = Math.Round(request.Grams / c.Dens, 2);
        decimal dev = (ml - request.Target) / request.Target * 100;
        // The calibration is stored whether or not the shot is within tolerance.
        var calib = await TdAddAsync(tx, "pt.calib", new PtCalib(Today(), c.Code, request.Target, ml, await WhoAsync(tx, scope, ct), null), ct);
        if (Math.Abs(dev) > machine.Tol)       // hors tolérance : on décale le facteur
            await TdPutAsync(tx, "pt.colorant", item, c with { Factor = Math.Round(c.Factor * request.Target / ml, 3) }, ct);
        return (calib, calib.Id);
    }, ct);

    /// <summary>Devis généré : le verrou, le total recalculé et le numéro sont SOUVERAINS.</summary>
    public Task<TdItem> PtConvertAsync(Scope scope, Guid commandId, PtConvertRequest request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.TradeCreate, commandId, "pt.quote.convert", request, async tx =>
    {
        await RequireTradeDocsAsync(tx, ct);
        var raw = await DocAsync<TdItem>(tx, "pt.draft", SingleId, false, ct);
        if (raw == null) throw new RuleException("NO_DRAFT", "Aucun chantier en cours. / لا توجد ورشة جارية.", 409);
        var draft = R<PtDraft>(raw.Data);
        if (string.IsNullOrWhiteSpace(draft.Client)) throw new RuleException("INVALID_CLIENT", "Client obligatoire. / الزبون إلزامي.");
        // Spaces are removed first, then a leading 0 must be followed by 8 or 9 digits.
        if (!Regex.IsMatch(draft.Phone.Replace(" ", ""), @"^0\d{8,9}$"))
            throw new RuleException("INVALID_PHONE", "Téléphone invalide. / رقم الهاتف غير صالح.");
        if (draft.Rooms.Count == 0 || request.Total <= 0)
            throw new RuleException("EMPTY", "Ajoutez au moins une pièce. / أضف غرفة واحدة على الأقل.");
        var prods = (await DocsAsync<TdItem>(tx, "pt.product", ct)).Select(x => (x.Id, P: R<PtProduct>(x.Data))).ToList();
        var mr = await DocAsync<TdItem>(tx, "pt.machine", SingleId, false, ct);
        int tvaRate = mr != null ? R<PtMachine>(mr.Data).Tva : 19;
        // Exempt pricing overrides the machine's rate, which defaults to 19 when no machine record
        // exists.
        if ((await EffectivePricingAsync(tx, ct)).Mode == "exempt") tvaRate = 0;
        var (baseHt, _, deterministicTotal) = PtCalc(draft, prods, tvaRate);
        if (baseHt <= 0)
            throw new RuleException("EMPTY", "Ajoutez au moins une pièce. / أضف غرفة واحدة على الأقل.");
        // Both sides are rounded to whole units before comparing. For example, a submitted 1468.4
        // matches a recomputed 1467.6.
        if (Math.Round(request.Total) != Math.Round((decimal)deterministicTotal))
            throw new RuleException("TOTAL_CHANGED", $"Le chantier a changé entre-temps (total recalculé : {deterministicTotal:0} DA) : rechargez la page puis recommencez. / تغيرت الورشة (المجموع المعاد حسابه: {deterministicTotal:0} دج): أعد تحميل الصفحة ثم أعد المحاولة.", 409);
        await tx.LockAsync("number:pt.quote", ct);
        var existing = await DocsAsync<TdItem>(tx, "pt.quote", ct);
        var today = Today(); int yy = today.Year % 100;
        // The sequence is read from the last four characters of every existing number, whatever
        // its year. For example, if the highest is DEV-yy-0041, the next number ends in 0042.
        int n = existing.Select(x => { var num = R<PtQuote>(x.Data).Number; return int.TryParse(num[^4..], out var v) ? v : 0; }).DefaultIfEmpty(0).Max();
        var number = $"DEV-{yy:00}-{n + 1:0000}";
        // An empty site name is stored as a dash, and the {NUM} placeholder in the request text
        // becomes the new number.
        var q = PtRules.Quote(new PtQuote(number, today, draft.Client, draft.Phone, (draft.Chantier.Length > 0 ? draft.Chantier : "—"), null, 30, 0, "envoye", (decimal)deterministicTotal, null,
            PtRules.Multi(request.Text.Replace("{NUM}", number), "Devis", 8000)));
        var item = new TdItem(request.Id, 1, J(q));
        // The quote is saved under the id supplied by the request, as version 1.
        await tx.SaveTradeDocAsync("pt.quote", item.Id, 1, JsonSerializer.Serialize(item, Wire.Json), 0, ct);
        return (item, item.Id);
    }, ct);

    // ---------- Électricité installation & maintenance ----------
    private static async Task<List<(TdItem Row, T Val)>> ElAllAsync<T>(IUnitOfWork tx, string kind) =>
        (await DocsAsync<TdItem>(tx, kind, default)).Select(x => (x, R<T>(x.Data))).ToList();

    private static async Task<T?> ElCurAsync<T>(IUnitOfWork tx, string kind, Guid id) where T : class
    {
        var row = await DocAsync<TdItem>(tx, kind, id, false, default);
        // Returns null when no row exists for that id, so callers can tell a new document from an
        // update.
        return row == null ? null : R<T>(row.Data);
    }

    /// <summary>Le prochain numéro d’une série, jamais sous floor.</summary>
    private static async Task<string> ElNumberAsync<T>(IUnitOfWork tx, string kind, string prefix, Func<T, string> number, int floor = 0)
    {
        await tx.LockAsync("number:" + kind, default);
        int n = (await ElAllAsync<T>(tx, kind)).Select(x =>
            { var num = new string(number(x.Val).Where(char.IsDigit).ToArray()); return int.TryParse(num == "" ? "0" : num[^Math.Min(4, num.Length)..], out var v) ? v : 0; })
            .DefaultIfEmpty(0).Max();
        // For example, with a highest of 107 and a floor of 500, the result is prefix + "0501".
        return prefix + (Math.Max(n, floor) + 1).ToString("0000");
    }

    // Une équipe ne perd pas l’habilitation clim tant qu’il lui reste des poses clim prévues.
    private static async Task<JsonElement> ElTeamValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id)
    {
        var raw = R<ElTeam>(e);
        var rows = await ElAllAsync<ElTeam>(tx, "el.team");
        // A missing team gives a default tuple, so cur is null for a new team.
        var cur = rows.FirstOrDefault(x => x.Item1.Id == id).Val;
        // An existing team keeps its code whatever is submitted. Otherwise the submitted code is
        // used, or E followed by the highest numeric suffix plus one. For example, E1 and E7 give
        // E8.
        var code = cur?.Code ?? (!string.IsNullOrWhiteSpace(raw.Code) ? raw.Code : "E" + (rows.Select(x => int.TryParse(x.Val.Code.TrimStart('E'), out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1));
        var doc = ElRules.Team(raw with { Code = code });
        // The delivery check runs only when an existing team loses the clim flag.
        if (cur != null && cur.Clim && !doc.Clim &&
            (await ElAllAsync<ElDelivery>(tx, "el.delivery")).Any(d => d.Val.Team == id && d.Val.Pose == "clim" && d.Val.Status == "prevu"))
            throw new RuleException("CLIM_PLANNED", "Poses clim prévues : retirez-les avant de lever l’habilitation. / تركيبات مكيفات مبرمجة: احذفها قبل سحب التأهيل.", 409);
        return J(doc);
    }
}
