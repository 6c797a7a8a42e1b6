/*
 * Checks restaurant and salon writes before they are stored. The two static rule methods take a
 * batch of TdChange entries and throw a RuleError when the batch breaks a rule. For stock,
 * receptions and validated inventories are write-once, and ingredient stock moves only with them.
 * For prepared items, stock moves only with finished lots. The salon validators share one
 * signature: they read the incoming JSON, look up other records through the same IUnitOfWork,
 * throw RuleException on failure, and return the normalised JSON to store.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    static void RsStockRules(List<TdChange> ch)
    {
        // A reception or inventory entry that already existed (Before set) is being edited or
        // deleted, so the whole batch is refused.
        foreach (var c in Of(ch, "rs.receptions").Concat(Of(ch, "rs.invHist")))
            if (c.Before != null)
                throw RuleError("LOCKED", c.Kind == "rs.receptions" ? "Réception enregistrée : elle ne se modifie ni ne se supprime. / الاستلام مسجل: لا يعدل ولا يحذف." : "Inventaire validé : il ne se modifie ni ne se supprime. / الجرد مؤكد: لا يعدل ولا يحذف.", 409);
        // Only receptions written in this batch count. Their "g" field is matched against the
        // ingredient "id" below.
        var recs = Of(ch, "rs.receptions").Where(c => c.After != null).Select(c => c.After!.Value).ToList();
        var inv = Of(ch, "rs.invHist").Any(c => c.After != null);
        var seen = new HashSet<string>();
        foreach (var c in Of(ch, "rs.ingredients"))
        {
            // A brand-new ingredient may start with purchases only when a reception for it comes
            // in the same batch; starting stock belongs in "inv0". Import mode skips this check.
            if (c.Before == null && c.After != null)
            {
                var x = c.After.Value;
                if (!TdImport && Nz(x, "buys") != 0 && !recs.Any(r => HaS(r, "g") == HaS(x, "id")))
                    throw RuleError("STOCK_DIRECT_EDIT", "Nouvel ingrédient : les achats viennent des réceptions (stock de départ : champ « stock initial »). / مكوّن جديد: المشتريات تأتي من الاستلامات (المخزون الابتدائي: حقل « المخزون الأولي »).", 400);
            }
            // Only ingredient updates reach the stock checks below; creations and deletions stop
            // here.
            if (c.Before is not { } b || c.After is not { } a) continue;
            var g = HaS(a, "id"); seen.Add(g);
            var dInv = Nz(a, "inv0") - Nz(b, "inv0"); var dBuys = Nz(a, "buys") - Nz(b, "buys");
            var rr = recs.Where(r => HaS(r, "g") == g).ToList();
            if (rr.Count > 0)
            {
                // With receptions, "inv0" must stay fixed and "buys" must rise by the summed
                // received quantity, within 0.011 for rounding. For example, receptions of 3 and 2
                // require buys to go from 10 to 15.
                var expQ = rr.Sum(r => Nz(r, "q"));
                if (dInv != 0 || Math.Abs(dBuys - expQ) > 0.011m)
                    throw RuleError("STOCK_DIRECT_EDIT", "Réception : les achats de l’ingrédient augmentent exactement de la quantité reçue. / الاستلام: مشتريات المكوّن تزيد بالضبط بالكمية المستلمة.", 409);
                // "count" is checked only when the old record carries it.
                if (Has(b, "count") && Math.Abs(Nz(a, "count") - Nz(b, "count") - expQ) > 0.011m)
                    throw RuleError("STOCK_DIRECT_EDIT", "Réception : la quantité comptée augmente de la quantité reçue. / الاستلام: الكمية المعدودة تزيد بالكمية المستلمة.", 409);
                // The new average cost must lie within 1 of the span covered by the old cost and
                // the reception unit costs. With old cost 10 and a reception at 12, any value from
                // 9 to 13 passes.
                var lo = Math.Min(Nz(b, "cost"), rr.Min(r => Nz(r, "uc"))) - 1m; var hi = Math.Max(Nz(b, "cost"), rr.Max(r => Nz(r, "uc"))) + 1m;
                if (Nz(a, "cost") < lo || Nz(a, "cost") > hi)
                    throw RuleError("COST_CHANGED", "Réception : coût moyen pondéré incohérent. / الاستلام: التكلفة المتوسطة المرجحة غير متناسقة.", 409);
            }
            else if (dInv != 0 || dBuys != 0)
            {
                // Without a reception, stock may change only through inventory validation in the
                // same batch. In that case the counted quantity becomes the new "inv0" (within
                // 0.005), "buys" resets to 0, and "count" is removed.
                if (!(inv && Has(b, "count") && Math.Abs(Nz(a, "inv0") - Nz(b, "count")) <= 0.005m && Nz(a, "buys") == 0 && !Has(a, "count")))
                    throw RuleError("STOCK_DIRECT_EDIT", "Le stock d’un ingrédient ne change que par une réception ou la validation de l’inventaire. / مخزون المكوّن لا يتغير إلا باستلام أو بتأكيد الجرد.", 409);
            }
        }
        // Each reception needs a matching ingredient write in the batch. Updates are found through
        // `seen`, and new ingredients through the second search.
        foreach (var r in recs) if (!seen.Contains(HaS(r, "g")) && !Of(ch, "rs.ingredients").Any(c => c.After is { } a && HaS(a, "id") == HaS(r, "g")))
                throw RuleError("STOCK_DIRECT_EDIT", "Réception : l’ingrédient doit être mis à jour en même temps (achats = quantité reçue, coût moyen). / الاستلام: يجب تحديث المكوّن في نفس الوقت (المشتريات = الكمية المستلمة، التكلفة المتوسطة).", 409);
    }

    static void RsPrepRules(List<TdChange> ch)
    {
        // Only lots with status "fait" contribute their quantity; any other status counts as 0.
        decimal Q(JsonElement? x) => Sx(x, "status") == "fait" ? Nz(x, "qty") : 0;
        var net = new Dictionary<string, decimal>();
        foreach (var c in Of(ch, "rs.lots"))
        {
            var t = Sx(c.After ?? c.Before, "prep");
            if (c.Before != null && c.After != null && Sx(c.Before, "prep") != Sx(c.After, "prep"))
                throw RuleError("INVALID_VALUE", "Lot : la préparation ne change pas. / الحصة: التحضير لا يتغير.", 400);
            // Net stock effect per preparation. Finishing a lot of 5 adds 5, deleting a finished
            // lot of 5 subtracts 5, and correcting 5 to 3 subtracts 2.
            net[t] = net.GetValueOrDefault(t) + Q(c.After) - Q(c.Before);
        }
        // Only the last prepStock write in the batch is compared. If there is none, the lot
        // changes must net to zero.
        var last = Of(ch, "rs.prepStock").LastOrDefault();
        if (last == null)
        {
            if (net.Any(x => x.Value != 0)) throw RuleError("PREP_STOCK", "Lot terminé : le stock de préparation doit être mis à jour en même temps. / حصة منتهية: يجب تحديث مخزون التحضير في نفس الوقت.", 409);
            return;
        }
        if (V(last.Before) is not { ValueKind: JsonValueKind.Object } before)
        {
            // With no readable previous stock, an empty SvPreps serialised to JSON is the
            // baseline. In import mode the check is skipped.
            if (!TdImport) before = JsonSerializer.SerializeToElement(new SvPreps());
            else return;
        }
        if (V(last.After) is not { ValueKind: JsonValueKind.Object } after) throw RuleError("INVALID_VALUE", "Stock des préparations illisible. / مخزون التحضيرات غير مقروء.", 400);
        var deleted = Of(ch, "rs.preps").Where(c => c.After == null).Select(c => Sx(c.Before, "id")).ToHashSet();
        // The union of old and new keys also catches lines that disappeared from the new stock.
        foreach (var id in after.EnumerateObject().Select(x => x.Name).Union(before.EnumerateObject().Select(x => x.Name)))
        {
            var was = before.TryGetProperty(id, out var b);
            if (after.TryGetProperty(id, out var a))
            {
                // Every remaining line must be a non-negative number.
                if (a.ValueKind != JsonValueKind.Number || a.GetDecimal() < 0) throw RuleError("INVALID_VALUE", "Stock de préparation : quantité positive. / مخزون التحضير: كمية موجبة.", 400);
            }
            else if (!deleted.Contains(id)) throw RuleError("PREP_STOCK", "Stock de préparation : une ligne ne se retire qu’avec sa préparation. / مخزون التحضير: لا يسحب السطر إلا مع تحضيره.", 409);
            else continue;
            // Expected = old value (0 for a new line) plus the net lot effect. With 3 in stock and
            // a finished lot of 2, the new value must be 5 within 0.011. If a correction drives
            // the expected value below zero, a stored 0 is accepted.
            var d = (was ? b.GetDecimal() : 0) + net.GetValueOrDefault(id); var act = a.GetDecimal();
            if (Math.Abs(act - d) > 0.011m && !(act == 0 && d < 0))
                throw RuleError("PREP_STOCK", "Le stock d’une préparation ne change que par un lot terminé (ou corrigé). / مخزون التحضير لا يتغير إلا بحصة منتهية (أو مصححة).", 409);
        }
    }

    static void RsTicketShape(JsonElement e)
    {
        // Amount fields are optional, but when present each must be whole cents.
        Iso(e, "time", "Heure");
        foreach (var f in new[] { "total", "esp", "cb", "tip" })
            if (Has(e, f) && !Cents(Nz(e, f))) throw RuleError("INVALID_AMOUNT", "Ticket : centimes au plus. / التذكرة: سنتيمات على الأكثر.", 400);
    }

    static async Task<JsonElement> SvStaffValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id)
    {
        var r = R<SvStaff>(e);
        var all = await ElAllAsync<SvStaff>(tx, "sv.staff");
        // An existing record keeps its code. A new one gets "S" plus one more than the highest
        // numeric suffix; unparsable codes count as 0. With S1 and S4 the next is S5, and with no
        // staff it is S1.
        var code = all.FirstOrDefault(x => x.Item1.Id == id).Item2?.Code
            ?? ("S" + (all.Select(x => int.TryParse(x.Item2.Code.TrimStart('S'), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1));
        var s = SvRules.Staff(r with { Code = code });
        // Archiving (active to inactive) is refused while the employee still has "ok" appointments
        // today or later, or when no other employee would stay active. Otherwise the leaving date
        // is set to today.
        if (all.FirstOrDefault(x => x.Item1.Id == id).Item2 is { } old && old.Active && !s.Active)
        {
            if ((await ElAllAsync<SvAppt>(tx, "sv.appt")).Any(a => a.Item2.Staff == id && a.Item2.Date >= today && a.Item2.Status == "ok"))
                throw new RuleException("STAFF_BOOKED", "Rendez-vous à venir : réaffectez-les avant l’archivage. / مواعيد قادمة: أسندها لموظفة أخرى قبل الأرشفة.", 409);
            if (all.Count(x => x.Item1.Id != id && x.Item2.Active) < 1)
                throw new RuleException("LAST_STAFF", "Il faut au moins une employée active. / يجب وجود موظفة نشطة واحدة على الأقل.", 409);
            s = s with { Left = today };
        }
        else if (s.Active) s = s with { Left = null };
        return J(s);
    }

    static async Task<JsonElement> SvOverrideValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id)
    {
        var r = R<SvOverride>(e);
        if (await ElCurAsync<SvStaff>(tx, "sv.staff", r.Staff) == null) throw new RuleException("NOT_FOUND", "Employée introuvable. / الموظفة غير موجودة.", 404);
        // One override per employee and day. The record's own id is excluded so it can be saved
        // again.
        if ((await ElAllAsync<SvOverride>(tx, "sv.override")).Any(x => x.Item1.Id != id && x.Item2.Staff == r.Staff && x.Item2.Date == r.Date))
            throw new RuleException("DUPLICATE", "Horaire du jour déjà modifié : rechargez la page. / توقيت اليوم معدل مسبقا: أعد تحميل الصفحة.", 409);
        var appts = (await ElAllAsync<SvAppt>(tx, "sv.appt")).Select(x => x.Item2)
            .Where(a => a.Staff == r.Staff && a.Date == r.Date && a.Status == "ok").ToList();
        if (r.Hours == null)
        {
            // A null Hours value means a day off, which is refused while "ok" appointments exist
            // that day.
            if (appts.Count > 0) throw new RuleException("STAFF_BOOKED", "Des RDV sont prévus ce jour — réaffectez-les avant de poser un repos. / توجد مواعيد مبرمجة في هذا اليوم — أسندها لموظفة أخرى قبل تسجيل الراحة.", 409);
        }
        else
        {
            var (f, t) = SvRules.Range(r.Hours, "Horaire du jour");
            // Opening hours are looked up by the weekday number of DayOfWeek, where Sunday is 0.
            var (open, close) = SvRules.Open((int)r.Date.DayOfWeek);
            if (f < open || t > close) throw new RuleException("OUTSIDE_OPENING", "Horaire hors ouverture du salon. / توقيت خارج أوقات عمل الصالون.", 422);
            // An appointment is outside when it starts before f or ends after t, its end being
            // start plus Dur. With t = 720, one starting at 690 with Dur 45 ends at 735 and is
            // listed.
            var outside = appts.Where(x => SvRules.Min(x.Time) < f || SvRules.Min(x.Time) + x.Dur > t).Select(x => x.Time).ToList();
            if (outside.Count > 0) throw new RuleException("APPTS_OUTSIDE", $"{outside.Count} RDV hors de cet horaire ({string.Join(", ", outside)}) — déplacez-les d’abord. / {outside.Count} موعد خارج هذا التوقيت ({string.Join(", ", outside)}) — انقلها أولا.", 409);
        }
        return J(r);
    }

    static async Task<JsonElement> SvLeaveValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id)
    {
        var l = R<SvLeave>(e);
        if (l.Type is not ("conge" or "maladie" or "recup")) throw new RuleException("INVALID_TYPE", "Type d’absence inconnu. / نوع غياب غير معروف.", 422);
        // The span is measured by DayNumber difference, so From and To may be at most 365 days
        // apart.
        if (l.To < l.From || l.To.DayNumber - l.From.DayNumber > 365) throw new RuleException("INVALID_DATES", "Dates invalides. / تواريخ غير صالحة.", 422);
        if (l.Type == "maladie" && string.IsNullOrWhiteSpace(l.Note)) throw new RuleException("NOTE_REQUIRED", "Indiquez le n° d’arrêt maladie. / أدخل رقم العطلة المرضية.", 422);
        if (l.Repl is { } rp && rp == l.Staff) throw new RuleException("INVALID_REPLACEMENT", "La remplaçante doit être une autre employée. / يجب أن تكون البديلة موظفة أخرى.", 422);
        if (await ElCurAsync<SvStaff>(tx, "sv.staff", l.Staff) == null) throw new RuleException("NOT_FOUND", "Employée introuvable. / الموظفة غير موجودة.", 404);
        if (l.Repl is { } r2 && (await ElCurAsync<SvStaff>(tx, "sv.staff", r2)) is not { Active: true })
            throw new RuleException("NOT_FOUND", "Remplaçante introuvable. / البديلة غير موجودة.", 404);
        // Ranges are inclusive: an existing absence from day 3 to 5 overlaps a new one from 5 to
        // 8.
        if ((await ElAllAsync<SvLeave>(tx, "sv.leave")).Any(x => x.Item1.Id != id && x.Item2.Staff == l.Staff && x.Item2.From <= l.To && x.Item2.To >= l.From))
            throw new RuleException("LEAVE_OVERLAP", "Chevauchement avec une absence existante. / تداخل مع غياب موجود.", 409);
        // Every "ok" appointment of the absent employee within the dates is moved to the
        // replacement through the same unit of work. This happens as a side effect before the
        // leave itself is returned for saving.
        if (l.Repl is { } repl)
            foreach (var (it, a) in await ElAllAsync<SvAppt>(tx, "sv.appt"))
                if (a.Staff == l.Staff && a.Date >= l.From && a.Date <= l.To && a.Status == "ok")
                    await TdPutAsync(tx, "sv.appt", it, a with { Staff = repl });
        // A blank note is stored as null. Otherwise it goes through Rules.Text with a limit of
        // 120.
        return J(l with { Note = string.IsNullOrWhiteSpace(l.Note) ? null : Rules.Text(l.Note, "Motif", 120) });
    }

    static async Task<JsonElement> SvApptValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id)
    {
        // Existence and client checks run on the record after SvRules.Appt has normalised it.
        var a = SvRules.Appt(R<SvAppt>(e));
        if (await ElCurAsync<SvStaff>(tx, "sv.staff", a.Staff) == null) throw new RuleException("NOT_FOUND", "Employée introuvable. / الموظفة غير موجودة.", 404);
        if (await ElCurAsync<SvService>(tx, "sv.service", a.Service) == null) throw new RuleException("NOT_FOUND", "Prestation introuvable. / الخدمة غير موجودة.", 404);
        if (a.Client == Guid.Empty) throw new RuleException("INVALID_CLIENT", "Cliente obligatoire. / الزبونة إجبارية.", 422);
        return J(a);
    }

    static Task<JsonElement> SvJobValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id)
    {
        // Only the raw JSON shape is checked here: required fields, string lengths, numeric
        // ranges, and at most 40 lines, each with a service and a quantity of at least 0.01.
        Jr.Obj(e, "Bon d'intervention");
        Jr.Str(e, "number", "Numéro", ArchivePageSize, req: true);
        Jr.Str(e, "obj", "Objet", 160, req: true);
        Jr.Date(e, "date", "Date", req: true);
        Jr.Num(e, "st", "Étape", 0, 4, req: true);
        Jr.Num(e, "dep", "Acompte", 0, 100_000_000, req: true);
        Jr.Num(e, "est", "Estimation", 0, 1_000_000_000, req: true);
        foreach (var l in Jr.Arr(e, "lines", "Prestations", 0, 40).EnumerateArray())
        {
            Jr.Obj(l, "Prestation");
            Jr.Str(l, "service", "Prestation", 40, req: true);
            Jr.Num(l, "q", "Quantité", 0.01m, 100_000, req: true);
        }
        // Clone detaches the returned element from the caller's JsonDocument. Task.FromResult fits
        // this synchronous check to the shared async validator signature.
        return Task.FromResult(e.Clone());
    }

    static async Task<JsonElement> SvPackageValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id)
    {
        var p = R<SvPackage>(e);
        // The package is built by SvRules.Package from the request and the current service, which
        // must exist.
        var s = await ElCurAsync<SvService>(tx, "sv.service", p.Service) ?? throw new RuleException("NOT_FOUND", "Prestation introuvable. / الخدمة غير موجودة.", 404);
        return J(SvRules.Package(p, s));
    }

}
