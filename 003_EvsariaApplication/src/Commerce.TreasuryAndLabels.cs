/*
 * Checks incoming JSON documents for the third-party, treasury and label stores before they are
 * saved, and rejects bad ones with a RuleException that carries a code, a French/Arabic message
 * and an HTTP-style status (422, 403 or 409). Each kind handler first requires an object, then
 * caps the raw text length, then runs its document-specific checks. Most checks also require the
 * id stored in the body to equal the item id being written. The label queue and SSCC counter
 * handlers also read the caller's scope, and the SSCC handler reads other stored documents
 * (settings and the previous counter) through the unit of work. GenKinds adds one Sales-permission
 * order document for each of five prefixes, then appends the trade kinds.
 */
namespace Evsaria.Application;

using System.Text.Json;
using System.Text.RegularExpressions;
using Evsaria.Core;

/// <summary>Commercial-document stores and their business rules: the Tiers folder, the Trésor folders (operations, cheques, remises, réconciliation), the Étiquettes folders and the folder-order documents.</summary>
public sealed partial class Commerce
{
    // ── Tiers folder ───────────────────────────────────────────────────────

    private static TdKind TiersKind(Permission p) => new(p, (e, tx, _, id) =>
    {
        // The object check comes before the size check, so a non-object body fails with the shape
        // error, not TOO_LARGE.
        Jr.Obj(e, "Document");
        // Length counts characters of the serialized JSON text as received, including whitespace,
        // not bytes.
        if (e.GetRawText().Length > 200000)
        {
            throw new RuleException("TOO_LARGE", "Document trop volumineux. / الوثيقة كبيرة جدا.", 422);
        }
        // Runs after the size cap, so the field walk below never scans an oversized body.
        TiersNote(e, id);
        return Task.FromResult(e);
    });

    /// <summary>Notes / blocking / wilaya of a third party (Tiers).</summary>
    private static void TiersNote(JsonElement e, Guid item)
    {
        // The body's own "id" must parse as a Guid and equal the item being written; a valid Guid
        // for another tiers still fails with 422.
        if (!Guid.TryParse(Jr.Str(e, "id", "Tiers", 40, true), out var pid) || pid != item)
        {
            throw new RuleException("INVALID_VALUE", "Identifiant du tiers invalide. / معرف الزبون أو المورد غير صالح.", 422);
        }
        // Notes are optional, but if present they must be an array of at most 300 objects, each
        // with a required text (≤500) and "at" (≤40).
        if (Jr.Get(e, "notes") is { } notes)
        {
            if (notes.ValueKind != JsonValueKind.Array || notes.GetArrayLength() > 300)
            {
                throw new RuleException("INVALID_VALUE", "Notes : 300 au plus. / الملاحظات: 300 على الأكثر.", 422);
            }
            foreach (var nt in notes.EnumerateArray())
            {
                Jr.Obj(nt, "Note");
                Jr.Str(nt, "text", "Note", 500, true);
                Jr.Str(nt, "at", "Date", 40, true);
            }
        }
        // An explicit JSON null is accepted and skips the blocking checks; any other value must be
        // an object with a reason and a date.
        if (Jr.Get(e, "blocked") is { } blocked && blocked.ValueKind != JsonValueKind.Null)
        {
            Jr.Obj(blocked, "Blocage");
            Jr.Str(blocked, "reason", "Motif du blocage", 240, true);
            Jr.Str(blocked, "at", "Date", 40, true);
        }
        if (Jr.Get(e, "wilaya") is { } wilaya && wilaya.ValueKind != JsonValueKind.Null)
        {
            // Re-read through Jr.Str only for its type and length checks (string, ≤60); the result
            // is discarded.
            _ = Jr.Str(e, "wilaya", "Wilaya", 60, true);
        }
    }

    // ── Trésor folders ─────────────────────────────────────────────────────

    /// <summary>A Trésor folder — operations, cheques, remises, rapprochements. <paramref name="check"/>
    /// runs for created and updated documents (size first, as in the other stores).</summary>
    private static TdKind TresoKind(Action<JsonElement, Guid> check, int max = 20000, bool single = false) =>
        new(Permission.Treasury, (e, tx, _, id) =>
        {
            Jr.Obj(e, "Document");
            // The size limit defaults to 20000 characters; callers pass a larger max for bigger
            // documents.
            if (e.GetRawText().Length > max)
            {
                throw new RuleException("TOO_LARGE", "Document trop volumineux. / الوثيقة كبيرة جدا.", 422);
            }
            // The document-specific rule runs only after the shape and size checks pass, and
            // receives the item id so it can match the body's id.
            check(e, id);
            return Task.FromResult(e);
        }, single, null, Permission.Treasury);

    private static void TresoId(JsonElement e, Guid item, string key = "id")
    {
        // The key parameter lets a document identify itself by a field other than "id"; the
        // reconciliation uses "acc", which must still parse as a Guid equal to the item.
        if (!Guid.TryParse(Jr.Str(e, key, "Identifiant", 40, true), out var docId) || docId != item)
        {
            throw new RuleException("INVALID_VALUE", "Identifiant du document invalide. / معرف الوثيقة غير صالح.", 422);
        }
    }

    /// <summary>Optional pending operation mirrored inside a Trésor treasury document
    /// (steps of writes in a treasury store, final put to retry).</summary>
    private static void TresoPend(JsonElement e)
    {
        // A missing "pend" means no operation is in progress, so nothing is checked.
        if (Jr.Get(e, "pend") is not { } pend)
        {
            return;
        }
        Jr.Obj(pend, "Opération en cours");
        // Up to 120 steps; each needs a path from PendPaths and an object body with a Guid
        // commandId and an object "request".
        foreach (var st in Jr.Arr(pend, "steps", "Écritures de l'opération", 0, 120).EnumerateArray())
        {
            Jr.Obj(st, "Écriture");
            Jr.In(st, "path", "Écriture", PendPaths);
            if (Jr.Get(st, "body") is not { } body)
            {
                throw new RuleException("INVALID_VALUE", "Écriture : contenu manquant. / التسجيل: المحتوى ناقص.", 422);
            }
            Jr.Obj(body, "Écriture");
            if (!Guid.TryParse(Jr.Str(body, "commandId", "Commande", 40, true), out _))
            {
                throw new RuleException("INVALID_VALUE", "Écriture : commande invalide. / التسجيل: أمر غير صالح.", 422);
            }
            if (Jr.Get(body, "request") is not { } payload)
            {
                throw new RuleException("INVALID_VALUE", "Écriture : requête manquante. / التسجيل: الطلب ناقص.", 422);
            }
            Jr.Obj(payload, "Requête");
        }
        // The final write and the user are optional strings here; only their type and length are
        // checked.
        Jr.Str(pend, "final", "Fin de l'opération", ArchivePageSize, false);
        Jr.Str(pend, "uid", "Utilisateur", 40, false);
    }

    private static void TresoDate(JsonElement e, string k, string label, bool req = true)
    {
        // Ten characters is exactly the yyyy-MM-dd form, so longer input fails at the length
        // check.
        var s = Jr.Str(e, k, label, 10, req);
        // An empty result skips the format check entirely, which is how optional dates pass when
        // left blank.
        if (s.Length == 0)
        {
            return;
        }
        // The regex fixes the shape and TryParseExact rejects impossible days: "2025-02-30"
        // matches the pattern but fails the parse.
        if (!Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$") || !DateOnly.TryParseExact(s, "yyyy-MM-dd", out _))
        {
            throw new RuleException("INVALID_VALUE", label + " : date invalide. / " + label + ": تاريخ غير صالح.", 422);
        }
    }

    /// <summary>A cheque/effet: reçu (client, in) ou décaissé (fournisseur, out). Both pages write in
    /// several keys (statuses, links) and mirror the operations of a claim in the document itself.</summary>
    private static void TresoCheque(JsonElement e, Guid item)
    {
        TresoId(e, item, "id");
        Jr.In(e, "dir", "Sens", ["in", "out"]);
        Jr.In(e, "kind", "Type", ["cheque", "effet"]);
        Jr.Str(e, "n", "N° de chèque", 30, true);
        Jr.Str(e, "bank", "Banque", 60, false);
        TresoDate(e, "due", "Échéance");
        TresoDate(e, "date", "Date de réception");
        Jr.In(e, "status", "Statut", ChequeStatus);
        // The amount is in minor units with a minimum of 1, so a zero or negative cheque is
        // rejected.
        Jr.Num(e, "amountMinor", "Montant", 1, 100000000000m);
        Jr.Str(e, "tiers", "Tiers", 180, false);
        Jr.Str(e, "remise", "Bordereau", 40, false);
        TresoPend(e);
        // All four lists are checked the same way: "hist" allows up to 100 entries and the others
        // up to HaLinksMax, and each entry must be an object or a string.
        foreach (var k in (string[])["keys", "pays", "docs", "hist"])
        {
            var arr = Jr.Arr(e, k, k, 0, k == "hist" ? 100 : HaLinksMax);
            foreach (var v in arr.EnumerateArray())
            {
                if (v.ValueKind != JsonValueKind.Object && v.ValueKind != JsonValueKind.String)
                {
                    throw new RuleException("INVALID_VALUE", "Liste du chèque invalide. / قائمة الصك غير صالحة.", 422);
                }
            }
        }
    }

    /// <summary>A remise en banque (bordereau): numbered REM-AA-NNNN, the shown cheques, the account.</summary>
    private static void TresoRemise(JsonElement e, Guid item)
    {
        TresoId(e, item, "id");
        // "REM-26-0001" passes; "REM-2026-1" fails on both the two-digit year and the 4–6 digit
        // sequence.
        if (!Regex.IsMatch(Jr.Str(e, "num", "N° de bordereau", ArchivePageSize, true), @"^REM-\d{2}-\d{4,6}$"))
        {
            throw new RuleException("INVALID_VALUE", "N° de bordereau : REM-26-0001. / رقم الكشف: REM-26-0001.", 422);
        }
        TresoDate(e, "date", "Date de remise");
        Jr.Str(e, "acc", "Compte de remise", 40, true);
        // A bordereau must list at least one cheque; only the list bounds are checked, not the
        // entries.
        _ = Jr.Arr(e, "cheques", "Chèques", 1, HaLinksMax);
        Jr.In(e, "status", "Statut", ["remis", "encaisse"]);
        TresoPend(e);
    }

    /// <summary>One operation (dépense): category, mode, pièce, author, tiers.</summary>
    private static void TresoOp(JsonElement e, Guid item)
    {
        TresoId(e, item, "id");
        Jr.Str(e, "cat", "Catégorie", 40, true);
        Jr.Str(e, "mode", "Mode", ArchivePageSize, false);
        Jr.Str(e, "piece", "Pièce", 60, false);
        Jr.Str(e, "by", "Saisi par", 120, false);
        Jr.Str(e, "tiers", "Tiers", 180, false);
    }

    /// <summary>One bank reconciliation, keyed by its account: the statement and its pointed lines.</summary>
    private static void TresoRecon(JsonElement e, Guid item)
    {
        // Reconciliations are keyed by account, so the "acc" field must hold the item's Guid.
        TresoId(e, item, "acc");
        Jr.Str(e, "text", "Relevé", PsyOpMax, false);
        // The explicit presence check gives a dedicated message for a missing list, while Jr.Arr
        // with minimum 0 still accepts an empty one.
        if (Jr.Get(e, "lines") is null)
        {
            throw new RuleException("INVALID_VALUE", "Lignes du relevé : liste attendue. / أسطر الكشف: قائمة مطلوبة.", 422);
        }
        foreach (var l in Jr.Arr(e, "lines", "Lignes du relevé", 0, 400).EnumerateArray())
        {
            Jr.Obj(l, "Ligne du relevé");
            if (!Guid.TryParse(Jr.Str(l, "id", "Ligne", 40, true), out _))
            {
                throw new RuleException("INVALID_VALUE", "Ligne du relevé : identifiant invalide. / سطر الكشف: معرف غير صالح.", 422);
            }
            TresoDate(l, "date", "Date de la ligne");
            Jr.Str(l, "label", "Libellé", 160, true);
            // Statement amounts are signed, so debits and credits share the symmetric ±10^11
            // range.
            Jr.Num(l, "amount", "Montant", -100000000000m, 100000000000m);
            Jr.Str(l, "match", "Écriture", 60, false);
            // "ok" may be omitted, but when present it must be a JSON boolean; the string "true"
            // or the number 1 is rejected.
            if (Jr.Get(l, "ok") is { } ok && ok.ValueKind != JsonValueKind.True && ok.ValueKind != JsonValueKind.False)
            {
                throw new RuleException("INVALID_VALUE", "Ligne du relevé : pointage invalide. / سطر الكشف: تأشير غير صالح.", 422);
            }
        }
    }

    // ── Étiquettes folders ─────────────────────────────────────────────────

    /// <summary>A label line must be a whole number (a 0.5 button would send a 0.5 pack or counter).</summary>
    private static void EtiqInt(JsonElement e, string k, string label, decimal min, decimal max, bool req = true)
    {
        var v = Jr.Num(e, k, label, min, max, req);
        // Any fractional part fails: 2.5 truncates to 2, which differs, so it is rejected; 3.0
        // passes.
        if (v != decimal.Truncate(v))
        {
            throw new RuleException("INVALID_VALUE", label + " : nombre entier attendu. / " + label + ": يجب إدخال عدد صحيح.", 422);
        }
    }

    /// <summary>The labels of a queue or a home (article, template, quantity columns). The home may be
    /// empty (just clearing the frequent-labels memory); a queue keeps at least one line.</summary>
    private static int EtiqRows(JsonElement e, string k, int min)
    {
        var total = 0;
        foreach (var r in Jr.Arr(e, k, "Étiquettes", min, 300).EnumerateArray())
        {
            Jr.Obj(r, "Étiquette");
            if (!Guid.TryParse(Jr.Str(r, "art", "Article", 40, true), out _))
            {
                throw new RuleException("INVALID_VALUE", "Étiquette : article invalide. / الملصق: مادة غير صالحة.", 422);
            }
            Jr.In(r, "tpl", "Modèle", EtiqTpl);
            EtiqInt(r, "qty", "Nombre d'étiquettes", 0, 500);
            // The second read is safe to cast because EtiqInt has already proven the value is a
            // whole number from 0 to 500; at most 300 rows × 500 gives a total of up to 150000.
            total += (int)Jr.Num(r, "qty", "Nombre d'étiquettes", 0, 500);
            Jr.Str(r, "id", "Ligne", 40, false);
            Jr.Str(r, "lot", "Lot", 40, false);
            TresoDate(r, "dlc", "DLC", false);
            TresoDate(r, "fab", "Date de fabrication", false);
            Jr.Num(r, "q", "Quantité", 0, 1_000_000_000, false);
            Jr.Str(r, "from", "Origine", 120, false);
            Jr.Str(r, "ref", "Référence", 60, false);
            Jr.Str(r, "tiers", "Destinataire", 120, false);
            EtiqInt(r, "pack", "Contenu du carton", 1, 100000, false);
            EtiqInt(r, "cartons", "Cartons", 0, 100000, false);
        }
        return total;
    }

    /// <summary>The per-user print queue: anyone may refill or empty their own queue, but never
    /// another one's.</summary>
    private static async Task<JsonElement> EtiqQueue(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope)
    {
        Jr.Obj(e, "File d'impression");
        // The queue's length cap is the PinIterations constant rather than a literal.
        if (e.GetRawText().Length > PinIterations)
        {
            throw new RuleException("TOO_LARGE", "File d'impression trop volumineuse. / قائمة الطباعة كبيرة جدا.", 422);
        }
        // The queue document's id is the owner's user id, so writing any id other than the
        // caller's is refused with 403.
        if (id != scope.UserId)
        {
            throw new RuleException("FORBIDDEN", "Chaque utilisateur ne modifie que sa propre file d'impression. / كل مستخدم يعدل قائمة طباعته فقط.", 403);
        }
        // A minimum of 0 rows lets a user empty their own queue; the returned total is not used.
        _ = EtiqRows(e, "rows", 0);
        await Task.CompletedTask;
        return e;
    }

    private static async Task EtiqLogDelete(IUnitOfWork tx, TdItem item)
    {
        // Loads every print-log document, orders it newest-first by LogSortKey and keeps the first
        // 40; deleting any of these fails with 409, and older entries may be deleted.
        var last = (await DocsAsync<TdItem>(tx, "etiq.log", default)).OrderByDescending(LogSortKey).Take(40);
        if (last.Any(x => x.Id == item.Id))
        {
            throw new RuleException("LOG_RECENT", "Les 40 dernières impressions restent dans l'historique. / آخر 40 طباعة تبقى في السجل.", 409);
        }
    }

    /// <summary>The shared SSCC counter: the number the next SSCC is built from. It must fit the GS1
    /// prefix; without the catalog permission it may only move forward, by at most 150000.</summary>
    private static async Task<JsonElement> EtiqSscc(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope)
    {
        Jr.Obj(e, "Compteur SSCC");
        var v = Jr.Get(e, "v") ?? throw new RuleException("INVALID_VALUE", "Compteur SSCC manquant. / عداد SSCC ناقص.", 422);
        Jr.Obj(v, "Compteur SSCC");
        EtiqInt(v, "next", "Prochain SSCC", 1, 1000000000);
        // Cast to long only after EtiqInt has confirmed a whole number from 1 to 10^9.
        var next = (long)Jr.Num(v, "next", "Prochain SSCC", 1, 1000000000);
        var settings = await DocAsync<TdItem>(tx, "etiq.settings", SingleId, false, default);
        // The prefix comes from settings.v.gs1 only when it is a string; a missing settings
        // document or field yields "", which skips the capacity check.
        var prefix = settings is not null && Jr.Get(settings.Data, "v") is { } sv && Jr.Get(sv, "gs1") is { ValueKind: JsonValueKind.String } g ? g.GetString() ?? "" : "";
        // The counter fills the digits left after the prefix out of 16. A 9-digit prefix allows up
        // to 10^7, so 10000001 is rejected; a 7-digit prefix allows 10^9, which the 1..10^9 range
        // never exceeds.
        if (prefix.Length is >= 7 and <= 10 && next > (long)Math.Pow(10, 16 - prefix.Length))
        {
            throw new RuleException("SSCC_FULL", "Compteur SSCC : numéro trop grand pour ce préfixe GS1. / عداد SSCC: الرقم كبير جدا لهذه البادئة GS1.", 409);
        }
        // With no stored counter, or a non-integer one, the baseline is 1.
        long was = 1;
        var prev = await DocAsync<TdItem>(tx, "etiq.sscc", id, false, default);
        if (prev is not null && Jr.Get(prev.Data, "v") is { } pv && Jr.Get(pv, "next") is { } pn && pn.TryGetInt64(out var stored))
        {
            was = stored;
        }
        // Without Catalog permission the counter may only move forward by up to 150000: from 500,
        // 150500 passes, while 150501 and 400 are rejected.
        if (!scope.Can(Permission.Catalog) && (next < was || next - was > 150000))
        {
            throw new RuleException("SSCC_BACKWARDS", "Le compteur SSCC ne se modifie qu'à l'impression des palettes (droit Catalogue nécessaire pour le régler). / عداد SSCC لا يتغير إلا عند طباعة المنصات (يلزم صلاحية « الكتالوج » لضبطه).", 409);
        }
        return e;
    }

    /// <summary>The settings document: the GS1 prefix and the printers (names, support, resolution).</summary>
    private static void EtiqSettings(JsonElement v)
    {
        Jr.Obj(v, "Réglages des étiquettes");
        var gs1 = Jr.Str(v, "gs1", "Préfixe GS1", 10, false);
        // An empty prefix is allowed; otherwise it must be 7 to 10 digits, the same range the SSCC
        // capacity check relies on.
        if (gs1.Length > 0 && !Regex.IsMatch(gs1, @"^\d{7,10}$"))
        {
            throw new RuleException("INVALID_VALUE", "Préfixe GS1 : 7 à 10 chiffres. / بادئة GS1: من 7 إلى 10 أرقام.", 422);
        }
        // Printer ids are compared exactly (case-sensitive), so "P1" and "p1" count as different
        // printers.
        var ids = new HashSet<string>();
        foreach (var pr in Jr.Arr(v, "printers", "Imprimantes", 0, 12).EnumerateArray())
        {
            Jr.Obj(pr, "Imprimante");
            if (!ids.Add(Jr.Str(pr, "id", "Imprimante", 40, true)))
            {
                throw new RuleException("INVALID_VALUE", "Imprimante en double. / طابعة مكررة.", 422);
            }
            Jr.Str(pr, "name", "Nom de l'imprimante", 80, true);
            Jr.In(pr, "media", "Support", EtiqMedia);
            // Resolution must be a whole number from 100 to 1200.
            EtiqInt(pr, "dpi", "Résolution", 100, 1200);
            Jr.Str(pr, "where", "Emplacement", 80, false);
        }
    }

    // ── Folder order documents ─────────────────────────────────────────────

    private IEnumerable<KeyValuePair<string, TdKind>> GenKinds() =>
        new[] { "rs", "al", "sp", "sa", "ha" }
            .Select(p => KeyValuePair.Create(p + "._order", GSingle(Permission.Sales, v => Jr.Obj(v, "Ordre"))))
            .Concat(GenTradeKinds());
}
