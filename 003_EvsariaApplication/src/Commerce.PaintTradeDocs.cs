/*
 * Defines the validation rules for each paint-workshop trade-document kind, and runs the shared
 * read, save and delete paths for those documents. Save looks up the kind in the Td table and
 * compares the caller's version with the stored one. It then runs the kind's validator, keeps any
 * article link already set on a paint product, writes version+1 and passes the before/after pair
 * to TdAfterAsync. Delete refuses single-record kinds and runs the kind's delete hook before
 * removing the row. PtPacks picks the cheapest mix of 1, 5 and 25 packs that covers a volume.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Each entry holds the write permission, a validator that receives (JSON body, transaction,
    /// today, id) and returns the normalized JSON, the single-record flag and an optional check run
    /// before a delete.
    /// </summary>
    Dictionary<string, TdKind> TdBase() => new()
    {
        ["pt.colorant"] = new TdKind(Permission.partenaire_traiter, async (e, tx, d, id) =>
        { // Archivage = retirer de la machine
            var c = PtRules.Colorant(R<PtColorant>(e));
            // The document's own id is excluded, so re-saving a colorant with the same code passes
            // and only a second document with that code is rejected.
            if ((await DocsAsync<TdItem>(tx, "pt.colorant", default)).Any(x => x.Id != id
                && R<PtColorant>(x.Data).Code == c.Code))
                throw new RuleException("DUPLICATE", "Code déjà en machine. / الرمز موجود مسبقا في الآلة.", 409);
            return J(c);
        }, false, async (tx, item) =>
        {
            // A colorant cannot be deleted while any tint recipe still references its code;
            // archiving is the only way out then.
            var code = R<PtColorant>(item.Data).Code;
            if ((await DocsAsync<TdItem>(tx, "pt.tint", default))
                .Any(t => R<PtTint>(t.Data).Recipe.Any(r => r.Code == code)))
                throw new RuleException("COLORANT_USED", "Colorant utilisé dans des teintes : archivez-le (retirer de la machine). / الملون مستعمل في ألوان محضرة: أرشفه (أخرجه من الآلة).", 409);
        }),
        ["pt.calib"] = new TdKind(Permission.partenaire_traiter, (e, tx, d, id) =>
            Task.FromResult(J(PtRules.Calib(R<PtCalib>(e), d))), false),
        // La machine (l'atelier) — un meta-item (savePtMachine).
        ["pt.machine"] = new TdKind(Permission.partenaire_traiter, (e, tx, d, id) =>
            Task.FromResult(J(PtRules.Machine(R<PtMachine>(e)))), true),
        ["pt.product"] = new TdKind(Permission.partenaire_commander, async (e, tx, d, id) =>
        { // Le lien vers l'article du stock fiche_produit (PT_REFERENCE)
            var p = PtRules.Product(R<PtProduct>(e));
            // The stored version is read so that the validator alone never lets a client swap or
            // clear the article link once one is set.
            var ex = await DocAsync<TdItem>(tx, "pt.product", id, false, default);
            if (ex != null)
            {
                var b = R<PtProduct>(ex.Data).ProductId;
                if (b != null)
                {
                    if (p.ProductId != null && p.ProductId != b) // un lien déjà fixé ne saute jamais en silence
                        throw new RuleException("ARTICLE_LINK_CONFLICT", "Cette peinture est déjà liée à un article. / هذا الدهان مرتبط بمادة بالفعل.", 409);
                    // A request that omits ProductId (null) keeps the stored link instead of
                    // clearing it.
                    p = p with { ProductId = b };
                }
            }
            return J(p);
        }),
        // Une teinte se numérote (T-n) ; l'appariement c'est l'écran (pt.matchSave)
        ["pt.tint"] = new TdKind(Permission.partenaire_total, async (e, tx, d, id) =>
        {
            var t = PtRules.Tint(R<PtTint>(e));
            if (string.IsNullOrEmpty(t.Number))
            {
                // The lock serializes numbering, so two concurrent saves cannot both compute the
                // same next number.
                await tx.LockAsync("number:pt.tint", default);
                // Takes the highest numeric suffix after the two-character prefix and adds one:
                // existing T-3 and T-7 give T-8. Suffixes that do not parse count as 0, and with
                // no tints the result is T-1.
                var n = (await DocsAsync<TdItem>(tx, "pt.tint", default))
                    .Select(x => { var s = R<PtTint>(x.Data).Number; return int.TryParse(s[2..], out var v) ? v : 0; })
                    .DefaultIfEmpty(0).Max() + 1;
                t = t with { Number = $"T-{n}" };
            }
            return J(t);
        }),
        // Un devis est bâti par l'atelier (savePtQuote), pas saisi à part
        ["pt.draft"] = new TdKind(Permission.partenaire_total, (e, tx, d, id) =>
            Task.FromResult(J(PtRules.Draft(R<PtDraft>(e)))), true),
        ["pt.quote"] = new TdKind(Permission.partenaire_total, async (e, tx, d, id) =>
        { // Devis numéroté & verrouillé (numéro et total figés)
            var q = PtRules.Quote(R<PtQuote>(e));
            // Quotes are only ever edited here; a missing document means creation was attempted,
            // which is refused below.
            if (await DocAsync<TdItem>(tx, "pt.quote", id, false, default) is { } cur)
            {
                var b = R<PtQuote>(cur.Data);
                // A null text and an empty text are treated as equal, so that change alone does
                // not trip the lock.
                if (b.Number != q.Number || b.Total != q.Total || (b.Text ?? "") != (q.Text ?? ""))
                    throw new RuleException("QUOTE_LOCKED", "Devis numéroté : son numéro, son total et son texte ne se modifient pas. / عرض سعر مرقم: رقمه ومجموعه ونصه لا تعدل.", 409);
            }
            else
                throw new RuleException("QUOTE_CONVERT", "Un devis se crée depuis le chantier (« Enregistrer et marquer envoyé »). / عرض السعر ينشأ من موقع الأشغال (« حفظ وتعليم كمرسل »).", 409);
            // Valid is a number of days added to the quote date; a sent quote dated day 0 with
            // Valid 30 is refused once today is day 31 or later.
            if (q.Status == "envoye" && q.Date.AddDays(q.Valid) < d)
                throw new RuleException("QUOTE_EXPIRED", "Devis expiré : prolongez la validité ou changez le statut. / انتهت صلاحية عرض السعر: مدد الصلاحية أو غير الحالة.", 422);
            return J(q);
        }),
        // Remise fidélité par client — même sous-arbre que pt.product
        ["pt.cdisc"] = new TdKind(Permission.partenaire_total, (e, tx, d, id) =>
        {
            var c = R<PtClientDisc>(e);
            // Bounds are inclusive: 0 and 30 pass, 30.5 or -1 fail.
            if (c.Disc < 0 || c.Disc > 30)
                throw new RuleException("INVALID_DISC", "Remise : de 0 à 30 %. / التخفيض: من 0 إلى 30 %.", 422);
            return Task.FromResult(J(c));
        }),
    };

    /// <summary>
    /// Lecture des documents d'un lot de journaux (kind, ou meta-item pour
    /// l'ancien psychromètre) sur UNE transaction — le lot profil se charge d'un coup
    /// au lieu d'un aller-retour par journal.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<TdItem>>> TdReadAsync(
        IUnitOfWork tx, IEnumerable<string> kinds, CancellationToken ct)
        => TdReadCoreAsync(tx, kinds, ct);

    static async Task<IReadOnlyDictionary<string, IReadOnlyList<TdItem>>> TdReadCoreAsync(
        IUnitOfWork tx, IEnumerable<string> kinds, CancellationToken ct)
    {
        var r = new Dictionary<string, IReadOnlyList<TdItem>>();
        // Kinds are read one after another on the same transaction. A repeated kind overwrites its
        // earlier entry, and the legacy meta-item key goes through PsyReadAsync instead of the
        // plain document list.
        foreach (var k in kinds)
            r[k] = k == PsyLegacyK ? await PsyReadAsync(tx, ct) : await DocsAsync<TdItem>(tx, k, ct);
        return r;
    }

    /// <summary>Lecture d'un lot de journaux (bascule de l'onglet).</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<TdItem>>> TradeDocsAsync(
        Scope scope, string kinds, CancellationToken ct = default)
    {
        using var _rd = TdBegin(scope, true);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The kind list is split on commas with no trimming, so " pt.product" with a space would
        // not trigger the product check.
        await PsyCheckAsync(tx, pt: kinds.Split(',').Contains("pt.product"), ct: ct); // REFERENCE → FICHE_PRODUIT — exigé seulement si le lot lit les fiches PT
        await RequireTradeDocsAsync(tx, ct); // trade_doc bâti — l'atelier entier, lecture comprise
        return await TdReadCoreAsync(tx, kinds.Split(','), ct);
    }

    /// <summary>Créer/remplacer un document du lot (validation + unicité par kind).</summary>
    public Task<TdItem> SaveTradeDocAsync(Scope scope, Guid commandId, TdSave? request, CancellationToken ct = default)
    {
        // A null request, a missing kind and an unknown kind all give the same INVALID_KIND error.
        if (request is null || !Td.TryGetValue(request.Kind ?? "", out var kind))
            throw new RuleException("INVALID_KIND", "Type de document inconnu. / نوع وثيقة غير معروف.", 422);
        // When TdDeferDemand is true for the kind, the required permission is raised to
        // partenaire_total, whatever the kind's own Write permission is.
        return ExecuteAsync(scope, TdDeferDemand(request.Kind) ? Permission.partenaire_total : kind.Write, commandId, "td." + request.Kind, request, async tx =>
        {
            using var _td = TdBegin(scope);
            await RequireTradeDocsAsync(tx, ct);
            await TdLocksAsync(tx, [request.Kind], ct); // + FICHE_PRODUIT si fiche PT, sérialiser le rattrapage
            // Single-record kinds always use the fixed SingleId, so any id sent by the client is
            // ignored for them.
            var id = kind.Single ? SingleId : request.Id;
            if (id == Guid.Empty) throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            var cur = await tx.TradeDocAsync(request.Kind, id, true, ct);
            // Optimistic concurrency: an absent document counts as version 0, so a create must
            // send 0 and an update must send the stored version.
            if ((cur?.Version ?? 0) != request.Version)
                throw new RuleException("VERSION_CONFLICT", "Ce document a été modifié entre-temps. Rechargez la page. / عدلت هذه الوثيقة في الأثناء. أعد تحميل الصفحة.", 409);
            // Scoped validators also receive the caller's scope; the others get only body,
            // transaction, date and id.
            var data = kind.Scoped is not null
                ? await kind.Scoped(request.Data, tx, Today(), id, scope)
                : await kind.Validate(request.Data, tx, Today(), id);
            // The previous body is kept both for the link checks below and for the change record
            // passed to TdAfterAsync.
            JsonElement? before = cur == null ? null : JsonSerializer.Deserialize<TdItem>(cur.Value.Json, Wire.Json)!.Data; // l'historique
            // Le lien vers la fiche du stock est posé par le serveur (pas au front)
            if (request.Kind == "pt.product" && before is { } b0 && R<PtProduct>(b0).ProductId is { } pid
                && R<PtProduct>(data) is { ProductId: { } np } && np != pid)
                throw new RuleException("ARTICLE_LINK_CONFLICT", "Cette peinture est déjà liée à un article. / هذا الدهان مرتبط بمادة بالفعل.", 409);
            // This repeats the link rule for every validator, including scoped ones: the stored
            // ProductId always overrides the new body.
            if (request.Kind == "pt.product" && before is { } b1 && R<PtProduct>(b1).ProductId is { } pid1)
                data = J(R<PtProduct>(data) with { ProductId = pid1 });
            // The key check sees the final body, after the link was restored.
            await TdKeyCheckAsync(tx, request.Kind, kind, id, data, before, ct: ct); // même corps que `data`
            var next = new TdItem(id, request.Version + 1, data);
            // The previous version is passed as the expected version at write time, as well as
            // being checked above.
            await tx.SaveTradeDocAsync(request.Kind, id, next.Version, JsonSerializer.Serialize(next, Wire.Json), request.Version, ct);
            await TdAfterAsync(tx, scope, [new TdChange(request.Kind, id, before, data)], ct); // rattrapage + coût-masqué
            return (ProdHideCosts(scope, request.Kind, next), id);
        }, ct);
    }

    /// <summary>Supprimer un document du lot (un kind mono-enregistrement ne se supprime pas).</summary>
    public Task<EntityResult> DeleteTradeDocAsync(Scope scope, Guid commandId, TdDelete? request, CancellationToken ct = default)
    {
        // Single-record kinds are refused with the same error as unknown kinds.
        if (request is null || !Td.TryGetValue(request.Kind ?? "", out var kind) || kind.Single)
            throw new RuleException("INVALID_KIND", "Type de document inconnu. / نوع وثيقة غير معروف.", 422);
        return ExecuteAsync(scope, kind.Write, commandId, "td.delete." + request.Kind, request, async tx =>
        {
            using var _td = TdBegin(scope, false);
            await RequireTradeDocsAsync(tx, ct);
            await TdLocksAsync(tx, [request.Kind], ct);
            var cur = await DocAsync<TdItem>(tx, request.Kind, request.Id, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Document introuvable. / الوثيقة غير موجودة.", 404);
            // The hook can throw a RuleException (for example COLORANT_USED), and then nothing is
            // deleted.
            if (kind.BeforeDelete != null)
                await kind.BeforeDelete(tx, cur);
            await tx.DeleteTradeDocAsync(request.Kind, request.Id, request.Version, ct);
            // A null after-body marks the change as a deletion for the follow-up processing.
            await TdAfterAsync(tx, scope, [new TdChange(request.Kind, request.Id, cur.Data, null)], ct);
            return (new EntityResult(request.Id, 0), request.Id);
        }, ct);
    }

    /// <summary>
    /// Overwrites an existing document with new data at version+1, expecting its current version at
    /// write time.
    /// </summary>
    static async Task<TdItem> TdPutAsync<T>(IUnitOfWork tx, string kind, TdItem cur, T data, CancellationToken ct = default)
    {
        var next = new TdItem(cur.Id, cur.Version + 1, J(data));
        await tx.SaveTradeDocAsync(kind, cur.Id, next.Version, JsonSerializer.Serialize(next, Wire.Json), cur.Version, ct);
        return next;
    }

    /// <summary>
    /// Creates a document with a fresh id at version 1, expecting version 0, the same convention
    /// Save uses for a new document.
    /// </summary>
    static async Task<TdItem> TdAddAsync<T>(IUnitOfWork tx, string kind, T data, CancellationToken ct)
    {
        var item = new TdItem(Guid.NewGuid(), 1, J(data));
        await tx.SaveTradeDocAsync(kind, item.Id, 1, JsonSerializer.Serialize(item, Wire.Json), 0, ct);
        return item;
    }

    // ========== Formats d'emballage & assemblage (miroir app.js ptPacks) ==========
    static PtPack PtPacks(double lv, PtProduct p)
    {
        // The key is the pack size and the value its price; the size-1 price is always present, so
        // the smallest size is always 1.
        var px = new Dictionary<int, double> { [1] = (double)p.P1 };
        if (p.P5 is { } p5) px[5] = (double)p5;
        if (p.P25 is { } p25) px[25] = (double)p25;
        var sz = px.Keys.OrderByDescending(x => x).ToArray();
        PtPack? best = null;
        // With only one or two sizes, mid is either 0 or equal to sml, and the b loop then runs
        // only with b = 0.
        var big = sz[0]; var mid = sz.Length > 1 ? sz[1] : 0; var sml = sz[^1];
        // Each count goes one past the ceiling so that overshooting with a larger, cheaper pack is
        // still tried.
        for (var a = 0; a <= Math.Ceiling(lv / big) + 1; a++)
        for (var b = 0; b <= (mid != 0 && mid != sml ? Math.Ceiling(lv / mid) + 1 : 0); b++)
        {
            // The smallest size fills what is left. The -1e-9 stops float noise such as
            // 3.0000000001 from rounding up to 4.
            var c = (int)Math.Ceiling(Math.Max(0, lv - a * big - b * (mid != sml ? mid : 0)) / (double)sml - 1e-9);
            var parts = new Dictionary<int, int>();
            if (a > 0) parts[big] = a;
            // GetValueOrDefault merges counts when two roles point at the same size, for example
            // when big and sml are both 1.
            if (b > 0 && mid != sml) parts[mid] = parts.GetValueOrDefault(mid) + b;
            if (c > 0) parts[sml] = parts.GetValueOrDefault(sml) + c;
            double v = 0, cost = 0;
            foreach (var (k, n) in parts) { v += k * n; cost += px[k] * n; }
            if (v + 1e-9 < lv) continue;
            // Cheapest wins and a tie goes to the smaller volume. For 7 with prices 10, 40 and 150
            // for sizes 1, 5 and 25, one 5 plus two 1 costs 60 and beats seven 1 (70) and two 5
            // (80).
            if (best == null || cost < best.Cost - 1e-9 || (Math.Abs(cost - best.Cost) < 1e-9 && v < best.Vol))
                best = new PtPack(parts, v, cost);
        }
        // Fallback is an empty pack with zero volume and cost.
        return best ?? new PtPack(new Dictionary<int, int>(), 0, 0);
    }
}
