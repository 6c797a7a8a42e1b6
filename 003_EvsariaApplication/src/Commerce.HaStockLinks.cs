/*
 * Manages observation-only links between an HA model and shop pair and the core stock, stored as
 * one versioned trade document with a history document per command. Save and remove run inside
 * ExecuteAsync under TradeWrite. Each takes the HaLinksGate lock, re-reads the configuration,
 * checks the caller's expected version, writes a history record and then writes the next version.
 * The comparison reads without a lock and refuses links whose dimension signature has moved.
 * HaLinksGuardAsync inspects trade-document changes to HA models, shops and grids, and blocks any
 * change that would alter the identity or sizes behind a saved link.
 */
using Evsaria.Core;
using System.Text;
using System.Text.Json;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Saving with an id that already exists replaces that link. A new id adds one.
    /// </summary>
    public Task<HabillementStockConfiguration> SaveHabillementStockLinkAsync(Scope scope, Guid commandId, SaveHabillementStockLink request, CancellationToken ct = default)
    {
        // Called before ExecuteAsync, so this check runs before the transactional step starts.
        HaLinksWriteRight(scope);
        return ExecuteAsync(scope, Permission.TradeWrite, commandId, "ha.stock-link.saved", request, async tx =>
        {
            // The null test comes first in the && chain, so a null request fails here and its
            // other members are never read.
            HaLinkRequire(request is not null && request.Id != Guid.Empty && request.ExpectedVersion >= 0, "Repères incomplets : rechargez la comparaison.", "المطابقات ناقصة: أعد تحميل المقارنة.", "HA_LINK_INVALID");
            // The mode is compared with ==, so only the exact, case-sensitive "Observation"
            // passes.
            HaLinkRequire(request.Mode == "Observation", "Seul le mode de comparaison est disponible. Aucun stock partagé n'est activé.", "وضع المقارنة وحده متاح. لا يفعل أي مخزون مشترك.", "HA_LINK_OBSERVATION_ONLY");
            await RequireTradeDocsAsync(tx, ct);
            // The gate is taken before the read. The read, version check and write of one command
            // therefore cannot interleave with another command that holds the same gate.
            await tx.LockAsync(HaLinksGate, ct);
            var current = await HaLinksReadAsync(tx, true, ct);
            // Optimistic check. A client that loaded version 3 after another save produced version
            // 4 gets a 422 VERSION_CONFLICT and must reload.
            HaLinkRequire(current.Version == request.ExpectedVersion, "Les repères ont changé. Rechargez avant d'enregistrer.", "تغيرت المطابقات. أعد التحميل قبل الحفظ.", status: 422, code: "VERSION_CONFLICT");
            HaSelectionState state = await HaSelectionAsync(tx, request.Selection, true, ct);
            // The link keeps a snapshot of the model reference and name, the shop name, the
            // warehouse and the dimension signature, together with the save time and user.
            HabillementStockLink link = new(request.Id, "Observation", request.Selection, state.ModelKey, HaS(state.Model.Data, "ref"), HaS(state.Model.Data, "name"), state.ShopKey, HaS(state.Shop.Data, "name"), state.Signature, _timeProvider.GetUtcNow(), scope.UserId) { WarehouseCode = state.WarehouseCode, WarehouseName = state.WarehouseName };
            HaStoredLink? previous = current.Links.Links.FirstOrDefault(x => x.Link.Id == request.Id);
            // An existing id may be re-saved with a new warehouse or new mappings, but it may not
            // move to another model or shop document.
            HaLinkRequire(previous is null || (previous.Link.Selection.HaModelDocumentId == link.Selection.HaModelDocumentId && previous.Link.Selection.HaShopDocumentId == link.Selection.HaShopDocumentId), "Ce repère appartient déjà à une autre boutique ou à un autre modèle. Retirez-le avant de changer son identité.", "هذه المطابقة تخص محلا أو موديلا آخر. أزلها قبل تغيير هويتها.", "HA_LINK_CONFLICT");
            // The link being replaced is left out here. The limit and the uniqueness rules then
            // see it only once, so a re-save is allowed even when the list is already full.
            HaStoredLink[] existing = current.Links.Links.Where(x => x.Link.Id != request.Id).ToArray();
            HaLinkRequire(existing.Length < HaLinksMax, "Le nombre maximal de repères est atteint.", "بلغ العدد الأقصى للمطابقات.", "HA_LINK_LIMIT");
            HaLinksUnique(link, existing.Select(x => x.Link));
            // Canonical copies of the model, shop and grids data are kept with the link. Grids is
            // null when the selection resolved no grids document.
            HaStoredLink stored = new(link, TdCanon(state.Model.Data), TdCanon(state.Shop.Data), state.Grids is null ? null : TdCanon(state.Grids.Data));
            // The new or replaced link is appended at the end, so re-saving a link moves it to the
            // end of the list.
            HaStoredLinks data = new([.. existing, stored]);
            // Previous is null for a new link. The history entry is keyed by commandId, so each
            // command produces one record.
            await HaLinksHistoryAsync(tx, commandId, new { Type = "Saved", At = _timeProvider.GetUtcNow(), AuditActorUserId = scope.UserId, Previous = previous, Link = stored }, ct);
            await HaLinksPutAsync(tx, current.Version, data, ct);
            // current.Version + 1 is the version that HaLinksPutAsync writes.
            return (HaLinksPublic(current.Version + 1, data), request.Id);
        }, ct);
    }

    public Task<HabillementStockConfiguration> RemoveHabillementStockLinkAsync(Scope scope, Guid commandId, RemoveHabillementStockLink request, CancellationToken ct = default)
    {
        HaLinksWriteRight(scope);
        return ExecuteAsync(scope, Permission.TradeWrite, commandId, "ha.stock-link.removed", request, async tx =>
        {
            HaLinkRequire(request is not null && request.Id != Guid.Empty && request.ExpectedVersion >= 0, "Repère à retirer incomplet.", "المطابقة المراد إزالتها ناقصة.", "HA_LINK_INVALID");
            await RequireTradeDocsAsync(tx, ct);
            await tx.LockAsync(HaLinksGate, ct);
            var current = await HaLinksReadAsync(tx, true, ct);
            HaLinkRequire(current.Version == request.ExpectedVersion, "Les repères ont changé. Rechargez avant de retirer.", "تغيرت المطابقات. أعد التحميل قبل الإزالة.", status: 422, code: "VERSION_CONFLICT");
            // An unknown id gives a 404 only after the version check, so a stale version is
            // reported as a conflict first.
            HaStoredLink removed = current.Links.Links.FirstOrDefault(x => x.Link.Id == request.Id) ?? throw HaLinkError("HA_LINK_NOT_FOUND", "Repère introuvable.", "المطابقة غير موجودة.", 404);
            HaStoredLinks data = new([.. current.Links.Links.Where(x => x.Link.Id != request.Id)]);
            await HaLinksHistoryAsync(tx, commandId, new { Type = "Removed", At = _timeProvider.GetUtcNow(), AuditActorUserId = scope.UserId, Link = removed }, ct);
            await HaLinksPutAsync(tx, current.Version, data, ct);
            return (HaLinksPublic(current.Version + 1, data), request.Id);
        }, ct);
    }

    /// <summary>
    /// Writes the single configuration document at version + 1 and passes the prior version as the
    /// expected one. For example, a read at 4 writes 5 and expects 4.
    /// </summary>
    private static Task HaLinksPutAsync(IUnitOfWork tx, int version, HaStoredLinks data, CancellationToken ct) =>
        tx.SaveTradeDocAsync(HaLinksKind, SingleId, version + 1, JsonSerializer.Serialize(new TdItem(SingleId, version + 1, J(data)), Wire.Json), version, ct);

    /// <summary>
    /// History documents always start at version 1 with expected version 0, under the command's id.
    /// </summary>
    private static Task HaLinksHistoryAsync(IUnitOfWork tx, Guid commandId, object data, CancellationToken ct) =>
        tx.SaveTradeDocAsync(HaLinksHistoryKind, commandId, 1, JsonSerializer.Serialize(new TdItem(commandId, 1, J(data)), Wire.Json), 0, ct);

    /// <summary>
    /// Opens a read transaction and takes no gate, so no configuration version is checked or
    /// written.
    /// </summary>
    public async Task<HabillementStockComparison> HabillementStockComparisonAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.TradeWrite);
        await using IUnitOfWork tx = await _dataStore.BeginReadAsync(scope, ct);
        await RequireTradeDocsAsync(tx, ct);
        var config = await HaLinksReadAsync(tx, false, ct);
        HaStoredLink saved = config.Links.Links.FirstOrDefault(x => x.Link.Id == id) ?? throw HaLinkError("HA_LINK_NOT_FOUND", "Repère introuvable.", "المطابقة غير موجودة.", 404);
        HaSelectionState state = await HaSelectionAsync(tx, saved.Link.Selection, false, ct);
        // The signature stored at save time must equal the one freshly computed from the current
        // documents. Otherwise the mappings may no longer line up and no rows are returned.
        HaLinkRequire(state.Signature == saved.Link.HaDimensionsSignature, "Les tailles, couleurs ou articles ont changé. Revérifiez les correspondances.", "تغيرت المقاسات أو الألوان أو المواد. تحقق من المطابقات مجددا.", status: 422, code: "HA_LINK_STALE");
        IReadOnlyList<HabillementStockRow> rows = state.Rows;
        long ha = HaTotal(from x in rows select x.HaMilli), core = HaTotal(from x in rows select x.CoreMilli);
        int match = rows.Count(x => x.DeltaMilli == 0);
        // Names, reference and warehouse are refreshed from the current documents. A renamed shop
        // or model therefore shows its current name, while the stored snapshot stays unchanged.
        HabillementStockLink response = saved.Link with { HaModelReference = HaS(state.Model.Data, "ref"), HaModelName = HaS(state.Model.Data, "name"), HaShopName = HaS(state.Shop.Data, "name"), WarehouseCode = state.WarehouseCode, WarehouseName = state.WarehouseName };
        // The difference is core minus HA. For example, HA 5000 and core 3000 give -2000. Rows
        // with a zero delta count as matches and all others as mismatches.
        return new HabillementStockComparison(config.Version, response, _timeProvider.GetUtcNow(), rows, new HabillementStockTotals(ha, core, core - ha, match, rows.Count - match), state.WarehouseCode, state.WarehouseName);
    }


    /// <summary>
    /// Rules enforced against every other link: one link per model and shop pair; a shop maps to
    /// one warehouse and a warehouse to one shop; a central variant model maps to one HA model;
    /// links of the same HA model share the variant model and mapping key; links of different HA
    /// models share no product.
    /// </summary>
    private static void HaLinksUnique(HabillementStockLink next, IEnumerable<HabillementStockLink> existing)
    {
        HabillementStockSelection s = next.Selection;
        foreach (HabillementStockLink other in existing)
        {
            HabillementStockSelection o = other.Selection;
            HaLinkRequire(o.HaModelDocumentId != s.HaModelDocumentId || o.HaShopDocumentId != s.HaShopDocumentId, "Cette boutique et ce modèle possèdent déjà un repère.", "لهذا المحل وهذا الموديل مطابقة موجودة.", "HA_LINK_CONFLICT");
            HaLinkRequire(o.HaShopDocumentId != s.HaShopDocumentId || o.WarehouseId == s.WarehouseId, "Cette boutique est déjà associée à un autre dépôt.", "هذا المحل مرتبط بمستودع آخر.", "HA_LINK_CONFLICT");
            HaLinkRequire(o.WarehouseId != s.WarehouseId || o.HaShopDocumentId == s.HaShopDocumentId, "Ce dépôt est déjà associé à une autre boutique.", "هذا المستودع مرتبط بمحل آخر.", "HA_LINK_CONFLICT");
            HaLinkRequire(o.VariantModelId != s.VariantModelId || o.HaModelDocumentId == s.HaModelDocumentId, "Ce modèle central est déjà associé à un autre modèle métier.", "هذا الموديل المركزي مرتبط بموديل نشاط آخر.", "HA_LINK_CONFLICT");
            if (o.HaModelDocumentId == s.HaModelDocumentId)
                HaLinkRequire(o.VariantModelId == s.VariantModelId && HaMappingKey(o) == HaMappingKey(s), "Les boutiques d'un même modèle doivent utiliser les mêmes articles et correspondances.", "يجب أن تستعمل محلات الموديل نفسه المواد والمطابقات نفسها.", "HA_LINK_CONFLICT");
            else HaLinkRequire(!o.CellLinks.Select(x => x.ProductId).Intersect(s.CellLinks.Select(x => x.ProductId)).Any(), "Un article central est déjà associé à un autre modèle métier.", "إحدى المواد المركزية مرتبطة بموديل نشاط آخر.", "HA_LINK_CONFLICT");
        }
    }

    /// <summary>
    /// Sorts each mapping list before serializing, with sizes sorted ordinally. Two selections with
    /// the same mappings in a different list order then give equal keys.
    /// </summary>
    private static string HaMappingKey(HabillementStockSelection s) => JsonSerializer.Serialize(new
    {
        s.ColorAxis,
        s.SizeAxis,
        ColorLinks = s.ColorLinks.OrderBy(x => x.HaColorIndex),
        SizeLinks = s.SizeLinks.OrderBy(x => x.HaSize, StringComparer.Ordinal),
        CellLinks = s.CellLinks.OrderBy(x => x.HaColorIndex).ThenBy(x => x.HaSize, StringComparer.Ordinal)
    }, Wire.Json);

    /// <summary>
    /// Reads the sizes from the grids object "v" under key. A present value must be an array, and
    /// any non-string entry becomes "". If there is no grids item, "v" is not an object or the key
    /// is missing, a copy of the default grid is returned, or an empty array when there is no
    /// default.
    /// </summary>
    private static string[] HaSizesOf(TdItem? grids, string key)
    {
        if (grids?.Data.Get("v") is { ValueKind: JsonValueKind.Object } values &&
            values.TryGetProperty(key, out JsonElement axis))
        {
            HaLinkRequire(axis.ValueKind == JsonValueKind.Array, "Grille des tailles illisible.", "شبكة المقاسات غير مقروءة.", "HA_LINK_INVALID");
            return axis.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").ToArray();
        }
        return HaGridsDefault.TryGetValue(key, out string[]? fallback) ? [.. fallback] : [];
    }

    /// <summary>
    /// Checking q against 9000000000000000 minus the running total keeps the sum at or below that
    /// cap. For example, a total of 8e15 followed by q = 2e15 fails, because only 1e15 remains.
    /// </summary>
    private static long HaTotal(IEnumerable<long> quantities)
    {
        long total = 0;
        foreach (long q in quantities)
        {
            HaLinkRequire(q <= 9000000000000000 - total, "Le total dépasse la précision disponible. Aucun chiffre approximatif n'est affiché.", "يتجاوز المجموع الدقة المتاحة. لا يعرض أي رقم تقريبي.", "HA_LINK_INVALID");
            total += q;
        }
        return total;
    }

    /// <summary>
    /// Needs exactly count links. Each index lies in [0, count) and appears once, and each core
    /// value appears once and lies on the axis. Without an axis the core value must be null and
    /// count must be 1. With an axis, the axis length must equal count, so the match is one-to-one.
    /// </summary>
    private static Dictionary<int, string> HaColorMap(IReadOnlyList<HaStockColorLink> links, int count, IReadOnlyList<string>? axis)
    {
        HaLinkRequire(links is not null && links.Count == count, "Chaque couleur doit être associée explicitement.", "يجب مطابقة كل لون صراحة.", "HA_LINK_INVALID");
        Dictionary<int, string> result = []; HashSet<string> cores = [];
        // TryAdd and Add run inside the condition, so a repeated index or core value fails at its
        // second occurrence.
        foreach (var link in links!) HaLinkRequire(link is not null && link.HaColorIndex >= 0 && link.HaColorIndex < count && result.TryAdd(link.HaColorIndex, link.CoreValue) && cores.Add(link.CoreValue) && (axis is null ? link.CoreValue is null : axis.Contains(link.CoreValue, StringComparer.Ordinal)), "Une couleur est absente, répétée ou incompatible.", "أحد الألوان مفقود أو مكرر أو غير متوافق.", "HA_LINK_INVALID");
        HaLinkRequire(axis is null ? count == 1 : axis.Count == count, "Les couleurs doivent correspondre entièrement.", "يجب أن تتقابل الألوان بالكامل.", "HA_LINK_INVALID");
        return result;
    }

    /// <summary>
    /// Same rules as the colour map, keyed by the HA size string with ordinal comparison. The link
    /// count must equal the number of HA sizes.
    /// </summary>
    private static Dictionary<string, string> HaSizeMap(IReadOnlyList<HaStockSizeLink> links, IReadOnlyList<string> sizes, IReadOnlyList<string>? axis)
    {
        HaLinkRequire(links is not null && links.Count == sizes.Count, "Chaque taille doit être associée explicitement.", "يجب مطابقة كل مقاس صراحة.", "HA_LINK_INVALID");
        Dictionary<string, string> result = new(StringComparer.Ordinal); HashSet<string> cores = [];
        foreach (var link in links!) HaLinkRequire(link is not null && sizes.Contains(link.HaSize, StringComparer.Ordinal) && result.TryAdd(link.HaSize, link.CoreValue) && cores.Add(link.CoreValue) && (axis is null ? link.CoreValue is null : axis.Contains(link.CoreValue, StringComparer.Ordinal)), "Une taille est absente, répétée ou incompatible.", "أحد المقاسات مفقود أو مكرر أو غير متوافق.", "HA_LINK_INVALID");
        HaLinkRequire(axis is null ? sizes.Count == 1 : axis.Count == sizes.Count, "Les tailles doivent correspondre entièrement.", "يجب أن تتقابل المقاسات بالكامل.", "HA_LINK_INVALID");
        return result;
    }

    /// <summary>
    /// Quantities are in thousandths of a piece, so only whole pieces pass. For example, 3000
    /// passes and 2500 is rejected. The range is 0 to 9000000000000000.
    /// </summary>
    private static void HaMilli(long q) => HaLinkRequire(q >= 0 && q <= 9000000000000000 && q % 1000 == 0, "Une quantité centrale contient une fraction de pièce ou est invalide. Aucun arrondi n'est effectué.", "إحدى الكميات المركزية تحتوي على جزء من قطعة أو غير صالحة. لا يتم أي تقريب.", "HA_LINK_INVALID");

    /// <summary>
    /// Loads every document of the kind. The count must stay within KioskMax and the number loaded
    /// must equal the stored count, so the duplicate scan covers the whole set. The document's own
    /// id is skipped, and other ids are compared after trimming.
    /// </summary>
    private static async Task HaUniqueKeyAsync(IUnitOfWork tx, string kind, Guid id, string key, CancellationToken ct)
    {
        int count = await tx.TradeDocCountAsync(kind, ct);
        var docs = await DocsAsync<TdItem>(tx, kind, ct);
        HaLinkRequire(count <= KioskMax && docs.Count == count, "Le contrôle complet des identifiants métier dépasse cette préparation. Aucun repère n'est enregistré.", "يتجاوز التحقق الكامل من معرفات النشاط حدود هذا التحضير. لا تحفظ أي مطابقة.", "HA_LINK_LIMIT");
        HaLinkRequire(docs.All(x => x.Id == id || HaS(x.Data, "id").Trim() != key), "Un identifiant métier est utilisé par plusieurs fiches. Corrigez ce doublon avant de continuer.", "معرف نشاط مستعمل في عدة بطاقات. صحح التكرار قبل المتابعة.", "HA_LINK_CONFLICT");
    }

    private static async Task HaLinksGuardAsync(IUnitOfWork tx, IReadOnlyList<TdChange> changes, CancellationToken ct)
    {
        // The transfer guard runs on every change set, before the link-specific filtering below.
        await HaTransferGuardTradeDocChangesAsync(tx, changes, ct);
        TdChange[] relevant = [.. changes.Where(c => c.Kind is "ha.models" or "ha.shops" or "ha.grids")];
        if (relevant.Length == 0) return;
        var config = await HaLinksReadAsync(tx, false, ct);
        // With no saved links nothing can be blocked, so the configuration is read only when a
        // relevant kind changed.
        if (config.Links.Links.Count == 0) return;
        foreach (var c in relevant)
            foreach (var r in config.Links.Links)
            {
                var link = r.Link; var s = link.Selection;
                // For the linked document itself, deleting it, creating it or changing its
                // identity is blocked. For any other document, taking the linked key after
                // trimming is blocked. Shop ids are compared untrimmed here. A grids change is
                // blocked when the linked model's grid sizes differ before and after, and a
                // missing model blocks nothing.
                bool blocked = c.Kind switch
                {
                    "ha.models" => c.Id == s.HaModelDocumentId ? c.After is null || c.Before is null || HaIdentity(c.Before.Value) != HaIdentity(c.After.Value) : c.After is { } a && HaS(a, "id").Trim() == link.HaModelKey,
                    "ha.shops" => c.Id == s.HaShopDocumentId ? c.After is null || c.Before is null || HaS(c.Before.Value, "id") != HaS(c.After.Value, "id") : c.After is { } a && HaS(a, "id").Trim() == link.HaShopKey,
                    _ => (await DocAsync<TdItem>(tx, "ha.models", s.HaModelDocumentId, false, ct)) is TdItem m && !HaSizesOf(c.Before is { } b ? new(c.Id, 0, b) : null, HaS(m.Data, "grid")).SequenceEqual(HaSizesOf(c.After is { } a ? new(c.Id, 0, a) : null, HaS(m.Data, "grid")), StringComparer.Ordinal),
                };
                // The first blocked link and change pair aborts the whole change set with a 409.
                if (blocked) throw HaLinkError("HA_LINK_LOCKED", "Cette identité ou cette grille possède des repères de comparaison. Retirez ces repères avant de la modifier.", "لهذه الهوية أو الشبكة مطابقات مقارنة. أزل المطابقات قبل تعديلها.", 409);
            }
    }
}
