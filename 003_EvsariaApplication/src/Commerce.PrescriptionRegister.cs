/*
 * Validates and stores one prescription-register entry inside the given unit of work. It checks
 * the fields and lines first. If an entry with this id already exists, everything except its notes
 * must match, and stored notes can only be extended; new notes are logged and appended. A new
 * entry needs a valid identity number when any line names a medicine flagged "psy". It then gets
 * the next register number, records that number and its psychotrope quantities in Cx maps, checks
 * its date through TdBackdate, and is stamped with the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Saves a prescription-register entry; once recorded, only new annotations may be appended.</summary>
    private static async Task<JsonElement> SaOrdoSaveAsync(JsonElement e, IUnitOfWork tx, Scope scope, System.Guid id, DateOnly d)
    {
        Jr.Obj(e, "Document");
        Int(e, "n", "N° d’ordre", 1, 999_999_999, true); Jr.Str(e, "patient", "Patient", 80, true);
        Iso(e, "date", "Date d’enregistrement");
        Jr.Str(e, "idNo", "N° de pièce d’identité", 30, false);
        JsonElement lines = Jr.Arr(e, "lines", "Lignes", 1, 40);
        // Each line must be an array whose first item is a string and whose second is a whole
        // number from 1 to 999, so 0 or 2.5 is rejected; any further items are not checked.
        foreach (var l in lines.EnumerateArray())
            if (l.ValueKind != JsonValueKind.Array || l.GetArrayLength() < 2 || l[0].ValueKind != JsonValueKind.String
                || l[1].ValueKind != JsonValueKind.Number || l[1].GetDecimal() < 1 || l[1].GetDecimal() > 999
                || l[1].GetDecimal() != Math.Floor(l[1].GetDecimal()))
                throw RuleError("INVALID_LINE", "Ligne d’ordonnancier : médicament et quantité entière (1 à 999). / سطر سجل الوصفات: دواء وكمية صحيحة (من 1 إلى 999).", 400);
        var notes = Items(Jr.Get(e, "notes"));
        var el = JsonNode.Parse(e.GetRawText())!.AsObject();
        string user = await TdUserAsync(tx, scope);
        var found = await DocAsync<TdItem>(tx, "sa.ordo", id, false, default);
        if (found is not null)
        {
            // Notes are stripped from both sides before comparing, so a change to any other field
            // rejects the save with 409.
            if (HaStrip(found.Data, new[] { "notes" }) != HaStrip(e, new[] { "notes" }))
                throw RuleError("ORDO_LOCKED", "Enregistrement d’ordonnancier verrouillé : seules les annotations sont permises. / تسجيل سجل الوصفات مقفل: تسمح الملاحظات فقط.", 409);
            var existNotes = Items(Jr.Get(found.Data, "notes"));
            // Stored notes must be a prefix of the submitted ones: with [a,b] stored, [a,b,c]
            // passes, while [a,c] or [a] fails.
            if (notes.Count < existNotes.Count || existNotes.Where((x, i) => x.GetRawText() != notes[i].GetRawText()).Any())
                throw RuleError("ORDO_LOCKED", "Ordonnancier : une annotation inscrite ne se modifie ni ne se supprime. / سجل الوصفات: الملاحظة المسجلة لا تعدل ولا تحذف.", 409);
            // When no notes were added, or during import, the input is returned unchanged.
            if (notes.Count == existNotes.Count || TdImport) return e;
            var arr = new JsonArray();
            foreach (var x in existNotes) arr.Add(JsonNode.Parse(x.GetRawText())!);
            foreach (var j in notes.Skip(existNotes.Count)) { SaNote(j); arr.Add(LogNote(j)); }
            el["notes"] = arr;
            return TdEl(el);
        }
        foreach (var note in notes) SaNote(note);
        var all = await AllAsync(tx, "sa.meds");
        var psy = all.Where(m => Tr(m, "psy")).Select(m => HaS(m, "id")).ToHashSet();
        if (lines.EnumerateArray().Any(x => psy.Contains(x[0].GetString()!))
            && !IdNoRx.IsMatch(HaS(e, "idNo").Replace(" ", "")))
            throw RuleError("ID_REQUIRED", "Psychotrope : pièce d’identité du patient obligatoire (6 à 18 lettres ou chiffres). / مؤثر عقلي: وثيقة هوية المريض إجبارية (من 6 إلى 18 حرفا أو رقما).", 400);
        if (TdImport) return e;
        // Cx.OrdoMap maps the key of the submitted number to the register number assigned here.
        string key = TdNumKey(Jr.Get(e, "n")!.Value);
        long n = await TdNextAsync(tx, "sa.ordo", "n");
        Cx.OrdoMap[key] = n.ToString(Inv);
        var merge = new Dictionary<string, decimal>();
        // Quantities are summed per psychotrope medicine, so lines [m,2] and [m,3] give m → 5.
        foreach (var x in lines.EnumerateArray().Where(x => psy.Contains(x[0].GetString()!)))
            merge[x[0].GetString()!] = merge.GetValueOrDefault(x[0].GetString()!) + x[1].GetDecimal();
        if (merge.Count > 0) Cx.NewOrdoPsy[n.ToString(Inv)] = merge;
        // The latest stored date is looked up only when the entry's day differs from d. Ordinal
        // Max picks the greatest string, or "" when the register is empty.
        string? lastDay = DayOf(HaS(e, "date")) == d.ToString("yyyy-MM-dd", Inv)
            ? null
            : (await AllAsync(tx, "sa.ordo")).Select(x => HaS(x, "date")).DefaultIfEmpty("").Max(StringComparer.Ordinal);
        el["n"] = n;
        el["date"] = TdBackdate(HaS(e, "date"), scope, d, lastDay, "Enregistrement d’ordonnancier", HaS(e, "motif"));
        var na = new JsonArray(); foreach (var j in notes) { SaNote(j); na.Add(LogNote(j)); }
        el["notes"] = na;
        TdStamp(el, scope, user);
        return TdEl(el);
    }

}
